// Stand-in for the StarRus fiscal register (UnitServer driver src/StarRus.cs, src/StarRus.Port.cs): it is not the
// device. It listens on 127.0.0.1 and speaks the register's framing over TCP (ENQ -> NAK; STX, length, command,
// 4-byte password, data, XOR checksum; ACK/NAK), answers the commands the driver sends and keeps what the driver
// reads back: the mode (4 shift closed, 2 shift open, 3 shift past 24 hours, 8 document open), the shift and its
// number, the document numbers and the number within the shift, the cashier table (table 2) and the attributes of
// the last fiscal document. Usage: StarRusStandIn.exe <port> [--mode3]   (--mode3: an open shift past 24 hours)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StarRusStandIn
{
    public class StarRusDevice
    {
        const byte STX = 0x02, ENQ = 0x05, ACK = 0x06, NAK = 0x15;
        const int Correction = 100;
        static readonly Encoding e1251 = Encoding.GetEncoding(1251);

        public bool ShiftOpen;
        public DateTime ShiftStart;
        public int ShiftNumber;
        public int DocNumber = 1;            // номер ФД; 1 - отчет о регистрации
        public int CheckInShift;
        public int DocKind = -1;             // -1 нет документа, 0..3 - чек (приход, расход, возврат прихода, возврат расхода), 100 - коррекция
        public long Total;                   // итог открытого чека, копейки
        public string[] CashierName = new string[31];
        public string[] CashierInn = new string[31];
        public int[] CashierPassword = new int[31];
        public Dictionary<int, byte[]> LastDoc = new Dictionary<int, byte[]>();
        public Dictionary<int, byte[]> Registration = new Dictionary<int, byte[]>();
        public List<int> Commands = new List<int>();
        public Action<string> Log = s => { };

        Dictionary<int, byte[]> Pending = new Dictionary<int, byte[]>();
        Dictionary<int, byte[]> Blocks = new Dictionary<int, byte[]>();
        TcpListener Listener;

        public StarRusDevice(int Port, bool Mode3 = false)
        {
            Listener = new TcpListener(IPAddress.Loopback, Port);
            for (int i = 1; i <= 30; i++)
            {
                CashierPassword[i] = i;
                CashierName[i] = i == 30 ? "Системный администратор" : i == 29 ? "Администратор" : "Кассир " + i;
                CashierInn[i] = "";
            }
            Registration[1041] = e1251.GetBytes("9999078900001234");
            Registration[1062] = new byte[] { 1 };      // ОСН
            if (Mode3)
            {
                ShiftOpen = true;
                ShiftNumber = 1;
                ShiftStart = DateTime.Now.AddHours(-25);
            }
        }

        public int Mode => DocKind != -1 ? 8 : !ShiftOpen ? 4 : Expired ? 3 : 2;
        bool Expired => ShiftOpen && DateTime.Now - ShiftStart >= TimeSpan.FromHours(24);

        public void Start()
        {
            Listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient Client;
                    try { Client = Listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    Task.Run(() => Serve(Client));
                }
            });
        }

        public void Stop()
        {
            Listener.Stop();
            lock (Clients) { foreach (TcpClient C in Clients) C.Close(); }
        }

        List<TcpClient> Clients = new List<TcpClient>();

        void Serve(TcpClient Client)
        {
            lock (Clients) Clients.Add(Client);
            try
            {
                Stream S = Client.GetStream();
                byte[] Unconfirmed = null;
                int b;
                while ((b = S.ReadByte()) != -1)
                {
                    if (b == ENQ && Unconfirmed != null) { S.WriteByte(ACK); Send(S, Unconfirmed); }
                    else if (b == ENQ) S.WriteByte(NAK);
                    else if (b == ACK) Unconfirmed = null;
                    else if (b == NAK && Unconfirmed != null) Send(S, Unconfirmed);
                    else if (b == STX)
                    {
                        byte[] Frame = new byte[S.ReadByte() + 1];
                        Frame[0] = (byte)(Frame.Length - 1);
                        for (int i = 1; i < Frame.Length; i++) Frame[i] = (byte)S.ReadByte();
                        byte Lrc = (byte)S.ReadByte();
                        if (Frame.Aggregate((byte)0, (x, y) => (byte)(x ^ y)) != Lrc) { S.WriteByte(NAK); continue; }
                        S.WriteByte(ACK);
                        lock (this) Unconfirmed = Execute(Frame.Skip(1).ToArray());
                        Send(S, Unconfirmed);
                    }
                }
            }
            catch (Exception) { }
            finally { Client.Close(); lock (Clients) Clients.Remove(Client); }
        }

        static void Send(Stream S, byte[] Body)
        {
            byte[] Frame = new byte[Body.Length + 3];
            Frame[0] = STX;
            Frame[1] = (byte)Body.Length;
            Body.CopyTo(Frame, 2);
            Frame[Frame.Length - 1] = Frame.Skip(1).Take(Body.Length + 1).Aggregate((byte)0, (x, y) => (byte)(x ^ y));
            S.Write(Frame, 0, Frame.Length);
        }

        static long Num(byte[] B, int Offset, int Count)
        {
            long N = 0;
            for (int i = Count - 1; i >= 0; i--) N = (N << 8) | B[Offset + i];
            return N;
        }

        static byte[] Bytes(long N, int Count) => Enumerable.Range(0, Count).Select(i => (byte)(N >> (8 * i))).ToArray();

        /// <summary>Executes one command body (command, password, data); returns the answer body (command, error, data).</summary>
        public byte[] Execute(byte[] Body)
        {
            int n = Body[0] == 0xAA ? 2 : 1;
            int Cmd = n == 2 ? 0xAA00 | Body[1] : Body[0];
            Commands.Add(Cmd);
            Log(Cmd.ToString("X2") + " " + BitConverter.ToString(Body));
            byte[] D = Body.Skip(n + 4).ToArray();
            int Operator = Body.Length < n + 4 ? 0 : Array.IndexOf(CashierPassword, (int)Num(Body, n, 4), 1);
            List<byte> Answer = new List<byte>(Body.Take(n));
            byte[] Data = null;
            int Error = Operator < 1 ? 0x4F : Run(Cmd, D, Operator, out Data);
            Answer.Add((byte)Error);
            if (Error == 0) Answer.AddRange(Data);
            return Answer.ToArray();
        }

        int Run(int Cmd, byte[] D, int Operator, out byte[] Data)
        {
            Data = new byte[0];
            switch (Cmd)
            {
                case 0x11: // статус: оператор, версия, сборка, дата ПО, номер в зале, номер документа, флаги, режим, подрежим, дата, время
                    DateTime Now = DateTime.Now;
                    Data = new byte[] { (byte)Operator, (byte)'1', (byte)'0', 1, 0, 1, 1, 24, 1 }.Concat(Bytes(DocNumber, 2))
                        .Concat(new byte[] { 0, (byte)Mode, 0, (byte)Now.Day, (byte)Now.Month, (byte)(Now.Year - 2000), (byte)Now.Hour, (byte)Now.Minute, (byte)Now.Second }).ToArray();
                    return 0;
                case 0x26: // шрифт: ширина печати 576 точек, символ 12x24, шрифтов 1
                    Data = Bytes(576, 2).Concat(new byte[] { 12, 24, 1 }).ToArray();
                    return 0;
                case 0xAA16: // реквизит последнего документа или регистрации
                    int Teg = (int)Num(D, 0, 4);
                    if (!LastDoc.TryGetValue(Teg, out Data) && !Registration.TryGetValue(Teg, out Data)) return 0x08;
                    return 0;
                case 0x1E: // запись таблицы: таблица, строка (2), поле, значение
                    if (D[0] != 2) return 0x5D;
                    int Row = (int)Num(D, 1, 2);
                    if (Row < 1 || Row > 30 || D[3] < 1 || D[3] > 3) return 0x33;
                    string Text = e1251.GetString(D, 4, D.Length - 4).TrimEnd('\0');
                    if (D[3] == 1) CashierPassword[Row] = (int)Num(D.Skip(4).Concat(new byte[4]).ToArray(), 0, 4);
                    else if (D[3] == 2) CashierName[Row] = Text;
                    else CashierInn[Row] = Text;
                    return 0;
                case 0xE0: // открытие смены
                    if (DocKind != -1) return 0x4A;
                    if (ShiftOpen) return Expired ? 0x16 : 0x73;
                    ShiftOpen = true;
                    ShiftStart = DateTime.Now;
                    ShiftNumber++;
                    CheckInShift = 0;
                    CloseDoc(Operator, 0);
                    Data = Bytes(DocNumber, 4).Concat(Bytes(ShiftNumber, 2)).ToArray();
                    return 0;
                case 0x88: // отмена документа
                    if (DocKind == -1) return 0x73;
                    DocKind = -1;
                    Pending.Clear();
                    return 0;
                case 0x8D: // открытие чека: тип
                case 0xAA37: // открытие чека коррекции: тип коррекции
                    if (DocKind != -1) return 0x4A;
                    if (!ShiftOpen) return 0x73;
                    if (Expired) return 0x16;
                    if (Cmd == 0x8D && D[0] > 3) return 0x33;
                    DocKind = Cmd == 0x8D ? D[0] : Correction;
                    if (Cmd == 0xAA37) Pending[1173] = new[] { D[0] };
                    Total = 0;
                    return 0;
                case 0x90: // реквизит чека: номер, текст
                    Pending[-D[0] - 1] = D.Skip(1).ToArray();
                    return 0;
                case 0x80: case 0x81: case 0x82: case 0x83: // строка: количество (5, тысячные), цена (5, копейки), признак способа расчета, ставка, 3 байта, название
                    if (DocKind != Cmd - 0x80) return 0x73;
                    if (D.Length < 15 || D[11] < 1 || D[11] > 6) return 0x33;
                    Total += (long)Math.Round(Num(D, 0, 5) * Num(D, 5, 5) / 1000m, MidpointRounding.AwayFromZero);
                    return 0;
                case 0x91: // реквизит строки
                    return DocKind >= 0 && DocKind <= 3 ? 0 : 0x73;
                case 0xAA0C: // реквизит тегом: тег (2), длина (2), значение
                    if (DocKind == -1) return 0x73;
                    Pending[(int)Num(D, 0, 2)] = D.Skip(4).Take((int)Num(D, 2, 2)).ToArray();
                    return 0;
                case 0x8E: // закрытие чека: 7 сумм оплат (5), система налогообложения, признак агента
                    if (DocKind < 0 || DocKind > 3) return 0x73;
                    long Paid = Enumerable.Range(0, 7).Sum(i => Num(D, i * 5, 5));
                    if (Paid < Total) return 0x45;
                    if (D[35] == 0 || (D[35] & Registration[1062][0]) != D[35]) return 0x33;
                    Pending[1055] = new[] { D[35] };
                    if (D[36] != 0) Pending[1057] = new[] { D[36] };
                    CloseDoc(Operator, Total, new[] { 1, 3, 2, 4 }[DocKind]);
                    Data = Bytes(DocNumber, 4).Concat(Bytes(Paid - Total, 5)).ToArray();
                    return 0;
                case 0xAA38: case 0xAA39: case 0xAA3A: // основание коррекции: наименование, номер, дата
                    if (DocKind != Correction) return 0x73;
                    Pending[new[] { 1177, 1179, 1178 }[Cmd - 0xAA38]] = D;
                    return 0;
                case 0xAA3B: // коррекция: 5 сумм оплат (5), система налогообложения, тип (0 приход, 1 расход), 6 сумм НДС (5)
                    if (DocKind != Correction) return 0x73;
                    if (D[25] == 0 || (D[25] & Registration[1062][0]) != D[25] || D[26] > 1) return 0x33;
                    Pending[1055] = new[] { D[25] };
                    CloseDoc(Operator, Enumerable.Range(0, 5).Sum(i => Num(D, i * 5, 5)), D[26] == 0 ? 1 : 3);
                    Data = Bytes(DocNumber, 4);
                    return 0;
                case 0x29: // протяжка
                case 0x25: // отрезка
                case 0x52: // печать клише
                case 0xC2: // штрихкод EAN-13
                    return 0;
                case 0xDD: // загрузка данных: тип, номер блока, 64 байта
                    Blocks[D[1]] = D.Skip(2).ToArray();
                    return 0;
                case 0xDE: // двумерный штрихкод: тип, длина (2), начальный блок, параметры, выравнивание
                    int Length = (int)Num(D, 1, 2);
                    bool Loaded = Enumerable.Range(D[3], (Length + 63) / 64).All(Blocks.ContainsKey);
                    Blocks.Clear();
                    return Loaded ? 0 : 0x33;
                default:
                    return 0x37;
            }
        }

        /// <summary>Closes a fiscal document: the next document number, its attributes for 0xAA16.</summary>
        void CloseDoc(int Operator, long Sum, int Type = 0)
        {
            DocNumber++;
            LastDoc = new Dictionary<int, byte[]>(Pending);
            Pending.Clear();
            LastDoc[1012] = Bytes((long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds, 4);
            LastDoc[1038] = Bytes(ShiftNumber, 4);
            LastDoc[1040] = Bytes(DocNumber, 4);
            LastDoc[1041] = Registration[1041];
            LastDoc[1077] = Bytes((uint)(DocNumber * 2654435761u ^ Sum), 4);
            LastDoc[1021] = e1251.GetBytes(CashierName[Operator]);
            LastDoc[1203] = e1251.GetBytes(CashierInn[Operator]);
            if (Type != 0)
            {
                CheckInShift++;
                LastDoc[1020] = Bytes(Sum, 5);
                LastDoc[1042] = Bytes(CheckInShift, 4);
                LastDoc[1054] = new[] { (byte)Type };
            }
            DocKind = -1;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int Port))
            {
                Console.WriteLine("Usage: StarRusStandIn.exe <port> [--mode3]");
                return 1;
            }
            StarRusDevice Device = new StarRusDevice(Port, args.Contains("--mode3"));
            Device.Log = Console.WriteLine;
            Device.Start();
            Console.WriteLine("StarRus stand-in on 127.0.0.1:" + Port + ", mode " + Device.Mode);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
