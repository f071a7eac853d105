// Stand-in for the Microteh fiscal register that the KktMicroteh driver (src/KktMicroteh*.cs) talks to:
// it listens on 127.0.0.1, takes one JSON request per line
//   {"Command":"GetStatus"|"SetParam"|"Transaction","Type":"fiscalReport"|"fiscalReportCorrection"|"closeArchive","NotPrint":..,"Params":{..}}
// and answers one JSON line {"Result":0,"ErrorText":"","JSON":{..}}. It keeps the register's state:
// its clock, the shift, the fiscal storage (FN) with its document counter and archive, the registration
// data of the last registration report and the parameters set (OFD server, time zone).
// Start: MicrotehStandIn.exe <port> [--shift-open]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MicrotehStandIn
{
    /// <summary>
    /// Serves a line-based JSON protocol on the loopback address: each accepted connection gets its
    /// own background thread, each request line is parsed and handled under a lock on the device,
    /// and one JSON answer line goes back, with an exception thrown while parsing or handling
    /// turned into Result 1. Transactions are refused while the shift is open and follow the
    /// register's state: fiscalReport registers, closeArchive closes the archive, and a correction
    /// with reason 1 moves to the next FN number with its document counter reset. Each accepted
    /// transaction appends a numbered document, signed with an HMAC keyed by the FN number, to the
    /// archive.
    /// </summary>
    public class MicrotehDevice
    {
        public string SerialNumber = "0010630000123456";
        public long FnNumber = 9999078900001001;
        // ФН зарегистрирован (fiscalReport выполнен), архив ФН закрыт (closeArchive; дальше только смена ФН)
        public bool Fiscal = false;
        public bool ArchiveClosed = false;
        public bool ShiftOpen = false;
        public DateTime ShiftOpenedAt = DateTime.Now;
        // Часы регистратора: текущее время + сдвиг, SetParam DateTime его задает
        public TimeSpan ClockShift = TimeSpan.Zero;
        // Номер последнего фискального документа ФН
        public long DocumentNumber = 0;
        // Данные последнего отчета о (пере)регистрации и параметры SetParam
        public JObject Registration = new JObject();
        public JObject Params = new JObject();
        // Архив ФН: документы по порядку
        public List<JObject> Documents = new List<JObject>();

        private TcpListener Listener;

        public DateTime Clock => DateTime.Now + ClockShift;

        // 1 - смена закрыта, 2 - открыта, 3 - открыта дольше 24 часов
        public int ShiftState => !ShiftOpen ? 1 : Clock - ShiftOpenedAt > TimeSpan.FromHours(24) ? 3 : 2;

        public void Start(int Port)
        {
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient Client;
                    try { Client = Listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Serve(Client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Stop();
        }

        private void Serve(TcpClient Client)
        {
            using (Client)
            {
                try
                {
                    StreamReader Reader = new StreamReader(Client.GetStream(), new UTF8Encoding(false));
                    StreamWriter Writer = new StreamWriter(Client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                    string Line;
                    while ((Line = Reader.ReadLine()) != null)
                    {
                        JObject Answer;
                        try
                        {
                            lock (this) { Answer = Handle(JObject.Parse(Line)); }
                        }
                        catch (Exception ex) { Answer = Fail(ex.Message); }
                        Writer.WriteLine(Answer.ToString(Formatting.None));
                    }
                }
                catch (IOException) { }
            }
        }

        private static JObject Fail(string Text)
        {
            return new JObject { ["Result"] = 1, ["ErrorText"] = Text, ["JSON"] = new JObject() };
        }

        private static JObject Ok(JObject Json)
        {
            return new JObject { ["Result"] = 0, ["ErrorText"] = "", ["JSON"] = Json };
        }

        public JObject Handle(JObject Request)
        {
            string Command = (string)Request["Command"];
            JObject Param = Request["Params"] as JObject ?? new JObject();
            if (Command == "GetStatus")
            {
                JObject Status = new JObject
                {
                    ["serialNumber"] = SerialNumber,
                    ["fnNumber"] = FnNumber.ToString(),
                    ["fiscal"] = Fiscal,
                    ["archiveClosed"] = ArchiveClosed,
                    ["shiftState"] = ShiftState,
                    ["dateTime"] = Clock.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["documentNumber"] = DocumentNumber
                };
                return Ok(new JObject { ["status"] = Status, ["registration"] = Registration.DeepClone(), ["params"] = Params.DeepClone() });
            }
            if (Command == "SetParam")
            {
                foreach (JProperty P in Param.Properties())
                {
                    if (P.Name == "DateTime") { ClockShift = (DateTime)P.Value - DateTime.Now; }
                    else { Params[P.Name] = P.Value; }
                }
                return Ok(new JObject());
            }
            if (Command == "Transaction")
            {
                return Transaction((string)Request["Type"], Param, (bool?)Request["NotPrint"] ?? false);
            }
            return Fail("Неизвестная команда " + Command);
        }

        private JObject Transaction(string Type, JObject Param, bool NotPrint)
        {
            int Reason = (int?)Param["correctionReasonCode"] ?? 0;
            if (Type != "fiscalReport" && Type != "fiscalReportCorrection" && Type != "closeArchive") { return Fail("Неизвестная транзакция " + Type); }
            if (ShiftOpen) { return Fail("Смена открыта"); }
            if (Type == "fiscalReport" && (Fiscal || ArchiveClosed)) { return Fail(Fiscal ? "ККТ уже зарегистрирована" : "Архив ФН закрыт"); }
            if (Type == "fiscalReportCorrection")
            {
                if (Reason < 1 || Reason > 4) { return Fail("Неверный код причины перерегистрации " + Reason); }
                if (Reason == 1 && !ArchiveClosed) { return Fail("Смена ФН: архив ФН не закрыт"); }
                if (Reason != 1 && !Fiscal) { return Fail("ККТ не зарегистрирована"); }
            }
            if (Type == "closeArchive" && !Fiscal) { return Fail("ККТ не зарегистрирована"); }

            if (Type == "fiscalReportCorrection" && Reason == 1)
            {
                // Новый ФН: свой номер и свой счетчик документов
                FnNumber++;
                DocumentNumber = 0;
                ArchiveClosed = false;
            }
            if (Type == "closeArchive")
            {
                Fiscal = false;
                ArchiveClosed = true;
            }
            else
            {
                Fiscal = true;
                Registration = (JObject)Param.DeepClone();
                Registration.Remove("operator ");
                Registration.Remove("correctionReasonCode");
            }

            DocumentNumber++;
            string DateTimeText = Clock.ToString("yyyy-MM-ddTHH:mm:ss");
            JObject Document = new JObject
            {
                ["fiscalDocumentNumber"] = DocumentNumber,
                ["type"] = Type,
                ["correctionReasonCode"] = Reason,
                ["dateTime"] = DateTimeText,
                ["operator"] = Param["operator "],
                ["printed"] = !NotPrint
            };
            Document["fiscalSignShort"] = FiscalSign(Document);
            Documents.Add(Document);
            return Ok(new JObject { [Type] = new JObject { ["dateTime"] = DateTimeText, ["fiscalDocumentNumber"] = DocumentNumber, ["fiscalSignShort"] = Document["fiscalSignShort"] } });
        }

        // ФПД: 4 байта HMAC документа на ключе ФН
        private uint FiscalSign(JObject Document)
        {
            using (HMACSHA256 Hmac = new HMACSHA256(Encoding.ASCII.GetBytes(FnNumber.ToString())))
            {
                return BitConverter.ToUInt32(Hmac.ComputeHash(Encoding.UTF8.GetBytes(Document.ToString(Formatting.None))), 0);
            }
        }

        public static void Main(string[] Args)
        {
            if (Args.Length < 1 || !int.TryParse(Args[0], out int Port))
            {
                Console.WriteLine("MicrotehStandIn.exe <port> [--shift-open]");
                return;
            }
            MicrotehDevice Device = new MicrotehDevice();
            if (Args.Contains("--shift-open")) { Device.ShiftOpen = true; }
            Device.Start(Port);
            Console.WriteLine("Microteh stand-in on 127.0.0.1:" + Port + (Device.ShiftOpen ? ", shift open" : ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
