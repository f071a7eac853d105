/*
 * Runs commands for the KktMicroteh register through the HTTP server and UnitManager, against a
 * MicrotehDevice that listens on a free local port. The tests check the answer JSON, the device's
 * documents, its document counter, its registration fields and its parameters. They cover reading
 * the device's state, registration with clock setting, re-registration reason codes, archive
 * closing, the refusal while a shift is open, and the tax and agent bit masks. Each test makes its
 * own device, and StartServer replaces the previous server.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MicrotehStandIn;
using Newtonsoft.Json.Linq;
using NordeTo;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// The KktMicroteh register through the HTTP server and UnitManager, against the stand-in.
    /// </summary>
    public class MicrotehTests
    {
        static string Start(MicrotehDevice Device)
        {
            int Port = CoreTests.FreePort();
            Device.Start(Port);
            return CoreTests.StartServer(new Global.DeviceSettings
            {
                NumDevice = 0,
                TypeDevice = new TypeDevice { UnitDevice = TypeDevice.enUnitDevice.KktMicroteh },
                Paramets = { { "IP", "127.0.0.1" }, { "Port", Port.ToString() } }
            });
        }

        static JObject RegOfd(string Url, string Command, string TaxVariant = "0,2", string SignOfAgent = "1,3", string Organization = "ООО Ромашка")
        {
            JObject Reg = new JObject
            {
                ["Command"] = Command, ["NameOrganization"] = Organization, ["InnOrganization"] = "7701234567",
                ["TaxVariant"] = TaxVariant, ["SignOfAgent"] = SignOfAgent, ["RegNumber"] = "0000000001012345",
                ["AddressSettle"] = "Москва, Лесная 1", ["NameOFD"] = "ОФД", ["InnOfd"] = "7709364346",
                ["UrlServerOfd"] = "127.0.0.1", ["PortServerOfd"] = "7399"
            };
            // The registration details go in RegKkmOfd, and its inner Command picks the operation:
            // Open, Change* or Close.
            JObject Body = new JObject { ["Command"] = "KkmRegOfd", ["NumDevice"] = 0, ["CashierName"] = " Иванов ", ["RegKkmOfd"] = Reg };
            return CoreTests.Post(Url, Body.ToString());
        }

        /// <summary>The QR text carries the device's date, document number and fiscal sign of its last document.</summary>
        static void AssertQr(JObject Rez, MicrotehDevice Device)
        {
            Assert.Equal(0, (int)Rez["Status"]);
            // The QR text must be exactly "Дата: <dd.MM.yyyy HH:mm>, ФД: <digits>, ФПД: <digits>";
            // anything before or after fails the match.
            Match M = Regex.Match((string)Rez["QRCode"], "^Дата: (.+), ФД: (\\d+), ФПД: (\\d+)$");
            Assert.True(M.Success, (string)Rez["QRCode"]);
            DateTime Date = DateTime.ParseExact(M.Groups[1].Value, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            // The date must be within 2 minutes of the test machine's clock. Tests that start with
            // ClockShift at -3 days pass this only if the clock is set before the document is
            // made.
            Assert.True(Math.Abs((Date - DateTime.Now).TotalMinutes) < 2, M.Groups[1].Value);
            // ФД is the device's document counter after the operation, and ФПД is the short fiscal
            // sign of its newest document.
            Assert.Equal(Device.DocumentNumber.ToString(), M.Groups[2].Value);
            Assert.Equal((string)Device.Documents.Last()["fiscalSignShort"], M.Groups[3].Value);
        }

        static JObject Info(string Url)
        {
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal(0, (int)Rez["Status"]);
            return (JObject)Rez["Info"];
        }

        [Fact]
        public void GetDataKKTReadsTheRegister()
        {
            // A device with an open shift and a known FN number, still not fiscal.
            MicrotehDevice Device = new MicrotehDevice { ShiftOpen = true, FnNumber = 9999078900004321 };
            string Url = Start(Device);
            JObject Info = MicrotehTests.Info(Url);
            Assert.Equal(Device.SerialNumber, (string)Info["NumberKkm"]);
            Assert.Equal("9999078900004321", (string)Info["Fn_Number"]);
            // An open shift on the device is reported as SessionState 2.
            Assert.Equal(2, (int)Info["SessionState"]);
            Assert.False((bool)Info["FN_IsFiscal"]);

            Device.Stop();
            // With the device stopped, reading the state must come back as Status 2 with the
            // message Не удалось получить состояние ККТ.
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Contains("Не удалось получить состояние ККТ", (string)Rez["Error"]);
        }

        [Fact]
        public void OpenSetsTheClockRegistersAndSetsTheOfdServer()
        {
            // The device clock starts 3 days behind, and the counter starts at 4 so the next
            // document is 5.
            MicrotehDevice Device = new MicrotehDevice { ClockShift = TimeSpan.FromDays(-3), DocumentNumber = 4 };
            string Url = Start(Device);
            JObject Rez = RegOfd(Url, "Open");
            AssertQr(Rez, Device);
            // Exactly one document, the fiscalReport, was made: 4 + 1 = 5.
            Assert.Equal(5L, Device.DocumentNumber);
            Assert.Equal("fiscalReport", (string)Device.Documents.Last()["type"]);
            // The operator is the cashier name with its surrounding spaces trimmed.
            Assert.Equal("Иванов", (string)Device.Documents.Last()["operator"]);

            JObject Info = MicrotehTests.Info(Url);
            Assert.True((bool)Info["FN_IsFiscal"]);
            Assert.Equal("ООО Ромашка", (string)Info["Organization"]);
            Assert.Equal("7701234567", (string)Info["INN"]);
            Assert.Equal("0,2", (string)Info["TaxVariant"]);
            Assert.Equal("1,3", (string)Info["SignOfAgent"]);
            Assert.Equal("127.0.0.1", (string)Info["UrlServerOfd"]);
            Assert.Equal("7399", (string)Info["PortServerOfd"]);
        }

        [Theory]
        [InlineData("ChangeFN", 1)]
        [InlineData("ChangeOFD", 2)]
        [InlineData("ChangeOrganization", 3)]
        [InlineData("ChangeKkm", 4)]
        public void ReRegistrationSendsItsReasonCode(string Command, int Reason)
        {
            // A new FN follows a closed archive; the other changes need a registered one.
            MicrotehDevice Device = new MicrotehDevice { Fiscal = Reason != 1, ArchiveClosed = Reason == 1, DocumentNumber = 9 };
            // The register starts registered to ООО Ромашка, so the name sent as ООО Василек shows
            // the re-registration took effect.
            Device.Registration["user"] = "ООО Ромашка";
            string Url = Start(Device);
            JObject Rez = RegOfd(Url, Command, Organization: "ООО Василек");
            AssertQr(Rez, Device);
            // A new FN starts counting again, so its first document is 1; the other reasons go on
            // from 9 to 10.
            Assert.Equal(Reason == 1 ? 1L : 10L, Device.DocumentNumber);
            Assert.Equal("fiscalReportCorrection", (string)Device.Documents.Last()["type"]);
            Assert.Equal(Reason, (int)Device.Documents.Last()["correctionReasonCode"]);
            Assert.Equal("ООО Василек", (string)Info(Url)["Organization"]);
            // Only Open and ChangeOFD write the OFD server address.
            Assert.Equal(Command == "ChangeOFD", Device.Params["OfdAddr"] != null);
        }

        [Fact]
        public void CloseClosesTheArchive()
        {
            // A registered device whose next document is 13.
            MicrotehDevice Device = new MicrotehDevice { Fiscal = true, DocumentNumber = 12 };
            string Url = Start(Device);
            AssertQr(CoreTests.Post(Url, "{\"Command\":\"KkmRegOfd\",\"NumDevice\":0,\"CashierName\":\"Петров\",\"RegKkmOfd\":{\"Command\":\"Close\"}}"), Device);
            // One closeArchive document was made: 12 + 1 = 13.
            Assert.Equal(13L, Device.DocumentNumber);
            Assert.Equal("closeArchive", (string)Device.Documents.Last()["type"]);
            Assert.Equal("Петров", (string)Device.Documents.Last()["operator"]);
            Assert.False((bool)Info(Url)["FN_IsFiscal"]);
        }

        [Fact]
        public void RegistrationIsRefusedWithTheShiftOpen()
        {
            // The clock is 3 days behind and the shift is open, so registration must be refused.
            MicrotehDevice Device = new MicrotehDevice { ShiftOpen = true, ClockShift = TimeSpan.FromDays(-3) };
            string Url = Start(Device);
            JObject Rez = RegOfd(Url, "Open");
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Equal("Нельзя выполнить команду при открытой смене.", (string)Rez["Error"]);
            // The refusal leaves no documents on the device.
            Assert.Empty(Device.Documents);
            // The clock was not set either, so the shift check happens before any change to the
            // device.
            Assert.Equal(TimeSpan.FromDays(-3), Device.ClockShift);
        }

        [Fact]
        public void TaxAndAgentMasks()
        {
            // Index i sets bit 1 << i; no agent index sends no agent mask; an empty tax list takes the register's own.
            MicrotehDevice Device = new MicrotehDevice();
            string Url = Start(Device);
            Assert.Equal(0, (int)RegOfd(Url, "Open", "1,5", "")["Status"]);
            // Tax list "1,5" sets bits 1 and 5: 2 + 32 = 34.
            Assert.Equal(34, (int)Device.Registration["taxationType"]);
            Assert.Null(Device.Registration["flagsAgent"]);
            Assert.Equal("1,5", (string)Info(Url)["TaxVariant"]);
            // An empty agent list comes back as an empty string.
            Assert.Equal("", (string)Info(Url)["SignOfAgent"]);

            // ChangeKkm with an empty tax list keeps 34 from the register; agent list "0,6" is
            // sent.
            Assert.Equal(0, (int)RegOfd(Url, "ChangeKkm", "", "0,6")["Status"]);
            Assert.Equal(34, (int)Device.Registration["taxationType"]);
            // Agent list "0,6" sets bits 0 and 6: 1 + 64 = 65.
            Assert.Equal(65, (int)Device.Registration["flagsAgent"]);
        }
    }
}
