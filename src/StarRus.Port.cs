using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static NordeTo.Unit;

namespace NordeTo
{
    /// <summary>
    /// Обмен с регистратором StarRus: кадр STX, длина, команда (1 байт или 2 байта 0xAAxx), пароль 4 байта,
    /// данные, LRC (XOR длины и байтов команды и данных); перед кадром ENQ, на который готовый регистратор
    /// отвечает NAK. Ответ: STX, длина, команда, код ошибки, данные, LRC; прием подтверждается ACK, ошибка LRC - NAK.
    /// Числа - младшим байтом вперед, строки - в кодировке 1251.
    /// </summary>
    internal partial class StarRus : UnitPort
    {
        public const byte STX = 0x02, ENQ = 0x05, ACK = 0x06, NAK = 0x15;
        public static readonly Encoding e1251 = Encoding.GetEncoding(1251);

        // Строка таблицы 2 (кассиры) оператора, чей пароль в AccessPassword: номер оператора из статуса
        public int NumLineCashier = 30;

        static readonly Dictionary<int, string> ErrorsText = new Dictionary<int, string>
        {
            { 0x01, "Неизвестная команда, неверный формат посылки или неизвестные параметры" },
            { 0x02, "Неверное состояние ФН" },
            { 0x08, "Нет запрошенных данных" },
            { 0x16, "Продолжительность смены более 24 часов" },
            { 0x33, "Некорректные параметры в команде" },
            { 0x37, "Команда не поддерживается в данной реализации ФР" },
            { 0x45, "Сумма всех видов оплаты меньше итога чека" },
            { 0x4A, "Открыт чек - операция невозможна" },
            { 0x4F, "Неверный пароль" },
            { 0x50, "Идет печать результатов выполнения предыдущей команды" },
            { 0x5D, "Таблица не определена" },
            { 0x73, "Команда не поддерживается в данном режиме" },
        };

        public StarRus(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
            // Пароль системного администратора по умолчанию
            AccessPassword = "30";
        }

        /// <summary>
        /// Кадр команды: STX, длина, тело (команда, пароль, данные), LRC
        /// </summary>
        public static byte[] GetFrame(byte[] Body)
        {
            byte[] Frame = new byte[Body.Length + 3];
            Frame[0] = STX;
            Frame[1] = (byte)Body.Length;
            Body.CopyTo(Frame, 2);
            Frame[Frame.Length - 1] = GetLrc(Frame, 1, Body.Length + 1);
            return Frame;
        }

        public static byte GetLrc(byte[] Buf, int Offset, int Count)
        {
            byte Lrc = 0;
            for (int i = Offset; i < Offset + Count; i++)
                Lrc ^= Buf[i];
            return Lrc;
        }

        /// <summary>
        /// Выполняет команду: Tries попыток, ответ ждется Timeout мс. Возвращает тело ответа (команда, код ошибки,
        /// данные) или пустой массив, тогда в Error причина
        /// </summary>
        public byte[] RunCommand(int Command, string Password, MemoryStream Data, int Timeout, int Tries)
        {
            MemoryStream Body = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Body);
            if (Command > 0xFF)
                Writer.Write((byte)(Command >> 8));
            Writer.Write((byte)Command);
            NumberToStream(Writer, Global.IntParse(Password), 4);
            Writer.Write(Data.ToArray());
            byte[] Frame = GetFrame(Body.ToArray());

            string Err = Error;
            string Fail = "нет ответа";
            for (int Try = 0; Try < Tries; Try++)
            {
                if (!SetPort.PortOpen && !PortOpen())
                {
                    Fail = Error;
                    continue;
                }
                try
                {
                    PortReadTimeout = 1000;
                    PortWrite(new[] { ENQ }, 0, 1);
                    byte Answer = PortReadByte();
                    if (Answer == ACK)
                    {
                        // Регистратор держит ответ на прошлую команду: принять его и спросить снова
                        ReadAnswer(Timeout);
                        PortWrite(new[] { ACK }, 0, 1);
                        continue;
                    }
                    if (Answer != NAK)
                        continue;
                    PortLogs.Append(BitConverter.ToString(Frame), ">");
                    PortWrite(Frame, 0, Frame.Length);
                    PortReadTimeout = 1000;
                    if (PortReadByte() != ACK)
                        continue;
                    for (int Read = 0; Read < Tries; Read++)
                    {
                        byte[] BufByte = ReadAnswer(Timeout);
                        PortWrite(new[] { BufByte != null ? ACK : NAK }, 0, 1);
                        if (BufByte != null)
                        {
                            PortLogs.Append(BitConverter.ToString(BufByte), "<");
                            Error = Err;
                            return BufByte;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Fail = Global.GetErrorMessage(ex);
                    PortLogs.Append(Fail, "<");
                    PortClose();
                }
            }
            Error = "Нет связи с ККМ: " + Fail;
            return new byte[0];
        }

        /// <summary>
        /// Читает кадр ответа; null, если LRC не сошелся
        /// </summary>
        byte[] ReadAnswer(int Timeout)
        {
            PortReadTimeout = Timeout;
            while (PortReadByte() != STX) { }
            PortReadTimeout = 1000;
            byte[] Buf = new byte[PortReadByte() + 1];
            Buf[0] = (byte)(Buf.Length - 1);
            byte[] Body = new byte[Buf[0]];
            for (int i = 0; i < Body.Length; i++)
                Body[i] = PortReadByte();
            Body.CopyTo(Buf, 1);
            return GetLrc(Buf, 0, Buf.Length) == PortReadByte() ? Body : null;
        }

        /// <summary>
        /// Ошибка регистратора с кодом Code в Error; Text - начало сообщения
        /// </summary>
        public void CreateTextError(int Code, string Text, RezultCommand RezultCommand)
        {
            if (!ErrorsText.TryGetValue(Code, out string Description))
                Description = "Неизвестная ошибка";
            Error = (String.IsNullOrEmpty(Text) ? "" : Text + " ") + "Ошибка " + Code + " (0x" + Code.ToString("X2") + "): " + Description;
        }

        /// <summary>
        /// true, если команда не выполнена: ошибка в Error или код ошибки в ответе. ClearCheck - отменить открытый чек,
        /// IsNotRestartDevice - закрыть порт. С IsNotErrorStatus ошибка уходит в Warning
        /// </summary>
        public bool IsCommandBad(RezultCommand RezultCommand, byte[] BufByte, bool IsNotRestartDevice, bool ClearCheck = false, string TextError = "")
        {
            if (Error == "")
            {
                if (BufByte == null)
                    return false;
                if (BufByte.Length < 2)
                    Error = "Нет ответа от ККМ";
                else
                {
                    int Code = BufByte[BufByte[0] == 0xAA ? 2 : 1];
                    if (Code == 0)
                        return false;
                    CreateTextError(Code, "", null);
                }
            }
            if (!String.IsNullOrEmpty(TextError))
                Error = TextError + " (" + Error + ")";
            if (ClearCheck && SetPort.PortOpen)
            {
                string Err = Error;
                RunCommand(0x88, AccessPassword, new MemoryStream(), 40000, 1); // Отменим чек
                Error = Err;
            }
            if (IsNotRestartDevice)
                PortClose();
            if (IsNotErrorStatus)
            {
                Warning += Error + "; ";
                Error = "";
            }
            else if (RezultCommand != null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Error;
            }
            return true;
        }

        /// <summary>
        /// Читает из регистратора номер оператора, ширину печати и системы налогообложения; IsInit - при успехе
        /// </summary>
        public void ProcessInitDevice(bool FullInit, bool Program)
        {
            Error = "";
            IsInit = false;
            byte[] BufByte = RunCommand(0x11, AccessPassword, new MemoryStream(), 5000, 10);
            if (IsCommandBad(null, BufByte, false, false, "Не удалось получить статус ККМ"))
                return;
            NumLineCashier = BufByte[2];

            // Параметры шрифта 1: ширина области печати в точках (2 байта), ширина символа в точках
            BufByte = RunCommand(0x26, AccessPassword, new MemoryStream(new byte[] { 1 }), 5000, 10);
            if (IsCommandBad(null, BufByte, false, false, "Не удалось получить параметры шрифта"))
                return;
            Kkm.PrintingWidth = (int)NumberFromStream(BufByte, 2, 2) / BufByte[4];

            // Системы налогообложения из регистрации (реквизит 1062, битовая маска)
            MemoryStream DataStream = new MemoryStream();
            NumberToStream(new BinaryWriter(DataStream), 1062, 4);
            BufByte = RunCommand(0xAA16, AccessPassword, DataStream, 5000, 10);
            if (IsCommandBad(null, BufByte, false, false, "Не удалось получить системы налогообложения"))
                return;
            Kkm.TaxVariant = String.Join(",", Enumerable.Range(0, 8).Where(i => (BufByte[3] >> i & 1) != 0));

            // Номера ставок НДС - значения реквизита 1199: 1 - 20% (18%), 2 - 10%, 3 - 20/120, 4 - 10/110, 5 - 0%, 6 - без НДС
            Nalogs[20] = 1; Nalogs[18] = 1; Nalogs[10] = 2; Nalogs[120] = 3; Nalogs[118] = 3; Nalogs[110] = 4; Nalogs[0] = 5; Nalogs[-1] = 6;
            IsInit = true;
        }

        /// <summary>
        /// Запись значения в таблицу регистратора (команда 0x1E); Size 0 - строка, иначе число в Size байт
        /// </summary>
        public void SetValueInTable(int Table, int Row, int Field, string Value, int Size)
        {
            MemoryStream DataStream = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(DataStream);
            Writer.Write((byte)Table);
            NumberToStream(Writer, Row, 2);
            Writer.Write((byte)Field);
            if (Size == 0)
                StringToStream(Writer, Value, Value.Length, 0);
            else
                NumberToStream(Writer, Decimal.Parse(Value), Size);
            byte[] BufByte = RunCommand(0x1E, AccessPassword, DataStream, 40000, 10);
            IsCommandBad(null, BufByte, false, false, "Не удалось записать таблицу " + Table);
        }

        /// <summary>
        /// Кассир документа: имя и ИНН в строку оператора таблицы 2; false - с ошибкой в Error
        /// </summary>
        public bool SetCashier(DataCommand DataCommand)
        {
            if (!String.IsNullOrEmpty(DataCommand.CashierName))
                SetValueInTable(2, NumLineCashier, 2, DataCommand.CashierName, 0);
            if (Error == "" && !String.IsNullOrEmpty(DataCommand.CashierVATIN))
                SetValueInTable(2, NumLineCashier, 3, DataCommand.CashierVATIN, 0);
            return Error == "";
        }

        /// <summary>
        /// Реквизит чека тегом ФФД (команда 0xAA0C: тег, длина - по 2 байта, значение); пустое значение не передается
        /// </summary>
        bool SetTag(int Teg, string Value, bool IsNotRestartDevice)
        {
            if (String.IsNullOrEmpty(Value))
                return true;
            MemoryStream DataStream = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(DataStream);
            NumberToStream(Writer, Teg, 2);
            NumberToStream(Writer, Value.Length, 2);
            StringToStream(Writer, Value, Value.Length, 0);
            byte[] BufByte = RunCommand(0xAA0C, AccessPassword, DataStream, 40000, 10);
            return !IsCommandBad(null, BufByte, IsNotRestartDevice, true, "Не удалось передать реквизит " + Teg);
        }

        public bool SetAgentData(DataCommand.AgentDataType AgentData, bool IsNotRestartDevice)
        {
            if (AgentData == null)
                return true;
            return SetTag(1044, AgentData.PayingAgentOperation, IsNotRestartDevice)
                && SetTag(1073, AgentData.PayingAgentPhone, IsNotRestartDevice)
                && SetTag(1074, AgentData.ReceivePaymentsOperatorPhone, IsNotRestartDevice)
                && SetTag(1075, AgentData.MoneyTransferOperatorPhone, IsNotRestartDevice)
                && SetTag(1026, AgentData.MoneyTransferOperatorName, IsNotRestartDevice)
                && SetTag(1005, AgentData.MoneyTransferOperatorAddress, IsNotRestartDevice)
                && SetTag(1016, AgentData.MoneyTransferOperatorVATIN, IsNotRestartDevice);
        }

        public bool SetPurveyorData(DataCommand.PurveyorDataType PurveyorData, bool IsNotRestartDevice)
        {
            if (PurveyorData == null)
                return true;
            return SetTag(1171, PurveyorData.PurveyorPhone, IsNotRestartDevice)
                && SetTag(1225, PurveyorData.PurveyorName, IsNotRestartDevice)
                && SetTag(1226, PurveyorData.PurveyorVATIN, IsNotRestartDevice);
        }

        /// <summary>
        /// Строка чека в строки регистратора, чья сумма равна Amount: цена со скидкой в копейках; при целом
        /// количестве остаток копеек уходит в строку с ценой на копейку больше. Скидка - в последней строке
        /// </summary>
        public List<DataCommand.Register> SplitRegisterString(DataCommand.CheckString Element)
        {
            DataCommand.Register Reg = Element.Register;
            decimal Full = Math.Round(Reg.Quantity * Reg.Price, 2, MidpointRounding.AwayFromZero);
            decimal Amount = Reg.Amount != 0 ? Reg.Amount : Full;
            List<DataCommand.Register> List = new List<DataCommand.Register>();
            if (Amount == Full)
                List.Add(new DataCommand.Register { Quantity = Reg.Quantity, Price = Reg.Price, Amount = Amount });
            else if (Reg.Quantity == Math.Truncate(Reg.Quantity))
            {
                long Kop = (long)Math.Round(Amount * 100, MidpointRounding.AwayFromZero);
                long Price = Kop / (long)Reg.Quantity;
                long Rest = Kop - Price * (long)Reg.Quantity;
                List.Add(new DataCommand.Register { Quantity = Reg.Quantity - Rest, Price = Price / 100m, Amount = (Reg.Quantity - Rest) * Price / 100m });
                if (Rest != 0)
                    List.Add(new DataCommand.Register { Quantity = Rest, Price = (Price + 1) / 100m, Amount = Rest * (Price + 1) / 100m });
            }
            else
                List.Add(new DataCommand.Register { Quantity = Reg.Quantity, Price = Math.Round(Amount / Reg.Quantity, 2, MidpointRounding.AwayFromZero), Amount = Amount });
            List[List.Count - 1].Skidka = Full - Amount;
            List[List.Count - 1].StSkidka = Full != Amount ? "Скидка" : "";
            return List;
        }

        /// <summary>
        /// Число в Count байт, младшим байтом вперед; дробная часть отбрасывается
        /// </summary>
        public static void NumberToStream(BinaryWriter Writer, decimal Value, int Count)
        {
            long Number = (long)Value;
            for (int i = 0; i < Count; i++)
                Writer.Write((byte)(Number >> (8 * i)));
        }

        public static long NumberFromStream(byte[] Buf, int Offset, int Count)
        {
            long Number = 0;
            for (int i = Count - 1; i >= 0; i--)
                Number = (Number << 8) | Buf[Offset + i];
            return Number;
        }

        /// <summary>
        /// Строка в кодировке 1251, обрезанная или дополненная байтом Fill до Length символов
        /// </summary>
        public static void StringToStream(BinaryWriter Writer, string Value, int Length, int Fill)
        {
            if (Value.Length > Length)
                Value = Value.Substring(0, Length);
            Writer.Write(e1251.GetBytes(Value));
            for (int i = Value.Length; i < Length; i++)
                Writer.Write((byte)Fill);
        }

        /// <summary>
        /// Печать штрихкода: EAN13 - командой 0xC2 (12 цифр), QR - загрузкой данных блоками по 64 байта (0xDD)
        /// и печатью двумерного кода (0xDE); другие типы - предупреждение
        /// </summary>
        public bool PrintBarCode(DataCommand.PrintBarcode BarCode)
        {
            byte[] BufByte;
            MemoryStream DataStream = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(DataStream);
            if (BarCode.BarcodeType == "EAN13")
            {
                NumberToStream(Writer, Decimal.Parse(BarCode.Barcode.Substring(0, 12)), 5);
                BufByte = RunCommand(0xC2, AccessPassword, DataStream, 40000, 10);
            }
            else if (BarCode.BarcodeType == "QR")
            {
                byte[] Data = e1251.GetBytes(BarCode.Barcode);
                for (int Block = 0; Block * 64 < Data.Length; Block++)
                {
                    byte[] Part = new byte[66];
                    Part[1] = (byte)Block;
                    Array.Copy(Data, Block * 64, Part, 2, Math.Min(64, Data.Length - Block * 64));
                    BufByte = RunCommand(0xDD, AccessPassword, new MemoryStream(Part), 40000, 10);
                    if (IsCommandBad(null, BufByte, false, true, "Не удалось загрузить данные штрихкода"))
                        return false;
                }
                Writer.Write((byte)3); // QR
                NumberToStream(Writer, Data.Length, 2);
                Writer.Write(new byte[] { 0, 0, 0, 0, 0, 0, 1 }); // начальный блок, параметры 1-5, выравнивание по центру
                BufByte = RunCommand(0xDE, AccessPassword, DataStream, 40000, 10);
            }
            else
            {
                Warning += "Не поддерживается печать штрихкода " + BarCode.BarcodeType + "; ";
                return true;
            }
            return !IsCommandBad(null, BufByte, false, true, "Не удалось напечатать штрихкод");
        }

        /// <summary>
        /// Строка QR-кода последнего документа из его реквизитов (команда 0xAA16): t, fn, i, fp, для чека - и s, n
        /// </summary>
        public string GetUrlDoc(bool IsCheck)
        {
            byte[] Time = ReadTag(1012), Sum = ReadTag(1020), Fn = ReadTag(1041), Fd = ReadTag(1040), Fp = ReadTag(1077), Type = ReadTag(1054);
            if (Time == null || Fn == null || Fd == null || Fp == null)
                return "";
            string Url = "t=" + new DateTime(1970, 1, 1).AddSeconds(NumberFromStream(Time, 0, Time.Length)).ToString("yyyyMMdd'T'HHmm");
            if (IsCheck && Sum != null)
                Url += "&s=" + (NumberFromStream(Sum, 0, Sum.Length) / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            Url += "&fn=" + e1251.GetString(Fn) + "&i=" + NumberFromStream(Fd, 0, Fd.Length) + "&fp=" + NumberFromStream(Fp, 0, Fp.Length);
            if (IsCheck && Type != null)
                Url += "&n=" + NumberFromStream(Type, 0, Type.Length);
            return Url;
        }

        /// <summary>
        /// Значение реквизита Teg последнего документа; null, если регистратор его не дал
        /// </summary>
        byte[] ReadTag(int Teg)
        {
            MemoryStream DataStream = new MemoryStream();
            NumberToStream(new BinaryWriter(DataStream), Teg, 4);
            string Err = Error;
            byte[] BufByte = RunCommand(0xAA16, AccessPassword, DataStream, 40000, 10);
            Error = Err;
            return BufByte.Length > 2 && BufByte[2] == 0 ? BufByte.Skip(3).ToArray() : null;
        }
    }
}
