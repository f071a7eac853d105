/*
 * Builds and sends one receipt to an Atol fiscal register over a serial port, step by step, within
 * a single open-port session. RegisterCheck first prepares the device: port, init, EGAIS settings,
 * cashier and tax variant. It then opens the receipt and writes header tags, prints text, images
 * and barcodes, and registers each item. Item registration uses one of three command sets, chosen
 * by NewModel and Kkm.FfdVersion. Finally it records payments, closes the receipt, prints copies
 * and reads back counters. Error, Warning, CurImage, ClearCheck and the device mode are shared
 * state that each step reads or resets, so the order of calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Drawing;
using System.IO;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        //Печать чека
        [System.Reflection.Obfuscation(Feature = "virtualization", Exclude = false)]
        public override void RegisterCheck(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            // Clears state left over from the previous command; later steps test Error through
            // IsCommandBad, so a stale message would abort this receipt.
            Error = "";
            CurImage = 0;

            // OpenPort is passed to every IsCommandBad call and checked before each PortClose on
            // early exits. The port is only closed at the end when OpenPort is true.
            bool OpenPort = PortOpen();
            if (IsCommandBad(RezultCommand, null, OpenPort)) { return; }

            // Device initialisation is done lazily on the first receipt; the same IsCommandBad
            // check follows so an init failure stops the receipt.
            if (!IsInit) { ProcessInitDevice(false, false); }
            if (IsCommandBad(RezultCommand, null, OpenPort)) { return; }
            //Надо перезагрузить только атол 15 00
            if (NewModel && Nalogs.Count < 12) { try { ProcessInitDevice(true, false); } catch { } }
            //Устанавливаем параметры ЕГАИС
            if(!WorkEGAIS(ref DataCommand, ref RezultCommand)) { if (OpenPort) { PortClose(); }; return; }
            // For TypeCheck 8 and 9 the result left by WorkEGAIS is overwritten with an empty
            // error and Ok status, and processing continues.
            if (DataCommand.TypeCheck == 8 || DataCommand.TypeCheck == 9) 
            { RezultCommand.Error = ""; RezultCommand.Status = Unit.ExecuteStatus.Ok; }
            //Так как в WorkEGAIS может произойти сброс кассира
            if (DataCommand.IsFiscalCheck) { SetCashier(DataCommand); }
            // Принудительно устанавливаем СНО, если не установлено
            if (NewModel && DataCommand.IsFiscalCheck)
            {
                // Fills a missing tax variant from the device. The value is read in mode 4 from
                // table 2, row 1, field 110 as a one-bit mask, then turned into a bit index.
                if (DataCommand.TaxVariant == "" || DataCommand.TaxVariant == null)
                {
                    // Kkm.TaxVariant is a comma-separated list of allowed variant indexes; its
                    // first entry is the fallback when the device value is not in the list.
                    string[] ts = Kkm.TaxVariant.Split(',');
                    if (!EnterMode(4)) { if (OpenPort) { PortClose(); } new Exception(Error); }
                    // GetValueInTable reads the device setting while still in mode 4, so this must
                    // follow EnterMode(4) and come before EnterMode(0) below.
                    Byte Res = GetValueInTable(2, 1, 110, typeof(byte));
                    if (IsCommandBad(RezultCommand, null, OpenPort, false, "Ошибка установки СНО по умолчанию: ")) { return; }
                    // Leaves programming mode before the registration mode is entered further
                    // down.
                    EnterMode(0);
                    // Converts the single-bit mask to its bit position. For example, Res 0x04
                    // matches i = 2 and becomes 2. If no bit 0..5 matches alone, Res keeps its raw
                    // value.
                    for (int i = 0; i <= 5; i++) { if ((Byte)(0x1 << i) == Res) { Res = (Byte)i; break; } }
                    // Example: with Kkm.TaxVariant "0,2" and Res 2, the variant becomes "2"; with
                    // Res 3 it falls back to "0".
                    if (ts.Contains(Res.ToString())) { DataCommand.TaxVariant = Res.ToString(); }
                    else
                        DataCommand.TaxVariant = ts[0];
                }
            }
            //Вход в режим регистрации
            if (DataCommand.IsFiscalCheck) { EnterMode(1); if (IsCommandBad(RezultCommand, null, OpenPort)) { return; } }
            //Записываем СНО
            if (DataCommand.IsFiscalCheck && NewModel && DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
            {
                // The variant index becomes a bitmask. For example, "2" gives 0x04 and "0" gives
                // 0x01. byte.Parse throws on text that is not a number 0..255.
                byte buf = (byte)(0x1 << byte.Parse(DataCommand.TaxVariant));
                // This first write is never printed (first argument false). The same tag is
                // written again, printable, just before the receipt is closed.
                WriteProp(false, 1055, buf); Error = ""; Warning = ""; //Ошибки в тегах не учитываем.
            }
            // IsBeznal is set only for the correction types 2, 3, 12 and 13. It skips buyer,
            // header and item tags and routes the close through the correction branch.
            bool IsBeznal = false;
            //Открываем чек
            if (DataCommand.IsFiscalCheck)
            {
                // The first byte of the open frame is 0x04 when NotPrint is set and 0x00
                // otherwise; the receipt type byte follows.
                MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)(DataCommand.NotPrint ? 0x04 : 0x00));
                // Maps the incoming TypeCheck to the device receipt type: 0→1, 1→2, 2→7, 3→8,
                // 10→4, 11→5, 12→9, 13→10. Any other value ends the command with an
                // unsupported-command error.
                byte CheckType = 0;
                if (DataCommand.TypeCheck == 0) { CheckType = 1; }//продажа.
                else if (DataCommand.TypeCheck == 1) { CheckType = 2; }//возврат продажи.
                else if (DataCommand.TypeCheck == 2) { if (!NewModel) { Error = "Команда не поддерживается оборудованием"; if (OpenPort) { PortClose(); }; return; } CheckType = 7; IsBeznal = true; }//коррекция
                else if (DataCommand.TypeCheck == 3) { if (!NewModel) { Error = "Команда не поддерживается оборудованием"; if (OpenPort) { PortClose(); }; return; } CheckType = 8; IsBeznal = true; }//возврат коррекции
                else if (DataCommand.TypeCheck == 10) { CheckType = 4; }//аннулирование продажи.	
                else if (DataCommand.TypeCheck == 11) { CheckType = 5; }//аннулирование возврата.
                //BEGIN АГЕНТСКАЯ СХЕМА
                else if (DataCommand.TypeCheck == 12) { if (!NewModel) { Error = "Команда не поддерживается оборудованием"; if (OpenPort) { PortClose(); }; return; } CheckType = 9; IsBeznal = true; } // Продажа коррекции
                else if (DataCommand.TypeCheck == 13) { if (!NewModel) { Error = "Команда не поддерживается оборудованием"; if (OpenPort) { PortClose(); }; return; } CheckType = 10; IsBeznal = true; } // Возврат продажи коррекции
                //END АГЕНТСКАЯ СХЕМА
                else { Error = "Команда не поддерживается оборудованием"; if (OpenPort) { PortClose(); }; return; }
                // The frame is now two bytes: the print flag and the receipt type.
                writerstream.Write(CheckType);
                // Opening uses a 60000 timeout, far longer than the 5000 used for most later
                // commands.
                byte[] result = RunCommand(0x92, stream, true, 0, 60000);
                // If the open fails, the method returns before ClearCheck is set.
                if (IsCommandBad(RezultCommand, result, OpenPort, false, "Не удалось открыть регистрацию чека")) { return; }
                // ClearCheck stays true while a receipt is open on the device and is reset only
                // after a successful close.
                ClearCheck = true;
            }
            //Отправка имени покупателя в ККТ
            if (DataCommand.ClientInfo != null && DataCommand.ClientInfo != "" && !IsBeznal)
            {
                // Tag 1227 is printed unless NotPrint is set. A failure here is turned into a
                // warning with the device error text appended, and the receipt goes on.
                WriteProp(!DataCommand.NotPrint, 1227, DataCommand.ClientInfo);
                if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля ClientInfo; " + Error; Error = ""; }
            }
            //Отправка ИНН покупателя в ККТ
            if (DataCommand.ClientINN != null && DataCommand.ClientINN != "" && !IsBeznal)
            {
                // The INN is padded on the right with spaces to at least 12 characters. For
                // example, a 10-character value gets two trailing spaces; longer values are not
                // cut.
                WriteProp(!DataCommand.NotPrint, 1228, DataCommand.ClientINN.PadRight(12, ' '));
                if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля ClientINN; " + Error; Error = ""; }
            }
            // The cashier is set again right before the header tags, since the calls above may
            // have reset it.
            if (DataCommand.IsFiscalCheck) { SetCashier(DataCommand); } //Так как может произойти сброс кассира
            //Начало документа
            if (DataCommand.IsFiscalCheck && !IsBeznal)
            {
                // Address (1008) and e-mail (1117) are sent only on new models. Unlike the buyer
                // fields, a failure here aborts the receipt.
                if (NewModel && !IsBeznal && DataCommand.ClientAddress != null && DataCommand.ClientAddress != "")
                {
                    WriteProp(!DataCommand.NotPrint, 1008, DataCommand.ClientAddress);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true)) { return; }
                }

                if (NewModel && !IsBeznal && DataCommand.SenderEmail != null && DataCommand.SenderEmail != "")
                {
                    WriteProp(!DataCommand.NotPrint, 1117, DataCommand.SenderEmail);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true)) { return; }
                }

                // Tag 1187 is sent for any model as long as the receipt is fiscal and not a
                // correction.
                if (DataCommand.PlaceMarket != null && DataCommand.PlaceMarket != "")
                {
                    WriteProp(!DataCommand.NotPrint, 1187, DataCommand.PlaceMarket);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true)) { return; }
                }
            }
            //BEGIN АГЕНТСКАЯ СХЕМА
            if (DataCommand.AgentSign.HasValue)
            {
                // AgentSign is a bit index turned into a one-byte mask. For example, AgentSign 3
                // gives 0x08. This block is not gated by IsFiscalCheck or model.
                byte buf = (byte)(1 << DataCommand.AgentSign);
                WriteProp(!DataCommand.NotPrint, 1057, buf);
                if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле AgentSign тег 1057")) { return; }
            }
            // Each non-empty agent field is sent as its own receipt-level tag. Empty or null
            // fields are skipped, and any failure aborts the receipt.
            if (DataCommand.AgentData != null)
            {
                if (!string.IsNullOrEmpty(DataCommand.AgentData.PayingAgentOperation))
                {
                    WriteProp(!DataCommand.NotPrint, 1044, DataCommand.AgentData.PayingAgentOperation);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле PayingAgentOperation тег 1224")) { return; }
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.PayingAgentPhone))
                {
                    WriteProp(!DataCommand.NotPrint, 1073, DataCommand.AgentData.PayingAgentPhone);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле PayingAgentPhone тег 1073")) { return; }
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.ReceivePaymentsOperatorPhone))
                {
                    WriteProp(!DataCommand.NotPrint, 1074, DataCommand.AgentData.ReceivePaymentsOperatorPhone);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле ReceivePaymentsOperatorPhone тег 1074")) { return; }
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorPhone))
                {
                    WriteProp(!DataCommand.NotPrint, 1075, DataCommand.AgentData.MoneyTransferOperatorPhone);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле MoneyTransferOperatorPhone тег 1075")) { return; }
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorName))
                {
                    WriteProp(!DataCommand.NotPrint, 1026, DataCommand.AgentData.MoneyTransferOperatorName);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле MoneyTransferOperatorName тег 1026")) { return; }
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorAddress))
                {
                    WriteProp(!DataCommand.NotPrint, 1005, DataCommand.AgentData.MoneyTransferOperatorAddress);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле MoneyTransferOperatorAddress тег 1005")) { return; }
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorVATIN))
                {
                    // Same 12-character right padding as the buyer INN.
                    WriteProp(!DataCommand.NotPrint, 1016, DataCommand.AgentData.MoneyTransferOperatorVATIN.PadRight(12, ' '));
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле MoneyTransferOperatorVATIN тег 1016")) { return; }
                }
            }
            // Only the purveyor phone is sent at receipt level; name and INN are sent per item
            // further down.
            if (DataCommand.PurveyorData != null)
            {
                if (!string.IsNullOrEmpty(DataCommand.PurveyorData.PurveyorPhone))
                {
                    WriteProp(!DataCommand.NotPrint, 1171, DataCommand.PurveyorData.PurveyorPhone);
                    if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось установить поле PurveyorPhone тег 1171")) { return; }
                }
            }
            //Доп свойства
            int FfdVersion = Kkm.FfdVersion;
            // Sends only the user tags flagged PrintInHeader here; the rest go after the item
            // loop. A tag prints only if both its Print flag and the receipt allow printing.
            if (NewModel && !IsBeznal && DataCommand.IsFiscalCheck && DataCommand.CheckProps != null) { foreach (DataCommand.CheckProp Teg in DataCommand.CheckProps) { if (Teg.PrintInHeader) { WriteProp(Teg.Print && !DataCommand.NotPrint, Teg.Teg, Teg.Prop); if (IsCommandBad(RezultCommand, null, OpenPort, true, "Ошибка передачи тега " + Teg.Teg.ToString() + ": ")) { return; } } } }
            // An unsupported tag 1192 becomes a warning and does not abort. Unlike the buyer
            // fields, the device error text is not appended to Warning.
            if (NewModel && DataCommand.IsFiscalCheck && DataCommand.AdditionalAttribute != null && DataCommand.AdditionalAttribute != "")
            {
                WriteProp(!DataCommand.NotPrint, 1192, DataCommand.AdditionalAttribute);
                if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля AdditionalAttribute; "; Error = ""; }
            }
            //UserAttribute
            if (DataCommand.UserAttribute != null)
            {
                // Builds compound tag 1084 from child tags 1085 (name) and 1086 (value), leaving
                // out empty ones. The compound is written even when both are empty.
                Dictionary<int, dynamic> dr = new Dictionary<int, dynamic>();
                if (!string.IsNullOrEmpty(DataCommand.UserAttribute.Name)) { dr.Add(1085, DataCommand.UserAttribute.Name); }
                if (!string.IsNullOrEmpty(DataCommand.UserAttribute.Value)) { dr.Add(1086, DataCommand.UserAttribute.Value); }
                // WriteArrProp writes the dictionary entries as children of the given parent tag;
                // the same pattern is used for 1174, 1223 and 1224.
                WriteArrProp(!DataCommand.NotPrint, 1084, dr);
                if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось записать дополнительный реквизит пользователя")) { return; }
            }
            //Доп свойства реквизита
            if (NewModel && !IsBeznal && DataCommand.IsFiscalCheck && DataCommand.AdditionalProps != null) { foreach (DataCommand.AdditionalProp Teg in DataCommand.AdditionalProps) { if (Teg.PrintInHeader) { WriteAdditionalProp(Teg.Print && !DataCommand.NotPrint, Teg.NameProp, Teg.Prop); if (IsCommandBad(RezultCommand, null, OpenPort, true, "Ошибка передачи произвольных полей: ")) { return; } } } }
            // Called once after all header tags and before the first item line.
            ComDevice.PostCheck(DataCommand, this, false, false, false);
            //Тело чека
            foreach (DataCommand.CheckString UnitDC in DataCommand.CheckStrings)
            {
                //Печатаем картинку
                if (!DataCommand.NotPrint) { if (UnitDC != null) { if (UnitDC.PrintImage != null) { PrintImage(UnitDC.PrintImage); } } }
                //Печатаем текст
                int Len = Kkm.PrintingWidth;
                // The while(true) wrapper exists only for the retry below. A normal pass hits
                // break, and goto next jumps to the loop end so the whole text is rebuilt and
                // resent.
                while (true)
                {
                    // Prints one text entry as lines of at most Len characters. Each line is sent
                    // with command 0x87 behind an 11-byte header of print, font and intensity
                    // flags. If the device answers with 20 in byte 1 while Len exceeds 48, Len
                    // drops to 48 and the entry restarts from its first line. Len is reset to
                    // Kkm.PrintingWidth for each check string.
                    if (!DataCommand.NotPrint) { if (UnitDC != null) { if (UnitDC.PrintText != null) { string Text = StrToPrnStr(UnitDC.PrintText.Text); Text = Unit.GetPrintString(Text, Len); string Stext = ""; do { if (Text.Length > Len) { Stext = Text.Substring(Len); Text = Text.Substring(0, Len); } else { Stext = ""; } MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); Text = StrToPrnStr(Text); int buf = DataCommand.NotPrint ? 0 : 1; writerstream.Write((byte)0); writerstream.Write((byte)buf); writerstream.Write((byte)UnitDC.PrintText.Font); writerstream.Write((byte)0); writerstream.Write((byte)0); writerstream.Write((byte)UnitDC.PrintText.Intensity); writerstream.Write((byte)buf); writerstream.Write((byte)buf); writerstream.Write((byte)0); writerstream.Write((byte)0); writerstream.Write((byte)0); StringToStream(writerstream, Text); byte[] result = RunCommand(0x87, stream, false, 0, 5000); if (result != null && result.Length >= 2 && result[1] == 20 && Len > 48) { Len = 48; goto next; } if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось напечатать не фискальную строку")) { return; } Text = Stext; } while (Stext != ""); } } }
                    // Reached after all chunks of the entry are printed, or right away when there
                    // is nothing to print.
                    break;
                    next:;
                }
                // Item registration for new models with Kkm.FfdVersion 2 or higher uses a begin
                // command (0xEA), per-item tags, then the register command (0xEB). Lines with zero
                // quantity are not registered.
                if (DataCommand.IsFiscalCheck && NewModel && Kkm.FfdVersion >= 2 && UnitDC != null && UnitDC.Register != null && UnitDC.Register.Quantity != 0)
                {
                    // continue skips the rest of this iteration, including the other branches and
                    // barcode printing for this line.
                    if (IsBeznal) { continue; /* Для коррекции нельзя использовать фискальные строки */ }
                    // Cut is the gap between the rounded quantity×price and the given amount.
                    // Example: quantity 3 × price 10.005 = 30.015, rounded away from zero to
                    // 30.02; with amount 29.00, Cut is 1.02.
                    decimal Cut = Math.Round(UnitDC.Register.Quantity * UnitDC.Register.Price, 2, MidpointRounding.AwayFromZero) - UnitDC.Register.Amount;
                    Cut = Math.Round(Cut, 2, MidpointRounding.AwayFromZero);
                    // Opens registration of one item with the three bytes 0, 1, 0. The item tags
                    // below are accepted only between this command and 0xEB.
                    MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0); writerstream.Write((byte)1); writerstream.Write((byte)0);
                    byte[] result = RunCommand(0xEA, stream, false, 0, 5001);
                    if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось начать регистрацию фискальной строки")) { return; }
                    //Единица измерения
                    if (UnitDC.Register.MeasurementUnit != "")
                    { WriteProp(!DataCommand.NotPrint, 1197, UnitDC.Register.MeasurementUnit); }
                    //Код товара
                    if (UnitDC.Register.GoodCodeData != null) { if (!string.IsNullOrEmpty(UnitDC.Register.GoodCodeData.MarkingCodeBase64)) { WriteProp(!DataCommand.NotPrint, 1162, Convert.FromBase64String(UnitDC.Register.GoodCodeData.MarkingCodeBase64)); } }
                    //BEGIN АГЕНТСКАЯ СХЕМА
                    if (UnitDC.Register.AgentSign.HasValue)
                    {
                        // Same bit-index-to-mask conversion as receipt-level AgentSign, but
                        // written as item tag 1222.
                        byte buf = (byte)(1 << UnitDC.Register.AgentSign);
                        WriteProp(!DataCommand.NotPrint, 1222, buf);
                        if (IsCommandBad(RezultCommand, null, OpenPort, true)) { return; }
                    }
                    if (UnitDC.Register.AgentData != null)
                    {
                        // Per-item agent data goes into compound tag 1223. It uses the same child
                        // tag numbers as the receipt-level fields, and empty values are left out.
                        Dictionary<int, dynamic> dr = new Dictionary<int, dynamic>();
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.PayingAgentOperation)) { dr.Add(1044, UnitDC.Register.AgentData.PayingAgentOperation); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.PayingAgentPhone)) { dr.Add(1073, UnitDC.Register.AgentData.PayingAgentPhone); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.ReceivePaymentsOperatorPhone)) { dr.Add(1074, UnitDC.Register.AgentData.ReceivePaymentsOperatorPhone); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.MoneyTransferOperatorPhone)) { dr.Add(1075, UnitDC.Register.AgentData.MoneyTransferOperatorPhone); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.MoneyTransferOperatorName)) { dr.Add(1026, UnitDC.Register.AgentData.MoneyTransferOperatorName); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.MoneyTransferOperatorAddress)) { dr.Add(1005, UnitDC.Register.AgentData.MoneyTransferOperatorAddress); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.AgentData.MoneyTransferOperatorVATIN)) { dr.Add(1016, UnitDC.Register.AgentData.MoneyTransferOperatorVATIN.PadRight(12, ' ')); }
                        WriteArrProp(!DataCommand.NotPrint, 1223, dr);
                        if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось записать данные поставщика")) { return; }
                    }
                    if (UnitDC.Register.PurveyorData != null)
                    {
                        // Purveyor phone (1171) and name (1225) form compound tag 1224, while the
                        // purveyor INN (1226) is written separately, padded to 12 characters.
                        Dictionary<int, dynamic> dr = new Dictionary<int, dynamic>();
                        if (!string.IsNullOrEmpty(UnitDC.Register.PurveyorData.PurveyorPhone)) { dr.Add(1171, UnitDC.Register.PurveyorData.PurveyorPhone); }
                        if (!string.IsNullOrEmpty(UnitDC.Register.PurveyorData.PurveyorName)) { dr.Add(1225, UnitDC.Register.PurveyorData.PurveyorName); }
                        WriteArrProp(!DataCommand.NotPrint, 1224, dr);
                        if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось записать данные поставщика")) { return; }
                        if (!string.IsNullOrEmpty(UnitDC.Register.PurveyorData.PurveyorVATIN))
                        {
                            WriteProp(!DataCommand.NotPrint, 1226, UnitDC.Register.PurveyorData.PurveyorVATIN.PadRight(12, ' '));
                            if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось записать данные поставщика")) { return; }
                        }
                    }
                    //END АГЕНТСКАЯ СХЕМА
                    if (UnitDC.Register.CountryOfOrigin != null && UnitDC.Register.CountryOfOrigin != "")
                    {
                        // Country of origin, customs declaration, excise and tag 1191 are
                        // optional. Any device failure on them becomes a warning, and the item is
                        // still registered.
                        WriteProp(!DataCommand.NotPrint, 1230, UnitDC.Register.CountryOfOrigin);
                        if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля CountryOfOrigin; "; Error = ""; }
                    }
                    if (UnitDC.Register.CustomsDeclaration != null && UnitDC.Register.CustomsDeclaration != "")
                    {
                        WriteProp(!DataCommand.NotPrint, 1231, UnitDC.Register.CustomsDeclaration);
                        if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля CustomsDeclaration; "; Error = ""; }
                    }
                    if(UnitDC.Register.ExciseAmount.HasValue)
                    {
                        // Excise is sent as an integer of hundredths in 6 bytes, truncated. For
                        // example, 12.345 becomes 1234.
                        WriteProp(!DataCommand.NotPrint, 1229, (int)(UnitDC.Register.ExciseAmount.Value * 100), 6);
                        if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля ExciseAmount; "; Error = ""; }
                    }
                    if (UnitDC.Register.AdditionalAttribute != null && UnitDC.Register.AdditionalAttribute != "")
                    {
                        WriteProp(!DataCommand.NotPrint, 1191, UnitDC.Register.AdditionalAttribute);
                        if (IsCommandBad(RezultCommand, null)) { Warning += "Не поддерживается передача поля AdditionalAttribute в фискальной строке; "; Error = ""; }
                    }
                    // Frame layout: 2, then price×100 in 7 bytes, quantity×1000 in 5 bytes and
                    // amount×100 in 7 bytes. For example, price 12.50 → 1250 and quantity 1.5 →
                    // 1500. The (int) casts truncate extra decimals.
                    stream = new MemoryStream(); writerstream = new BinaryWriter(stream); writerstream.Write((byte)2); IntToStream(writerstream, (int)(UnitDC.Register.Price * 100), 7); IntToStream(writerstream, (int)(UnitDC.Register.Quantity * 1000), 5); IntToStream(writerstream, (int)(UnitDC.Register.Amount * 100), 7);
                    // If the tax rate has no entry in Nalogs, the tax byte is left out of the
                    // frame. A re-init is tried to reload the table, and Error is set to name the
                    // rate.
                    if (Nalogs.ContainsKey((int)UnitDC.Register.Tax)) { writerstream.Write(Nalogs[(int)UnitDC.Register.Tax]); } else { try { ProcessInitDevice(true, false); } catch { }; Error = String.Format("Ставка налога \"{0}\" не запрограммирована в ККМ", UnitDC.Register.Tax); } IntToStream(writerstream, 0, 7);
                    writerstream.Write((byte)UnitDC.Register.Department);
                    // Calculation object and method are each written as one byte. When either is
                    // missing its byte is omitted and Error is set.
                    if (UnitDC.Register.SignCalculationObject.HasValue) IntToStream(writerstream, UnitDC.Register.SignCalculationObject.Value, 1);
                    else Error = "Не указан признак предмета расчета! ККТ работает по ФФД 1.05/1.1 Признак обязателен!!";
                    if (UnitDC.Register.SignMethodCalculation.HasValue) IntToStream(writerstream, UnitDC.Register.SignMethodCalculation.Value, 1);
                    else Error = "Не указан признак способа расчета! ККТ работает по ФФД 1.05/1.1 Признак обязателен!!";
                    // The flag is 0x00 when the computed total is at least the given amount, and
                    // 0x01 when the amount exceeds it.
                    writerstream.Write((byte)(Cut >= 0 ? 0x00 : 0x01));
                    IntToStream(writerstream, 0, 7); writerstream.Write((byte)0); writerstream.Write((byte)0);
                    // The item name is limited to 128 characters in this frame.
                    StringToStream(writerstream, StrToPrnStr(UnitDC.Register.Name), -1, -1, 128);
                    // Reuses the stream and result variables from the 0xEA step for the final
                    // register command.
                    result = RunCommand(0xEB, stream, false, 0, 5001);
                    if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось зарегистрировать фискальную строку")) { return; }
                }
                // Item registration for new models on Kkm.FfdVersion 1 uses a single 0xE6 command
                // that carries name, price, quantity, discount and tax together.
                if (DataCommand.IsFiscalCheck && NewModel && Kkm.FfdVersion == 1 && UnitDC != null && UnitDC.Register != null && UnitDC.Register.Quantity != 0)
                {
                    // Correction receipts cannot contain item lines on this path. The method
                    // returns with Error status directly, without going through IsCommandBad.
                    if (IsBeznal)
                    {
                        Error = "Недопустимо в чеке коррекции фискальные строки!";
                        RezultCommand.Status = ExecuteStatus.Error;
                        return;
                    }
                    decimal Cut = Math.Round(UnitDC.Register.Quantity * UnitDC.Register.Price, 2, MidpointRounding.AwayFromZero) - UnitDC.Register.Amount;
                    Cut = Math.Round(Cut, 2, MidpointRounding.AwayFromZero);
                    MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream);
                    writerstream.Write((byte)2);
                    // Frame layout here: name padded to 64, price×100 in 6 bytes and quantity×1000
                    // in 5 bytes, narrower than the 0xEB frame.
                    StringToStream(writerstream, UnitDC.Register.Name, 64); IntToStream(writerstream, (int)(UnitDC.Register.Price * 100), 6); IntToStream(writerstream, (int)(UnitDC.Register.Quantity * 1000), 5);
                    // Writes a byte 1, the sign flag of Cut, then Cut×100 in 6 bytes. For example,
                    // Cut 1.02 gives flag 0 and value 102.
                    writerstream.Write((byte)1); writerstream.Write((byte)(Cut >= 0 ? 0x00 : 0x01)); IntToStream(writerstream, (int)(Cut * 100), 6);
                    // Same missing-tax handling as the newer path: the tax byte is skipped, a
                    // re-init is tried and Error is set.
                    if (Nalogs.ContainsKey((int)UnitDC.Register.Tax)) { writerstream.Write(Nalogs[(int)UnitDC.Register.Tax]); } else { try { ProcessInitDevice(true, false); } catch { }; Error = String.Format("Ставка налога \"{0}\" не запрограммирована в ККМ", UnitDC.Register.Tax); }
                    writerstream.Write((byte)UnitDC.Register.Department);
                    // The 16-byte barcode field is always present and left blank when EAN13 is
                    // empty or null.
                    if (UnitDC.Register.EAN13 != null && UnitDC.Register.EAN13 != "") { StringToStream(writerstream, UnitDC.Register.EAN13, 16); } else { StringToStream(writerstream, "", 16); }
                    writerstream.Write((byte)0); //Передавать ИД товара в ОИСМ нет необходимости
                    byte[] result = RunCommand(0xE6, stream, false, 0, 5000);
                    if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось зарегистрировать фискальную строку")) { return; }
                }
                // Item registration for older models uses separate commands: optionally print the
                // name (0x4C), register the line (0x52 or 0x57), then apply a discount or markup
                // (0x43).
                if (DataCommand.IsFiscalCheck && !NewModel && UnitDC != null && UnitDC.Register != null && UnitDC.Register.Quantity != 0)
                {
                    if (IsBeznal)
                    {
                        Error = "Недопустимо в чеке коррекции фискальные строки!";
                        RezultCommand.Status = ExecuteStatus.Error;
                        return;
                    }
                    if (!DataCommand.NotPrint)
                    {
                        if (UnitDC.Register.Name != "")
                        {
                            // The name is cut to MaxPrintingWidth for this device.
                            MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); StringToStream(writerstream, UnitDC.Register.Name, MaxPrintingWidth);
                            byte[] result = RunCommand(0x4C, stream, false, 0, 5001);
                            if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось напечатать название товара")) { return; }
                        }
                    }
                    MemoryStream stream2 = new MemoryStream();
                    BinaryWriter writerstream2 = new BinaryWriter(stream2);
                    // The first byte and the command depend on TypeCheck. Sale (0) uses 0x00 and
                    // 0x52 with a trailing department byte; every other type uses 0x02 and 0x57
                    // without it.
                    if (DataCommand.TypeCheck == 0) { writerstream2.Write((byte)0x00); } else { writerstream2.Write((byte)0x02); }
                    // Price×100 and quantity×1000 are both sent in 5 bytes on this path.
                    IntToStream(writerstream2, (int)(UnitDC.Register.Price * 100), 5); IntToStream(writerstream2, (int)(UnitDC.Register.Quantity * 1000), 5);
                    byte[] result2;
                    if (DataCommand.TypeCheck == 0) { writerstream2.Write((byte)UnitDC.Register.Department); result2 = RunCommand(0x52, stream2, false, 0, 5000); }
                    else { result2 = RunCommand(0x57, stream2, false, 0, 5000); }
                    if (IsCommandBad(RezultCommand, result2, OpenPort, true, "Не удалось зарегистрировать фискальную строку")) { return; }
                    // Same Cut formula as above, computed after the line is registered so the
                    // adjustment applies to it.
                    decimal Cut = Math.Round(UnitDC.Register.Quantity * UnitDC.Register.Price, 2, MidpointRounding.AwayFromZero) - UnitDC.Register.Amount;
                    Cut = Math.Round(Cut, 2, MidpointRounding.AwayFromZero);
                    // No adjustment is sent for a zero price or a zero difference.
                    if (UnitDC.Register.Price != 0 && Cut != 0) //Нет смысла в скидке без начала
                    {
                        MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)0x01); writerstream.Write((byte)0x01);
                        // The sign moves into the flag byte so the sent value is always positive.
                        // For example, Cut −0.50 gives flag 0x01 and value 50.
                        if (Cut > 0) { writerstream.Write((byte)0x00); } else//Без округления
                        {
                            writerstream.Write((byte)0x01); Cut = -Cut;
                        }
                        // The adjustment value is sent in hundredths in 5 bytes, truncated.
                        IntToStream(writerstream, (int)(Cut * 100), 5);
                        byte[] result = RunCommand(0x43, stream, false, 0, 5000);
                        if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось зарегистрировать фискальную скидку")) { return; }
                    }
                }
                // A failed barcode print cancels the receipt and closes the port this call opened;
                // the error in Error fails the result.
                if (!DataCommand.NotPrint) { if (UnitDC != null) { if (UnitDC.BarCode != null) { if (UnitDC.BarCode.BarcodeType != "" && !PrintBarCode(UnitDC.BarCode)) { if (Error == "") { Error = "Не удалось напечатать штрих-код"; } IsCommandBad(null, null, OpenPort); return; } } } }
            }
            //Пользовательские поля в подвале
            if (NewModel && !IsBeznal && DataCommand.IsFiscalCheck && DataCommand.CheckProps != null) { foreach (DataCommand.CheckProp Teg in DataCommand.CheckProps) { if (!Teg.PrintInHeader) { WriteProp(Teg.Print && !DataCommand.NotPrint, Teg.Teg, Teg.Prop); if (IsCommandBad(RezultCommand, null, OpenPort, true, "Ошибка передачи тега " + Teg.Teg.ToString() + ": ")) { return; } } } }
            //Доп свойства реквизита
            if (NewModel && !IsBeznal && DataCommand.IsFiscalCheck && DataCommand.AdditionalProps != null) { foreach (DataCommand.AdditionalProp Teg in DataCommand.AdditionalProps) { if (!Teg.PrintInHeader) { WriteAdditionalProp(Teg.Print && !DataCommand.NotPrint, Teg.NameProp, Teg.Prop); if (IsCommandBad(RezultCommand, null, OpenPort, true, "Ошибка передачи произвольных полей: ")) { return; } } } }
            //Перезаписываем СНО
            if (NewModel && DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
            {
                // Rewrites the tax variant right before closing, this time with printing allowed
                // unless NotPrint. This write is not gated by IsFiscalCheck.
                byte buf = (byte)(0x1 << byte.Parse(DataCommand.TaxVariant));
                // Only Error is cleared here; any Warning text is left.
                WriteProp(!DataCommand.NotPrint, 1055, buf); Error = "";//Ошибки в тегах не учитываем.
            }
            //Закрыть чек
            if (DataCommand.IsFiscalCheck)
            {
                // Correction receipts have no item lines, so this branch writes correction details
                // and one summary line before the payments.
                if (IsBeznal)
                {
                    decimal SumBuf;
                    if (Kkm.FfdVersion >= 2)
                    {
                        // Correction type goes to tag 1173 as a byte, and a failure aborts the
                        // close.
                        WriteProp(!DataCommand.NotPrint, 1173, (Byte)DataCommand.CorrectionType); if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось закрыть чек")) { return; }
                        Dictionary<int, dynamic> dr = new Dictionary<int, dynamic>();
                        // Defaults keep compound tag 1174 complete: a fixed base name when none is
                        // given and a single space when the number is missing.
                        string cbn = DataCommand.CorrectionBaseName != null && DataCommand.CorrectionBaseName != "" ? DataCommand.CorrectionBaseName : "Корректировка";
                        dr.Add(1177, cbn);
                        string cbs = DataCommand.CorrectionBaseNumber != null && DataCommand.CorrectionBaseNumber != "" ? DataCommand.CorrectionBaseNumber : " ";
                        dr.Add(1179, cbs);
                        // The base date is sent as whole seconds since the Unix epoch, truncated
                        // to int. A fixed fallback date is used when CorrectionBaseDate is null.
                        int cbd = (int)((DataCommand.CorrectionBaseDate.HasValue ? DataCommand.CorrectionBaseDate.Value : new DateTime(2001, 01, 01)) - new DateTime(1970, 01, 01)).TotalSeconds;
                        dr.Add(1178, cbd);
                        WriteArrProp(!DataCommand.NotPrint, 1174, dr);
                        if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось закрыть чек")) { return; }
                        // Sends the eight tax-sum fields as hundredths, skipping zeros. Cases 7
                        // and 8 reuse tags 1102 and 1106 from cases 1 and 5, so both sums of a
                        // pair are sent under one tag.
                        for (int z = 1; z <= 8; z++)
                        {
                            SumBuf = 0; int Teg = 0;
                            switch (z)
                            {
                                case 1: SumBuf = DataCommand.SumTax18; Teg = 1102; break;
                                case 2: SumBuf = DataCommand.SumTax10; Teg = 1103; break;
                                case 3: SumBuf = DataCommand.SumTax0; Teg = 1104; break;
                                case 4: SumBuf = DataCommand.SumTaxNone; Teg = 1105; break;
                                case 5: SumBuf = DataCommand.SumTax118; Teg = 1106; break;
                                case 6: SumBuf = DataCommand.SumTax110; Teg = 1107; break;
                                case 7: SumBuf = DataCommand.SumTax20; Teg = 1102; break;
                                case 8: SumBuf = DataCommand.SumTax120; Teg = 1106; break;
                            }
                            if (SumBuf != 0) { WriteProp(!DataCommand.NotPrint, Teg, (int)(SumBuf * 100)); if (IsCommandBad(RezultCommand, null, OpenPort, true, "Не удалось закрыть чек")) { return; } }
                        }
                    }
                    SumBuf = 0;
                    if (Kkm.FfdVersion >= 2)
                    {
                        // On FFD 2 and later the summary line uses the receipt Amount; on FFD 1 it
                        // is the sum of all payment fields.
                        SumBuf = DataCommand.Amount;
                    }
                    else
                    {
                        SumBuf = DataCommand.Cash + DataCommand.ElectronicPayment + DataCommand.CashLessType1 + DataCommand.CashLessType2 + DataCommand.CashLessType3 + DataCommand.AdvancePayment + DataCommand.Credit + DataCommand.CashProvision;
                    }
                    MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream);
                    // Summary line: empty name, SumBuf×100 as price in 6 bytes and quantity 1000,
                    // meaning 1.000 under the ×1000 scaling used above.
                    writerstream.Write((byte)2); StringToStream(writerstream, "", 64); IntToStream(writerstream, (int)(SumBuf * 100), 6); IntToStream(writerstream, 1000, 5);
                    writerstream.Write((byte)1); //Секция
                    writerstream.Write((byte)1); IntToStream(writerstream, 0, 6);
                    // Always uses the tax byte stored under key 0 in Nalogs, with a zero discount
                    // flag.
                    writerstream.Write(Nalogs[0]); writerstream.Write((byte)0); //Без скидки
                    StringToStream(writerstream, "", 16); writerstream.Write((byte)0);
                    // Sent with the same 0xE6 command used for item lines on FFD 1.
                    byte[] result = RunCommand(0xE6, stream, false, 0, 5000);
                    if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалось зарегистрировать фискальную строку")) { return; }
                }
            }
            if (DataCommand.IsFiscalCheck)
            {
                // Each non-zero payment is sent with 0x99 as 0x00, a payment-type code and
                // amount×100 in 5 bytes. The type code depends on FfdVersion; for example,
                // CashLessType1 is 6 on FFD 2 and later and 2 before.
                if (DataCommand.ElectronicPayment != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 2 : 2)); IntToStream(writerstream, (int)(DataCommand.ElectronicPayment * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату наличными")) { return; } }
                if (DataCommand.AdvancePayment != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 3 : 2)); IntToStream(writerstream, (int)(DataCommand.AdvancePayment * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату наличными")) { return; } }
                if (DataCommand.Credit != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 4 : 3)); IntToStream(writerstream, (int)(DataCommand.Credit * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату наличными")) { return; } }
                if (DataCommand.CashProvision != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 5 : 5)); IntToStream(writerstream, (int)(DataCommand.CashProvision * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату наличными")) { return; } }
                if (DataCommand.CashLessType1 != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 6 : 2)); IntToStream(writerstream, (int)(DataCommand.CashLessType1 * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату по карте")) { return; } }
                if (DataCommand.CashLessType2 != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 8 : 3)); IntToStream(writerstream, (int)(DataCommand.CashLessType2 * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату кредитом")) { return; } }
                if (DataCommand.CashLessType3 != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)(Kkm.FfdVersion >= 2 ? 9 : 4)); IntToStream(writerstream, (int)(DataCommand.CashLessType3 * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату сертификатом")) { return; } }
                // Cash is always type 1 and is sent last, after all non-cash payments.
                if (DataCommand.Cash != 0) { MemoryStream stream = new MemoryStream(); BinaryWriter writerstream = new BinaryWriter(stream); writerstream.Write((byte)0x00); writerstream.Write((byte)0x01); IntToStream(writerstream, (int)(DataCommand.Cash * 100), 5); byte[] result = RunCommand(0x99, stream, false, 0, 5001); if (IsCommandBad(RezultCommand, result, OpenPort, true, "Не удалась зарегистрировать оплату наличными")) { return; } }
                // The close frame holds 0x00, 0x01 and a zero 5-byte amount. Payments were already
                // registered one by one above.
                MemoryStream stream3 = new MemoryStream();
                BinaryWriter writerstream3 = new BinaryWriter(stream3);
                writerstream3.Write((byte)0x00); writerstream3.Write((byte)0x01); IntToStream(writerstream3, 0, 5);
                byte[] result3 = RunCommand(0x4A, stream3, true, 0, 5000);
                // If the close fails, ClearCheck stays true, marking the receipt as still open.
                if (IsCommandBad(RezultCommand, result3, OpenPort, true, "Не удалось закрыть чек")) { return; }
                ClearCheck = false;
            }
            //Результат выполнения
            RezultCommand.Error = Error;
            // Set before the post-close reads below, whose errors are cleared rather than
            // reported.
            IsNotErrorStatus = true;
            if (!DataCommand.IsFiscalCheck)
            {
                // For non-fiscal output the device is switched to mode 2 and sent 0x73. Its error
                // is dropped, so it cannot fail the command.
                EnterMode(2); byte[] result = RunCommand(0x73, new MemoryStream(), true, 0, 2000); Error = "";
            }
            if (DataCommand.IsFiscalCheck && NewModel)
            {
                // QR link and the receipt number within the session are read only for fiscal
                // receipts on new models, after a successful close.
                RezultCommand.QRCode = GetUrlDoc(true);
                // The number comes from register 53 as a 3-byte int.
                RezultCommand.SessionCheckNumber = GetValueInRegistr(53, 0, 0, typeof(int), 3);
            }
            //Печать копии
            for (int i = DataCommand.NumberCopies; i > 0; i--)
            {
                // Each copy needs mode 3 before 0x95 is sent. Results of the copy commands are not
                // checked.
                EnterMode(3);
                GetMode(); //КОСТЫЛЬ: Без этой команды первый документ не допечатывается полностью!!!
                byte[] result = RunCommand(0x95, new MemoryStream(), true, 0, 1000);
            }
            // After copies the device is returned to mode 1 and any copy error is discarded.
            if (DataCommand.NumberCopies > 0) { EnterMode(1); Error = ""; }
            //Звуковой сигнал
            if (DataCommand.Sound) { byte[] result = RunCommand(0x47, new MemoryStream(), false, 0, 5000); Error = ""; }
            //Снимаем операционный регистр, чтобы не выводило ошибки в данных
            if (DataCommand.IsFiscalCheck) { GetCheckAndSession(RezultCommand, true, true); }
            // The port is closed here only when PortOpen reported true at the start.
            if (OpenPort) { PortClose(); }
            // Every path that reaches this point reports Ok with an empty error. Text collected in
            // Warning is not copied into RezultCommand here.
            RezultCommand.Error = "";
            RezultCommand.Status = ExecuteStatus.Ok;
        }
    }
}
