/*
 * Drives a fiscal cash register through an external driver reached via Global.DllManger, turning
 * DataCommand requests into XML packages and reading the driver's answers back into
 * RezultCommandKKm and the shared Kkm settings. Nearly every command follows the same sequence:
 * call InitDevice when IsInit is false, call WriteParametsToUnits, open a session with "Open" to
 * get DeviceID, call one named driver method with a Dictionary, test the result with CheckError,
 * then call "Close". XReport and GetCheckAndSession depart from this sequence. Keys seeded with
 * zero or empty values are read back after the call, so the driver is expected to write its
 * outputs into the same dictionary. ReadStatusOFD fills Kkm (fiscal drive number, tax variants,
 * session state) and InitDevice fills Kkm.PrintingWidth; RegisterCheck later depends on both.
 * GetXML and SetXML convert between the nested t* classes and the XML strings the driver
 * exchanges.
 */
using static NordeTo.Global;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using static NordeTo.Unit;

namespace NordeTo
{
    /// <summary>
    /// Fiscal device unit on top of Unit1c. The DeviceID field is overwritten by every Open, so it
    /// always refers to the most recent session.
    /// </summary>
    public class Kkt_1c : Unit1c
    {
        /// <summary>
        /// Flags the shared Kkm as a KKT and seeds UnitParamets["NoReadQrCode"] with false, so
        /// RegisterCheck builds a QR string unless that setting is later changed to true.
        /// </summary>
        public Kkt_1c(DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit) { Kkm.IsKKT = true; UnitParamets["NoReadQrCode"] = false; }
        /// <summary>
        /// Returns true at once when already initialised. Otherwise it runs the base initialisation
        /// and returns false when an integration library is configured but the main driver is not
        /// installed. It then opens a short session only to read the printable line width, and
        /// finishes by loading the fiscal registration data through ReadStatusOFD.
        /// </summary>
        public override bool InitDevice(bool FullInit = false, bool Program = false)
        {
            if (IsInit) return true;
            base.InitDevice(FullInit, Program);
            if (UnitIntegrationLibrary && !UnitMainDriverInstalled) return false;

            //Инициализация драйвера
            WriteParametsToUnits();

            // "Open" takes a one-element object array by ref, and the driver places the session's
            // device ID string in slot 0. The slot is read only after CheckError reports no error.
            object[] Param = new object[] { "" };
            dynamic Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            // CheckError returning true means failure. No RezultCommand exists during
            // initialisation, so null is passed in its place.
            if (CheckError(Result, null, "Ошибка открытия устройства", true)) return false;
            DeviceID = (string)Param[0];

            // LineLength is seeded with 0 so the key exists for the driver to overwrite. The int
            // cast assumes the driver writes back an integer.
            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID }, { "LineLength", 0 } };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "GetLineLength", Param1);
            if (CheckError(Result, null, "Ошибка получения ширины строки", true)) return false;
            // Kkm.PrintingWidth is the width that GetPrintString later uses to fit every text line
            // in RegisterCheck.
            Kkm.PrintingWidth = (int)Param1["LineLength"];

            // The session is closed here because ReadStatusOFD opens its own session.
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            // This early return happens only if IsInit became true during the calls above and
            // FullInit is false. Otherwise the registration and status data are read before IsInit
            // is set.
            if (!FullInit && IsInit) return true;
            // NoInit is true so that ReadStatusOFD does not call InitDevice again while IsInit is
            // still false, which would re-enter this method.
            ReadStatusOFD(FullInit, false, true);
            IsInit = true;
            return true;
        }

        /// <summary>
        /// Registers one check, taking one of three paths. A non-fiscal command prints a text
        /// document through PrintTextDocument. Fiscal types 0, 1, 10 and 11 go through ProcessCheck
        /// with a CheckPackage. Every other fiscal type goes through ProcessCorrectionCheck with a
        /// CheckCorrectionPackage. After a successful fiscal call, the check number, session number
        /// and fiscal sign are copied out and a QR string is assembled.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public override void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();

            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];


             // WorkEGAIS receives both command objects by ref and may replace them. When it
             // returns false, the session is closed and nothing is printed.
             if (!WorkEGAIS(ref DataCommand, ref RezultCommand))
            {
                Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
                return;
            }



            // For TypeCheck 8 and 9 the result is set to Ok with an empty error up front, but
            // processing still continues through the branches below.
            if (DataCommand.TypeCheck == 8 || DataCommand.TypeCheck == 9)
            {
                RezultCommand.Error = "";
                RezultCommand.Status = ExecuteStatus.Ok;
            }
            ComDevice.PostCheck(DataCommand, this);
            // XMLStr, PaymentType and Sum are shared across branches. PaymentType becomes the n=
            // field of the QR string and Sum becomes its s= field. Sum stays 0 for the correction
            // and text branches.
            string XMLStr = "";
            int CountString;
            String PaymentType = "";
            decimal Sum = 0;

            // Declared outside the branches because the fiscal outputs are read from whichever
            // dictionary the chosen branch passed to the driver.
            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>();
            //делаем документ
            if (!DataCommand.IsFiscalCheck)
            {
                // Non-fiscal path: Register entries are ignored here, so only barcodes and text
                // lines reach the document.
                tDocument TableDocument = new tDocument();
                // First pass only sizes the array: one slot per printed text line and one per
                // barcode. Null check strings take no slot.
                CountString = 0;
                foreach (DataCommand.CheckString CS in DataCommand.CheckStrings)
                {
                    if (CS != null)
                    {
                        if (CS.PrintText != null && !DataCommand.NotPrint) CountString++;
                        if (CS.BarCode != null) CountString++;
                    }
                }

                // The array length must equal the number of slots the second pass fills, so both
                // passes must use identical conditions. For example, check strings holding text
                // only, text plus barcode, and null need 3 slots.
                TableDocument.Positions = new tDocument.tPosition[CountString];

                // Within one check string the barcode slot is filled before the text slot.
                CountString = 0;               
                foreach (DataCommand.CheckString CS in DataCommand.CheckStrings)
                {
                    if (CS != null)
                    {
                        if (CS.BarCode != null)
                        {
                            tDocument.tPosition Position = new tDocument.tPosition();
                            Position.Barcode = new tDocument.tPosition.tBarcode();
                            Position.Barcode.BarcodeType = CS.BarCode.BarcodeType;
                            Position.Barcode.Barcode = CS.BarCode.Barcode;

                            TableDocument.Positions[CountString++] = (Position);
                        }

                        if (CS.PrintText != null && !DataCommand.NotPrint)
                        {
                            tDocument.tPosition Position = new tDocument.tPosition();
                            Position.TextString = new tDocument.tPosition.tTextString();
                            // GetPrintString receives Kkm.PrintingWidth, which InitDevice obtained
                            // from the driver.
                            Position.TextString.Text = GetPrintString(CS.PrintText.Text, Kkm.PrintingWidth);

                            TableDocument.Positions[CountString++] = (Position);
                        }
                    }
                }

                // XmlSerializer wraps each array element in a tPosition element inside Positions.
                // Removing those wrapper tags leaves TextString and Barcode elements directly
                // under Positions, in array order.
                XMLStr = GetXML(TableDocument, typeof(tDocument), "Document");
                XMLStr = XMLStr.Replace("<tPosition/>", "");
                XMLStr = XMLStr.Replace("</tPosition>", "");
                XMLStr = XMLStr.Replace("<tPosition>", "");

                // The document XML is sent to PrintTextDocument under the key
                // "CheckCorrectionPackage".
                Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID }, { "CheckCorrectionPackage", XMLStr } };

                Result =  Global.DllManger.ExecuteMethod(DllClass, "PrintTextDocument", Param1);
            }
            else
            if (DataCommand.TypeCheck == 0 || DataCommand.TypeCheck == 1 || DataCommand.TypeCheck == 10 || DataCommand.TypeCheck == 11) //Чек приход // Чек расход
            {
                // Maps TypeCheck to the package's PaymentType: 0 gives 1, 1 gives 2, 10 gives 3
                // and 11 gives 4. The same number later becomes the QR n= field.
                tCheckPackage TableCheckPackage = new tCheckPackage();

                switch (DataCommand.TypeCheck)
                {
                    case 0:
                        TableCheckPackage.Parameters.PaymentType = 1;//1 - Приход.
                        break;
                    case 1:
                        TableCheckPackage.Parameters.PaymentType = 2;//2 - Расход.
                        break;
                    case 10:
                        TableCheckPackage.Parameters.PaymentType = 3; //3 - Возврат прихода.
                        break;
                    case 11:
                        TableCheckPackage.Parameters.PaymentType = 4; //4 - Возврат расхода.
                        break;
                }

                // A tax variant in the command is parsed as an integer, and int.Parse throws on
                // non-numeric text. Otherwise the first entry of the comma-separated
                // Kkm.TaxVariant loaded by ReadStatusOFD is used, so "0,1,3" gives 0. An empty
                // Kkm.TaxVariant splits into one empty entry, which int.Parse rejects with a
                // FormatException.
                if (DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
                {
                    TableCheckPackage.Parameters.TaxVariant = int.Parse(DataCommand.TaxVariant);
                }
                else
                {
                    string[] TaxVariant = Kkm.TaxVariant.Split(',');
                    TableCheckPackage.Parameters.TaxVariant = int.Parse(TaxVariant[0]);
                }

                // The client address is routed by whether it contains '@'. With '@' it becomes
                // CustomerEmail; otherwise it becomes CustomerPhone, so a digit string lands in
                // the phone attribute. A null address leaves both empty, and empty values are then
                // omitted from the XML.
                TableCheckPackage.Parameters.CustomerEmail = (DataCommand.ClientAddress != null && DataCommand.ClientAddress.IndexOf('@') != -1) ? DataCommand.ClientAddress : "";
                TableCheckPackage.Parameters.CustomerPhone = (DataCommand.ClientAddress != null && DataCommand.ClientAddress.IndexOf('@') == -1) ? DataCommand.ClientAddress : "";

                // добавляем доп параметры
                foreach (DataCommand.CheckProp CP in DataCommand.CheckProps)
                {
                    // The tag number selects which optional attribute receives the property text.
                    // Tags not listed are dropped. When a tag repeats, the last value wins.
                    switch (CP.Teg)
                    {
                        //ИНН оператора перевода
                        case 1016:

                            TableCheckPackage.Parameters.MoneyTransferOperatorVATIN = CP.Prop;

                            break;

                        //Наименование оператора перевода
                        case 1026:

                            TableCheckPackage.Parameters.MoneyTransferOperatorName = CP.Prop;

                            break;
                        //Адрес оператора перевода
                        case 1005:

                            TableCheckPackage.Parameters.MoneyTransferOperatorAddress = CP.Prop;

                            break;
                        //Операция платежного агента
                        case 1044:

                            TableCheckPackage.Parameters.BankAgentOperation = CP.Prop;

                            break;
                        //Операция платежного субагента
                        case 1045:

                            TableCheckPackage.Parameters.BankSubagentOperation = CP.Prop;

                            break;
                        //Телефон платежного агента
                        case 1073:

                            TableCheckPackage.Parameters.BankAgentPhone = CP.Prop;

                            break;
                        //Телефон платежного субагента
                        case 1074:

                            TableCheckPackage.Parameters.AgentPhone = CP.Prop;

                            break;
                        //Телефон оператора перевода
                        case 1075:

                            TableCheckPackage.Parameters.MoneyTransferOperatorPhone = CP.Prop;

                            break;

                        // Телефон поставщика (оператора по приему платежей)
                        case 1082:

                            TableCheckPackage.Parameters.BankSubagentPhone = CP.Prop;

                            break;

                        // Tag 1083 fills SubagentPhone.
                        case 1083:

                            TableCheckPackage.Parameters.SubagentPhone = CP.Prop;

                            break;

                        //Телефон оператора по приему платежей
                        case 1119:

                            TableCheckPackage.Parameters.ReceivePaymentsOperatorPhone = CP.Prop;

                            break;

                        //Email отправителя чека
                        case 1117:

                            TableCheckPackage.Parameters.SenderEmail = CP.Prop;

                            break;

                        default:

                            break;
                    }
                }

                // The fiscal counting pass adds Register entries as a third kind of slot, using
                // the same conditions as the filling pass below so the array is filled exactly.
                CountString = 0;
                foreach (DataCommand.CheckString CS in DataCommand.CheckStrings)
                {
                    if (CS != null)
                    {
                        if (CS.Register != null) CountString++;
                        if (CS.PrintText != null && !DataCommand.NotPrint) CountString++;
                        if (CS.BarCode != null) CountString++;
                    }
                }

                TableCheckPackage.Positions = new tCheckPackage.tPosition[CountString];

                CountString = 0;
                foreach (DataCommand.CheckString CS in DataCommand.CheckStrings)
                {
                    if (CS != null)
                    {
                        // Within one check string the order of slots is fiscal line, then barcode,
                        // then text.
                        if (CS.Register != null)
                        {
                            tCheckPackage.tPosition Position = new tCheckPackage.tPosition();
                            Position.FiscalString = new tCheckPackage.tPosition.tFiscalString();
                            Position.FiscalString.Name = CS.Register.Name;
                            Position.FiscalString.Quantity = CS.Register.Quantity;
                            Position.FiscalString.Price = CS.Register.Price;
                            Position.FiscalString.Amount = CS.Register.Amount;
                            // Tax codes become strings. -1 becomes "none" from interface revision
                            // 2001 onward and "0" before that. 110 becomes "10/110" and 118
                            // becomes "18/118". Any other value is written as its number, so 20
                            // becomes "20".
                            if(CS.Register.Tax==-1 && UnitInterfaceRevision>=2001) Position.FiscalString.Tax = "none";
                            else if (CS.Register.Tax == 110) Position.FiscalString.Tax = "10/110";
                            else if (CS.Register.Tax == 118) Position.FiscalString.Tax = "18/118";
                            else Position.FiscalString.Tax = CS.Register.Tax == -1 ? "0" : CS.Register.Tax.ToString();
                            Position.FiscalString.Department = CS.Register.Department;

                            TableCheckPackage.Positions[CountString++] = (Position);

                            // Only Register amounts are summed. For example, lines of 100 and 50.5
                            // give a Sum of 150.5, which later appears as s=150.50.
                            Sum = Sum + CS.Register.Amount;
                        }

                        if (CS.BarCode != null)
                        {
                            tCheckPackage.tPosition Position = new tCheckPackage.tPosition();
                            Position.Barcode = new tCheckPackage.tPosition.tBarcode();
                            Position.Barcode.BarcodeType = CS.BarCode.BarcodeType;
                            Position.Barcode.Barcode = CS.BarCode.Barcode;

                            TableCheckPackage.Positions[CountString++] = (Position);
                        }

                        if (CS.PrintText != null && !DataCommand.NotPrint)
                        {
                            tCheckPackage.tPosition Position = new tCheckPackage.tPosition();
                            Position.TextString = new tCheckPackage.tPosition.tTextString();
                            Position.TextString.Text = GetPrintString(CS.PrintText.Text, Kkm.PrintingWidth);

                            TableCheckPackage.Positions[CountString++] = (Position);
                        }
                    }
                }

                // The four payment amounts are copied as given and always written, including
                // zeros.
                TableCheckPackage.Payments.Cash = DataCommand.Cash;
                TableCheckPackage.Payments.CashLessType1 = DataCommand.CashLessType1;
                TableCheckPackage.Payments.CashLessType2 = DataCommand.CashLessType2;
                TableCheckPackage.Payments.CashLessType3 = DataCommand.CashLessType3;

                // Captured before serialisation so the QR string can use the same payment type
                // that went into the package.
                PaymentType = TableCheckPackage.Parameters.PaymentType.ToString();

                // Same wrapper-tag removal as the text document, so FiscalString, Barcode and
                // TextString sit directly under Positions.
                XMLStr = GetXML(TableCheckPackage, typeof(tCheckPackage), "CheckPackage");
                XMLStr = XMLStr.Replace("<tPosition/>", "");
                XMLStr = XMLStr.Replace("</tPosition>", "");
                XMLStr = XMLStr.Replace("<tPosition>", "");


                // CheckNumber, SessionNumber, FiscalSign and AddressSiteInspections are seeded for
                // the driver to overwrite. Electronically carries NotPrint, and a null cashier
                // name is sent as an empty string.
                Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                            { "CashierName", DataCommand.CashierName == null?"":DataCommand.CashierName },
                                                            { "Electronically", DataCommand.NotPrint },
                                                            { "CheckPackage", XMLStr   },
                                                            {"CheckNumber",0 }, {"SessionNumber",0 },{"FiscalSign","" },
                                                            {"AddressSiteInspections","" }   };

                Result =  Global.DllManger.ExecuteMethod(DllClass, "ProcessCheck", Param1);
            }
            else //Коррекция прихода // Коррекция расхода
            {
                // Correction path: any fiscal TypeCheck other than 0, 1, 10 and 11 arrives here.
                // Types 2 and 13 map to 1, and types 3 and 12 map to 3. Any other type leaves
                // PaymentType at 0.
                tCheckCorrectionPackage TableCheckCorrectionPackage = new tCheckCorrectionPackage();

                switch (DataCommand.TypeCheck)
                {
                    case 2:
                        TableCheckCorrectionPackage.Parameters.PaymentType = 1;
                        break;
                    case 3:
                        TableCheckCorrectionPackage.Parameters.PaymentType = 3;
                        break;
                    case 12:
                        TableCheckCorrectionPackage.Parameters.PaymentType = 3; //3 - Возврат прихода.
                        break;
                    case 13:
                        TableCheckCorrectionPackage.Parameters.PaymentType = 1;
                        break;
                }

                // Unlike the sale path, a missing tax variant falls back to 0 rather than to the
                // first Kkm.TaxVariant entry.
                if (DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
                {
                    TableCheckCorrectionPackage.Parameters.TaxVariant = int.Parse(DataCommand.TaxVariant);
                }
                else
                {
                    TableCheckCorrectionPackage.Parameters.TaxVariant = 0;
                }

                TableCheckCorrectionPackage.Payments.Cash = DataCommand.Cash;
                TableCheckCorrectionPackage.Payments.CashLessType1 = DataCommand.CashLessType1;
                TableCheckCorrectionPackage.Payments.CashLessType2 = DataCommand.CashLessType2;
                TableCheckCorrectionPackage.Payments.CashLessType3 = DataCommand.CashLessType3;

                // The QR n= value for corrections is the payment type plus 6. For example, type 2
                // gives 1, which becomes "7", and type 3 gives 3, which becomes "9".
                PaymentType = (TableCheckCorrectionPackage.Parameters.PaymentType + 6).ToString();



                // The correction package has no Positions, so no wrapper tags need removing.
                XMLStr = GetXML(TableCheckCorrectionPackage, typeof(tCheckCorrectionPackage), "CheckCorrectionPackage");

                Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                            { "CashierName", DataCommand.CashierName == null?"":DataCommand.CashierName },
                                                            { "CheckCorrectionPackage", XMLStr   },
                                                            {"CheckNumber",0 }, {"SessionNumber",0 },{"FiscalSign","" },
                                                            {"AddressSiteInspections","" }   };

                Result =  Global.DllManger.ExecuteMethod(DllClass, "ProcessCorrectionCheck", Param1);
            }

            // A single check covers whichever of the three driver calls ran.
            if (CheckError(Result, RezultCommand, "Ошибка регистрации чека", true)) return;

            if (DataCommand.IsFiscalCheck)
            {
                // The casts assume the driver wrote integers back into the dictionary keys seeded
                // earlier.
                RezultCommand.CheckNumber =  (int)Param1["CheckNumber"];
                RezultCommand.SessionNumber = (int)Param1["SessionNumber"];
                string FiscalSign =  Param1["FiscalSign"];
                string AddressSiteInspections = Param1["AddressSiteInspections"];
                // t is the local clock formatted yyyyMMddTHHmmss, not a time reported by the
                // device. s is Sum with two decimals, with a comma replaced by a dot for cultures
                // that use one. fn is Kkm.Fn_Number from ReadStatusOFD. i is the check number
                // without padding. fp is the fiscal sign and n is PaymentType.
                if (UnitParamets["NoReadQrCode"] == false) RezultCommand.QRCode = "t=" + System.DateTime.Now.ToString("yyyyMMddTHHmmss")
                        + "&s=" + Sum.ToString("0.00").Replace(',', '.')
                        + "&fn=" + Kkm.Fn_Number
                        + "&i=" + RezultCommand.CheckNumber.ToString("D0")
                        + "&fp=" + FiscalSign
                        + "&n=" + PaymentType;
            }

             // Closed only after the fiscal outputs have been read from Param1.
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Opens a shift. SessionNumber and DocumentNumber are seeded with 0 and read back into
        /// RezultCommand's SessionNumber and CheckNumber.
        /// </summary>
        public override void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();

            object[] Param = new object[] { "" };
            dynamic Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                                                   { "CashierName", DataCommand.CashierName == null?"":DataCommand.CashierName },
                                                                                   { "SessionNumber", 0},
                                                                                   {"DocumentNumber",0 }   };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "OpenShift", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка открытия смены", true)) return;
            RezultCommand.SessionNumber = Param1["SessionNumber"];
            RezultCommand.CheckNumber = Param1["DocumentNumber"];
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }


        /// <summary>
        /// Mirrors OpenShift with the driver's CloseShift method and the same two outputs.
        /// </summary>
        public override void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();


            object[] Param = new object[] { "" };
            dynamic Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                                                   { "CashierName", DataCommand.CashierName == null?"":DataCommand.CashierName },
                                                                                   { "SessionNumber", 0},
                                                                                   {"DocumentNumber",0 }   };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "CloseShift", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка закрытия смены", true)) return;
            RezultCommand.SessionNumber = Param1["SessionNumber"];
            RezultCommand.CheckNumber = Param1["DocumentNumber"];

             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// For interface revisions below 2001 the base implementation handles the report. Otherwise
        /// this method does not call InitDevice, connects through the driver method "Подключить"
        /// instead of "Open", and prints the report with "НапечататьОтчетБезГашения". CheckError is
        /// called here without the fourth argument.
        /// </summary>
        public override void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            //старая версия драйвера
            if (UnitInterfaceRevision < 2001)
            {
                base.XReport(DataCommand, RezultCommand);
                return;
            }

            WriteParametsToUnits();
            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Подключить", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID } };

             Result =  Global.DllManger.ExecuteMethod(DllClass, "НапечататьОтчетБезГашения", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка печати X отчета")) return;
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Prints the settlement status report through ReportCurrentStatusOfSettlements, using only
        /// DeviceID as a parameter.
        /// </summary>
        public override void OfdReport(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();
            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID } };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "ReportCurrentStatusOfSettlements", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка печати отчета", true)) return;
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Opens the cash drawer through the driver, with only DeviceID as a parameter.
        /// </summary>
        public override void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();
            object[] Param = new object[] { "" };
            dynamic Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID } };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "OpenCashDrawer", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка открытия денежного ящика", true)) return;
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Deposits and withdrawals share the driver's CashInOutcome method, and the sign of Amount
        /// selects the direction. Here the amount is passed as a positive double.
        /// </summary>
        public override void DepositingCash(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();
            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                                                   { "Amount", (double)DataCommand.Amount} };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "CashInOutcome", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка печати чека внесения", true)) return;
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        public override void PaymentCash(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();
            object[] Param = new object[] { "" };
            dynamic Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            // The amount is negated for withdrawals, so an Amount of 500 is sent as -500.0.
            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                                                   { "Amount", (double)-DataCommand.Amount} };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "CashInOutcome", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка печати чека выемки", true)) return;
             Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Reads the line width into RezultCommand.LineLength. Unlike InitDevice, it leaves
        /// Kkm.PrintingWidth unchanged.
        /// </summary>
        public override void GetLineLength(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();

            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID }, { "LineLength", 0 } };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "GetLineLength", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка получения ширины строки", true)) return;
            RezultCommand.LineLength = (int)Param1["LineLength"];


            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Makes sure registration data has been loaded (ReadStatusOFD with Full when IsInitOfd is
        /// false), then asks the driver for the current status. base.GetDataKKT runs after that
        /// call succeeds and before the check number, session number and session state are copied.
        /// The session state goes to both RezultCommand.Info and the SessionOpen field.
        /// </summary>
        public override void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();

            if (!IsInitOfd) ReadStatusOFD(true);


            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                { "CheckNumber",0 }, {"SessionNumber",0 }, {"SessionState",0 }, {"StatusParameters","" }   };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "GetCurrentStatus", Param1);
            if (CheckError(Result, null, "Ошибка получения данных ККТ", true)) return;
            base.GetDataKKT(DataCommand, RezultCommand);

            RezultCommand.CheckNumber = Param1["CheckNumber"];
            RezultCommand.SessionNumber = Param1["SessionNumber"];

            RezultCommand.Info.SessionState = Param1["SessionState"];
            SessionOpen = Param1["SessionState"];

            // The status XML must have a StatusParameters root. The backlog counter is copied as
            // is. The first backlog date must match "dd.MM.yyyy HH:mm:ss" exactly; an empty or
            // differently formatted value falls back to new DateTime(0).
            tStatusParameters TableStatusParameters = (tStatusParameters)SetXML((string)Param1["StatusParameters"], typeof(tStatusParameters), "StatusParameters");
            Kkm.OFD_NumErrorDoc = TableStatusParameters.BacklogDocumentsCounter;
            try
            {
                Kkm.OFD_DateErrorDoc = DateTime.ParseExact(TableStatusParameters.BacklogDocumentFirstDateTime, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch
            {
                Kkm.OFD_DateErrorDoc = new DateTime(0);
            }

            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Registration operations. The fiscal parameter XML is built from RegKkmOfd before the
        /// device is opened. Command selects the OperationType and ReasonCode: "Open" gives 1/0,
        /// "ChangeFN", "ChangeOFD", "ChangeOrganization" and "ChangeKkm" give 2 with reasons 1 to
        /// 4, and "Close" gives 3/0. An unrecognised command leaves both at 0.
        /// </summary>
        public override void KkmRegOfd(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            if (!IsInit) InitDevice();
            WriteParametsToUnits();
            int OperationType = 0;

            //берем регистрационный номер и saled ккт
            Kkt_1c.tParametersFiscal Parameters = new Kkt_1c.tParametersFiscal();

            Parameters.KKTNumber = DataCommand.RegKkmOfd.RegNumber;
            Parameters.OrganizationName = DataCommand.RegKkmOfd.NameOrganization;
            Parameters.VATIN = DataCommand.RegKkmOfd.InnOrganization;
            Parameters.AddressSettle = DataCommand.RegKkmOfd.AddressSettle;
            Parameters.TaxVariant = DataCommand.RegKkmOfd.TaxVariant;
            Parameters.OfflineMode = DataCommand.RegKkmOfd.OfflineMode;
            Parameters.DataEncryption = DataCommand.RegKkmOfd.EncryptionMode;
            Parameters.ServiceSign = DataCommand.RegKkmOfd.ServiceMode;
            Parameters.BSOSing = DataCommand.RegKkmOfd.BSOMode;
            Parameters.CalcOnlineSign = DataCommand.RegKkmOfd.InternetMode;
            Parameters.AutomaticMode = DataCommand.RegKkmOfd.AutomaticMode;
            Parameters.AutomaticNumber = "";//Временно не используется
            Parameters.ReasonCode = 0;

            switch (DataCommand.RegKkmOfd.Command)
            {
                //Регистрация в ФНС
                case "Open":
                    OperationType = 1;
                    Parameters.ReasonCode = 0;
                    break;

                //Перерегистрация в ФНС
                case "ChangeFN":
                    OperationType = 2;
                    Parameters.ReasonCode = 1;
                    break;

                //Изменениче ОФД
                case "ChangeOFD":
                    OperationType = 2;
                    Parameters.ReasonCode = 2;
                    break;

                //Изменениче организации
                case "ChangeOrganization":
                    OperationType = 2;
                    Parameters.ReasonCode = 3;
                    break;

                //Изменениче системы налогооблажения
                case "ChangeKkm":
                    OperationType = 2;
                    Parameters.ReasonCode = 4;
                    break;

                //Снятие с регистрации в ФНС
                case "Close":
                    OperationType = 3;
                    Parameters.ReasonCode = 0;
                    break;
            }

            Parameters.OFDOrganizationName = DataCommand.RegKkmOfd.NameOFD;
            Parameters.OFDVATIN = DataCommand.RegKkmOfd.InnOfd;

            // The root name passed here overrides the class's XmlRoot, so the element is written
            // as Parameters, not ParametersFiscal.
            string xmlParameters = GetXML(Parameters, typeof(tParametersFiscal), "Parameters");


            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, RezultCommand, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            // CashierName is passed without the null-to-empty substitution used by the other
            // commands.
            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                                                   { "OperationType", OperationType },
                                                                                   { "CashierName", DataCommand.CashierName },
                                                                                   { "ParametersFiscal", xmlParameters }};

            Result =  Global.DllManger.ExecuteMethod(DllClass, "OperationFN", Param1);
            if (CheckError(Result, RezultCommand, "Ошибка регистрации", true)) return;

            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Uses one session for two driver calls. GetDataKKT returns the registration table, which
        /// is mapped onto Kkm with its strings trimmed. GetCurrentStatus returns the session state
        /// and backlog. IsInitOfd becomes true only after both calls succeed; any error returns
        /// early and leaves it unchanged.
        /// </summary>
        public override void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false)
        {
            if (!IsInit && !NoInit) InitDevice();
            WriteParametsToUnits();

            object[] Param = new object[] { "" };
            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "Open", ref Param);

            if (CheckError(Result, null, "Ошибка открытия устройства", true)) return;
            DeviceID = (string)Param[0];

            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                { "TableParametersKKT", "" }};

            Result =  Global.DllManger.ExecuteMethod(DllClass, "GetDataKKT", Param1);
            if (CheckError(Result, null, "Ошибка получения данных ККТ")) return;

            // The root name "Parameters" matches the XmlRoot of tTableParametersKKT. Attributes
            // missing from the XML keep their "" or false defaults, so the Trim calls below
            // receive empty strings rather than null.
            tTableParametersKKT TableParametersKKT = (tTableParametersKKT)SetXML((string)Param1["TableParametersKKT"], typeof(tTableParametersKKT), "Parameters");
            Kkm.AddressSettle = TableParametersKKT.AddressSettle.Trim();
            Kkm.AutomaticMode = TableParametersKKT.AutomaticMode;
            Kkm.BSOMode = TableParametersKKT.BSOSign;
            Kkm.Fn_Number = TableParametersKKT.FNSerialNumber.Trim();
            // FN_Status is 3 when the drive is fiscal and 0 otherwise.
            Kkm.FN_Status = (byte)(TableParametersKKT.Fiscal ? 3 : 0);
            Kkm.FN_IsFiscal = TableParametersKKT.Fiscal;
            try
            {
                // The fiscal drive end date is the parsed registration timestamp plus 13 months,
                // so a timestamp in January gives February of the following year. A parse failure
                // stores new DateTime(0).
                Kkm.FN_DateEnd = DateTime.ParseExact(TableParametersKKT.DateTime, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture).AddMonths(13);
            }
            catch
            {
                Kkm.FN_DateEnd = new DateTime(0);
            }

            Kkm.INN = TableParametersKKT.VATIN.Trim();
            Kkm.InnOfd = TableParametersKKT.OFDVATIN.Trim();
            Kkm.InternetMode = TableParametersKKT.CalcOnlineSign;
            Kkm.IsKKT = true;
            Kkm.NameOFD = TableParametersKKT.OFDOrganizationName.Trim();
            Kkm.NumberKkm = TableParametersKKT.KKTSerialNumber.Trim();
            Kkm.OfflineMode = TableParametersKKT.OfflineMode;
            Kkm.Organization = TableParametersKKT.OrganizationName.Trim();
            Kkm.RegNumber = TableParametersKKT.KKTNumber.Trim();
            // Stored as the raw comma-separated string that RegisterCheck later splits to choose a
            // default tax variant.
            Kkm.TaxVariant = TableParametersKKT.TaxVariant;


            Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                { "CheckNumber",0 }, {"SessionNumber",0 }, {"SessionState",0 }, {"StatusParameters","" }   };

            Result =  Global.DllManger.ExecuteMethod(DllClass, "GetCurrentStatus", Param1);
            if (CheckError(Result, null, "Ошибка получения данных ККТ")) return;
            SessionOpen = Param1["SessionState"];

            tStatusParameters TableStatusParameters = (tStatusParameters)SetXML((string)Param1["StatusParameters"], typeof(tStatusParameters), "StatusParameters");
            Kkm.OFD_NumErrorDoc = TableStatusParameters.BacklogDocumentsCounter;

            try
            {
                Kkm.OFD_DateErrorDoc = DateTime.ParseExact(TableStatusParameters.BacklogDocumentFirstDateTime, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch
            {
                Kkm.OFD_DateErrorDoc = new DateTime(0);
            }


            IsInitOfd = true;
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
        }


        /// <summary>
        /// Does not open a session. It reuses the DeviceID left by the last Open. The two flags
        /// choose which of the session and check numbers are copied into RezultCommand.
        /// </summary>
        public override void GetCheckAndSession(RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true)
        {
            Dictionary<string, dynamic> Param1 = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                { "CheckNumber",0 }, {"SessionNumber",0 }, {"SessionState",0 }, {"StatusParameters","" }   };

            dynamic Result =  Global.DllManger.ExecuteMethod(DllClass, "GetCurrentStatus", Param1);
            if (CheckError(Result, null, "Ошибка получения данных ККТ", true)) return;
            if (IsSessionNumber) RezultCommand.SessionNumber = Param1["SessionNumber"];
            if (IsCheckNumber) RezultCommand.CheckNumber = Param1["CheckNumber"];
        }


        /// <summary>
        /// Serialises with the given root element name into UTF-8 without a byte order mark, so the
        /// string starts with the XML declaration and not a BOM character. Afterwards it removes
        /// the xsd and xsi namespace declarations that XmlSerializer adds to the root.
        /// </summary>
        public string GetXML(object Data, System.Type TypeData, string RootAttribute)
        {
            XmlSerializer Serializer = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));
            MemoryStream MStream = new MemoryStream();
            XmlTextWriter TWriter = new XmlTextWriter(MStream, new UTF8Encoding(false));

            Serializer.Serialize(TWriter, Data);

            // Flush pushes buffered output into the stream before ToArray copies it. The writer is
            // closed only after the bytes are taken.
            TWriter.Flush();
            byte[] buffer = MStream.ToArray();
            string xmlDoc = Encoding.UTF8.GetString(buffer);
            TWriter.Close();

            return xmlDoc.Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");
        }

        /// <summary>
        /// Reverse of GetXML. The root name must match the XML's root element or Deserialize throws
        /// InvalidOperationException, and a null Data makes GetBytes throw ArgumentNullException.
        /// </summary>
        public object SetXML(string Data, System.Type TypeData, string RootAttribute)
        {
            XmlSerializer Serializer = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));
            MemoryStream MStream = new MemoryStream(Encoding.UTF8.GetBytes(Data));

            return Serializer.Deserialize(MStream);
        }

        /// <summary>
        /// Registration table returned by the driver's GetDataKKT, with every value carried as an
        /// attribute of a single Parameters element. The bool attributes accept the XML boolean
        /// forms.
        /// </summary>
        [XmlRoot("Parameters")]
        public class tTableParametersKKT
        {

            [XmlAttribute]
            public bool Fiscal;
            [XmlAttribute]
            public bool OfflineMode;
            [XmlAttribute]
            public bool ServiceSign;
            [XmlAttribute]
            public bool BSOSign;
            [XmlAttribute]
            public bool CalcOnlineSign;
            [XmlAttribute]
            public bool AutomaticMode;
            [XmlAttribute]
            public string KKTNumber = "";
            [XmlAttribute]
            public string KKTSerialNumber = "";
            [XmlAttribute]
            public string FFDVersionFN = "";
            [XmlAttribute]
            public string FFDVersionKKT = "";
            [XmlAttribute]
            public string FNSerialNumber = "";
            [XmlAttribute]
            public string DocumentNumber = "";
            /// <summary>
            /// Kept as a string and parsed by ReadStatusOFD with the exact pattern "dd.MM.yyyy
            /// HH:mm:ss".
            /// </summary>
            [XmlAttribute]
            public string DateTime = "";
            [XmlAttribute]
            public string OrganizationName = "";
            [XmlAttribute]
            public string VATIN = "";
            [XmlAttribute]
            public string AddressSettle = "";
            /// <summary>
            /// A comma-separated list whose first entry RegisterCheck uses when the command gives
            /// no tax variant.
            /// </summary>
            [XmlAttribute]
            public string TaxVariant = "";
            [XmlAttribute]
            public string OFDOrganizationName = "";
            [XmlAttribute]
            public string OFDVATIN = "";


        }
        /// <summary>
        /// Registration parameters filled by KkmRegOfd. The root name given to GetXML there
        /// replaces the ParametersFiscal name declared here.
        /// </summary>
        [XmlRoot("ParametersFiscal")]
        public class tParametersFiscal
        {
            [XmlAttribute]
            public bool OfflineMode;
            [XmlAttribute]
            public bool DataEncryption;
            [XmlAttribute]
            public bool ServiceSign;
            [XmlAttribute]
            public bool BSOSing;
            [XmlAttribute]
            public bool CalcOnlineSign;
            [XmlAttribute]
            public bool AutomaticMode;
            /// <summary>
            /// Holds 0 to 4 as chosen from the registration command in KkmRegOfd.
            /// </summary>
            [XmlAttribute]
            public long ReasonCode;
            [XmlAttribute]
            public string KKTNumber = "";
            [XmlAttribute]
            public string OrganizationName = "";
            [XmlAttribute]
            public string VATIN = "";
            [XmlAttribute]
            public string AddressSettle = "";
            [XmlAttribute]
            public string TaxVariant = "";
            [XmlAttribute]
            public string AutomaticNumber = "";
            [XmlAttribute]
            public string OFDOrganizationName = "";
            [XmlAttribute]
            public string OFDVATIN = "";
        }

        /// <summary>
        /// Backlog information from GetCurrentStatus. A missing BacklogDocumentFirstDateTime stays
        /// "", so the date parse in its callers falls back to new DateTime(0).
        /// </summary>
        [XmlRoot("StatusParameters")]
        public class tStatusParameters
        {
            [XmlAttribute]
            public int BacklogDocumentsCounter;
            [DefaultValue(0), XmlAttribute]
            public int BacklogDocumentFirstNumber;
            [DefaultValue(""), XmlAttribute]
            public string BacklogDocumentFirstDateTime = "";
        }

        /// <summary>
        /// Sale and return package for ProcessCheck. Child elements are written in field order:
        /// Positions, then Parameters, then Payments.
        /// </summary>
        [XmlRoot("CheckPackage")]
        public class tCheckPackage
        {
            /// <summary>
            /// Sized exactly by the counting pass in RegisterCheck. Each element there has exactly
            /// one of its three members set.
            /// </summary>
            public tPosition[] Positions;

            public tParameters Parameters = new tParameters();

            public tPayments Payments = new tPayments();

            public class tParameters
            {
                /// <summary>
                /// These two have no DefaultValue, so they are always written, including 0.
                /// </summary>
                [XmlAttribute]
                public int TaxVariant;
                [XmlAttribute]
                public int PaymentType;


                /// <summary>
                /// DefaultValue("") makes XmlSerializer omit an attribute whose value is empty, so
                /// only tags that were actually supplied appear in the package.
                /// </summary>
                [DefaultValue(""), XmlAttribute]
                public string MoneyTransferOperatorVATIN = "";

                [DefaultValue(""), XmlAttribute]
                public string MoneyTransferOperatorAddress = "";

                [DefaultValue(""), XmlAttribute]
                public string MoneyTransferOperatorName = "";

                [DefaultValue(""), XmlAttribute]
                public string BankSubagentOperation = "";

                [DefaultValue(""), XmlAttribute]
                public string BankAgentOperation = "";

                [DefaultValue(""), XmlAttribute]
                public string BankSubagentPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string BankAgentPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string MoneyTransferOperatorPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string ReceivePaymentsOperatorPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string SubagentPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string AgentPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string CustomerPhone = "";

                [DefaultValue(""), XmlAttribute]
                public string CustomerEmail = "";

                [DefaultValue(""), XmlAttribute]
                public string SenderEmail = "";
            }

            /// <summary>
            /// One fiscal line, text line or barcode. Null members are omitted from the XML, which
            /// leaves a single child element once the wrapper is removed.
            /// </summary>
            public class tPosition
            {
                public tFiscalString FiscalString;

                public tTextString TextString;

                public tBarcode Barcode;


                /// <summary>
                /// XmlSerializer writes decimal attributes in invariant form with a dot separator,
                /// whatever the current culture.
                /// </summary>
                public class tFiscalString
                {
                    [XmlAttribute]
                    public decimal Amount;

                    /// <summary>
                    /// Holds the tax code strings chosen in RegisterCheck, such as "none", "10/110"
                    /// or a plain number.
                    /// </summary>
                    [XmlAttribute]
                    public string Tax = "0";

                    [XmlAttribute]
                    public decimal Price;
                    [XmlAttribute]
                    public decimal Quantity;
                    [XmlAttribute]
                    public decimal Department;

                    [XmlAttribute]
                    public string Name = "";
                }

                public class tTextString
                {
                    [XmlAttribute]
                    public string Text = "";
                }

                public class tBarcode
                {
                    [XmlAttribute]
                    public string Barcode = "";
                    [XmlAttribute]
                    public string BarcodeType = "";
                }
            }

            /// <summary>
            /// All four amounts are written even when zero, since they carry no DefaultValue.
            /// </summary>
            public class tPayments
            {
                [XmlAttribute]
                public decimal CashLessType3;
                [XmlAttribute]
                public decimal CashLessType2;
                [XmlAttribute]
                public decimal CashLessType1;
                [XmlAttribute]
                public decimal Cash;
            }
        }

        /// <summary>
        /// Correction package for ProcessCorrectionCheck. It has only parameters and payments, with
        /// no line items.
        /// </summary>
        [XmlRoot("CheckCorrectionPackage")]
        public class tCheckCorrectionPackage
        {
            public tParameters Parameters = new tParameters();

            public tPayments Payments = new tPayments();

            /// <summary>
            /// PaymentType is 1 or 3 for the types RegisterCheck maps, and TaxVariant falls back to
            /// 0 when none is given.
            /// </summary>
            public class tParameters
            {
                [XmlAttribute]
                public int PaymentType;
                [XmlAttribute]
                public int TaxVariant;
            }

            public class tPayments
            {
                [XmlAttribute]
                public decimal CashLessType3;
                [XmlAttribute]
                public decimal CashLessType2;
                [XmlAttribute]
                public decimal CashLessType1;
                [XmlAttribute]
                public decimal Cash;
            }
        }


        /// <summary>
        /// Non-fiscal document for PrintTextDocument, holding text lines and barcodes in the order
        /// RegisterCheck fills them.
        /// </summary>
        [XmlRoot("Document")]
        public class tDocument
        {
            /// <summary>
            /// Sized by the first counting pass of the non-fiscal branch, so every slot is filled
            /// and no null element is serialised.
            /// </summary>
            public tPosition[] Positions;

            public class tPosition
            {
                public tTextString TextString;

                public tBarcode Barcode;

                public class tTextString
                {
                    [XmlAttribute]
                    public string Text = "";
                }

                public class tBarcode
                {
                    [XmlAttribute]
                    public string Barcode = "";
                    [XmlAttribute]
                    public string BarcodeType = "";
                }
            }

          
        }
    }
}
