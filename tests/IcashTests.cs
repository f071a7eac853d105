/*
 * Drives the icash API under /icash/ through the running HTTP server. Each request is turned into
 * a device command, and the tests check the result two ways: by the JSON answer and by what the
 * device or the command log received. One test uses a StarRus device for shift, receipt, search
 * and print. Another uses a KktMicroteh device for registration, status, OFD settings and
 * finalisation. The rest use a default device 0 and read the translated command back from the log,
 * to check receipt and correction types, payment fields, VAT codes, unknown paths and parse
 * errors.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NordeTo;
using MicrotehStandIn;
using StarRusStandIn;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// The icash API under /icash/ through the HTTP server as Main starts it.
    /// </summary>
    public class IcashTests
    {
        /// <summary>
        /// A sale with two items: 2 × 50 = 100 and 1 × 80 = 80. T1031 holds 100 in cash and T1081
        /// holds 80 by card, together the 180 the items add up to.
        /// </summary>
        const string Receipt = "{\"T1021\":\"Иванов\",\"T1054\":1,\"T1055\":0,\"T1031\":100,\"T1081\":80,\"T1059\":["
            + "{\"T1030\":\"Хлеб\",\"T1079\":50,\"T1023\":2,\"T1043\":100,\"T1199\":1,\"T1212\":4,\"T1214\":1},"
            + "{\"T1030\":\"Молоко\",\"T1079\":80,\"T1023\":1,\"T1043\":80,\"T1199\":2,\"T1212\":4,\"T1214\":1}]}";

        /// <summary>
        /// Blocks on the async calls and returns the status code with the raw body, so tests can
        /// check non-JSON answers and error codes.
        /// </summary>
        public static (HttpStatusCode Code, string Body) Send(HttpMethod Method, string Url, string Body = null)
        {
            using (HttpClient Client = new HttpClient())
            {
                HttpRequestMessage Message = new HttpRequestMessage(Method, Url);
                if (Body != null) Message.Content = new StringContent(Body);
                HttpResponseMessage Response = Client.SendAsync(Message).Result;
                return (Response.StatusCode, Response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>The command that the last log entry with this command name carried, as the handler logged it.</summary>
        static JObject LoggedCommand(string Command)
        {
            lock (Global.Logers.Log)
            {
                // Takes the newest log entry whose text contains "Command":"<name>", so each call
                // sees the command sent by the request just before it.
                string Text = Global.Logers.Log.CommandLogs.Last(L => L.TextCommand.Contains("\"Command\":\"" + Command + "\"")).TextCommand;
                // The logged text has a header that ends with "</b>\r\n", six characters; the JSON
                // command starts right after the last such marker.
                return JObject.Parse(Text.Substring(Text.LastIndexOf("</b>\r\n") + 6));
            }
        }

        [Fact]
        public void ShiftReceiptPrintSearchOnTheRegister()
        {
            int Port = CoreTests.FreePort();
            // The StarRus device listens on its own free port and is stopped in the finally block,
            // even when an assertion fails.
            StarRusDevice Device = new StarRusDevice(Port);
            Device.Start();
            Global.DeviceSettings Sett = new Global.DeviceSettings { NumDevice = 0, Paramets = { { "IP", "127.0.0.1" }, { "Port", Port.ToString() } } };
            // The device type is set on the default TypeDevice object before the server starts, so
            // InitUnits builds a StarRus unit for device 0.
            Sett.TypeDevice.UnitDevice = TypeDevice.enUnitDevice.StarRus;
            string Url = CoreTests.StartServer(Sett) + "icash/";
            try
            {
                // data.T1038 must be 1 after this first shift opening.
                JObject Shift = JObject.Parse(Send(HttpMethod.Post, Url + "shift/open", "{\"T1021\":\"Иванов\"}").Body);
                Assert.True((bool)Shift["ok"]);
                Assert.Equal(1, (int)Shift["data"]["T1038"]);

                // document_number must equal the device's own counter, and T1040 repeats it as a
                // string.
                JObject Rez = JObject.Parse(Send(HttpMethod.Post, Url + "receipt", Receipt).Body);
                Assert.True((bool)Rez["ok"]);
                long Number = (long)Rez["document_number"];
                // The returned number must be the register's own document counter, not a value
                // made up by the handler.
                Assert.Equal(Device.DocNumber, Number);
                Assert.Equal(Number.ToString(), (string)Rez["data"]["T1040"]);
                Assert.Equal("9999078900001234", (string)Rez["data"]["T1041"]);
                // the answer is appended to the receipt's log entry
                lock (Global.Logers.Log)
                    Assert.Contains(Global.Logers.Log.CommandLogs, L => L.TextCommand.Contains("\"RegisterCheck\"") && L.Rezult.Contains("\"document_number\":" + Number));

                // the licence warning receipt prints in the background: wait until the register is idle
                int Before = -1;
                // Samples the device command count every 500 ms, for at most 20 rounds (10
                // seconds), and stops once two samples in a row are equal.
                for (int i = 0; i < 20 && Before != Device.Commands.Count; i++) { Before = Device.Commands.Count; System.Threading.Thread.Sleep(500); }
                Assert.True((bool)JObject.Parse(Send(HttpMethod.Get, Url + "search/" + Number).Body)["ok"]);
                // Search must send no command to the register, so the count must not move.
                Assert.Equal(Before, Device.Commands.Count);
                Assert.True((bool)JObject.Parse(Send(HttpMethod.Post, Url + "print/" + Number).Body)["ok"]);
                // Print, unlike search, must reach the register.
                Assert.True(Device.Commands.Count > Before);
                JObject Missing = JObject.Parse(Send(HttpMethod.Get, Url + "search/777").Body);
                Assert.False((bool)Missing["ok"]);
                // A document number the register never issued gives ok false with code 9.
                Assert.Equal(9, (int)Missing["code"]);

                // the register has no shift closing of its own
                JObject Close = JObject.Parse(Send(HttpMethod.Post, Url + "shift/close", "{}").Body);
                // Closing a shift must fail on this register, with a message that names
                // CloseShift.
                Assert.False((bool)Close["ok"]);
                Assert.Contains("CloseShift", (string)Close["message"]);
            }
            finally { Device.Stop(); }
        }

        [Fact]
        public void RegisterStatusSettingsAndFinalizeOnTheRegister()
        {
            int Port = CoreTests.FreePort();
            MicrotehDevice Device = new MicrotehDevice();
            Device.Start(Port);
            string Url = CoreTests.StartServer(new Global.DeviceSettings
            {
                NumDevice = 0,
                TypeDevice = new TypeDevice { UnitDevice = TypeDevice.enUnitDevice.KktMicroteh },
                Paramets = { { "IP", "127.0.0.1" }, { "Port", Port.ToString() } }
            }) + "icash/";
            // Organisation, INN, registration number, address and OFD fields in T-tag form; T1062
            // is the tax list [1,3] and T1057 the agent list [2].
            const string Register = "{\"T1048\":\"ООО Ромашка\",\"T1018\":\"7701234567\",\"T1037\":\"0000000001012345\",\"T1009\":\"Москва\",\"T1046\":\"ОФД\",\"T1017\":\"7709364346\",\"T1062\":[1,3],\"T1057\":[2]}";
            try
            {
                JObject Rez = JObject.Parse(Send(HttpMethod.Post, Url + "register", Register).Body);
                Assert.True((bool)Rez["ok"], (string)Rez["message"]);
                Assert.True(Device.Fiscal);
                Assert.Equal("ООО Ромашка", (string)Device.Registration["user"]);
                // The tax list [1,3] must reach the register as taxationType 5.
                Assert.Equal(5, (int)Device.Registration["taxationType"]);

                JObject Status = JObject.Parse(Send(HttpMethod.Get, Url + "status").Body);
                Assert.True((bool)Status["ok"]);
                Assert.Equal(Device.FnNumber.ToString(), (string)Status["fiscal_drive_number"]);
                // After registration the status must report state 3 and shift_status 0, with the
                // shift closed.
                Assert.Equal(3, (int)Status["state"]);
                Assert.Equal(0, (int)Status["shift_status"]);

                Assert.True((bool)JObject.Parse(Send(HttpMethod.Post, Url + "settings", "{\"ofdHost\":\"127.0.0.1\",\"ofdPort\":7398}").Body)["ok"]);
                JObject Settings = JObject.Parse(Send(HttpMethod.Get, Url + "settings").Body);
                Assert.Equal("127.0.0.1", (string)Settings["ofdHost"]);
                Assert.Equal(7398, (int)Settings["ofdPort"]);

                Device.ShiftOpen = true;
                // With the shift open, both the OFD change and a new registration must be answered
                // with HTTP 409 Conflict.
                Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Post, Url + "settings", "{\"ofdHost\":\"127.0.0.1\",\"ofdPort\":1}").Code);
                Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Post, Url + "register", Register).Code);
                Device.ShiftOpen = false;

                // Finalisation must close the fiscal archive on the device.
                JObject Finalize = JObject.Parse(Send(HttpMethod.Post, Url + "finalize", "{\"T1021\":\"Иванов\"}").Body);
                Assert.True((bool)Finalize["ok"], (string)Finalize["message"]);
                Assert.True(Device.ArchiveClosed);

                // the register refuses the OFD change once it is no longer registered
                JObject Refused = JObject.Parse(Send(HttpMethod.Post, Url + "settings", "{\"ofdHost\":\"127.0.0.2\",\"ofdPort\":7399}").Body);
                Assert.False((bool)Refused["ok"]);
                Assert.Equal(9, (int)Refused["code"]);
                Assert.Contains("не зарегистрирована", (string)Refused["message"]);
            }
            finally { Device.Stop(); }
        }

        [Fact]
        public void RecognisedNotFoundNullAndParseErrors()
        {
            string Url = CoreTests.StartServer(new Global.DeviceSettings { NumDevice = 0 }) + "icash/";
            // ofd, log and firmware are known paths that return 404, which is not the same as the
            // 200 "null" answer for unknown paths.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, Url + "ofd").Code);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Post, Url + "ofd").Code);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, Url + "log").Code);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Post, Url + "firmware").Code);
            // An unknown path still answers 200, with the JSON literal null as its body.
            var Other = Send(HttpMethod.Get, Url + "anything");
            Assert.Equal(HttpStatusCode.OK, Other.Code);
            Assert.Equal("null", Other.Body);
            // A cut-off JSON body gives HTTP 400, and the body still carries the usual Status
            // field set to Error.
            var Bad = Send(HttpMethod.Post, Url + "receipt", "{\"T1054\":");
            Assert.Equal(HttpStatusCode.BadRequest, Bad.Code);
            Assert.Equal((int)Unit.ExecuteStatus.Error, (int)JObject.Parse(Bad.Body)["Status"]);
        }

        [Fact]
        public void ReceiptTypesPaymentsAndVat()
        {
            string Url = CoreTests.StartServer(new Global.DeviceSettings { NumDevice = 0 }) + "icash/";
            // T1054 values 1 to 4 index these arrays: receipts give TypeCheck 0, 1, 10, 11 and
            // corrections give 2, 12, 3, 13. So T1054 = 2 becomes 1 as a receipt and 12 as a
            // correction.
            int[] Receipt = { 0, 1, 10, 11 }, Correction = { 2, 12, 3, 13 };
            for (int T1054 = 1; T1054 <= 4; T1054++)
            {
                Send(HttpMethod.Post, Url + "receipt", "{\"T1054\":" + T1054 + "}");
                // The answer is ignored; only the command handed to device 0, as logged, is
                // checked.
                Assert.Equal(Receipt[T1054 - 1], (int)LoggedCommand("RegisterCheck")["TypeCheck"]);
                Send(HttpMethod.Post, Url + "correctivereceipt", "{\"T1054\":" + T1054 + ",\"T1173\":1,\"T1174\":{\"T1178\":\"2026-12-01T00:00:00\",\"T1179\":\"15\"}}");
                JObject Corr = LoggedCommand("RegisterCheck");
                Assert.Equal(Correction[T1054 - 1], (int)Corr["TypeCheck"]);
                Assert.Equal(1, (int)Corr["CorrectionType"]);
                Assert.Equal("15", (string)Corr["CorrectionBaseNumber"]);
            }
            // T1054 = 5 falls outside 1..4 and is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, Url + "receipt", "{\"T1054\":5}").Code);

            // Six items with T1199 from 1 to 6, one for each VAT code.
            string Items = string.Join(",", Enumerable.Range(1, 6).Select(Vat => "{\"T1030\":\"x\",\"T1199\":" + Vat + "}"));
            Send(HttpMethod.Post, Url + "receipt", "{\"T1054\":1,\"T1055\":2,\"T1031\":1.5,\"T1081\":2,\"T1215\":3,\"T1216\":4,\"T1217\":5,\"T1059\":[" + Items + "]}");
            JObject Command = LoggedCommand("RegisterCheck");
            // T1199 codes 1 to 6 map in order to Tax 20, 10, 120, 110, 0 and -1.
            Assert.Equal(new decimal[] { 20, 10, 120, 110, 0, -1 }, Command["CheckStrings"].Select(S => (decimal)S["Register"]["Tax"]).ToArray());
            Assert.Equal("2", (string)Command["TaxVariant"]);
            Assert.Equal(1.5m, (decimal)Command["Cash"]);
            Assert.Equal(2m, (decimal)Command["ElectronicPayment"]);
            Assert.Equal(3m, (decimal)Command["AdvancePayment"]);
            Assert.Equal(4m, (decimal)Command["Credit"]);
            Assert.Equal(5m, (decimal)Command["CashProvision"]);
            // Amount is the sum of the five payment fields: 1.5 + 2 + 3 + 4 + 5 = 15.5.
            Assert.Equal(15.5m, (decimal)Command["Amount"]);
            // T1199 = 7 has no mapping and the whole receipt is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, Url + "receipt", "{\"T1054\":1,\"T1059\":[{\"T1199\":7}]}").Code);
        }
    }
}
