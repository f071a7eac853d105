/*
 * Sends requests to a fiscal registrar over the UnitPort connection as one line of JSON per
 * request and per reply. RunCommand writes the request, reads back to the next newline and turns
 * the reply into nested dictionaries and lists through FromJson. The Value/Number/DateFromStream
 * helpers find a name at any depth of that reply. ProcessInitDevice sends GetStatus, checks the
 * reply with IsCommandBad and copies its fields into Kkm and SessionOpen; GetDataKKT runs it
 * before the base class answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NordeTo
{
    /// <summary>
    /// Регистратор Microteh: именованные запросы с параметрами-словарем, JSON по одной строке через порт UnitPort.
    /// Запрос: {"Command":"Transaction","Type":"fiscalReport","NotPrint":true,"Params":{...}}
    /// Ответ: {"Result":0,"ErrorText":"","JSON":{"fiscalReport":{...}}}; Result не 0 - ошибка регистратора
    /// </summary>
    public partial class KktMicroteh : UnitPort
    {
        public KktMicroteh(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
            // Отчеты печатаются регистратором: ответа ждем дольше
            PortReadTimeout = 10000;
        }

        /// <summary>
        /// Отправляет запрос Command (Type - вид транзакции) и возвращает ответ словарем (вложенные объекты - тоже словари).
        /// null - нет связи с регистратором, текст в Error
        /// </summary>
        public Dictionary<string, object> RunCommand(string Command, string Type, Dictionary<string, object> Params, bool NotPrint)
        {
            // The result tells whether this call opened the port, and only then does finally close
            // it, so a port the caller left open stays open; success is judged by SetPort.PortOpen
            // instead.
            bool Open = PortOpen();
            if (!SetPort.PortOpen) { return null; }
            try
            {
                string Line = JsonConvert.SerializeObject(new Dictionary<string, object> { { "Command", Command }, { "Type", Type }, { "NotPrint", NotPrint }, { "Params", Params } });
                PortLogs.Append(Line, ">");
                byte[] Buffer = Encoding.UTF8.GetBytes(Line + "\n");
                PortWrite(Buffer, 0, Buffer.Length);

                MemoryStream Answer = new MemoryStream();
                // Bytes are gathered up to the first newline, which is dropped, and the text is
                // decoded as UTF-8 only once the whole line is in.
                for (byte b = PortReadByte(); b != '\n'; b = PortReadByte()) { Answer.WriteByte(b); }
                Line = Encoding.UTF8.GetString(Answer.ToArray()).Trim();
                PortLogs.Append(Line, "<");
                return (Dictionary<string, object>)FromJson(JObject.Parse(Line));
            }
            catch (Exception ex)
            {
                // A failure in writing, reading or parsing ends here: the message goes to Error,
                // the port is closed and null is returned.
                Error = Global.GetInnerErrorMessage(ex);
                PortClose();
                return null;
            }
            finally
            {
                if (Open) { PortClose(); }
            }
        }

        /// <summary>
        /// Converts recursively: objects become Dictionary&lt;string, object&gt; and arrays become
        /// List&lt;object&gt;, so {"a":[1,2]} gives key a holding a list of 1 and 2.
        /// </summary>
        private static object FromJson(JToken Token)
        {
            if (Token is JObject Object) { return Object.Properties().ToDictionary(P => P.Name, P => FromJson(P.Value)); }
            if (Token is JArray Array) { return Array.Select(FromJson).ToList(); }
            return ((JValue)Token).Value;
        }

        /// <summary>
        /// true, если команда не выполнена: нет ответа или регистратор вернул ошибку. Текст ошибки - в Error
        /// </summary>
        public bool IsCommandBad(Unit.RezultCommand RezultCommand, Dictionary<string, object> Response, string ErrorText)
        {
            if (Response == null)
            {
                // A null response means RunCommand already put the port error in Error, so it is
                // wrapped in the caller's text.
                Error = ErrorText + " (" + Error + ")";
            }
            else if (NumberFromStream(Response, "Result") != 0)
            {
                // Result is found by the nested search, so a reply without it counts as 0 and
                // passes; any other value puts the registrar's ErrorText into the message.
                Error = ErrorText + " (" + Response["ErrorText"] + ")";
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Значение Name из ответа: ищется в словаре и в его вложенных словарях; null - нет такого
        /// </summary>
        private static object ValueFromStream(object Stream, string Name)
        {
            // The search is depth-first: a key at this level wins, even with a JSON null value,
            // and otherwise each value is searched in turn and the first non-null hit is returned;
            // lists are not entered. For example, in {"JSON":{"fiscalReport":{"shiftState":1}}},
            // shiftState is found two levels down.
            if (!(Stream is Dictionary<string, object> Dictionary)) { return null; }
            if (Dictionary.TryGetValue(Name, out object Value)) { return Value; }
            return Dictionary.Values.Select(V => ValueFromStream(V, Name)).FirstOrDefault(V => V != null);
        }

        public long NumberFromStream(object Stream, string Name)
        {
            object Value = ValueFromStream(Stream, Name);
            // A missing name gives 0, and Convert.ToInt64 also accepts strings and booleans, so
            // "12" gives 12.
            return Value == null ? 0 : Convert.ToInt64(Value);
        }

        public DateTime DateFromStream(object Stream, string Name)
        {
            object Value = ValueFromStream(Stream, Name);
            // The JSON reader may already hand over a date string as DateTime; otherwise the text
            // is parsed in the current culture, and a missing value gives DateTime's default.
            return Value is DateTime Date ? Date : Value == null ? new DateTime() : DateTime.Parse(Value.ToString());
        }

        /// <summary>
        /// Читает состояние регистратора (смена, часы, ФН) и данные регистрации в Kkm и SessionOpen.
        /// Регистратор отдает все одним запросом GetStatus
        /// </summary>
        public bool ProcessInitDevice(bool FullInit = false, bool Program = false)
        {
            Dictionary<string, object> Response = RunCommand("GetStatus", "", null, false);
            if (IsCommandBad(null, Response, "Не удалось получить состояние ККТ")) { return false; }

            // Missing names give "" here and false in Flag, since Convert.ToString of null is an
            // empty string.
            Func<string, string> Text = Name => Convert.ToString(ValueFromStream(Response, Name));
            Func<string, bool> Flag = Name => Convert.ToBoolean(ValueFromStream(Response, Name) ?? false);
            // Битовая маска -> номера установленных битов через запятую (5 -> "0,2")
            Func<string, string> Bits = Name => string.Join(",", Enumerable.Range(0, 8).Where(i => (NumberFromStream(Response, Name) & (1 << i)) != 0));

            SessionOpen = (int)NumberFromStream(Response, "shiftState");
            Kkm.IsKKT = true;
            Kkm.DateTimeKKT = DateFromStream(Response, "dateTime");
            Kkm.NumberKkm = Text("serialNumber");
            Kkm.Fn_Number = Text("fnNumber");
            Kkm.FN_IsFiscal = Flag("fiscal");

            Kkm.Organization = Text("user");
            Kkm.INN = Text("userInn");
            // Only bits 0 to 7 are read, so a mask of 256 gives "".
            Kkm.TaxVariant = Bits("taxationType");
            Kkm.SignOfAgent = Bits("flagsAgent");
            Kkm.RegNumber = Text("kktRegId");
            Kkm.AutomaticNumber = Text("machineNumber");
            Kkm.OfflineMode = Flag("offlineMode");
            Kkm.EncryptionMode = Flag("encryptionSign");
            Kkm.AutomaticMode = Flag("autoMode");
            Kkm.ServiceMode = Flag("serviceSign");
            Kkm.BSOMode = Flag("bsoSign");
            Kkm.InternetMode = Flag("internetSign");
            Kkm.PrinterAutomatic = Flag("signPrinterInAutomat");
            Kkm.SaleExcisableGoods = Flag("akzizSign");
            Kkm.SignOfGambling = Flag("gamblingSign");
            Kkm.SignOfLottery = Flag("lotterySign");
            Kkm.AddressSettle = Text("retailPlaceAddress");
            Kkm.PlaceSettle = Text("placeMarket");
            Kkm.UrlTax = Text("urlFNS");
            Kkm.SenderEmail = Text("senderAddress");
            Kkm.InnOfd = Text("ofdInn");
            Kkm.NameOFD = Text("ofdName");
            Kkm.UrlServerOfd = Text("OfdAddr");
            Kkm.PortServerOfd = Text("OfdIPPort");
            IsInit = true;
            return true;
        }

        /// <summary>
        /// Состояние ККТ читается с регистратора перед ответом базового класса
        /// </summary>
        public override void GetDataKKT(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            // Error is cleared so that the check below reacts only to this call's failure.
            Error = "";
            if (!ProcessInitDevice(true, false) && Error != "")
            {
                RezultCommand.Status = Unit.ExecuteStatus.Error;
                return;
            }
            base.GetDataKKT(DataCommand, RezultCommand);
        }
    }
}
