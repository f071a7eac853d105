// Stand-in for an ATOL fiscal register (a 54-FZ model with a fiscal storage, FFD 1.05) reached over TCP,
// as UnitServer's Atol_COM drives it. It listens on 127.0.0.1, speaks the transport that Atol_COM.Protocol.cs
// frames (v3: 0xFE, 7-bit length, frame number, byte stuffing 0xFD 0xEE/0xED, CRC-8 0x31 from 0xFF;
// v2: ENQ/ACK, STX ... ETX with DLE stuffing and an XOR sum) and answers the commands the driver sends.
// It keeps the register's state: mode and submode, shift (open, number, start), receipt counters,
// cash in the drawer, clock offset, the open receipt, the fiscal documents, and a printed tape.
// Usage: mono AtolStandIn.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AtolStandIn
{
    public class AtolDevice
    {
        public static readonly Encoding Cp866 = Encoding.GetEncoding(866);
        /// <summary>
        /// Every instance reports these same fiscal storage, registration and taxpayer numbers,
        /// whereas a register reports the numbers of its own registration.
        /// </summary>
        public const string FnNumber = "9999078900001234", RegNumber = "0000000001012345", Inn = "7700000000  ";
        public const int AdminPassword = 30, Width = 48, Dots = 576;

        public readonly int Port;
        public int Mode, SubMode;
        public bool ShiftOpen;
        public int LastClosedShift, SessionReceipts, ReceiptCount;
        public DateTime ShiftStart;
        public long Cash;                   // kopecks in the drawer
        public TimeSpan ClockOffset;        // device clock less host clock
        public byte FnFault;                // a fault of the fiscal storage: its commands answer this error (0 - none)
        public uint LastFd = 1;             // document 1 is the registration report
        public readonly List<string> Tape = new List<string>();
        public readonly Dictionary<uint, Doc> Docs = new Dictionary<uint, Doc>();
        public readonly Dictionary<int, byte[]> RegTags = new Dictionary<int, byte[]>();

        public class Doc { public DateTime Time; public byte Type; public long Sum; public uint Fp; }
        class Receipt { public byte Type; public long Total, Paid, CashPaid; }
        Receipt Open;
        string Barcode = "";
        int BarcodeType;
        byte LastCode;

        TcpListener Listener;
        readonly List<TcpClient> Clients = new List<TcpClient>();

        public AtolDevice(int Port)
        {
            this.Port = Port;
            Docs[1] = new Doc { Time = new DateTime(2024, 1, 10, 9, 0, 0), Type = 1, Fp = 1000000001 };
            foreach (var T in new (int, string)[] { (1009, "г. Москва, ул. Примерная, 1"), (1187, "Магазин"), (1017, "7700000001"), (1046, "ОФД"), (1060, "www.nalog.gov.ru"), (1117, "shop@example.com") })
                RegTags[T.Item1] = Cp866.GetBytes(T.Item2);
            foreach (int T in new[] { 1057, 1221, 1193, 1126, 1207 }) RegTags[T] = new byte[] { 0 };
        }

        public DateTime Now => DateTime.Now + ClockOffset;

        public void Start()
        {
            // Binds only to the loopback address, so only clients on this host can connect. A
            // networked register accepts connections on its own network address.
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient Client;
                    try { Client = Listener.AcceptTcpClient(); } catch { return; }
                    lock (Clients) Clients.Add(Client);
                    new Thread(() => Serve(Client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Stop();
            lock (Clients) { foreach (TcpClient C in Clients) C.Close(); Clients.Clear(); }
        }

        public static void Main(string[] args)
        {
            AtolDevice Device = new AtolDevice(args.Length > 0 ? int.Parse(args[0]) : 7101);
            Device.Start();
            Console.WriteLine("ATOL stand-in on 127.0.0.1:" + Device.Port);
            int Printed = 0;
            while (true)
            {
                Thread.Sleep(200);
                lock (Device) { for (; Printed < Device.Tape.Count; Printed++) Console.WriteLine(Device.Tape[Printed]); }
            }
        }

        // ---------------- transport ----------------

        void Serve(TcpClient Client)
        {
            // Transport state of one connection (v3 task buffer): stopped on a failed task that needed no result
            bool Stopped = false;
            byte StoppedTid = 0;
            Dictionary<byte, byte[]> Results = new Dictionary<byte, byte[]>();
            try
            {
                Stream S = Client.GetStream();
                while (true)
                {
                    int First = S.ReadByte();
                    if (First == -1) break;
                    if (First == 0x05) { ServeV2(S); continue; }
                    if (First != 0xFE) continue;
                    int Len = S.ReadByte() + (S.ReadByte() << 7);
                    byte Id = Read(S);
                    byte[] P = new byte[Len];
                    for (int i = 0; i < Len; i++) P[i] = ReadV3(S);
                    byte Crc = ReadV3(S);
                    if (Crc != Crc8(new[] { Id }.Concat(P))) continue;
                    byte[] Reply;
                    switch (P[0])
                    {
                        case 193: // Add: flag, task number, password, command, data
                            if (Stopped) { Reply = new byte[] { 0xA5, StoppedTid }; break; }
                            byte[] Answer = Execute(Bcd(P, 3, 2), P[5], P.Skip(6).ToArray());
                            Results[P[2]] = Answer;
                            if ((P[1] & 1) != 0) { Reply = new byte[] { 0xA3 }.Concat(Answer).ToArray(); break; }
                            if (LastCode != 0) { Stopped = true; StoppedTid = P[2]; }
                            Reply = new byte[] { 0xA1, P[2] };
                            break;
                        case 195: // Req: the result of a task
                            Reply = Results.TryGetValue(P[1], out byte[] R) ? new byte[] { 0xA3 }.Concat(R).ToArray() : new byte[] { 0xB3 };
                            break;
                        case 196: // Abort: the buffer is emptied
                            Stopped = false;
                            Results.Clear();
                            Reply = new byte[] { 0xA5, 0 };
                            break;
                        default:
                            continue;
                    }
                    MemoryStream F = new MemoryStream();
                    F.WriteByte(0xFE); F.WriteByte((byte)(Reply.Length % 128)); F.WriteByte((byte)(Reply.Length / 128)); F.WriteByte(Id);
                    foreach (byte b in Reply.Concat(new[] { Crc8(new[] { Id }.Concat(Reply)) }))
                    {
                        if (b == 0xFE) { F.WriteByte(0xFD); F.WriteByte(0xEE); }
                        else if (b == 0xFD) { F.WriteByte(0xFD); F.WriteByte(0xED); }
                        else F.WriteByte(b);
                    }
                    S.Write(F.ToArray(), 0, (int)F.Length);
                }
            }
            catch (Exception) { }
            finally { Client.Close(); lock (Clients) Clients.Remove(Client); }
        }

        // v2: the host's ENQ was read; ACK, frame STX..ETX CRC, ACK, EOT; then the answer the same way back
        void ServeV2(Stream S)
        {
            S.WriteByte(0x06);
            byte[] Data = null;
            while (Data == null)
            {
                if (Read(S) != 0x02) return;
                List<byte> Raw = new List<byte>();
                List<byte> Plain = new List<byte>();
                bool Dle = false;
                while (true)
                {
                    byte b = Read(S);
                    Raw.Add(b);
                    if (b == 0x03 && !Dle) break;
                    if (b != 0x10 || Dle) Plain.Add(b);
                    Dle = !Dle && b == 0x10;
                }
                byte Crc = Read(S);
                if (Raw.Aggregate(0, (c, b) => c ^ b) == Crc) { Data = Plain.ToArray(); S.WriteByte(0x06); }
                else S.WriteByte(0x15);
            }
            Read(S); // EOT
            byte[] Answer = Execute(Bcd(Data, 0, 2), Data[2], Data.Skip(3).ToArray());
            S.WriteByte(0x05);
            if (Read(S) != 0x06) return;
            List<byte> Frame = new List<byte> { 0x02 };
            foreach (byte b in Answer) { if (b == 0x10 || b == 0x03) Frame.Add(0x10); Frame.Add(b); }
            Frame.Add(0x03);
            Frame.Add((byte)Frame.Skip(1).Aggregate(0, (c, b) => c ^ b));
            S.Write(Frame.ToArray(), 0, Frame.Count);
            Read(S); // ACK
            S.WriteByte(0x04);
        }

        static byte Read(Stream S)
        {
            int b = S.ReadByte();
            if (b == -1) throw new IOException("closed");
            return (byte)b;
        }

        static byte ReadV3(Stream S)
        {
            byte b = Read(S);
            if (b != 0xFD) return b;
            return Read(S) == 0xEE ? (byte)0xFE : (byte)0xFD;
        }

        public static byte Crc8(IEnumerable<byte> Data)
        {
            int Crc = 0xFF;
            foreach (byte d in Data)
            {
                Crc ^= d;
                for (int j = 0; j < 8; j++) Crc = ((Crc & 0x80) != 0 ? (Crc << 1) ^ 0x31 : Crc << 1) & 0xFF;
            }
            return (byte)Crc;
        }

        // ---------------- numbers ----------------

        static long Bcd(byte[] D, int Pos, int Len)
        {
            long V = 0;
            for (int i = 0; i < Len; i++) V = V * 100 + (D[Pos + i] >> 4) * 10 + (D[Pos + i] & 0xF);
            return V;
        }

        static byte[] ToBcd(long V, int Len)
        {
            byte[] R = new byte[Len];
            for (int i = Len - 1; i >= 0; i--) { R[i] = (byte)((V % 10) + ((V / 10 % 10) << 4)); V /= 100; }
            return R;
        }

        static byte[] Le(long V, int Len) => Enumerable.Range(0, Len).Select(i => (byte)(V >> (8 * i))).ToArray();

        static long FromLe(byte[] D, int Pos, int Len) { long V = 0; for (int i = Len - 1; i >= 0; i--) V = (V << 8) + D[Pos + i]; return V; }

        static byte[] Date5(DateTime T) => new[] { (byte)(T.Year - 2000), (byte)T.Month, (byte)T.Day, (byte)T.Hour, (byte)T.Minute };

        byte[] Ok(params byte[][] Parts) { LastCode = 0; return new byte[] { 0x55, 0 }.Concat(Parts.SelectMany(p => p)).ToArray(); }

        byte[] Err(byte Code) { LastCode = Code; return new byte[] { 0x55, Code }; }

        // ---------------- commands ----------------

        byte[] Execute(long Password, byte Command, byte[] D)
        {
            lock (this)
            {
                LastCode = 0;
                if (Password != 0) return Err(140);
                switch (Command)
                {
                    case 0xA5: // device type: error, protocol, type, model, mode, version, name
                        // The device type answer is fixed, including the model and the name; the
                        // status answer below likewise gives a fixed serial number. A register
                        // reports its own values.
                        return new byte[] { 0, 3, 1, 61, (byte)Mode, 0, 5, 8, 0, 0, 1 }.Concat(Cp866.GetBytes("АТОЛ (stand-in)")).ToArray();
                    case 0x45: // mode and submode
                        return new byte[] { 0x55, (byte)(Mode | SubMode << 4), 0 };
                    case 0x3F: // status: cashier, hall, date, time, flags, serial, model, version, mode, receipt, shift, receipt state, sum
                        {
                            DateTime T = Now;
                            return new byte[] { 0x55, 0, 1 }.Concat(ToBcd(T.Year - 2000, 1)).Concat(ToBcd(T.Month, 1)).Concat(ToBcd(T.Day, 1)).Concat(ToBcd(T.Hour, 1)).Concat(ToBcd(T.Minute, 1)).Concat(ToBcd(T.Second, 1))
                                .Concat(new[] { (byte)(0x09 | (ShiftOpen ? 0x02 : 0)) }).Concat(ToBcd(12345678, 4)).Concat(new byte[] { 61, 0x05, 0x08, (byte)(Mode | SubMode << 4) })
                                .Concat(ToBcd(ReceiptCount % 10000, 2)).Concat(ToBcd(LastClosedShift + 1, 2)).Concat(new[] { (byte)(Open == null ? 0 : 1) }).Concat(ToBcd(Open?.Total ?? 0, 5)).Concat(new byte[] { 2, 0 }).ToArray();
                        }
                    case 0x48: // leave the mode
                        if (Open != null) return Err(155);
                        Mode = SubMode = 0;
                        return Ok();
                    case 0x56: // enter a mode with its password
                        if (Mode != 0 || D[0] < 1 || D[0] > 4) return Err(102);
                        if (Bcd(D, 1, 4) != AdminPassword) return Err(140);
                        Mode = D[0];
                        SubMode = 0;
                        return Ok();
                    case 0x59: // cancel the open receipt
                        if (Open == null) return Err(154);
                        Open = null;
                        SubMode = 0;
                        Tape.Add("*** ЧЕК АННУЛИРОВАН ***");
                        return Ok();
                    case 0x92: // open a receipt: flags, type
                        if (Mode != 1) return Err(102);
                        if (Open != null) return Err(155);
                        if (!ShiftOpen) { ShiftOpen = true; ShiftStart = Now; SessionReceipts = 0; Tape.Add("ОТКРЫТИЕ СМЕНЫ " + (LastClosedShift + 1)); }
                        Open = new Receipt { Type = D[1] };
                        SubMode = D[1] == 2 ? 2 : 1;
                        Tape.Add(D[1] == 2 ? "КАССОВЫЙ ЧЕК / ВОЗВРАТ ПРИХОДА" : "КАССОВЫЙ ЧЕК / ПРИХОД");
                        return Ok();
                    case 0xE8: // a tag (TLV) for the document: flags (bit 0 - print), blocks, block
                        // A tag is only printed, when flag bit 0 is set, and is otherwise dropped.
                        // It is not kept with the document as it is in a register.
                        if ((D[0] & 1) != 0) Tape.Add("[" + FromLe(D, 3, 2) + "] " + Cp866.GetString(D, 7, (int)FromLe(D, 5, 2)));
                        return Ok();
                    case 0xEA: // begin an item
                        return Open == null ? Err(154) : Ok();
                    case 0xEB: // an item: price(7), quantity(5), amount(7), tax, (7), department, object, method, sign, (7), 0, 0, name
                        {
                            if (Open == null) return Err(154);
                            long Amount = Bcd(D, 13, 7);
                            Open.Total += Amount;
                            Tape.Add(Cp866.GetString(D, 41, D.Length - 41));
                            Tape.Add("  " + Bcd(D, 8, 5) / 1000m + " x " + Bcd(D, 1, 7) / 100m + " = " + Amount / 100m + " (налог " + D[20] + ", предмет " + Bcd(D, 29, 1) + ", способ " + Bcd(D, 30, 1) + ")");
                            return Ok();
                        }
                    case 0xE6: // an item: flags, name, price(6), quantity(5), discount type, sign, discount(6), tax, department, 0; read from the end, as Atol_COM pads no name
                        {
                            if (Open == null) return Err(154);
                            int P = D.Length - 22;
                            long Discount = Bcd(D, P + 13, 6) * (D[P + 12] == 0 ? 1 : -1);
                            long Amount = (Bcd(D, P, 6) * Bcd(D, P + 6, 5) + 500) / 1000 - Discount;
                            Open.Total += Amount;
                            Tape.Add(Cp866.GetString(D, 1, P - 1));
                            Tape.Add("  " + Bcd(D, P + 6, 5) / 1000m + " x " + Bcd(D, P, 6) / 100m + " = " + Amount / 100m + " (налог " + D[P + 19] + ", отдел " + D[P + 20] + ")");
                            return Ok();
                        }
                    case 0x99: // a payment: flags, type, sum(5); answer: remainder, change
                        {
                            if (Open == null) return Err(154);
                            long Sum = Bcd(D, 2, 5);
                            Open.Paid += Sum;
                            if (D[1] == 1) Open.CashPaid += Sum;
                            Tape.Add((D[1] == 1 ? "НАЛИЧНЫМИ" : "БЕЗНАЛИЧНЫМИ (" + D[1] + ")") + " = " + Sum / 100m);
                            return Ok(ToBcd(Math.Max(0, Open.Total - Open.Paid), 5), ToBcd(Math.Max(0, Open.Paid - Open.Total), 5));
                        }
                    case 0x4A: // close the receipt (a last payment of type D[1] and sum D[2..6])
                        {
                            if (Open == null) return Err(154);
                            long Sum = Bcd(D, 2, 5);
                            if (Open.Paid + Sum < Open.Total) return Err(134); // paid short of the total
                            Open.Paid += Sum;
                            if (D[1] == 1) Open.CashPaid += Sum;
                            long Change = Math.Min(Open.CashPaid, Math.Max(0, Open.Paid - Open.Total));
                            Cash += (Open.Type == 2 ? -1 : 1) * (Open.CashPaid - Change);
                            ReceiptCount++;
                            SessionReceipts++;
                            LastFd++;
                            // The fiscal sign here is derived from the document number alone,
                            // whereas a fiscal storage computes it over the document contents with
                            // its key.
                            Docs[LastFd] = new Doc { Time = Now, Type = Open.Type, Sum = Open.Total, Fp = (uint)(LastFd * 2654435761u % 4000000000u) };
                            Tape.Add("ИТОГ = " + Open.Total / 100m + (Change > 0 ? "  СДАЧА = " + Change / 100m : ""));
                            Tape.Add("ЧЕК " + SessionReceipts + "  СМЕНА " + (LastClosedShift + 1) + "  ФД " + LastFd + "  ФП " + Docs[LastFd].Fp);
                            Open = null;
                            SubMode = 0;
                            return Ok();
                        }
                    case 0x87: // a text line: 11 bytes of attributes, text
                        Tape.Add(Cp866.GetString(D, 11, D.Length - 11));
                        return Ok();
                    case 0x8E: // a raster line: field, 0, groups, scale, left margin, dots
                        Tape.Add(new string(' ', D[4] / 8) + string.Concat(D.Skip(5).Select(b => Convert.ToString(b, 2).PadLeft(8, '0').Replace('0', ' ').Replace('1', '#'))).TrimEnd());
                        return Ok();
                    case 0xC1: // a barcode: type (+0x80 - more follows), 13 bytes of parameters, data
                        BarcodeType = D[0] & 0x7F;
                        Barcode = Encoding.ASCII.GetString(D, 14, D.Length - 14);
                        if ((D[0] & 0x80) == 0) PrintBarcode();
                        return Ok();
                    case 0xC2: // the rest of the barcode data
                        Barcode += Encoding.ASCII.GetString(D, 1, D.Length - 1);
                        if ((D[0] & 0x80) == 0) PrintBarcode();
                        return Ok();
                    case 0x73: // end of a non-fiscal document
                        Tape.Add("--------------------------------");
                        return Ok();
                    // Only answers success and makes no sound, unlike the register, which beeps.
                    case 0x47: // beep
                        return Ok();
                    case 0x4D: // cash in the drawer
                        return new byte[] { 0x55 }.Concat(ToBcd(Cash, 7)).ToArray();
                    case 0x64: // date DD MM YY
                        ClockOffset = new DateTime(2000 + (int)Bcd(D, 2, 1), (int)Bcd(D, 1, 1), (int)Bcd(D, 0, 1)) + Now.TimeOfDay - DateTime.Now;
                        return Ok();
                    case 0x4B: // time hh mm ss
                        ClockOffset = Now.Date + new TimeSpan((int)Bcd(D, 0, 1), (int)Bcd(D, 1, 1), (int)Bcd(D, 2, 1)) - DateTime.Now;
                        return Ok();
                    case 0x91: return Register(D[0]);
                    case 0x46: return Table(D[0], D[1] << 8 | D[2], D[3]);
                    case 0xA4: return Fn(D);
                    default:
                        return Err(122);
                }
            }
        }

        void PrintBarcode() => Tape.Add("[" + (BarcodeType == 2 ? "EAN13" : BarcodeType == 1 ? "PDF417" : "QR") + " " + Barcode + "]");

        byte[] Register(byte R)
        {
            DateTime End = ShiftStart.AddDays(1);
            switch (R)
            {
                case 18: return Ok(new[] { (byte)(ShiftOpen ? 1 : 0) }, ToBcd(End.Day, 1), ToBcd(End.Month, 1), ToBcd(End.Year - 2000, 1), ToBcd(End.Hour, 1), ToBcd(End.Minute, 1), ToBcd(End.Second, 1));
                case 19: return Ok(ToBcd(LastFd % 10000, 2), ToBcd(ReceiptCount % 10000, 2));
                case 21: return Ok(ToBcd(LastClosedShift, 2));
                case 24: return Ok(ToBcd(Width, 1), ToBcd(Dots, 2), new byte[] { 0 }); // characters and dots in a line, font
                case 43: return Ok(ToBcd(Docs.Count > 1 ? 10000 : 0, 3)); // network: no physical link to the OFD
                case 47: return Ok(Encoding.ASCII.GetBytes(FnNumber));
                case 52: return Ok(ToBcd(ReceiptCount, 5), new byte[] { 1 });
                case 53: return Ok(ToBcd(SessionReceipts, 3));
                case 54: return Ok(new byte[] { 4, 0, 0, 0, 0, 0, 2, 0, 1 }); // FFD: supported, ..., current 1.05, ..., minimum
                default: return Err(122);
            }
        }

        byte[] Table(byte T, int Row, byte Field)
        {
            // Only six table fields answer, each with a fixed value, and every other field gives
            // error 122. A register reads these values from its stored settings tables.
            if (Mode != 4) return Err(102);
            if (T == 2 && Row == 1 && Field == 110) return Ok(new byte[] { 0x01 });
            if (T == 2 && Row == 1 && Field == 0x7B) return Ok(new byte[] { 2 });
            if (T == 19 && Row == 1 && Field == 1) return Ok(Encoding.ASCII.GetBytes("ofd.example"));
            if (T == 19 && Row == 1 && Field == 2) return Ok(new byte[] { 7777 >> 8, 7777 & 0xFF });
            if (T == 19 && Row == 1 && Field == 6) return Ok(Encoding.ASCII.GetBytes("https://ofd.example"));
            if (T == 19 && Row == 1 && Field == 8) return Ok(Encoding.ASCII.GetBytes("www.nalog.gov.ru"));
            return Err(122);
        }

        // Fiscal storage commands (0xA4, subcommand as in the FN exchange); numbers binary, little-endian
        byte[] Fn(byte[] D)
        {
            Doc Reg = Docs[1];
            if (FnFault != 0) return Err(FnFault);
            switch (D[0])
            {
                case 0x30: return Ok(new byte[] { 3, 0, 0, (byte)(ShiftOpen ? 1 : 0), 0 }, Date5(Now), Encoding.ASCII.GetBytes(FnNumber), Le(LastFd, 4));
                case 0x31: return Ok(Encoding.ASCII.GetBytes(FnNumber));
                case 0x32: return Ok(new byte[] { 27, 1, 10 });
                case 0x20: return Ok(new byte[] { (byte)(Docs.Count > 1 ? 1 : 0), 0 }, Le(Docs.Count - 1, 2), Le(Docs.Count > 1 ? 2 : 0, 4), Date5(Docs.Count > 1 ? Docs[2].Time : Now));
                case 0x21: return Ok();
                case 0x40:
                    {
                        if (!Docs.TryGetValue((uint)FromLe(D, 1, 4), out Doc F)) return Err(122);
                        return Ok(new byte[] { (byte)(FromLe(D, 1, 4) == 1 ? 1 : 3), 0 }, Date5(F.Time), Le(FromLe(D, 1, 4), 4), Le(F.Fp, 4), new[] { F.Type }, Le(F.Sum, 5));
                    }
                case 0x43:
                    if (D.Length > 1 && D[1] > 1) return Err(122);
                    return Ok(Date5(Reg.Time), Encoding.ASCII.GetBytes(Inn + RegNumber.PadRight(20)), new byte[] { 0x01, 0x00, 0 }, Le(1, 4), Le(Reg.Fp, 4));
                case 0x44:
                    {
                        if (!RegTags.TryGetValue((int)FromLe(D, 2, 2), out byte[] V)) return Err(122);
                        return Ok(D.Skip(2).Take(2).ToArray(), Le(V.Length, 2), V);
                    }
                default: return Err(122);
            }
        }
    }
}
