/*
 * Handles an HTTP request that registers a sales or correction receipt. PostReceipt parses the
 * JSON body, and ReceiptCommand and ReceiptLine turn it into a RegisterCheck command. PostReceipt
 * then adds the device number, timeout, password and a fresh command id, and runs the command
 * synchronously through Global.UnitManager.AddCommand. A failed parse or rejected tag gives a 400
 * answer with the error. Otherwise the answer is 200 whether or not the device succeeded, and ok
 * and code carry the outcome. Afterwards the answer JSON is appended to the matching command log
 * entry, which is found by the command id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace NordeTo
{
    partial class icash
    {
        #region Чек
        /// <summary>
        /// Registers a receipt (or a correction receipt) from the T-tag body. The answer carries the
        /// document number, the shift number and the i/fn/fp parts of the QR text, as on shift open.
        /// </summary>
        public static HttpResponse PostReceipt(HttpRequest Request, string UnitPassword, bool Correction)
        {
            RezReceipt arg = new RezReceipt();
            Unit.DataCommand dataCommand;
            string s = Request.GetBodyAsString();
            // Body keeps the full text for the logs, while s drops everything before the first
            // '{', such as a form-style prefix ahead of the JSON. A body with no '{' becomes
            // empty, deserializes to null and ends in the catch below as a parse error.
            string Body = s;
            while (s.Length > 0 && s[0] != '{') s = s.Substring(1);
            try
            {
                arg = JsonConvert.DeserializeObject<RezReceipt>(s);
                // Besides JSON errors, the ArgumentExceptions raised for an invalid T1054 or T1199
                // also land in the catch below, so they too produce a 400.
                dataCommand = ReceiptCommand(arg, Correction);
            }
            catch (Exception exc)
            {
                Unit.RezultCommand rez = new Unit.RezultCommand();
                rez.Error = "Ошибка разбора (парсинга) команды: " + Global.GetErrorMessage(exc);
                rez.Status = Unit.ExecuteStatus.Error;
                Global.Logers.AddError("<Не опознана>", "Ошибка разбора (парсинга) команды", Body, rez.Error);
                // The 400 body is a RezultCommand with Status Error, not the ok/code shape that
                // the 200 answers use.
                return new HttpResponse(Request, HttpStatusCode.BadRequest, rez, "application/json");
            }

            dataCommand.UnitPassword = UnitPassword;
            // RemoteEndPoint.ToString gives the client address together with its port.
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;
            dataCommand.NumDevice = NumDevice;
            // A new GUID per request. It is serialized into Js, which becomes part of the logged
            // command text, and the loop below finds the log entry by it.
            dataCommand.IdCommand = Guid.NewGuid().ToString();

            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            // Mode is passed as "sync"; the logged command text is the raw body, a separator and
            // then the command JSON.
            Unit.RezultCommandKKm r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Body + "</b>\r\n" + Js, "");

            RezSReceipt rezReceipt = new RezSReceipt();
            // Any status other than Ok gives ok false with code 9 and the device's error text.
            if (r.Status != Unit.ExecuteStatus.Ok)
            {
                rezReceipt.ok = false;
                rezReceipt.code = 9;
                rezReceipt.message = r.Error;
            }
            else
            {
                rezReceipt.ok = true;
                rezReceipt.document_number = r.CheckNumber;
                // T1038 is the shift number from the device, and T1054 echoes the request's
                // payment type.
                rezReceipt.data.T1038 = r.SessionNumber;
                rezReceipt.data.T1054 = arg.T1054;
                Dictionary<string, string> QrDic = new Dictionary<string, string>();
                // The QR text is split on '&' into key=value pairs. Pairs without exactly one '='
                // are skipped, and a later duplicate key wins. For example, "fn=123&i=45&fp=678"
                // gives T1041 "123", T1040 "45" and T1077 "678". A null QRCode gives none of them.
                foreach (string Param in (r.QRCode ?? "").Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] Par = Param.Split(new char[] { '=' });
                    if (Par.Length == 2) QrDic[Par[0]] = Par[1];
                }
                if (QrDic.ContainsKey("i")) rezReceipt.data.T1040 = QrDic["i"];
                if (QrDic.ContainsKey("fn")) rezReceipt.data.T1041 = QrDic["fn"];
                if (QrDic.ContainsKey("fp")) rezReceipt.data.T1077 = QrDic["fp"];
            }

            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        // The entry is matched by the command id inside its text, and only the
                        // first match gets the answer appended. An exception from one entry is
                        // swallowed, so the update does not stop the response.
                        if (L.TextCommand.Contains(dataCommand.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rezReceipt, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }
            return new HttpResponse(Request, HttpStatusCode.OK, rezReceipt, "application/json");
        }

        /// <summary>
        /// RegisterCheck command from the receipt tags. T1054 1..4 (income, income return, expense,
        /// expense return) gives TypeCheck 0, 1, 10, 11, or for a correction 2, 12, 3, 13.
        /// </summary>
        static Unit.DataCommand ReceiptCommand(RezReceipt arg, bool Correction)
        {
            Unit.DataCommand dc = new Unit.DataCommand();
            dc.Command = "RegisterCheck";
            dc.IsFiscalCheck = true;
            // T1054 picks a position in Types. For example, T1054 = 3 (expense) reads Types[2],
            // which gives 10 for an ordinary receipt and 3 for a correction.
            int[] Types = Correction ? new[] { 2, 12, 3, 13 } : new[] { 0, 1, 10, 11 };
            // Checked before indexing, so a value outside 1..4 raises ArgumentException rather
            // than IndexOutOfRangeException.
            if (arg.T1054 < 1 || arg.T1054 > 4) throw new ArgumentException("Неверный тип расчета (1054): " + arg.T1054);
            dc.TypeCheck = Types[arg.T1054 - 1];
            dc.TaxVariant = arg.T1055.ToString();
            dc.CashierName = arg.T1021;
            dc.CashierVATIN = arg.T1203;
            dc.ClientAddress = arg.T1008;
            dc.ClientInfo = arg.T1227;
            dc.ClientINN = arg.T1228;
            // The `as string` cast turns any value that is not a string, such as a JSON number or
            // null, into an empty string.
            dc.SenderEmail = arg.T1075 as string ?? "";
            dc.PlaceMarket = arg.T1074 as string ?? "";
            if (arg.T1084 != null) dc.UserAttribute = new Unit.DataCommand.UserAttributeType { Name = arg.T1084.T1085, Value = arg.T1084.T1086 };
            // Only the first agent sign in the list is used.
            if (arg.T1057 != null && arg.T1057.Count > 0) dc.AgentSign = arg.T1057[0];
            // Agent data is built when any of the four tags differs from "". A null tag also
            // counts, since null is not equal to "".
            if (arg.T1026 != "" || arg.T1005 != "" || arg.T1016 != "" || arg.T1044 != "")
                dc.AgentData = new Unit.DataCommand.AgentDataType { PayingAgentOperation = arg.T1044, MoneyTransferOperatorName = arg.T1026, MoneyTransferOperatorAddress = arg.T1005, MoneyTransferOperatorVATIN = arg.T1016 };
            if (arg.T1192 != "") dc.PurveyorData = new Unit.DataCommand.PurveyorDataType { PurveyorPhone = arg.T1192 };

            dc.Cash = arg.T1031;
            dc.ElectronicPayment = arg.T1081;
            dc.AdvancePayment = arg.T1215;
            dc.Credit = arg.T1216;
            dc.CashProvision = arg.T1217;
            // Amount is the sum of the five payment kinds, not of the item totals: cash 100 plus
            // electronic 50 with no others gives 150.
            dc.Amount = arg.T1031 + arg.T1081 + arg.T1215 + arg.T1216 + arg.T1217;

            if (Correction)
            {
                // T1173 is parsed from its text form, so both 1 and "1" work. A value that does
                // not parse leaves CorrectionType unset.
                if (arg.T1173 != null && int.TryParse(arg.T1173.ToString(), out int CorrectionType)) dc.CorrectionType = CorrectionType;
                if (arg.T1174 != null)
                {
                    dc.CorrectionBaseDate = arg.T1174.T1178;
                    dc.CorrectionBaseNumber = arg.T1174.T1179;
                }
            }

            // A missing item list gives an empty array; otherwise each item becomes one
            // CheckString that wraps its Register.
            dc.CheckStrings = (arg.T1059 ?? new List<RezReceipt.tT1059>()).Select(Item => new Unit.DataCommand.CheckString { Register = ReceiptLine(Item) }).ToArray();
            return dc;
        }

        /// <summary>
        /// VAT rate of T1199: 1 - 20%, 2 - 10%, 3 - 20/120, 4 - 10/110, 5 - 0%, 6 - without VAT (-1).
        /// </summary>
        static readonly decimal[] VatRates = { 20, 10, 120, 110, 0, -1 };

        static Unit.DataCommand.Register ReceiptLine(RezReceipt.tT1059 Item)
        {
            // Checked before indexing VatRates: T1199 = 2 gives Tax 10, and T1199 = 6 gives -1.
            if (Item.T1199 < 1 || Item.T1199 > 6) throw new ArgumentException("Неверная ставка НДС (1199): " + Item.T1199);
            Unit.DataCommand.Register Reg = new Unit.DataCommand.Register();
            Reg.Name = Item.T1030;
            Reg.Price = Item.T1079;
            Reg.Quantity = Item.T1023;
            Reg.Amount = Item.T1043;
            Reg.Tax = VatRates[Item.T1199 - 1];
            Reg.MeasurementUnit = Item.T1197;
            // A zero means the tag was not given, so the Register keeps its default value.
            if (Item.T1212 != 0) Reg.SignMethodCalculation = Item.T1212;
            if (Item.T1214 != 0) Reg.SignCalculationObject = Item.T1214;
            if (Item.T1222 != null && Item.T1222.Count > 0) Reg.AgentSign = Item.T1222[0];
            if (Item.T1223 != null)
                Reg.AgentData = new Unit.DataCommand.AgentDataType { PayingAgentOperation = Item.T1223.T1044, PayingAgentPhone = Item.T1223.T1073 as string ?? "", ReceivePaymentsOperatorPhone = Item.T1223.T1074 as string ?? "", MoneyTransferOperatorPhone = Item.T1223.T1075 as string ?? "", MoneyTransferOperatorName = Item.T1223.T1026, MoneyTransferOperatorAddress = Item.T1223.T1005, MoneyTransferOperatorVATIN = Item.T1223.T1016 };
            // Purveyor data is built when either tag is present. With T1224 null, the
            // null-conditional makes its phone and name empty.
            if (Item.T1224 != null || Item.T1226 != "")
                Reg.PurveyorData = new Unit.DataCommand.PurveyorDataType { PurveyorPhone = Item.T1224?.T1171 as string ?? "", PurveyorName = Item.T1224?.T1225 ?? "", PurveyorVATIN = Item.T1226 };
            return Reg;
        }
        #endregion Чек
    }
}
