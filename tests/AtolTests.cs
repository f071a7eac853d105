using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AtolStandIn;
using Newtonsoft.Json.Linq;
using NordeTo;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// The ATOL register (Atol_COM) as the program joins it, against the stand-in; then the framing rules the jobs rest on.
    /// </summary>
    public class AtolTests
    {
        // A 16x4 grey PNG: four dark dots, four light ones, shifted by four on each row
        const string Image = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAECAAAAACi3+AwAAAAFUlEQVR4nGNgAIL/QACnUTgwgFcFADxAH+EcftSrAAAAAElFTkSuQmCC";

        static string Start(out AtolDevice Device, string Protocol = "")
        {
            // The device must be started before the server, so the server finds a listening port
            // when it connects.
            Device = new AtolDevice(CoreTests.FreePort());
            Device.Start();
            return CoreTests.StartServer(new Global.DeviceSettings
            {
                NumDevice = 0,
                TypeDevice = new TypeDevice { UnitDevice = TypeDevice.enUnitDevice.Atol, Protocol = Protocol },
                Paramets = { { "IP", "127.0.0.1" }, { "Port", Device.Port.ToString() } }
            });
        }

        static string Tape(AtolDevice Device)
        {
            // Reads the printed lines under a lock on the device object, the same lock the tests
            // hold while they change the device's fields.
            lock (Device) return string.Join("\n", Device.Tape);
        }

        /// <summary>
        /// Builds one CheckStrings entry as JSON text, so Price, Quantity and Amount must be valid
        /// JSON numbers. SignMethodCalculation is always 4. Passing Object as "" drops
        /// SignCalculationObject, which is what the refusal test relies on.
        /// </summary>
        static string Item(string Name, string Price, string Quantity, string Amount, int Tax, string Object = ",\"SignCalculationObject\":1")
        {
            return "{\"Register\":{\"Name\":\"" + Name + "\",\"Price\":" + Price + ",\"Quantity\":" + Quantity + ",\"Amount\":" + Amount + ",\"Tax\":" + Tax + ",\"SignMethodCalculation\":4" + Object + "}}";
        }

        [Fact]
        public void GetDataKKTReadsShiftCashAndFiscalData()
        {
            string Url = Start(out AtolDevice Device);
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal(0, (int)Rez["Status"]);
            Assert.Equal(1, (int)Rez["Info"]["SessionState"]);
            Assert.Equal(AtolDevice.FnNumber, (string)Rez["Info"]["Fn_Number"]);
            Assert.Equal(AtolDevice.RegNumber, (string)Rez["Info"]["RegNumber"]);
            Assert.Equal(2, (int)Rez["Info"]["FfdVersion"]);
            Assert.Equal(AtolDevice.Width, (int)Rez["LineLength"]);
            Assert.Equal("7777", (string)Rez["Info"]["PortServerOfd"]);
            Assert.Equal("", (string)Rez["Info"]["OFD_Error"]);

            // a receipt not yet sent: the register's network error code comes with its text
            lock (Device) { Device.ShiftOpen = true; Device.ShiftStart = DateTime.Now; Device.Cash = 123456; Device.Docs[2] = new AtolDevice.Doc { Time = DateTime.Now }; }
            Rez = CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal(2, (int)Rez["Info"]["SessionState"]);
            // Cash is held in kopecks: 123456 becomes a BalanceCash of 1234.56.
            Assert.Equal(1234.56m, (decimal)Rez["Info"]["BalanceCash"]);
            Assert.StartsWith("1 net: Отсутствует физический канал связи", (string)Rez["Info"]["OFD_Error"]);
            Device.Stop();
        }

        [Fact]
        public void GetDataKKTOverProtocolV2()
        {
            // Only the protocol differs here; the address field is read over v2 as well.
            string Url = Start(out AtolDevice Device, "v20");
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal(0, (int)Rez["Status"]);
            Assert.Equal(AtolDevice.FnNumber, (string)Rez["Info"]["Fn_Number"]);
            Assert.Equal("г. Москва, ул. Примерная, 1", (string)Rez["Info"]["AddressSettle"]);
            Device.Stop();
        }

        [Fact]
        public void FiscalReceiptsAreRegisteredAndNumbered()
        {
            string Url = Start(out AtolDevice Device);
            // The payments add up to the total: 91.00 + 89.90 = 180.90, paid as 100 in cash plus
            // 80.90 cashless. The image and the barcode sit between the printed text and the
            // items.
            string Check = "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"IsFiscalCheck\":true,\"CashierName\":\"Иванов\",\"CheckStrings\":["
                + "{\"PrintImage\":{\"Image\":\"" + Image + "\"}},{\"PrintText\":{\"Text\":\"Спасибо\"}},"
                + Item("Хлеб", "45.50", "2", "91.00", 20) + "," + Item("Молоко", "89.90", "1", "89.90", 10) + ","
                + "{\"BarCode\":{\"BarcodeType\":\"EAN13\",\"Barcode\":\"4600000000008\"}}],\"Cash\":100,\"CashLessType1\":80.90}";
            JObject Rez = CoreTests.Post(Url, Check);
            Assert.Equal(0, (int)Rez["Status"]);
            // The first receipt after start-up gets check number 1 in shift 1, and its fiscal
            // document number in the QR code is i=2.
            Assert.Equal(1, (int)Rez["CheckNumber"]);
            Assert.Equal(1, (int)Rez["SessionNumber"]);
            Assert.Equal(1, (int)Rez["SessionCheckNumber"]);
            Assert.Matches("^t=\\d{8}T\\d{4}&s=[0-9.]+&fn=" + AtolDevice.FnNumber + "&i=2&fp=\\d+&n=1$", (string)Rez["QRCode"]);
            string Printed = Tape(Device);
            Assert.Contains("[EAN13 4600000000008]", Printed);
            Assert.Contains("####    ####", Printed);
            // Tax 20 is printed as tax 1 and tax 10 as tax 2; the item's calculation method 4 and
            // subject 1 show up as "способ 4" and "предмет 1".
            Assert.Contains("(налог 1, предмет 1, способ 4)", Printed);
            Assert.Contains("(налог 2, предмет 1, способ 4)", Printed);
            Assert.Contains("НАЛИЧНЫМИ = 100", Printed);

            // Leaves out IsFiscalCheck and still expects a fiscal receipt (check number 2,
            // document i=3). Tax -1 is printed as tax 4.
            Rez = CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"CheckStrings\":[" + Item("Соль", "20", "1", "20", -1) + "],\"Cash\":20}");
            Assert.Equal(0, (int)Rez["Status"]);
            Assert.Equal(2, (int)Rez["CheckNumber"]);
            Assert.Equal(2, (int)Rez["SessionCheckNumber"]);
            Assert.Contains("&i=3&", (string)Rez["QRCode"]);
            Assert.Contains("(налог 4, предмет 1, способ 4)", Tape(Device));
            Device.Stop();
        }

        [Fact]
        public void NonFiscalReceiptPrintsTextOnly()
        {
            string Url = Start(out AtolDevice Device);
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"IsFiscalCheck\":false,\"CheckStrings\":[{\"PrintText\":{\"Text\":\"Заказ 15\"}}]}");
            Assert.Equal(0, (int)Rez["Status"]);
            // ReceiptCount stays 0 for a receipt that is not fiscal. The tape holds only the
            // separator line and the text, with no receipt header.
            Assert.Equal(0, Device.ReceiptCount);
            Assert.Contains("--------", Tape(Device));
            Assert.DoesNotContain("КАССОВЫЙ ЧЕК", Tape(Device));
            Device.Stop();
        }

        [Fact]
        public void ItemWithoutCalculationObjectIsRefusedAndTheReceiptCancelled()
        {
            string Url = Start(out AtolDevice Device);
            // The item has no SignCalculationObject, so the driver must refuse it after the
            // receipt has been opened.
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"CheckStrings\":[" + Item("Хлеб", "45.50", "1", "45.50", 20, "") + "],\"Cash\":45.50}");
            // Status 2 is the error status these tests expect from a refused command. The receipt
            // is annulled on the tape rather than counted.
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Contains("Не указан признак предмета расчета", (string)Rez["Error"]);
            Assert.Equal(0, Device.ReceiptCount);
            Assert.Contains("ЧЕК АННУЛИРОВАН", Tape(Device));
            Device.Stop();
        }

        [Fact]
        public void RunComPortFromTheRequestKeepsTheLicenceCheck()
        {
            string Url = Start(out AtolDevice Device);
            // The test name and the asserts expect that RunComPort false in the request does not
            // skip the licence check: the tape shows "НЕТ ЛИЦЕНЗИИ" and none of the items.
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"RunComPort\":false,\"CheckStrings\":[" + Item("Хлеб", "45.50", "1", "45.50", 20) + "],\"Cash\":45.50}");
            Assert.Equal(0, (int)Rez["Status"]);
            Assert.Contains("НЕТ ЛИЦЕНЗИИ", Tape(Device));
            Assert.DoesNotContain("Хлеб", Tape(Device));
            Device.Stop();
        }

        [Fact]
        public void StatusReadClosesThePortItOpenedWhenItStopsEarly()
        {
            // Builds the driver without the server, so ReadStatusOFD can be called directly and
            // SetPort inspected after it returns.
            AtolDevice Device = new AtolDevice(CoreTests.FreePort());
            Device.Start();
            Atol_COM Kkm = new Atol_COM(new Global.DeviceSettings { Paramets = { { "IP", "127.0.0.1" }, { "Port", Device.Port.ToString() } } }, 0) { NewModel = true };
            Kkm.LoadParamets();

            // the register refuses the programming mode (another operator's password)
            Kkm.OperatorPassword = "31";
            Kkm.ReadStatusOFD(true);
            Assert.False(Kkm.SetPort.PortOpen);

            // the fiscal storage does not answer its status
            Kkm.OperatorPassword = "30";
            // The same check for a second early stop, now at the fiscal storage status, with the
            // accepted password 30 restored.
            Device.FnFault = 2;
            Kkm.ReadStatusOFD(true);
            Assert.False(Kkm.SetPort.PortOpen);
            Device.Stop();
        }

        [Fact]
        public void CorrectionIsRegisteredAndAShortPaymentRefused()
        {
            string Url = Start(out AtolDevice Device);
            // A correction with TypeCheck 2 and Amount 150; only the Cash value is appended, and
            // the closing brace comes with it.
            string Correction = "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"TypeCheck\":2,\"CorrectionBaseNumber\":\"12\",\"Amount\":150,\"Cash\":";
            JObject Rez = CoreTests.Post(Url, Correction + "150}");
            Assert.Equal(0, (int)Rez["Status"]);
            // When 150 in cash covers the amount, the tape shows one line of quantity 1 at 150.
            Assert.Contains("1 x 150 = 150", Tape(Device));

            // Cash of 100 is short of 150. The error must carry the register's code 134, the
            // receipt count must stay at the single correction above, and the tape must show the
            // annulled receipt.
            Rez = CoreTests.Post(Url, Correction + "100}");
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Contains("134", (string)Rez["Error"]);
            Assert.Equal(1, Device.ReceiptCount);
            Assert.Contains("ЧЕК АННУЛИРОВАН", Tape(Device));
            Device.Stop();
        }

        [Fact]
        public void StoppedDeviceGivesAnErrorAndTheServerKeepsServing()
        {
            string Url = Start(out AtolDevice Device);
            Assert.Equal(0, (int)CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"IsFiscalCheck\":false,\"CheckStrings\":[]}")["Status"]);
            // After the register stops, both command kinds return status 2, and a plain GET on the
            // URL must still return a page with the product name.
            Device.Stop();
            JObject Rez = CoreTests.Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Contains("порт", (string)Rez["Error"]);
            Assert.Equal(2, (int)CoreTests.Post(Url, "{\"Command\":\"RegisterCheck\",\"NumDevice\":0,\"CheckStrings\":[]}")["Status"]);
            Assert.Contains(Global.NameProduct, new HttpClient().GetStringAsync(Url).Result);
        }

        // ---------------- framing rules ----------------

        static Atol_COM Connected(TcpListener Listener, out TcpClient Device)
        {
            // Null settings and device number 0 are enough for the framing helpers; the connection
            // is set by hand to the listener's port.
            Atol_COM Kkm = new Atol_COM(null, 0) { Protocol = Atol_COM.enProtocol.v20 };
            Kkm.SetPort.TypeConnect = SetPorts.enTypeConnect.IP;
            Kkm.SetPort.IP = "127.0.0.1";
            Kkm.SetPort.Port = ((IPEndPoint)Listener.LocalEndpoint).Port.ToString();
            Assert.True(Kkm.PortOpen());
            // The driver's connect finishes before this accept, because the listener already holds
            // the connection; the returned client then stands in for the register.
            Device = Listener.AcceptTcpClient();
            return Kkm;
        }

        static byte[] ReadBytes(Stream S, int Count)
        {
            byte[] Buf = new byte[Count];
            // Loops because a single Read can return fewer bytes than asked for.
            for (int i = 0; i < Count;) i += S.Read(Buf, i, Count - i);
            return Buf;
        }

        [Fact]
        public void CrcIsCrc8Poly31FromFF()
        {
            Atol_COM Kkm = new Atol_COM(null, 0);
            // Seeds the CRC with 0xFF and feeds the nine ASCII digits through AtolCalcCRC one byte
            // at a time. The result must be 0xF7.
            Assert.Equal(0xF7, (byte)Encoding.ASCII.GetBytes("123456789").Aggregate(0xFF, (c, b) => Kkm.AtolCalcCRC(c, b)));
        }

        [Fact]
        public void V3FramesStuffFEandFDBothWays()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            Atol_COM Kkm = Connected(Listener, out TcpClient Device);
            Stream S = Device.GetStream();
            Kkm.TIdFrame = 7;
            // Frame id 7 is set first; in the expected bytes it follows 0xC1 (193) and 0x01, and
            // command 0x46 comes after two zero bytes.
            Kkm.v3SendFrame(0x46, 193, 1, new MemoryStream(new byte[] { 0xFE, 0xFD, 0x01 }));
            // In the data, 0xFE goes out as 0xFD 0xEE and 0xFD as 0xFD 0xED, while 0x01 passes
            // unchanged. The frame opens with a bare 0xFE and ends with the CRC byte 0xE2.
            Assert.Equal(new byte[] { 0xFE, 9, 0, 1, 0xC1, 1, 7, 0, 0, 0x46, 0xFD, 0xEE, 0xFD, 0xED, 0x01, 0xE2 }, ReadBytes(S, 16));

            byte[] Reply = { 0xFE, 4, 0, 1, 0xA3, 0x55, 0, 0xFD, 0xEE, 0xF9 };
            S.Write(Reply, 0, Reply.Length);
            // The stuffed pair 0xFD 0xEE in the reply comes back as a single 0xFE, and Error stays
            // empty.
            Assert.Equal(new byte[] { 0x55, 0, 0xFE }, Kkm.v3GetFrame(true, 1, 7, null, 2000));
            Assert.Equal("", Kkm.Error);

            // Flips the last byte, the CRC, so the same reply no longer checks. v3GetFrame must
            // then return six zero bytes and report a receive error.
            Reply[9] ^= 1;
            S.Write(Reply, 0, Reply.Length);
            Assert.Equal(new byte[6], Kkm.v3GetFrame(true, 1, 255, null, 300));
            Assert.Contains("Ошибка приема кадра", Kkm.Error);
            Device.Close();
            Listener.Stop();
        }

        [Fact]
        public void V2FramesStuffDleAndEtxWithXorSum()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            Atol_COM Kkm = Connected(Listener, out TcpClient Device);
            Stream S = Device.GetStream();
            Task<byte[]> Sent = Task.Run(() =>
            {
                // The peer answers the driver's ENQ with ACK (6), reads the 11-byte frame,
                // acknowledges it and reads the closing byte.
                ReadBytes(S, 1); S.WriteByte(6);
                byte[] Frame = ReadBytes(S, 11); S.WriteByte(6);
                ReadBytes(S, 1);
                return Frame;
            });
            Assert.True(Kkm.v2SendFrame(0x46, new MemoryStream(new byte[] { 0x03, 0x10, 0x05 })));
            // The data 03 10 05 is sent as 10 03, 10 10, 05, so ETX and DLE are each preceded by
            // DLE. The sum 0x53 is the XOR of every byte after STX up to and including ETX:
            // 00^00^46^10^03^10^10^05^03 = 53.
            Assert.Equal(new byte[] { 2, 0, 0, 0x46, 0x10, 0x03, 0x10, 0x10, 0x05, 3, 0x53 }, Sent.Result);

            Task Answer = Task.Run(() =>
            {
                S.WriteByte(5); ReadBytes(S, 1);
                // The peer sends ENQ, and its reply frame carries a stuffed 03. The sum 0x45 is
                // 55^00^10^03^03.
                S.Write(new byte[] { 2, 0x55, 0, 0x10, 0x03, 3, 0x45 }, 0, 7); ReadBytes(S, 1);
                S.WriteByte(4);
            });
            // The pair 10 03 is read back as one 03 of data.
            Assert.Equal(new byte[] { 0x55, 0, 3, 3 }, Kkm.v2GetFrame(2000));
            Answer.Wait();

            // the password is stuffed like the data
            Kkm.AccessPassword = "10";
            Sent = Task.Run(() =>
            {
                ReadBytes(S, 1); S.WriteByte(6);
                byte[] Frame = ReadBytes(S, 7); S.WriteByte(6);
                ReadBytes(S, 1);
                return Frame;
            });
            Assert.True(Kkm.v2SendFrame(0x45, new MemoryStream()));
            // Password "10" goes out as 00 10, with the 10 doubled like data, and the sum is
            // 00^10^10^45^03 = 46.
            Assert.Equal(new byte[] { 2, 0, 0x10, 0x10, 0x45, 3, 0x46 }, Sent.Result);

            // a frame with a bad sum is answered NAK; the resent one is read on its own
            Task<byte[]> Replies = Task.Run(() =>
            {
                S.WriteByte(5); byte Ack = ReadBytes(S, 1)[0];
                // The first reply has a sum of 0 where 55^00^03 = 56 is expected, so the driver
                // must answer NAK (21). The repeat with 0x56 gets ACK.
                S.Write(new byte[] { 2, 0x55, 0, 3, 0 }, 0, 5); byte Nak = ReadBytes(S, 1)[0];
                S.Write(new byte[] { 2, 0x55, 0, 3, 0x56 }, 0, 5); byte Ack2 = ReadBytes(S, 1)[0];
                S.WriteByte(4);
                return new[] { Ack, Nak, Ack2 };
            });
            // Only the good, resent frame is returned, with no error left behind by the bad one.
            Assert.Equal(new byte[] { 0x55, 0, 3 }, Kkm.v2GetFrame(2000));
            Assert.Equal("", Kkm.Error);
            Assert.Equal(new byte[] { 6, 21, 6 }, Replies.Result);
            Device.Close();
            Listener.Stop();
        }

        [Fact]
        public void EnterModeReportsAnUnansweredEntry()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            Atol_COM Kkm = Connected(Listener, out TcpClient Device);
            Stream S = Device.GetStream();
            Task Peer = Task.Run(() =>
            {
                // the mode (0x45): mode 0
                ReadBytes(S, 1); S.WriteByte(6); ReadBytes(S, 6); S.WriteByte(6); ReadBytes(S, 1);
                // The mode reply body is 55 00 00 with sum 56, followed by EOT (4). The driver
                // then sends the 11-byte mode entry, and the peer acknowledges it but never
                // answers before closing.
                S.WriteByte(5); ReadBytes(S, 1); S.Write(new byte[] { 2, 0x55, 0, 0, 3, 0x56 }, 0, 6); ReadBytes(S, 1); S.WriteByte(4);
                // the mode entry (0x56) is taken, then the register falls silent
                ReadBytes(S, 1); S.WriteByte(6); ReadBytes(S, 11); S.WriteByte(6); ReadBytes(S, 1);
                Device.Close();
            });
            // EnterMode must return false and name the mode it failed to enter.
            Assert.False(Kkm.EnterMode(1));
            Assert.StartsWith("Не выполнен вход в режим 1", Kkm.Error);
            Peer.Wait();
            Listener.Stop();
        }

        [Fact]
        public void NumbersAreBcdAndTextIsCp866()
        {
            Atol_COM Kkm = new Atol_COM(null, 0);
            MemoryStream Ms = new MemoryStream();
            BinaryWriter Bw = new BinaryWriter(Ms);
            // 12345 is written as packed BCD in 3 bytes, 01 23 45. The text is written in CP866,
            // its five characters padded with three 0x20 bytes to 8.
            Kkm.IntToStream(Bw, 12345, 3);
            Kkm.StringToStream(Bw, "Чек№1", 8, 0x20);
            byte[] Bytes = Ms.ToArray();
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x97, 0xA5, 0xAA, 0xFC, 0x31, 0x20, 0x20, 0x20 }, Bytes);
            Assert.Equal(12345, Kkm.IntFromStream(Bytes, 0, 3));
            Assert.Equal("Чек№1   ", Kkm.StringFromStream(Bytes, 3, 8));
            // StrToPrnStr turns '$' into '№', as this assert expects.
            Assert.Equal("Чек №5", Kkm.StrToPrnStr("Чек $5"));
        }

        [Fact]
        public void ErrorRepliesBecomeTheDriversErrors()
        {
            Atol_COM Kkm = new Atol_COM(null, 0);
            Unit.RezultCommandKKm Rez = new Unit.RezultCommandKKm();
            // A reply 0x55 with code 0 is not an error. Code 103 fails, the message is followed by
            // the code and its text in parentheses, and Rez.Status is set to Error.
            Assert.False(Kkm.IsCommandBad(Rez, new byte[] { 0x55, 0 }));
            Assert.True(Kkm.IsCommandBad(Rez, new byte[] { 0x55, 103 }, false, false, "Не удалось закрыть чек"));
            Assert.Equal("Не удалось закрыть чек (103: Нет бумаги)", Kkm.Error);
            Assert.Equal(Unit.ExecuteStatus.Error, Rez.Status);

            Kkm.Error = "";
            // With the sixth argument true and no result object, the four-byte reply starting with
            // 0 passes, while a 0x55 reply with code 155 fails with 155 in the error.
            Assert.False(Kkm.IsCommandBad(null, new byte[] { 0, 3, 1, 61 }, false, false, "", true));
            Assert.True(Kkm.IsCommandBad(null, new byte[] { 0x55, 155, 0 }, false, false, "", true));
            Assert.Contains("155", Kkm.Error);

            Kkm.Error = "";
            // With IsNotErrorStatus set, code 140 still makes IsCommandBad return true. The text
            // goes to Warning instead of Error, and Rez.Status stays Ok.
            Kkm.IsNotErrorStatus = true;
            Rez = new Unit.RezultCommandKKm();
            Assert.True(Kkm.IsCommandBad(Rez, new byte[] { 0x55, 140 }));
            Assert.Equal("", Kkm.Error);
            Assert.Contains("Неверный пароль", Kkm.Warning);
            Assert.Equal(Unit.ExecuteStatus.Ok, Rez.Status);
        }
    }
}
