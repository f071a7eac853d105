/*
 * Reads barcodes from scanners that type into the keyboard. LoadParamets installs a keyboard hook
 * once and declares the prefix, suffix and sensitivity settings. WriteParametsToUnits copies those
 * settings onto the hook, so it must run after LoadParamets, which is the only place the hook
 * object is created. GetBarcode polls the shared DllClass.Events queue, locked on the queue
 * itself, for up to ten seconds and turns the first dequeued event into the command's result.
 * UnitOpen is shared state: each read raises it and a background task lowers it later, both under
 * a lock on the unit.
 */
using System;
using System.Threading.Tasks;
using static NordeTo.Unit;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;

namespace NordeTo
{
    /// <summary>
    /// Unit for a keyboard-wedge scanner. It owns one HookKeyBoard and hands results back through
    /// the RezultCommandBarCode passed to GetBarcode.
    /// </summary>
    public class ScanBarCode : Unit1c
    {
        /// <summary>
        /// Stays null until LoadParamets runs. It receives the prefix, suffix and sensitivity
        /// values in WriteParametsToUnits.
        /// </summary>
        public HookKeyBoard HookKeyBoard;
        /// <summary>
        /// Passes the settings and unit number to the base and keeps no state of its own. The hook
        /// is not created here, so HookKeyBoard is still null right after construction.
        /// </summary>
        public ScanBarCode(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {

        }

        /// <summary>
        /// Installs the hook if needed, fills in the unit's descriptive fields, and registers the
        /// settings schema through LoadParametsFromXML.
        /// </summary>
        public override void LoadParamets()
        {
            // The null check lets LoadParamets be called again without creating and setting a
            // second hook. Later calls reuse the first one.
            if (HookKeyBoard == null)
            {
                HookKeyBoard = new HookKeyBoard(this);
                HookKeyBoard.SetHook();
            }
            // Declares three numeric settings: the prefix defaults to -1 (the NONE entry), the
            // suffix to 13 (CR) and the sensitivity to 70. Both choice lists jump from 47 to 58,
            // 64 to 91 and 96 to 123, so codes 48–57, 65–90 and 97–122 (digits and letters) can't
            // be picked as prefix or suffix. The Name attributes are the keys that
            // WriteParametsToUnits reads back.
            string XMLPar =
           @"<?xml version='1.0' encoding='UTF-8' ?>
                 <Settings>
                      <Page Caption='Параметры'>    
                      <Group Caption='Настройки'>
                           <Parameter Name='Префикс' Caption='Код символа префикса' TypeValue='Number' DefaultValue='-1'> 
                                <ChoiceList>
                                    <Item Value='-1'>&lt;NONE&gt;</Item>
                                    <Item Value='0'>0 (NUL)</Item>
                                    <Item Value='1'>1 (SOH)</Item>
                                    <Item Value='2'>2 (STX)</Item>
                                    <Item Value='3'>3 (ETX)</Item>
                                    <Item Value='4'>4 (EOT)</Item>
                                    <Item Value='5'>5 (ENQ)</Item>
                                    <Item Value='6'>6 (ACK)</Item>
                                    <Item Value='7'>7 (BEL)</Item>
                                    <Item Value='8'>8 (BS)</Item>
                                    <Item Value='9'>9 (TAB)</Item>
                                    <Item Value='10'>10 (LF)</Item>
                                    <Item Value='11'>11 (VT)</Item>
                                    <Item Value='12'>12 (FF)</Item>
                                    <Item Value='13'>13 (CR)</Item>
                                    <Item Value='14'>14 (SO)</Item>
                                    <Item Value='15'>15 (SI)</Item>
                                    <Item Value='16'>16 (DLE)</Item>
                                    <Item Value='17'>17 (DC1)</Item>
                                    <Item Value='18'>18 (DC2)</Item>
                                    <Item Value='19'>19 (DC3)</Item>
                                    <Item Value='20'>20 (DC4)</Item>
                                    <Item Value='21'>21 (NAK)</Item>
                                    <Item Value='22'>22 (SYN)</Item>
                                    <Item Value='23'>23 (ETB)</Item>
                                    <Item Value='24'>24 (CAN)</Item>
                                    <Item Value='25'>25 (EM)</Item>
                                    <Item Value='26'>26 (SUB)</Item>
                                    <Item Value='27'>27 (ESC)</Item>
                                    <Item Value='28'>28 (FS)</Item>
                                    <Item Value='29'>29 (GS)</Item>
                                    <Item Value='30'>30 (RS)</Item>
                                    <Item Value='31'>31 (US)</Item>
                                    <Item Value='32'>32 (SPACE)</Item>
                                    <Item Value='33'>33 (!)</Item>
                                    <Item Value='34'>34 (')</Item>
                                    <Item Value='35'>35 (#)</Item>
                                    <Item Value='36'>36 ($)</Item>
                                    <Item Value='37'>37 (%)</Item>
                                    <Item Value='38'>38 (&#x26;)</Item>
                                    <Item Value='39'>39 (&apos;)</Item>
                                    <Item Value='40'>40 (()</Item>
                                    <Item Value='41'>41 ())</Item>
                                    <Item Value='42'>42 (*)</Item>
                                    <Item Value='43'>43 (+)</Item>
                                    <Item Value='44'>44 (,)</Item>
                                    <Item Value='45'>45 (-)</Item>
                                    <Item Value='46'>46 (.)</Item>
                                    <Item Value='47'>47 (/)</Item>
                                    <Item Value='58'>58 (:)</Item>
                                    <Item Value='59'>59 (;)</Item>
                                    <Item Value='60'>60 (&lt;)</Item>
                                    <Item Value='61'>61 (=)</Item>
                                    <Item Value='62'>62 (&gt;)</Item>
                                    <Item Value='63'>63 (?)</Item>
                                    <Item Value='64'>64 (@)</Item>
                                    <Item Value='91'>91 ([)</Item>
                                    <Item Value='92'>92 (\)</Item>
                                    <Item Value='93'>93 (])</Item>
                                    <Item Value='94'>94 (^)</Item>
                                    <Item Value='95'>95 (_)</Item>
                                    <Item Value='96'>96 (`)</Item>
                                    <Item Value='123'>123 ({)</Item>
                                    <Item Value='124'>124 (|)</Item>
                                    <Item Value='125'>125 (})</Item>
                                    <Item Value='126'>126 (~)</Item>
                                    <Item Value='127'>127 (DEL)</Item>
                               </ChoiceList>
                           </Parameter>
                           <Parameter Name='Суффикс' Caption='Код символа суффикса' TypeValue='Number' DefaultValue='13'>
                                <ChoiceList>
                                    <Item Value='-1'>&lt;NONE&gt;</Item>
                                    <Item Value='0'>0 (NUL)</Item>
                                    <Item Value='1'>1 (SOH)</Item>
                                    <Item Value='2'>2 (STX)</Item>
                                    <Item Value='3'>3 (ETX)</Item>
                                    <Item Value='4'>4 (EOT)</Item>
                                    <Item Value='5'>5 (ENQ)</Item>
                                    <Item Value='6'>6 (ACK)</Item>
                                    <Item Value='7'>7 (BEL)</Item>
                                    <Item Value='8'>8 (BS)</Item>
                                    <Item Value='9'>9 (TAB)</Item>
                                    <Item Value='10'>10 (LF)</Item>
                                    <Item Value='11'>11 (VT)</Item>
                                    <Item Value='12'>12 (FF)</Item>
                                    <Item Value='13'>13 (CR)</Item>
                                    <Item Value='14'>14 (SO)</Item>
                                    <Item Value='15'>15 (SI)</Item>
                                    <Item Value='16'>16 (DLE)</Item>
                                    <Item Value='17'>17 (DC1)</Item>
                                    <Item Value='18'>18 (DC2)</Item>
                                    <Item Value='19'>19 (DC3)</Item>
                                    <Item Value='20'>20 (DC4)</Item>
                                    <Item Value='21'>21 (NAK)</Item>
                                    <Item Value='22'>22 (SYN)</Item>
                                    <Item Value='23'>23 (ETB)</Item>
                                    <Item Value='24'>24 (CAN)</Item>
                                    <Item Value='25'>25 (EM)</Item>
                                    <Item Value='26'>26 (SUB)</Item>
                                    <Item Value='27'>27 (ESC)</Item>
                                    <Item Value='28'>28 (FS)</Item>
                                    <Item Value='29'>29 (GS)</Item>
                                    <Item Value='30'>30 (RS)</Item>
                                    <Item Value='31'>31 (US)</Item>
                                    <Item Value='32'>32 (SPACE)</Item>
                                    <Item Value='33'>33 (!)</Item>
                                    <Item Value='34'>34 (')</Item>
                                    <Item Value='35'>35 (#)</Item>
                                    <Item Value='36'>36 ($)</Item>
                                    <Item Value='37'>37 (%)</Item>
                                    <Item Value='38'>38 (&#x26;)</Item>
                                    <Item Value='39'>39 (&apos;)</Item>
                                    <Item Value='40'>40 (()</Item>
                                    <Item Value='41'>41 ())</Item>
                                    <Item Value='42'>42 (*)</Item>
                                    <Item Value='43'>43 (+)</Item>
                                    <Item Value='44'>44 (,)</Item>
                                    <Item Value='45'>45 (-)</Item>
                                    <Item Value='46'>46 (.)</Item>
                                    <Item Value='47'>47 (/)</Item>
                                    <Item Value='58'>58 (:)</Item>
                                    <Item Value='59'>59 (;)</Item>
                                    <Item Value='60'>60 (&lt;)</Item>
                                    <Item Value='61'>61 (=)</Item>
                                    <Item Value='62'>62 (&gt;)</Item>
                                    <Item Value='63'>63 (?)</Item>
                                    <Item Value='64'>64 (@)</Item>
                                    <Item Value='91'>91 ([)</Item>
                                    <Item Value='92'>92 (\)</Item>
                                    <Item Value='93'>93 (])</Item>
                                    <Item Value='94'>94 (^)</Item>
                                    <Item Value='95'>95 (_)</Item>
                                    <Item Value='96'>96 (`)</Item>
                                    <Item Value='123'>123 ({)</Item>
                                    <Item Value='124'>124 (|)</Item>
                                    <Item Value='125'>125 (})</Item>
                                    <Item Value='126'>126 (~)</Item>
                                    <Item Value='127'>127 (DEL)</Item>
                                </ChoiceList>
                           </Parameter>
                           <Parameter Name='Чуствительность' Caption='Чуствительность' TypeValue='Number' DefaultValue='70'/>
                         </Group>
                      </Page>
                 </Settings>";
            // The unit name comes from the device settings' protocol rather than a fixed string,
            // so units built from different settings can report different names.
            UnitName = SettDr.TypeDevice.Protocol;
            UnitDescription = "Драйвер сканер штрихкодов работающих через клавиатуру";
            UnitEquipmentType = "СканерШтрихкода";
            UnitVersion = Global.Version;
            UnitInterfaceRevision = 1006;
            UnitIntegrationLibrary = false;
            UnitMainDriverInstalled = true;
            UnitDownloadURL = "https://downloads.example/unitserver";
            NameDevice = "";
            // The single quotes are turned into double quotes before parsing. Because of this, no
            // attribute or item text may carry a literal single quote, since it would also be
            // converted. Item 39 therefore writes its quote as &apos;.
            XMLPar = XMLPar.Replace("'", "\"");
            // Parsing must come after the quote replacement on the line above. Otherwise the
            // attribute values would still be in single quotes when the XML is read.
            LoadParametsFromXML(XMLPar);


        }

        /// <summary>
        /// Runs the base step first, then pushes the three stored values onto the hook.
        /// HookKeyBoard must already exist, so LoadParamets has to have run before this. The
        /// dictionary keys must match the Name attributes in the XML exactly; renaming a parameter
        /// in one place but not the other breaks the lookup.
        /// </summary>
        public override void WriteParametsToUnits()
        {
            base.WriteParametsToUnits();
            HookKeyBoard.prefix = (int)UnitParamets["Префикс"];
            HookKeyBoard.suffix = (int)UnitParamets["Суффикс"];
            HookKeyBoard.Sensitivity = (int)UnitParamets["Чуствительность"];
        }


        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public override void GetBarcode(DataCommand DataCommand, RezultCommandBarCode RezultCommand)
        {
            // Raised under a lock on the unit, the same object the delayed decrement below locks,
            // so concurrent reads don't lose updates to the counter.
            lock (this)
                UnitOpen++;


            //в пост устанавливаем начало таймаута чтения баркода
            DateTime TimeEnd = DateTime.Now;
            // Sets a deadline of ten seconds from now. It is measured with DateTime.Now, so a
            // change of the system clock during the wait shortens or lengthens it.
            TimeEnd = TimeEnd.AddSeconds(10);
            // Each pass that finds nothing sleeps 200 ms, so a read without a scan makes roughly
            // fifty checks before giving up.
            while (TimeEnd > DateTime.Now)
            {

                // Count and Dequeue happen under one lock on the queue, so another thread can't
                // empty it between the check and the removal. The lock covers only this if
                // statement; the break test and the sleep below run without holding it.
                lock (DllClass.Events)
                    if (DllClass.Events.Count > 0)
                    {
                        var Event = DllClass.Events.Dequeue();
                        // A fresh event object is built for each dequeued event. Source and
                        // Message are filled only for the commands "GetBarcode" and "GetCodeCard";
                        // for any other command name the event carries just Data.
                        RezultCommand.Event = new Unit.RezultCommandBarCode.UnitEvent();
                        if (DataCommand.Command == "GetBarcode")
                        {
                            RezultCommand.Event.Source = Event.Source;
                            RezultCommand.Event.Message = "Штрихкод";
                        }
                        else if (DataCommand.Command == "GetCodeCard")
                        {
                            RezultCommand.Event.Source = Event.Source;
                            RezultCommand.Event.Message = "ДанныеКарты";
                        }


                        // The raw data is copied, then every CR and LF is removed wherever it
                        // occurs, not only at the end. For example "4601234567890\r\n" becomes
                        // "4601234567890", and "12\r34" becomes "1234".
                        RezultCommand.Event.Data = Event.Data;
                        RezultCommand.Event.Data = RezultCommand.Event.Data.Replace("\r", "");
                        RezultCommand.Event.Data = RezultCommand.Event.Data.Replace("\n", "");
                    }
                // Leaves the loop as soon as an event has been set. If the deadline passes first,
                // the loop ends with RezultCommand.Event as it was on entry.
                if (RezultCommand.Event != null)
                    break;
                // Sleeping outside the queue lock lets other threads add events while this one
                // waits.
                System.Threading.Thread.Sleep(200);
            }

            // UnitOpen is only decremented five seconds after the call returns, on a separate
            // task, so the counter stays raised briefly after each read. That decrement runs
            // under the same lock as the increment above.
            Task T = new Task(() =>
            {
                System.Threading.Thread.Sleep(5000);
                lock (this)
                    UnitOpen--;
            });
            // The task is started but not awaited, so GetBarcode returns at once. The counter then
            // stays raised for about five seconds after each read, whether or not a barcode
            // arrived.
            T.Start();

            // Runs on both paths, whether an event was found or the ten seconds ran out, always
            // with the same three false flags.
            ComDevice.PostCheck(RezultCommand, this, false, false, false);

            // The status is set to Ok on both paths as well. A caller tells a timeout from a read
            // by whether Event is set.
            RezultCommand.Status = ExecuteStatus.Ok;



        }
    }
}
