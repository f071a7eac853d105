/*
 * Exercises the native bridge with no driver loaded. The callback tests put hand-built DllClass
 * objects into the shared Global.DllManger.ListDll and call the i1c exports by class id, using
 * strings that WithStrings copies to unmanaged memory. They then read the class's Errors, Events,
 * SizeEvents and StatusLine directly, and Register and Unregister bracket each such test in
 * try/finally so that no id outlives it. The other tests build units from Device settings and
 * check their rules in memory. The last one starts the HTTP server through CoreTests, where each
 * native unit answers with an error naming ManagerDriver.dll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using NordeTo;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// What of the native driver bridge runs in this process: the callbacks of the manager library,
    /// the bookkeeping of DllClass, the rules of Unit1c and Kkt_1c that need no driver call, and the start
    /// without the manager library.
    /// </summary>
    public class NativeTests
    {
        /// <summary>
        /// Builds settings for a native driver unit with the given number and kind, a fiscal
        /// register unless Type says otherwise; the library, class and GUID are fixed text.
        /// </summary>
        static Global.DeviceSettings Device(int Num, TypeDevice.enUnitDevice UnitDevice, TypeDevice.enType Type = TypeDevice.enType.ФискальныйРегистратор)
        {
            return new Global.DeviceSettings { NumDevice = Num, TypeDevice = new TypeDevice { Type = Type, UnitDevice = UnitDevice, NameDll = "AddIn.dll", NameClass = "AddIn.Unit", GuidClass = "00000000-0000-0000-0000-000000000001", Native = true } };
        }

        /// <summary>A driver object registered with Global.DllManger as the manager library would see it.</summary>
        static DllManger.DllClass Register(int ClassId)
        {
            // The library number is 900 plus the class id, so each class gets its own library
            // entry (8601 for class 7701), and Unregister finds it again by that number.
            DllManger.Dll Dll = new DllManger.Dll { Number = 900 + ClassId };
            DllManger.DllClass Class = new DllManger.DllClass { ClassId = ClassId, Dll = Dll };
            // The class is linked both ways, from its Dll and through the global ListDll under
            // that list's lock, and the callbacks below reach it by class id alone.
            Dll.ListDllClass[ClassId] = Class;
            lock (Global.DllManger.ListDll) Global.DllManger.ListDll[Dll.Number] = Dll;
            return Class;
        }

        /// <summary>
        /// Removes the whole library entry under the same lock; the tests call it in finally so
        /// that a failed assertion leaves no class id behind for another test.
        /// </summary>
        static void Unregister(DllManger.DllClass Class)
        {
            lock (Global.DllManger.ListDll) Global.DllManger.ListDll.Remove(Class.Dll.Number);
        }

        /// <summary>
        /// Copies each text to unmanaged UTF-16 memory, passing IntPtr.Zero for null; the memory is
        /// freed in finally even when Call throws, and FreeHGlobal does nothing for IntPtr.Zero.
        /// </summary>
        static bool WithStrings(Func<IntPtr[], bool> Call, params string[] Texts)
        {
            IntPtr[] Ptrs = Texts.Select(T => T == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(T)).ToArray();
            try { return Call(Ptrs); }
            finally { foreach (IntPtr P in Ptrs) Marshal.FreeHGlobal(P); }
        }

        [Fact]
        public void ErrorCallbacksQueueTheLastTwentyPerClass()
        {
            DllManger.DllClass Class = Register(7701), Other = Register(7702);
            try
            {
                Other.SizeEvents = 1;
                // Error i carries reporting code i and error code 1000 + i; of the 25, only the
                // last 20 stay, so the oldest left is i = 5, with codes 5 and 1005 and the text
                // "Ошибка 5".
                for (int i = 0; i < 25; i++)
                    Assert.True(WithStrings(P => i1c.AddError(7701, (ushort)i, P[0], P[1], 1000 + i), "Драйвер", "Ошибка " + i));
                // Both texts are null here, and the queued error keeps Descr as null rather than
                // an empty string.
                Assert.True(WithStrings(P => i1c.AddError(7702, 1, P[0], P[1], 5), null, null));

                // The cap is 20 whatever SizeEvents is; the oldest go first.
                Assert.Equal(20, Class.Errors.Count);
                DllManger.DllClass.Error First = Class.Errors.Peek();
                Assert.Equal("Ошибка 5", First.Descr);
                Assert.Equal("Драйвер", First.Source);
                Assert.Equal(5, First.ReportingCode);
                Assert.Equal(1005, First.ErrorCode);
                Assert.Equal("Ошибка 24", Class.Errors.Last().Descr);
                Assert.Single(Other.Errors);
                Assert.Null(Other.Errors.Peek().Descr);

                // An unknown class id makes the callback return false and queues nothing.
                Assert.False(WithStrings(P => i1c.AddError(7799, 1, P[0], P[0], 0), "x"));

                // The COM form keeps no null text and no error code.
                IntPtr ExcepInfo = Marshal.AllocHGlobal(32);
                // The block is zeroed first, so only the two written fields differ. The short 9 at
                // offset 0 comes back as the reporting code, while 77 at offset 12 does not reach
                // ErrorCode, and the zero bytes give empty Source and Descr.
                for (int i = 0; i < 32; i++) Marshal.WriteByte(ExcepInfo, i, 0);
                Marshal.WriteInt16(ExcepInfo, 0, 9);
                Marshal.WriteInt32(ExcepInfo, 12, 77);
                i1cC.I1cCom Com = new i1cC.I1cCom { DllClass = Other };
                // The COM AddError returns 0 and appends to Other's queue after the earlier native
                // error, so Last is the COM one.
                Assert.Equal(0, ((i1cC.IErrorLog)Com).AddError("Prop", ExcepInfo));
                Marshal.FreeHGlobal(ExcepInfo);
                DllManger.DllClass.Error Com1 = Other.Errors.Last();
                Assert.Equal(9, Com1.ReportingCode);
                Assert.Equal("", Com1.Source);
                Assert.Equal("", Com1.Descr);
                Assert.Equal(0, Com1.ErrorCode);
            }
            finally { Unregister(Class); Unregister(Other); }
        }

        [Fact]
        public void EventCallbacksKeepTheBufferDepth()
        {
            DllManger.DllClass Class = Register(7711);
            try
            {
                // A fresh class reports a depth of 20 before anything sets it.
                Assert.Equal(20, i1c.AddGetEventBufferDepth(7711));
                // Five events with data 460 to 464 all fit under the depth of 20.
                for (int i = 0; i < 5; i++)
                    Assert.True(WithStrings(P => i1c.AddExternalEvent(7711, P[0], P[1], P[2]), "Сканер", "Штрихкод", "46" + i));
                Assert.Equal(5, Class.Events.Count);

                // A smaller depth trims the queued events at once, oldest first.
                Assert.True(i1c.AddSetEventBufferDepth(7711, 2));
                Assert.Equal(2, i1c.AddGetEventBufferDepth(7711));
                Assert.Equal(new[] { "463", "464" }, Class.Events.Select(E => E.Data));
                // With the queue full at depth 2, event 465 pushes out 463, and a null message is
                // stored as null.
                Assert.True(WithStrings(P => i1c.AddExternalEvent(7711, P[0], P[1], P[2]), "Сканер", null, "465"));
                Assert.Equal(new[] { "464", "465" }, Class.Events.Select(E => E.Data));
                Assert.Equal("Сканер", Class.Events.Last().Source);
                Assert.Null(Class.Events.Last().Message);

                // Cleaning empties the queue and keeps the depth; a depth of 0 drops every event.
                i1c.AddCleanEventBuffer(7711);
                Assert.Empty(Class.Events);
                Assert.Equal(2, Class.SizeEvents);
                // This event is queued at depth 2 before the depth goes to 0 through the COM
                // interface, so the empty queue afterwards shows the trim rather than an empty
                // start.
                Assert.True(WithStrings(P => i1c.AddExternalEvent(7711, P[0], P[0], P[0]), "a"));
                ((i1cC.IAsyncEvent)new i1cC.I1cCom { DllClass = Class }).SetEventBufferDepth(0);
                Assert.Empty(Class.Events);

                // For an unknown class id, setting the depth returns false, reading it gives 0,
                // and an event is refused.
                Assert.False(i1c.AddSetEventBufferDepth(7799, 3));
                Assert.Equal(0, i1c.AddGetEventBufferDepth(7799));
                Assert.False(WithStrings(P => i1c.AddExternalEvent(7799, P[0], P[0], P[0]), "a"));
            }
            finally { Unregister(Class); }
        }

        [Fact]
        public void StatusLineCallbacks()
        {
            DllManger.DllClass Class = Register(7721);
            try
            {
                Assert.True(WithStrings(P => i1c.AddSetStatusLine(7721, P[0]), "Печать чека"));
                Assert.Equal("Печать чека", Class.StatusLine);
                i1c.AddResetStatusLine(7721);
                // Resetting leaves an empty string, not null.
                Assert.Equal("", Class.StatusLine);
                Assert.False(WithStrings(P => i1c.AddSetStatusLine(7799, P[0]), "x"));
            }
            finally { Unregister(Class); }
        }

        /// <summary>
        /// A result counts as an error when it is null, false, or a number other than zero: true, 0
        /// and 0.0 pass, while 1 fails.
        /// </summary>
        [Fact]
        public void IsRezErrorRules()
        {
            Unit1c Unit = new Unit1c(Device(1, TypeDevice.enUnitDevice.Kkt_1c), 1);
            Assert.True(Unit.IsRezError(null));
            Assert.True(Unit.IsRezError(false));
            Assert.False(Unit.IsRezError(true));
            Assert.False(Unit.IsRezError(0));
            Assert.True(Unit.IsRezError(1));
            Assert.False(Unit.IsRezError(0.0));
        }

        [Fact]
        public void UnsignedValuesGoToTheDriverAsIntegers()
        {
            // A uint 7 is packed into an unmanaged block; the test reads 7 as a 32-bit int at
            // offset 0, expects 3 in the 16-bit field at offset 44, and frees the block itself.
            IntPtr Block = new DllManger().tVariantSetValue((uint)7, new List<IntPtr>());
            try
            {
                Assert.Equal(7, Marshal.ReadInt32(Block));
                Assert.Equal(3, Marshal.ReadInt16(Block, 44));
            }
            finally { Marshal.FreeHGlobal(Block); }
        }

        [Fact]
        public void KktXmlRoundTripsThroughTheDriverForm()
        {
            Kkt_1c Kkt = new Kkt_1c(Device(1, TypeDevice.enUnitDevice.Kkt_1c), 1);
            // The organization name holds quotes and an ampersand, which must survive escaping in
            // the XML and come back unchanged; TaxVariant stays the text "0,1".
            Kkt_1c.tTableParametersKKT Table = new Kkt_1c.tTableParametersKKT { Fiscal = true, KKTNumber = "0000000001", OrganizationName = "ООО \"Ромашка\" & Ко", TaxVariant = "0,1", DateTime = "01.02.2024 10:00:00" };
            string XML = Kkt.GetXML(Table, typeof(Kkt_1c.tTableParametersKKT), "Parameters");
            // The driver gets a well-formed document: no byte order mark, no trailing NULs, no namespaces.
            Assert.Equal(0, XML.IndexOf("<?xml", StringComparison.Ordinal));
            Assert.Equal(-1, XML.IndexOf('\0'));
            // Parsing with XDocument proves the text is well-formed and that its root is the name
            // given to GetXML.
            Assert.Equal("Parameters", System.Xml.Linq.XDocument.Parse(XML).Root.Name.LocalName);
            Assert.Equal(-1, XML.IndexOf("xmlns", StringComparison.Ordinal));

            // Reading back fills the fields present in the XML; OfflineMode, never set, comes back
            // false, and OFDVATIN comes back as an empty string, not null.
            Kkt_1c.tTableParametersKKT Back = (Kkt_1c.tTableParametersKKT)Kkt.SetXML(XML, typeof(Kkt_1c.tTableParametersKKT), "Parameters");
            Assert.True(Back.Fiscal);
            Assert.False(Back.OfflineMode);
            Assert.Equal(Table.KKTNumber, Back.KKTNumber);
            Assert.Equal(Table.OrganizationName, Back.OrganizationName);
            Assert.Equal("0,1", Back.TaxVariant);
            Assert.Equal("", Back.OFDVATIN);

            // The status read from the driver: absent attributes keep their defaults.
            Kkt_1c.tStatusParameters Status = (Kkt_1c.tStatusParameters)Kkt.SetXML("<StatusParameters BacklogDocumentsCounter=\"3\"/>", typeof(Kkt_1c.tStatusParameters), "StatusParameters");
            Assert.Equal(3, Status.BacklogDocumentsCounter);
            Assert.Equal("", Status.BacklogDocumentFirstDateTime);
            // A root other than the expected name throws InvalidOperationException instead of
            // returning defaults.
            Assert.Throws<InvalidOperationException>(() => Kkt.SetXML("<Other/>", typeof(Kkt_1c.tStatusParameters), "StatusParameters"));
        }

        // The parameter XML of ScanBarCode.LoadParamets (its choice lists shortened), after its quotes are turned into double quotes.
        const string ScanBarCodeXML = @"<?xml version='1.0' encoding='UTF-8' ?>
                 <Settings>
                      <Page Caption='Параметры'>
                      <Group Caption='Настройки'>
                           <Parameter Name='Префикс' Caption='Код символа префикса' TypeValue='Number' DefaultValue='-1'>
                                <ChoiceList>
                                    <Item Value='-1'>&lt;NONE&gt;</Item>
                                    <Item Value='34'>34 (')</Item>
                                    <Item Value='38'>38 (&#x26;)</Item>
                               </ChoiceList>
                           </Parameter>
                           <Parameter Name='Суффикс' Caption='Код символа суффикса' TypeValue='Number' DefaultValue='13'>
                                <ChoiceList>
                                    <Item Value='13'>13 (CR)</Item>
                                </ChoiceList>
                           </Parameter>
                           <Parameter Name='Чуствительность' Caption='Чуствительность' TypeValue='Number' DefaultValue='70'/>
                         </Group>
                      </Page>
                 </Settings>";

        [Fact]
        public void ParametersFromTheDriverXmlAndTheSettings()
        {
            Global.DeviceSettings Sett = Device(1, TypeDevice.enUnitDevice.Kkt_1c);
            Unit Unit = new Unit(Sett, 1);
            // Each Parameter element becomes an entry of UnitParamets under its Name, holding its
            // DefaultValue; the Item elements of the choice lists are not taken as parameters.
            Unit.LoadParametsFromXML(ScanBarCodeXML.Replace("'", "\""));
            Assert.Equal(-1, Unit.UnitParamets["Префикс"]);
            Assert.Equal(13, Unit.UnitParamets["Суффикс"]);
            Assert.Equal(70, (int)Unit.UnitParamets["Чуствительность"]);
            Assert.False(Unit.UnitParamets.ContainsKey("Item"));

            // Values follow TypeValue: String stays text, Boolean gives false, and Number gives
            // 0.5 as a double, while the whole Number defaults above compare equal to ints.
            Unit.LoadParametsFromXML("<Settings><Page><Group><Parameter Name='Порт' TypeValue='String' DefaultValue='COM1'/><Parameter Name='Лог' TypeValue='Boolean' DefaultValue='false'/><Parameter Name='Таймаут' TypeValue='Number' DefaultValue='0.5'/></Group></Page></Settings>");
            Assert.Equal("COM1", Unit.UnitParamets["Порт"]);
            Assert.Equal(false, Unit.UnitParamets["Лог"]);
            Assert.Equal(0.5, Unit.UnitParamets["Таймаут"]);

            // The settings of the device take the type of the driver's parameter.
            Sett.Paramets = new Dictionary<string, string> { { "Суффикс", "10" }, { "Лог", "True" }, { "Таймаут", "1.5" }, { "Порт", "COM3" }, { "UnitPassword", "1" } };
            // Traced: "10" becomes 10, "True" becomes true and "1.5" becomes 1.5, while
            // UnitPassword, absent from the driver XML, stays the string "1".
            Unit.WriteParametsToUnits();
            Assert.Equal(10, Unit.UnitParamets["Суффикс"]);
            Assert.Equal(true, Unit.UnitParamets["Лог"]);
            Assert.Equal(1.5, Unit.UnitParamets["Таймаут"]);
            Assert.Equal("COM3", Unit.UnitParamets["Порт"]);
            Assert.Equal("1", Unit.UnitParamets["UnitPassword"]);
        }

        /// <summary>
        /// RegisterCheck keeps the document it is given instead of printing it, so the test can
        /// read what XReport built; GetDataKKT either fails with an error text or adds session
        /// number 12 to the base data.
        /// </summary>
        class DocumentUnit : Unit
        {
            public DataCommand Document;
            public bool DataFails;
            public DocumentUnit() : base(new Global.DeviceSettings(), 1) { }
            public override void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
            {
                if (DataFails) { Error = "Нет связи"; return; }
                base.GetDataKKT(DataCommand, RezultCommand);
                RezultCommand.SessionNumber = 12;
            }
            public override void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Document = DataCommand; RezultCommand.Status = ExecuteStatus.Ok; }
        }

        [Fact]
        public void BaseXReportPrintsTheRegisterDataAsADocument()
        {
            DocumentUnit Doc = new DocumentUnit();
            Doc.SessionOpen = 2;
            Unit.RezultCommand Rez = new Unit.RezultCommand();
            // With SessionOpen 2 and session 12 from GetDataKKT, the base XReport builds a
            // non-fiscal document, keeps the password "7" and hands it to RegisterCheck; its first
            // line starts with "X-", and one line reads "Смена: 12 открыта".
            Doc.ExecuteCommand(new Unit.DataCommand { Command = "XReport", UnitPassword = "7" }, ref Rez);
            Assert.Equal(Unit.ExecuteStatus.Ok, Rez.Status);
            Assert.False(Doc.Document.IsFiscalCheck);
            Assert.Equal("7", Doc.Document.UnitPassword);
            string[] Lines = Doc.Document.CheckStrings.Select(C => C.PrintText.Text).ToArray();
            Assert.StartsWith("X-", Lines[0]);
            Assert.Contains("Смена: 12 открыта", Lines);

            // A register that cannot be read prints nothing and answers its error.
            Doc = new DocumentUnit { DataFails = true };
            Rez = new Unit.RezultCommand();
            Doc.ExecuteCommand(new Unit.DataCommand { Command = "XReport" }, ref Rez);
            // GetDataKKT sets Error and returns, so RegisterCheck is never reached, Document stays
            // null, and the result carries Status Error with that text.
            Assert.Null(Doc.Document);
            Assert.Equal(Unit.ExecuteStatus.Error, Rez.Status);
            Assert.Equal("Нет связи", Rez.Error);
        }

        [Fact]
        public void TextIsFittedToTheLineWidth()
        {
            // Text within the width is returned as is.
            Assert.Equal("Итого: 100", Unit.GetPrintString("Итого: 100", 32));
            // At width 10, "Молоко" is padded with four spaces to end its line before the next
            // word starts, so the first 25 characters are those 10 plus the 15 of
            // "пастеризованное".
            Assert.Equal("Молоко    пастеризованное", Unit.GetPrintString("Молоко пастеризованное", 10).Substring(0, 25));
            // A word longer than the width is cut into 5-character pieces, the last piece "123"
            // padded to 5, and "конец" fills the next line exactly; null gives an empty string.
            string Long = Unit.GetPrintString("1234567890123 конец", 5);
            Assert.Equal(new[] { "12345", "67890", "123  ", "конец" }, Enumerable.Range(0, 4).Select(i => Long.Substring(i * 5, 5)));
            Assert.Equal("", Unit.GetPrintString(null, 10));
        }

        [Fact]
        public void StartWithoutTheManagerLibrary()
        {
            // Devices 3 to 8 cover each native kind, plus device 5, whose settings have no driver
            // kind; no ManagerDriver.dll is loaded, so isLoad stays false and unit 3 records an
            // error naming it.
            string Url = CoreTests.StartServer(Device(3, TypeDevice.enUnitDevice.Kkt_1c), Device(4, TypeDevice.enUnitDevice.Kkm_1c), new Global.DeviceSettings { NumDevice = 5 },
                Device(6, TypeDevice.enUnitDevice.Different_1c, TypeDevice.enType.ЭлектронныеВесы), Device(7, TypeDevice.enUnitDevice.GateSbRf1c, TypeDevice.enType.ЭквайринговыйТерминал),
                Device(8, TypeDevice.enUnitDevice.ScanBarCode, TypeDevice.enType.СканерШтрихкода));
            Assert.False(Global.DllManger.isLoad);
            Assert.Contains("ManagerDriver.dll", Global.UnitManager.Units[3].Error);

            // Each listed command to a native unit, including GetWeight and PayByPaymentCard on
            // the scales, answers with status Error and an error text naming the library.
            foreach (string Command in new[] { "RegisterCheck 3", "XReport 3", "DeviceTest 3", "RegisterCheck 4", "XReport 4", "GetWeight 6", "PayByPaymentCard 6", "PayByPaymentCard 7", "Settlement 7", "GetBarcode 8" })
            {
                JObject Rez = CoreTests.Post(Url, "{\"Command\":\"" + Command.Split(' ')[0] + "\",\"NumDevice\":" + Command.Split(' ')[1] + "}");
                Assert.Equal((int)Unit.ExecuteStatus.Error, (int)Rez["Status"]);
                Assert.Contains("ManagerDriver.dll", (string)Rez["Error"]);
            }
            // Each kind still gets its own unit class, and device 5 becomes a plain Unit, which
            // answers GetDataKKT with Ok without any library.
            Assert.Equal(new[] { "Kkt_1c", "Kkm_1c", "Unit", "Different_1c", "GateSbRf1c", "ScanBarCode" }, Global.UnitManager.Units.Values.Select(U => U.GetType().Name));
            Assert.Equal((int)Unit.ExecuteStatus.Ok, (int)CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":5}")["Status"]);
        }
    }
}
