/*
 * Drives a cash register through a byte command protocol. RegisterCheck turns one DataCommand into
 * a chain of RunCommand calls: it reads the device status and opens a shift when needed, then
 * opens a receipt and sends header attributes, item lines, footer attributes and payment totals
 * before closing it. OpenShift runs only the status check and the shift opening. In both methods
 * the outer loop repeats only when the status reply reports mode 8 or higher, after sending 0x88;
 * every other path leaves the method. After each device call IsCommandBad receives the reply and a
 * failure text and decides whether the method stops, the shared Error and Warning fields gather
 * messages across the steps, and the receipt number, session numbers and QR string are written
 * into the RezultCommand passed in.
 */
using System;
using System.Threading;
using static NordeTo.Unit;

namespace NordeTo
{
    internal partial class StarRus : UnitPort
    {
        /// <summary>
        /// Registers one document from DataCommand. A fiscal receipt needs an open or openable
        /// shift. A non-fiscal document skips the shift, opening and closing commands and ends with
        /// the commands reported as the cut step instead. The outcome goes back through
        /// RezultCommand: Status becomes Ok at the end of the flow, or is left to IsCommandBad when
        /// a step fails and the method returns early.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = false, Feature = "virtualization")]
        public override void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // These locals are reused by every step. Each step builds a fresh MemoryStream and
            // BinaryWriter for its payload, and BufByte holds the reply of the latest RunCommand,
            // which the following IsCommandBad call inspects.
            System.IO.MemoryStream DataStream = null;
            System.IO.BinaryWriter BinaryWriter = null;
            byte[] BufByte = null;

            // Error is shared state that is copied into RezultCommand.Error near the end, so it is
            // cleared to keep text from an earlier call out of this result.
            Error = "";
            // The flag is passed to every IsCommandBad call and guards each PortClose before a
            // return.
            bool IsNotRestartDevice = false;

            // The device is initialised on demand, and IsCommandBad, given no reply buffer, then
            // decides whether the method can go on.
            if (!IsInit)
                ProcessInitDevice(false, false);

            if (IsCommandBad(RezultCommand, null, IsNotRestartDevice))
                return;

            // CancelTries is declared outside the loop so that continue does not reset it; it
            // counts the 0x88 attempts across passes.
            int CancelTries = 0;
            // In the normal case the body runs once. Only the branch for modes 8 and above uses
            // continue.
            while (true)
            {
                // The status is read again on every pass. RezultCommand is not handed to
                // IsCommandBad for this check, unlike in most later steps.
                BufByte = RunCommand(0x11, AccessPassword, new System.IO.MemoryStream(), 40000, 10);
                if (IsCommandBad(null, BufByte, IsNotRestartDevice, false, "Не удалось получить статус ККМ"))
                    return;

                // The mode is the low four bits of reply byte 14: a byte of 0x24 gives mode 4.
                int RegimStat = BufByte[14] & 0x0F;

                // Modes 8 to 15 make the loop send 0x88 and poll the status again, at most 10
                // times; a device that stays in such a mode then refuses the commands below.
                if (RegimStat >= 8 && RegimStat != 255 && CancelTries++ < 10)//если выдался неопределенный статус и регистрация чека уже открыта, то повторить вызов до интервала
                {
                    RunCommand(0x88, AccessPassword, new System.IO.MemoryStream(), 40000, 10);
                    continue;
                }

                // Mode 2 sets SessionOpen to 2, mode 3 sets it to 3, and modes 0 and 4 both set it
                // to 1. Modes 1 and 5 to 7, and modes 8 to 15 once the retries run out, leave
                // SessionOpen as it was.
                if (RegimStat == 2)
                    SessionOpen = 2;
                else if (RegimStat == 3)
                    SessionOpen = 3;
                else if (RegimStat == 4)
                    SessionOpen = 1;
                else if (RegimStat == 0)
                    SessionOpen = 1;

                // WorkEGAIS gets both objects by reference and may replace them. A false result
                // ends the method before any receipt command is sent.
                if(!WorkEGAIS(ref DataCommand, ref RezultCommand))
                {
                    if (IsNotRestartDevice)
                        PortClose();
                    return;
                }

                // For types 8 and 9 the result is marked Ok with an empty error here, before any
                // receipt command; later steps may still change both.
                if (DataCommand.TypeCheck == 8 || DataCommand.TypeCheck == 9)
                {
                    RezultCommand.Error = "";
                    RezultCommand.Status = ExecuteStatus.Ok;
                }

                // A fiscal receipt is refused while SessionOpen is 3. Error code 22 is turned into
                // text by CreateTextError and reported through IsCommandBad with the registration
                // failure message.
                if (DataCommand.IsFiscalCheck && SessionOpen == 3)
                {
                    CreateTextError(22, Error, null);
                    IsCommandBad(RezultCommand, null, IsNotRestartDevice, false, "Не удалось зарегистрировать документ");
                    return;
                }

                // SessionOpen 1, which comes from mode 0 or 4, makes the method open a shift with
                // 0xE0 before the receipt. This call passes 60000 where most calls pass 40000, and
                // ProcessInitDevice runs again afterwards.
                if (DataCommand.IsFiscalCheck && SessionOpen == 1)
                {
                    BufByte = RunCommand(0xE0, AccessPassword, new System.IO.MemoryStream(), 60000, 10);
                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, false, "Не удалось открыть смену"))
                        return;

                    ProcessInitDevice(false, false);
                }

                // SetCashier runs before the table writes below, and a false result ends the
                // method without any further check.
                if (!SetCashier(DataCommand))
                    return;

                if (!String.IsNullOrEmpty(DataCommand.CashierName))
                {
                    // The cashier name goes to table 2, row NumLineCashier, field 2, and the
                    // taxpayer number goes to field 3 of the same row. Each is skipped when empty
                    // and checked through IsCommandBad without a reply buffer.
                    SetValueInTable(2, NumLineCashier, 2, DataCommand.CashierName, 0);
                    if (IsCommandBad(RezultCommand, null, IsNotRestartDevice, true, "Не удалось установить кассира"))
                        return;
                }

                if (!String.IsNullOrEmpty(DataCommand.CashierVATIN))
                {
                    SetValueInTable(2, NumLineCashier, 3, DataCommand.CashierVATIN, 0);
                    if (IsCommandBad(RezultCommand, null, IsNotRestartDevice, true, "Не удалось установить ИНН кассира"))
                        return;
                }

                // IsCorrection is set inside the opening loop and steers the rest of the method.
                // Corrections skip the CheckProps and AdditionalProps passes, the item lines and
                // the 0x8E close, and use the 0xAA37 to 0xAA3B sequence instead.
                bool IsCorrection = false;

                // Opening is tried up to 20 times, with a 200 ms pause after each try. The loop
                // stops early once no reply came or its code is not 0x50, which is treated as the
                // retryable answer. Correction types only set IsCorrection and never send 0x8D, so
                // for them the loop just sleeps 20 times, about 4 s in total.
                if (DataCommand.IsFiscalCheck)
                {
                    for (int i = 0; i < 20; i++)
                    {
                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);

                        // The receipt type byte for 0x8D is 0 for type 0, 2 for type 1, 1 for type
                        // 10 and 3 for type 11. Types 2, 3, 12 and 13 are corrections, and any
                        // other fiscal type, 8 and 9 included, ends the method with the
                        // unsupported-command error.
                        if (DataCommand.TypeCheck == 0)
                            BinaryWriter.Write((byte)0);
                        else if (DataCommand.TypeCheck == 1)
                            BinaryWriter.Write((byte)2);
                        else if (DataCommand.TypeCheck == 10)
                            BinaryWriter.Write((byte)1);
                        else if (DataCommand.TypeCheck == 11)
                            BinaryWriter.Write((byte)3);
                        else if (DataCommand.TypeCheck == 2)
                            IsCorrection = true;
                        else if (DataCommand.TypeCheck == 3)
                            IsCorrection = true;
                        else if (DataCommand.TypeCheck == 12)
                            IsCorrection = true;
                        else if (DataCommand.TypeCheck == 13)
                            IsCorrection = true;
                        else
                        {
                            Error = "Команда не поддерживается оборудованием";
                            if (IsNotRestartDevice)
                                PortClose();
                            return;
                        }

                        if (!IsCorrection)
                        {
                            BufByte = RunCommand(0x8D, AccessPassword, DataStream, 40000, 10);

                            if (BufByte.Length < 2 || BufByte[1] != 0x50)
                                break;
                        }

                        Thread.Sleep(200);
                    }

                    // BufByte still holds the last 0x8D reply, so a reply that is still 0x50 after
                    // 20 tries reaches IsCommandBad as it stands.
                    if (!IsCorrection && IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, false, "Не удалось открыть регистрацию чека"))
                        return;
                }

                // The customer address goes out through 0x90 as a one-byte id of 10 followed by
                // the string. Command 0x90 carries the receipt-level attributes below, while 0x91
                // carries the per-line ones.
                if (DataCommand.IsFiscalCheck && (!String.IsNullOrEmpty(DataCommand.ClientAddress)))
                {
                    DataStream = new System.IO.MemoryStream();
                    BinaryWriter = new System.IO.BinaryWriter(DataStream);
                    NumberToStream(BinaryWriter, 10, 1);
                    StringToStream(BinaryWriter, DataCommand.ClientAddress, DataCommand.ClientAddress.Length, 32);
                    BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);
                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить адрес покупателя"))
                        return;
                }

                // The sender email uses the same 0x90 layout with id 11.
                if (DataCommand.IsFiscalCheck && (!String.IsNullOrEmpty(DataCommand.SenderEmail)))
                {
                    DataStream = new System.IO.MemoryStream();
                    BinaryWriter = new System.IO.BinaryWriter(DataStream);
                    NumberToStream(BinaryWriter, 11, 1);
                    StringToStream(BinaryWriter, DataCommand.SenderEmail, DataCommand.SenderEmail.Length, 32);
                    BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);
                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить адрес отправителя"))
                        return;
                }

                // Header pass over CheckProps: only entries with PrintInHeader are sent here, and
                // the rest go out in the matching pass after the item lines.
                if (!IsCorrection && DataCommand.IsFiscalCheck && DataCommand.CheckProps != null)
                    foreach (var CurProps in DataCommand.CheckProps)
                        if (CurProps.PrintInHeader)
                        {
                            byte AttributeId = 255;
                            string prop = CurProps.Prop;
                            // Teg is translated to a device attribute id. Tags that are not listed
                            // keep the 255 marker and are skipped without any warning, and tags
                            // 1044 and 1045 both map to id 1.
                            switch (CurProps.Teg)
                            {
                                case 1026:
                                    AttributeId = 5;
                                    break;
                                case 1074:
                                    AttributeId = 3;
                                    break;
                                case 1075:
                                    AttributeId = 0;
                                    break;
                                case 1005:
                                    AttributeId = 6;
                                    break;
                                case 1016:
                                    AttributeId = 7;
                                    break;
                                case 1119:
                                    AttributeId = 4;
                                    break;
                                case 1044:
                                    AttributeId = 1;
                                    break;
                                case 1045:
                                    AttributeId = 1;
                                    break;

                            }
                            if (AttributeId != 255)
                            {
                                DataStream = new System.IO.MemoryStream();
                                BinaryWriter = new System.IO.BinaryWriter(DataStream);
                                NumberToStream(BinaryWriter, AttributeId, 1);
                                StringToStream(BinaryWriter, prop, prop.Length, 32);
                                BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);
                                if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить дополнительный параметр чека"))
                                    return;
                            }
                        }

                // ClientInfo and ClientINN are never sent; each non-empty one only appends a note
                // to Warning and the document goes on.
                if (!String.IsNullOrEmpty(DataCommand.ClientInfo))
                    Warning += "Не поддерживается передача поля ClientInfo; ";

                if (!String.IsNullOrEmpty(DataCommand.ClientINN))
                    Warning += "Не поддерживается передача поля ClientINN; ";

                // AdditionalAttribute is sent as id 9 whether or not the document is fiscal,
                // unlike the address and email above.
                if (!String.IsNullOrEmpty(DataCommand.AdditionalAttribute))
                {
                    DataStream = new System.IO.MemoryStream();
                    BinaryWriter = new System.IO.BinaryWriter(DataStream);
                    NumberToStream(BinaryWriter, 9, 1);
                    StringToStream(BinaryWriter, DataCommand.AdditionalAttribute, DataCommand.AdditionalAttribute.Length, 32);
                    BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);

                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить параметр AdditionalAttribute"))
                        return;
                }

                // UserAttribute uses id 18 with its name and value joined by byte 30, the record
                // separator. Like AdditionalAttribute it is sent without an IsFiscalCheck test.
                if (DataCommand.UserAttribute != null)
                {
                    DataStream = new System.IO.MemoryStream();
                    BinaryWriter = new System.IO.BinaryWriter(DataStream);
                    NumberToStream(BinaryWriter, 18, 1);
                    StringToStream(BinaryWriter, DataCommand.UserAttribute.Name, DataCommand.UserAttribute.Name.Length, 32);
                    BinaryWriter.Write((byte)(30));
                    StringToStream(BinaryWriter, DataCommand.UserAttribute.Value, DataCommand.UserAttribute.Value.Length, 32);
                    BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);

                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить параметр UserAttribute"))
                        return;
                }

                // Header AdditionalProps use the same id 18 name, separator and value layout,
                // while the footer pass after the item lines uses id 12.
                if (!IsCorrection && DataCommand.IsFiscalCheck && DataCommand.AdditionalProps != null)
                    foreach (var CurProps in DataCommand.AdditionalProps)
                        if (CurProps.PrintInHeader)
                        {
                            DataStream = new System.IO.MemoryStream();
                            BinaryWriter = new System.IO.BinaryWriter(DataStream);
                            NumberToStream(BinaryWriter, 18, 1);
                            StringToStream(BinaryWriter, CurProps.NameProp, CurProps.NameProp.Length, 32);
                            BinaryWriter.Write((byte)(30));
                            StringToStream(BinaryWriter, CurProps.Prop, CurProps.Prop.Length, 32);
                            BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);
                            if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить дополнительный параметр чека"))
                                return;
                        }

                // PostCheck runs once, after the receipt-level header data and before the first
                // item line.
                ComDevice.PostCheck(DataCommand, this, false, false, false);

                // An element is a fiscal line when the document is fiscal, Register is set and
                // Quantity is non-zero. A barcode is handled separately at the end of the body, so
                // one element can carry both.
                foreach (DataCommand.CheckString Element in DataCommand.CheckStrings)
                {
                    if (DataCommand.IsFiscalCheck && Element != null && Element.Register != null && Element.Register.Quantity != 0)
                    {
                        // For a correction this continue also skips the barcode printing at the
                        // end of the body for this element.
                        if (IsCorrection)
                            continue;
                        //FiscalString
                        foreach (DataCommand.Register DR in SplitRegisterString(Element))
                        {
                            DataStream = new System.IO.MemoryStream();
                            BinaryWriter = new System.IO.BinaryWriter(DataStream);

                            // Only types 0, 1, 10 and 11 reach this point, because other fiscal
                            // types returned in the opening loop or are corrections that continue
                            // above.
                            byte CommandSale = 0x00;
                            if (DataCommand.TypeCheck == 0)
                                CommandSale = 0x80;
                            else if (DataCommand.TypeCheck == 1)
                                CommandSale = 0x82;
                            else if (DataCommand.TypeCheck == 10)
                                CommandSale = 0x81;
                            else if (DataCommand.TypeCheck == 11)
                                CommandSale = 0x83;

                            // Quantity is sent in thousandths and price in hundredths, 5 bytes
                            // each: 2.5 units at 150.00 give 2500 and 15000. The long cast drops
                            // any smaller fraction.
                            NumberToStream(BinaryWriter, (long)(DR.Quantity * 1000), 5);
                            NumberToStream(BinaryWriter, (long)(DR.Price * 100), 5);
                            // The calculation method sign defaults to 1 when it is not given.
                            if (Element.Register.SignMethodCalculation != null)
                                BinaryWriter.Write((byte)(int)Element.Register.SignMethodCalculation);
                            else
                                BinaryWriter.Write((byte)(1));
                            // When the tax rate is not in Nalogs, the line is not sent: the receipt
                            // is cancelled and the error names the rate.
                            if (Nalogs.ContainsKey((int)Element.Register.Tax))
                                BinaryWriter.Write(Nalogs[(int)Element.Register.Tax]);
                                    else
                            {
                                Error = String.Format("Ставка налога \"{0}\" не запрограммирована в ККМ", Element.Register.Tax);
                                IsCommandBad(RezultCommand, null, IsNotRestartDevice, true, "Не удалось зарегистрировать фискальную строку");
                                return;
                            }
                            BinaryWriter.Write((byte)0x00);
                            BinaryWriter.Write((byte)0x00);
                            BinaryWriter.Write((byte)0x00);
                            string Str = Element.Register.Name;
                            // Names longer than 200 characters keep only their first 200, so a
                            // 250-character name loses its last 50.
                            if (Str.Length > 200)
                                Str = Str.Substring(0, 200);  // согласно схеме FN
                            StringToStream(BinaryWriter, Str, Str.Length, 0);
                            BufByte = RunCommand(CommandSale, AccessPassword, DataStream, 40000, 10);
                            if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось зарегистрировать фискальную строку"))
                                return;

                            DataStream = new System.IO.MemoryStream();
                            BinaryWriter = new System.IO.BinaryWriter(DataStream);
                            BinaryWriter.Write((byte)5); //номер реквизита - Признак предмета расчета
                            if (Element.Register.SignCalculationObject != null)
                                BinaryWriter.Write((byte)(int)Element.Register.SignCalculationObject);
                            else
                                BinaryWriter.Write((byte)(1));

                            // This step never stops the method: the return value of IsCommandBad
                            // is ignored and Error is cleared, so a rejected subject sign still
                            // lets the line go on.
                            BufByte = RunCommand(0x91, AccessPassword, DataStream, 40000, 10);
                            IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось передать Признак предмета расчета");
                            Error = "";
                            //Фискальная печать ставки налога при работе с касссой под протоколом 2.0 не требуется

                            //Печать строки скидки
                            if (DR.StSkidka != "" & DataCommand.NotPrint == false)
                            {
                                string value = (DR.Skidka).ToString();
                                value = "Скидка:".PadRight(Kkm.PrintingWidth - value.Length) + (value);

                                DataStream = new System.IO.MemoryStream();
                                BinaryWriter = new System.IO.BinaryWriter(DataStream);

                                // The discount goes through 0x91 as id 4, with the word as its
                                // name and the padded line as its value.
                                BinaryWriter.Write((byte)4);
                                StringToStream(BinaryWriter, "Скидка", "Скидка".Length, 32);
                                BinaryWriter.Write((byte)(30));   //Разделитель записи
                                StringToStream(BinaryWriter, value, value.Length, 32);
                                BufByte = RunCommand(0x91, AccessPassword, DataStream, 40000, 10);
                                if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось напечатать не фискальную строку"))
                                    return;
                            }

                            // The marking code is Base64-decoded and sent after a zero byte,
                            // padded with zeros to 32 bytes, so a 20-byte code gets 12 zero bytes.
                            // A longer code is written in full without padding, and text that is
                            // not valid Base64 throws FormatException, which nothing here catches.
                            if (Element.Register.GoodCodeData != null)
                            {
                                DataStream = new System.IO.MemoryStream();
                                BinaryWriter = new System.IO.BinaryWriter(DataStream);
                                BinaryWriter.Write((byte)0);
                                byte[] Cod = Convert.FromBase64String(Element.Register.GoodCodeData.MarkingCodeBase64);
                                BinaryWriter.Write(Cod);
                                for (int i = Cod.Length; i < 32; i++)
                                    BinaryWriter.Write((byte)0);
                                BufByte = RunCommand(0x91, AccessPassword, DataStream, 40000, 10);
                                if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось указать Код товарной номенклатуры"))
                                    return;
                            }
                        }

                        // These three fields are not sent; each one that is set adds a note to
                        // Warning, once per element.
                        if (Element.Register.CountryOfOrigin != null && Element.Register.CountryOfOrigin != "")
                            Warning += "Не поддерживается передача поля CountryOfOrigin; ";

                        if (Element.Register.CustomsDeclaration != null && Element.Register.CustomsDeclaration != "")
                            Warning += "Не поддерживается передача поля CustomsDeclaration; ";

                        if (Element.Register.ExciseAmount != null)
                            Warning += "Не поддерживается передача поля ExciseAmount; ";

                        // The line-level AdditionalAttribute goes through 0x91 as id 2 after all
                        // split registers, so it follows the last register sent for this element.
                        if (Element.Register.AdditionalAttribute != null && Element.Register.AdditionalAttribute != "")
                        {
                            DataStream = new System.IO.MemoryStream();
                            BinaryWriter = new System.IO.BinaryWriter(DataStream);
                            NumberToStream(BinaryWriter, 2, 1);
                            StringToStream(BinaryWriter, Element.Register.AdditionalAttribute, Element.Register.AdditionalAttribute.Length, 32);
                            BufByte = RunCommand(0x91, AccessPassword, DataStream, 40000, 10);

                            if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить параметр AdditionalAttribute для предмета расчета"))
                                return;
                        }
                    }

                    // A barcode prints for any element whose BarCode is set with a non-empty
                    // BarcodeType while NotPrint is off, non-fiscal documents included. A false
                    // result from PrintBarCode ends the method.
                    if (!DataCommand.NotPrint && Element != null && Element.BarCode != null && Element.BarCode.BarcodeType != "")
                        if (!PrintBarCode(Element.BarCode))
                            return;
                }

                // Footer pass over CheckProps: it uses the same tag mapping as the header pass,
                // for the entries without PrintInHeader.
                if (!IsCorrection && DataCommand.IsFiscalCheck && DataCommand.CheckProps != null)
                    foreach (var CurProps in DataCommand.CheckProps)
                        if (!CurProps.PrintInHeader)
                        {
                            byte AttributeId = 255;
                            string prop = CurProps.Prop;
                            switch (CurProps.Teg)
                            {
                                case 1026:
                                    AttributeId = 5;
                                    break;
                                case 1074:
                                    AttributeId = 3;
                                    break;
                                case 1075:
                                    AttributeId = 0;
                                    break;
                                case 1005:
                                    AttributeId = 6;
                                    break;
                                case 1016:
                                    AttributeId = 7;
                                    break;
                                case 1119:
                                    AttributeId = 4;
                                    break;
                                case 1044:
                                    AttributeId = 1;
                                    break;
                                case 1045:
                                    AttributeId = 1;
                                    break;

                            }
                            if (AttributeId != 255)
                            {
                                DataStream = new System.IO.MemoryStream();
                                BinaryWriter = new System.IO.BinaryWriter(DataStream);
                                NumberToStream(BinaryWriter, AttributeId, 1);
                                StringToStream(BinaryWriter, prop, prop.Length, 32);
                                BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);
                                if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить дополнительный параметр чека"))
                                    return;
                            }
                        }

                // Footer AdditionalProps use id 12, not the id 18 of the header pass.
                if (!IsCorrection && DataCommand.IsFiscalCheck && DataCommand.AdditionalProps != null)
                    foreach (var CurProps in DataCommand.AdditionalProps)
                        if (!CurProps.PrintInHeader)
                        {
                            DataStream = new System.IO.MemoryStream();
                            BinaryWriter = new System.IO.BinaryWriter(DataStream);
                            NumberToStream(BinaryWriter, 12, 1);
                            StringToStream(BinaryWriter, CurProps.NameProp, CurProps.NameProp.Length, 32);
                            BinaryWriter.Write((byte)(30));
                            StringToStream(BinaryWriter, CurProps.Prop, CurProps.Prop.Length, 32);
                            BufByte = RunCommand(0x90, AccessPassword, DataStream, 40000, 10);
                            if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось установить дополнительный параметр чека"))
                                return;
                        }

                //Итог если чек фискальный
                //-----------------------------------------------------------

                byte TaxType = 0;

                // TaxType is a single-bit mask chosen by the tax system number, so a TaxVariant of
                // "2" gives 1 << 2 = 4. Without a TaxVariant the break uses only the first entry
                // of Kkm.TaxVariant, so "0,2" gives 1.
                if (DataCommand.IsFiscalCheck)
                {
                    if (DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
                        TaxType = (byte)(1 << byte.Parse(DataCommand.TaxVariant));
                    else
                    {
                        foreach (string Nal in Kkm.TaxVariant.Split(new char[] { ',' }))
                        {
                            TaxType += (byte)(1 << Int32.Parse(Nal));
                            break;
                        }
                    }
                }

                // A receipt-level AgentSign sends its agent and supplier data once. Otherwise each
                // fiscal line that has its own AgentSign sends its data, and the sign of the last
                // such line is the one written into the closing command.
                if (DataCommand.IsFiscalCheck && !IsCorrection)
                {
                    int? AgentParams = null;
                    if (DataCommand.AgentSign != null)
                    {
                        AgentParams = DataCommand.AgentSign;
                        if (!SetAgentData(DataCommand.AgentData, IsNotRestartDevice))
                            return;
                        if (!SetPurveyorData(DataCommand.PurveyorData, IsNotRestartDevice))
                            return;
                    }

                    foreach (DataCommand.CheckString Element in DataCommand.CheckStrings)
                    {
                        if (DataCommand.IsFiscalCheck && Element != null && Element.Register != null && Element.Register.Quantity != 0)
                        {
                            if (Element.Register.AgentSign != null && DataCommand.AgentSign == null)
                            {
                                AgentParams = Element.Register.AgentSign;
                                if (!SetAgentData(Element.Register.AgentData, IsNotRestartDevice))
                                    return;
                                if (!SetPurveyorData(Element.Register.PurveyorData, IsNotRestartDevice))
                                    return;
                            }
                        }
                    }                   

                    // The 0x8E payload is seven 5-byte sums in hundredths: cash, first cashless
                    // plus electronic payment, second cashless, third cashless, advance, credit
                    // and provision. The tax mask and the agent byte follow, and the agent byte is
                    // 0 when there is no sign. For example, cash of 100.50 is sent as 10050.
                    DataStream = new System.IO.MemoryStream();
                    BinaryWriter = new System.IO.BinaryWriter(DataStream);
                    NumberToStream(BinaryWriter, DataCommand.Cash * 100, 5);
                    NumberToStream(BinaryWriter, (DataCommand.CashLessType1 + DataCommand.ElectronicPayment) * 100, 5);
                    NumberToStream(BinaryWriter, DataCommand.CashLessType2 * 100, 5);
                    NumberToStream(BinaryWriter, DataCommand.CashLessType3 * 100, 5);
                    NumberToStream(BinaryWriter, DataCommand.AdvancePayment * 100, 5);
                    NumberToStream(BinaryWriter, DataCommand.Credit * 100, 5);
                    NumberToStream(BinaryWriter, DataCommand.CashProvision * 100, 5);
                    BinaryWriter.Write(TaxType);
                    BinaryWriter.Write((byte)(AgentParams != null ? AgentParams : 0));

                    BufByte = RunCommand(0x8E, AccessPassword, DataStream, 40000, 10);
                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось закрыть чек"))
                        return;

                    // The receipt number is read as 4 bytes from offset 2 of the close reply.
                    RezultCommand.CheckNumber = (int)NumberFromStream(BufByte, 2, 4);
                }
                else if (DataCommand.IsFiscalCheck)
                {
                    if (IsCorrection)
                    {
                        // Corrections are closed with the two-byte commands 0xAA37 to 0xAA3B in
                        // order: correction type, base document name, base document number, base
                        // date, then totals. Each failure stops the method with the same
                        // close-failure text.
                        BufByte = RunCommand(0xAA37, AccessPassword, new System.IO.MemoryStream(new[] { (byte)DataCommand.CorrectionType }), 40000, 10);
                        if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось закрыть чек"))
                            return;

                        // Empty values are replaced so that each command carries data: the name
                        // becomes the default word and the number becomes a single space.
                        string name = DataCommand.CorrectionBaseName != null && DataCommand.CorrectionBaseName != "" ? DataCommand.CorrectionBaseName : "Корректировка";
                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);
                        StringToStream(BinaryWriter, name, name.Length, 32);
                        BufByte = RunCommand(0xAA38, AccessPassword, DataStream, 40000, 10);
                        if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось закрыть чек"))
                            return;

                        string id = DataCommand.CorrectionBaseNumber != null && DataCommand.CorrectionBaseNumber != "" ? DataCommand.CorrectionBaseNumber : " ";
                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);
                        StringToStream(BinaryWriter, id, id.Length, 32);
                        BufByte = RunCommand(0xAA39, AccessPassword, DataStream, 40000, 10);
                        if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось закрыть чек"))
                            return;

                        // The date goes out as three bytes: day, month, and year minus 2000. The
                        // default date is therefore sent as 1, 1, 1.
                        DateTime date = DataCommand.CorrectionBaseDate != null ? (DateTime)DataCommand.CorrectionBaseDate : new DateTime(2001, 1, 1);  // если дата не указана, то пишем любую
                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);
                        BinaryWriter.Write(new[] { (byte)date.Day, (byte)date.Month, (byte)(date.Year - 2000) });
                        BufByte = RunCommand(0xAA3A, AccessPassword, DataStream, 40000, 10);
                        if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось закрыть чек"))
                            return;

                        // Correction totals differ from 0x8E in two ways. All cashless kinds and
                        // electronic payment are summed into one field, and the five sums are
                        // followed by the tax mask and a corrected-type byte, which is 0 for types
                        // 2 and 13 and 1 for types 3 and 12.
                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);
                        NumberToStream(BinaryWriter, (long)(DataCommand.Cash * 100), 5);
                        NumberToStream(BinaryWriter, (long)((DataCommand.ElectronicPayment + DataCommand.CashLessType1 + DataCommand.CashLessType2 + DataCommand.CashLessType3) * 100), 5);
                        NumberToStream(BinaryWriter, (long)(DataCommand.AdvancePayment * 100), 5);
                        NumberToStream(BinaryWriter, (long)(DataCommand.Credit * 100), 5);
                        NumberToStream(BinaryWriter, (long)(DataCommand.CashProvision * 100), 5);
                        BinaryWriter.Write(TaxType);
                        //тип корректируемого чека
                        if (DataCommand.TypeCheck == 2) //приход
                            BinaryWriter.Write((byte)0);
                        else if (DataCommand.TypeCheck == 3) //расход
                            BinaryWriter.Write((byte)1);
                        else if (DataCommand.TypeCheck == 12) //возврат прихода
                            BinaryWriter.Write((byte)1);
                        else if (DataCommand.TypeCheck == 13) //возврат расхода
                            BinaryWriter.Write((byte)0);

                        // Six tax sums follow in hundredths. Rates 18 and 20 share the first field
                        // and 118 and 120 share the fifth, so a SumTax18 of 0 with a SumTax20 of
                        // 12.00 gives 1200.
                        NumberToStream(BinaryWriter, (DataCommand.SumTax18 + DataCommand.SumTax20) * 100, 5);
                        NumberToStream(BinaryWriter, (DataCommand.SumTax10) * 100, 5);
                        NumberToStream(BinaryWriter, (DataCommand.SumTax0) * 100, 5);
                        NumberToStream(BinaryWriter, (DataCommand.SumTaxNone) * 100, 5);
                        NumberToStream(BinaryWriter, (DataCommand.SumTax118 + DataCommand.SumTax120) * 100, 5);
                        NumberToStream(BinaryWriter, (DataCommand.SumTax110) * 100, 5);

                        BufByte = RunCommand(0xAA3B, AccessPassword, DataStream, 40000, 10);
                        if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Не удалось закрыть чек"))
                            return;

                        // For the 0xAA3B reply the receipt number is read one byte further in than
                        // for 0x8E, at offset 3.
                        RezultCommand.CheckNumber = (int)NumberFromStream(BufByte, 3, 4);
                    }
                }
                //--------------------------------------------------------
                RezultCommand.Error = Error;
                IsNotErrorStatus = true;
                // A non-fiscal document ends with 0x29 carrying bytes 2 and 5, then 0x25 carrying
                // byte 1, and both report the cut error on failure. Then comes 0x52 with 5000 as
                // its limit, whose reply is not checked before Error is cleared.
                if (!DataCommand.IsFiscalCheck)
                {
                    DataStream = new System.IO.MemoryStream();

                    BinaryWriter = new System.IO.BinaryWriter(DataStream);
                    BinaryWriter.Write((byte)2);
                    BinaryWriter.Write((byte)5);
                    BufByte = RunCommand(0x29, AccessPassword, DataStream, 40000, 10);
                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Ошибка команды отрезка чека"))
                        return;

                    BufByte = RunCommand(0x25, AccessPassword, new System.IO.MemoryStream(new byte[] { 1 }), 5000, 10);
                    if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, true, "Ошибка команды отрезка чека"))
                        return;

                    BufByte = RunCommand(0x52, AccessPassword, new System.IO.MemoryStream(), 5000, 10);
                    Error = "";
                }

                // After a fiscal document the QR string comes from GetUrlDoc. Then two 0xAA16
                // requests, carrying the 4-byte values 1038 and 1042, fill SessionNumber and
                // SessionCheckNumber from offset 3 of each reply.
                if (DataCommand.IsFiscalCheck)
                {
                    RezultCommand.QRCode = GetUrlDoc(true);

                    // A failed request only leaves its field unset, while an exception replaces
                    // the QR string with an error text and the document is still reported Ok.
                    try
                    {
                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);
                        NumberToStream(BinaryWriter, 1038, 4);
                        BufByte = RunCommand(0xAA16, AccessPassword, DataStream, 40000, 10);
                        if (!IsCommandBad(null, BufByte, false, false))
                            RezultCommand.SessionNumber = (int)NumberFromStream(BufByte, 3, 4);

                        DataStream = new System.IO.MemoryStream();
                        BinaryWriter = new System.IO.BinaryWriter(DataStream);
                        NumberToStream(BinaryWriter, 1042, 4);
                        BufByte = RunCommand(0xAA16, AccessPassword, DataStream, 40000, 10);
                        if (!IsCommandBad(null, BufByte, false, false))
                            RezultCommand.SessionCheckNumber = (int)NumberFromStream(BufByte, 3, 4);
                    }
                    catch (Exception)
                    {
                        RezultCommand.QRCode = "Ошибка чтения реквизитов документа ";
                    }
                }
                // RezultCommand.Error was copied earlier, so clearing Error here keeps text from
                // the reading steps out of the shared state without changing the result.
                Error = "";
                if (IsNotRestartDevice)
                    PortClose();
                RezultCommand.Status = ExecuteStatus.Ok;

                return;
            }
        }

        // Открытие смены
        public override void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // Opening a shift repeats the entry of RegisterCheck: clear Error, initialise on
            // demand, then read the status in a loop that sends 0x88 for modes 8 and above up to
            // 10 times.
            Error = "";
            bool IsNotRestartDevice = false;

            if (!IsInit)
                ProcessInitDevice(false, false);

            if (IsCommandBad(RezultCommand, null, IsNotRestartDevice))
                return;

            int CancelTries = 0;
            while (true)
            {
                //проверка статуса перед открытием смены
                byte[] BufByte = RunCommand(0x11, AccessPassword, new System.IO.MemoryStream(), 40000, 10);
                if (IsCommandBad(null, BufByte, IsNotRestartDevice, false, "Не удалось получить статус ККМ"))
                    return;

                int RegimStat = BufByte[14] & 0x0F;

                if (RegimStat >= 8 && RegimStat != 255 && CancelTries++ < 10)//если выдался неопределенный статус и статус снятия показаний с гашением уже открыт, то повторить вызов до интервала
                {
                    RunCommand(0x88, AccessPassword, new System.IO.MemoryStream(), 40000, 10);
                    continue;
                }

                if (!SetCashier(DataCommand))
                    return;

                // Unlike the shift opening inside RegisterCheck, this call passes 40000 rather
                // than 60000, and the shift is requested whatever mode the status reported.
                BufByte = RunCommand(0xE0, AccessPassword, new System.IO.MemoryStream(), 40000, 10);
                if (IsCommandBad(RezultCommand, BufByte, IsNotRestartDevice, false, "Не удалось открыть смену"))
                    return;

                // The 0xE0 reply gives a 4-byte document number at offset 2 and a 2-byte session
                // number at offset 6.
                RezultCommand.CheckNumber = (int)NumberFromStream(BufByte, 2, 4);
                RezultCommand.SessionNumber = (int)NumberFromStream(BufByte, 6, 2);

                // GetCheckAndSession is called after the reply numbers are stored, so any values
                // it sets replace them. The device is re-initialised before GetUrlDoc is asked for
                // the QR string, here with false, whereas RegisterCheck passes true.
                GetCheckAndSession(RezultCommand, true, true);
                ProcessInitDevice(false, false);
                RezultCommand.QRCode = GetUrlDoc(false);
                if (IsNotRestartDevice)
                    PortClose();
                RezultCommand.Status = ExecuteStatus.Ok;

                return;
            }
        }
    }
}
