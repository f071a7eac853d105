/*
 * Drives the StarRus unit two ways: through CoreTests.StartServer and HTTP posts against a
 * StarRusDevice listening on a free local port, and directly through its framing and number
 * helpers. Start launches the device before the server, and each server test stops the device in
 * finally. The asserts compare the JSON answer with the device's own counters and the command
 * codes it recorded. The last tests call StarRus helpers with no server and trace the exact bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NordeTo;
using StarRusStandIn;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// The StarRus register through the server (UnitManager, HTTP) against the stand-in, and the framing and
    /// number rules its jobs rest on.
    /// </summary>
    public class StarRusTests
    {
        static string Start(StarRusDevice Device, int Port)
        {
            Device.Start();
            Global.DeviceSettings Sett = new Global.DeviceSettings { NumDevice = 0, Paramets = { { "IP", "127.0.0.1" }, { "Port", Port.ToString() } } };
            Sett.TypeDevice.UnitDevice = TypeDevice.enUnitDevice.StarRus;
            return CoreTests.StartServer(Sett);
        }

        /// <summary>
        /// Copies the command codes the device has received so far, under a lock on the device.
        /// </summary>
        static int[] Sent(StarRusDevice Device)
        {
            lock (Device) return Device.Commands.ToArray();
        }

        /// <summary>
        /// A sale of two register lines, 2 × 30 = 60 at tax 20 and 1 × 80 = 80 at tax 10; other
        /// tests edit this text with Replace to change the check type or a tax rate.
        /// </summary>
        const string Sale = "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"Timeout\":30,\"TypeCheck\":0,\"CashierName\":\"Петров П.П.\",\"CashierVATIN\":\"500100732259\",\"Cash\":100,\"ElectronicPayment\":50,"
            + "\"CheckStrings\":[{\"Register\":{\"Name\":\"Хлеб\",\"Quantity\":2,\"Price\":30,\"Amount\":60,\"Tax\":20}},{\"Register\":{\"Name\":\"Молоко\",\"Quantity\":1,\"Price\":80,\"Amount\":80,\"Tax\":10}}]}";

        [Fact]
        public void OpenShiftOnClosedShift()
        {
            int Port = CoreTests.FreePort();
            StarRusDevice Device = new StarRusDevice(Port);
            string Url = Start(Device, Port);
            try
            {
                JObject Rez = CoreTests.Post(Url, "{\"Command\":\"OpenShift\",\"NumDevice\":0,\"CashierName\":\"Иванов И.И.\"}");
                Assert.Equal(0, (int)Rez["Status"]);
                Assert.True(Device.ShiftOpen);
                Assert.Equal(1, (int)Rez["SessionNumber"]);
                // The check number is the device's current document number, and the QR text
                // carries that same number as its i field.
                Assert.Equal(Device.DocNumber, (int)Rez["CheckNumber"]);
                Assert.Contains("&i=" + Device.DocNumber + "&", (string)Rez["QRCode"]);
                // The cashier name sent with OpenShift is stored by the device under key 30.
                Assert.Equal("Иванов И.И.", Device.CashierName[30]);

                // A second OpenShift on the now open shift is refused with status 2.
                Rez = CoreTests.Post(Url, "{\"Command\":\"OpenShift\",\"NumDevice\":0}");
                Assert.Equal(2, (int)Rez["Status"]);
            }
            finally { Device.Stop(); }
        }

        [Fact]
        public void RegisterCheckOpensTheShiftThenSaleReturnAndCorrection()
        {
            int Port = CoreTests.FreePort();
            StarRusDevice Device = new StarRusDevice(Port);
            string Url = Start(Device, Port);
            try
            {
                // closed shift: the receipt opens it first
                JObject Rez = CoreTests.Post(Url, Sale);
                Assert.Equal(0, (int)Rez["Status"]);
                Assert.Contains(0xE0, Sent(Device));
                Assert.Equal(1, Device.ShiftNumber);
                Assert.Equal(Device.DocNumber, (int)Rez["CheckNumber"]);
                Assert.Equal(1, (int)Rez["SessionNumber"]);
                Assert.Equal(1, (int)Rez["SessionCheckNumber"]);
                // The QR text has the fixed field order t, s, fn, i, fp, n, and n is 1 for this
                // sale.
                Assert.Matches("^t=\\d{8}T\\d{4}&s=[0-9.]+&fn=9999078900001234&i=" + Device.DocNumber + "&fp=\\d+&n=1$", (string)Rez["QRCode"]);
                // Exactly two commands in the range 0x80 to 0x83 go out for the two register
                // lines, and DocKind is back at -1 once the receipt is done.
                Assert.Equal(2, Sent(Device).Count(C => C >= 0x80 && C <= 0x83));
                Assert.Equal("Петров П.П.", Device.CashierName[30]);
                Assert.Equal("500100732259", Device.CashierInn[30]);
                Assert.Equal(-1, Device.DocKind);

                // With TypeCheck 1, the same lines make a return: the session check counter goes
                // to 2, the QR text ends with n=2, and 0x82 is among the commands sent.
                Rez = CoreTests.Post(Url, Sale.Replace("\"TypeCheck\":0", "\"TypeCheck\":1"));
                Assert.Equal(0, (int)Rez["Status"]);
                Assert.Equal(2, (int)Rez["SessionCheckNumber"]);
                Assert.EndsWith("&n=2", (string)Rez["QRCode"]);
                Assert.Contains(0x82, Sent(Device));

                // A correction paid with cash 12.5 only: s in the QR text has two decimals, 12.50,
                // and the device's last document holds CorrectionBaseNumber "7" under key 1179,
                // read in code page 1251.
                Rez = CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"Timeout\":30,\"TypeCheck\":2,\"CorrectionType\":1,\"CorrectionBaseNumber\":\"7\",\"Cash\":12.5,\"SumTax20\":2.08}");
                Assert.Equal(0, (int)Rez["Status"]);
                Assert.Equal(Device.DocNumber, (int)Rez["CheckNumber"]);
                Assert.Equal(3, (int)Rez["SessionCheckNumber"]);
                Assert.Contains("&s=12.50&", (string)Rez["QRCode"]);
                Assert.Equal("7", Encoding.GetEncoding(1251).GetString(Device.LastDoc[1179]));
            }
            finally { Device.Stop(); }
        }

        [Fact]
        public void FiscalReceiptInMode3IsRefusedBeforeSending()
        {
            int Port = CoreTests.FreePort();
            StarRusDevice Device = new StarRusDevice(Port, true);
            string Url = Start(Device, Port);
            try
            {
                // The device built with true refuses the fiscal receipt: the answer has status 2
                // with 22 in the error, none of 0x1E, 0xE0, 0x8D and 0x88 is sent, and the
                // document number does not move.
                int Doc = Device.DocNumber;
                JObject Rez = CoreTests.Post(Url, Sale);
                Assert.Equal(2, (int)Rez["Status"]);
                Assert.Contains("22", (string)Rez["Error"]);
                Assert.DoesNotContain(Sent(Device), C => C == 0x1E || C == 0xE0 || C == 0x8D || C == 0x88);
                Assert.Equal(Doc, Device.DocNumber);
            }
            finally { Device.Stop(); }
        }

        [Fact]
        public void ItemWithAnUnknownTaxRateIsNotSent()
        {
            int Port = CoreTests.FreePort();
            StarRusDevice Device = new StarRusDevice(Port);
            string Url = Start(Device, Port);
            try
            {
                // With tax 7 on the second line, the first line is still sent, once as 0x80; then
                // the error names the rate, 0x88 follows, and DocKind is back to -1.
                JObject Rez = CoreTests.Post(Url, Sale.Replace("\"Tax\":10", "\"Tax\":7"));
                Assert.Equal(2, (int)Rez["Status"]);
                Assert.Contains("Ставка налога \"7\"", (string)Rez["Error"]);
                Assert.Equal(1, Sent(Device).Count(C => C == 0x80));
                Assert.Contains(0x88, Sent(Device));
                Assert.Equal(-1, Device.DocKind);
            }
            finally { Device.Stop(); }
        }

        [Fact]
        public void StoppedDeviceGivesAnErrorEvenAfterAReceipt()
        {
            int Port = CoreTests.FreePort();
            StarRusDevice Device = new StarRusDevice(Port);
            string Url = Start(Device, Port);
            // After a receipt has gone through, stopping the device turns both the next receipt
            // and OpenShift into status 2, with "ККМ" in the receipt's error.
            Assert.Equal(0, (int)CoreTests.Post(Url, Sale)["Status"]);
            Device.Stop();
            JObject Rez = CoreTests.Post(Url, Sale);
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Contains("ККМ", (string)Rez["Error"]);
            Assert.Equal(2, (int)CoreTests.Post(Url, "{\"Command\":\"OpenShift\",\"NumDevice\":0}")["Status"]);
        }

        [Fact]
        public void FramingHandshakeAndErrorCodes()
        {
            // A raw listener on a free port plays the register for one exchange and returns each
            // byte it read, in order.
            TcpListener L = new TcpListener(IPAddress.Loopback, 0);
            L.Start();
            int Port = ((IPEndPoint)L.LocalEndpoint).Port;
            Task<List<int>> Peer = Task.Run(() =>
            {
                using (TcpClient C = L.AcceptTcpClient())
                {
                    Stream S = C.GetStream();
                    S.ReadTimeout = 5000;
                    // The peer answers the first byte, 0x05, with 0x15, and the unit then sends
                    // its 8-byte frame.
                    List<int> Got = new List<int> { S.ReadByte() };
                    S.WriteByte(0x15);
                    for (int i = 0; i < 8; i++) Got.Add(S.ReadByte());
                    S.WriteByte(0x06);
                    // The LRC is the XOR of the length and data bytes, 0x03 ^ 0x11 ^ 0x00 ^ 0x07 =
                    // 0x15, so 0xFF fails; the repeat carrying 0x15 is taken and answered with
                    // 0x06.
                    S.Write(new byte[] { 0x02, 0x03, 0x11, 0x00, 0x07, 0xFF }, 0, 6);   // bad LRC: NAK expected
                    Got.Add(S.ReadByte());
                    S.Write(new byte[] { 0x02, 0x03, 0x11, 0x00, 0x07, 0x15 }, 0, 6);
                    Got.Add(S.ReadByte());
                    return Got;
                }
            });
            StarRus Unit = new StarRus(new Global.DeviceSettings { Paramets = { { "IP", "127.0.0.1" }, { "Port", Port.ToString() } } }, 1);
            Unit.LoadParamets();
            // Command 0x11 with "30" becomes the frame 02 05 11 1E 00 00 00 0A: 30 is written as
            // four bytes, low byte first, and 0x05 ^ 0x11 ^ 0x1E = 0x0A; RunCommand returns the
            // data of the accepted reply without its framing.
            byte[] Answer = Unit.RunCommand(0x11, "30", new MemoryStream(), 3000, 3);
            L.Stop();
            Assert.Equal(new byte[] { 0x11, 0x00, 0x07 }, Answer);
            Assert.Equal(new[] { 0x05, 0x02, 0x05, 0x11, 0x1E, 0x00, 0x00, 0x00, 0x0A, 0x15, 0x06 }, Peer.Result);
            Assert.Equal("", Unit.Error);

            // GetFrame writes 0x02, the data length 7 and the data, then the XOR of length and
            // data, 0xB7.
            Assert.Equal(new byte[] { 0x02, 0x07, 0xAA, 0x16, 0x1E, 0, 0, 0, 0x12, 0xB7 }, StarRus.GetFrame(new byte[] { 0xAA, 0x16, 0x1E, 0, 0, 0, 0x12 }));
            // The answer 11 00 4F passes; 0x16 with 0x08 fails and the error text carries 8, and
            // 0x45 fails with 69, its decimal value; an empty answer is bad too.
            Assert.False(Unit.IsCommandBad(null, new byte[] { 0x11, 0x00, 0x4F }, false));
            Assert.True(Unit.IsCommandBad(null, new byte[] { 0xAA, 0x16, 0x08 }, false, false, "Тег"));
            Assert.Contains("Ошибка 8 ", Unit.Error);
            Unit.Error = "";
            Assert.True(Unit.IsCommandBad(null, new byte[] { 0x8E, 0x45, 0x00 }, false));
            Assert.Contains("69", Unit.Error);
            Unit.Error = "";
            Assert.True(Unit.IsCommandBad(null, new byte[0], false));
        }

        [Fact]
        public void NumberAndStringRules()
        {
            MemoryStream M = new MemoryStream();
            BinaryWriter W = new BinaryWriter(M);
            // Numbers are written low byte first in the given width: 1062 = 0x0426 gives 26 04 00
            // 00, and 15000.9 in two bytes gives 98 3A, which is 15000, so the fraction is
            // dropped.
            StarRus.NumberToStream(W, 987654321098m, 5);
            StarRus.NumberToStream(W, 1062, 4);
            StarRus.NumberToStream(W, 15000.9m, 2);
            byte[] B = M.ToArray();
            Assert.Equal(new byte[] { 0xCA, 0xF3, 0xC8, 0xF4, 0xE5, 0x26, 0x04, 0, 0, 0x98, 0x3A }, B);
            // Reading back at offsets 0 and 5 restores the first two values.
            Assert.Equal(987654321098L, StarRus.NumberFromStream(B, 0, 5));
            Assert.Equal(1062L, StarRus.NumberFromStream(B, 5, 4));

            M = new MemoryStream();
            W = new BinaryWriter(M);
            // Strings go out in code page 1251, padded to the width with the given char code or
            // cut to it: with 32, "Чек" gains two 0x20 bytes, and "абвгд" keeps only its first
            // three.
            StarRus.StringToStream(W, "Чек", 5, 32);
            StarRus.StringToStream(W, "абвгд", 3, 0);
            Assert.Equal(new byte[] { 0xD7, 0xE5, 0xEA, 0x20, 0x20, 0xE0, 0xE1, 0xE2 }, M.ToArray());
        }

        [Fact]
        public void SplitRegisterStringKeepsTheLineAmount()
        {
            StarRus Unit = new StarRus(new Global.DeviceSettings(), 1);
            Func<decimal, decimal, decimal, List<Unit.DataCommand.Register>> Split = (Q, P, A) =>
                Unit.SplitRegisterString(new Unit.DataCommand.CheckString { Register = new Unit.DataCommand.Register { Name = "x", Quantity = Q, Price = P, Amount = A } });

            // 3 × 4 = 12 against an amount of 10 gives two lines, 2 at 3.33 and 1 at 3.34, for
            // 6.66 + 3.34 = 10.00, and the difference of 2 stands as a discount named "Скидка" on
            // the second line only.
            List<Unit.DataCommand.Register> R = Split(3, 4, 10);
            Assert.Equal(new[] { 2m, 1m }, R.Select(r => r.Quantity));
            Assert.Equal(new[] { 3.33m, 3.34m }, R.Select(r => r.Price));
            Assert.Equal(2m, R[1].Skidka);
            Assert.Equal("Скидка", R[1].StSkidka);
            Assert.Equal("", R[0].StSkidka);

            // 8 / 4 divides exactly, so there is one line at price 2.
            R = Split(4, 2.5m, 8);
            Assert.Single(R);
            Assert.Equal(2m, R[0].Price);

            // An amount of 0 leaves the price at 30 and adds no discount.
            R = Split(2, 30, 0);
            Assert.Single(R);
            Assert.Equal(30m, R[0].Price);
            Assert.Equal("", R[0].StSkidka);

            // 14 / 1.5 gives a price of 9.33 on one line, and 1.5 × 10 − 14 = 1 is kept as the
            // discount.
            R = Split(1.5m, 10, 14);
            Assert.Single(R);
            Assert.Equal(9.33m, R[0].Price);
            Assert.Equal(1m, R[0].Skidka);
        }
    }
}
