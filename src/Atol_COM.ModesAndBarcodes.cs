/*
 * Talks to a cash register over a serial or network port to read its state, switch its operating
 * mode and print barcodes and raster images. GetDataKKT gathers session, paper, clock, OFD and
 * cash-balance data, and calls EnterMode to check that mode 4 can be entered before returning to
 * mode 0. EnterMode polls GetMode in a loop and clears states that block a mode change by waiting,
 * doing a pay-out or setting the clock. It then issues the exit and entry commands, with one retry
 * budget shared between them. PrintBarCode sends EAN13, QR and PDF417 as native barcode commands
 * and falls back to PrintBarCodeGR, which, like PrintImage, sends the picture one raster line per
 * command. Methods that call PortOpen close the port again only when that call returned true.
 */
using System;
using System.Drawing;
using System.IO;
using static NordeTo.Unit;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        public override void GetDataKKT(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            // Error is cleared first so that IsCommandBad sees only failures raised by this call.
            Error = "";
            // Close keeps the PortOpen result; every exit below closes the port only when it is
            // true.
            bool Close = PortOpen();
            if (IsCommandBad(RezultCommand, null, Close))
                return;
            // The device is initialised lazily. Initialisation can itself fail, so the result is
            // checked again below.
            if (!IsInit)
                ProcessInitDevice(false);
            if (IsCommandBad(RezultCommand, null, Close))
                return;
            ReadStatusOFD(true);
            // In the register 0x12 answer, byte 2 holds the session flag and bytes 3 to 8 hold a
            // date in day, month, two-digit year, hour, minute, second order.
            byte[] answer = GetValueInRegistr(0x12, 0, 0, typeof(byte[]), 0, 0);
            // Byte 2 equal to zero gives SessionOpen 1; any other value gives 2.
            SessionOpen = answer[2] == 0 ? 1 : 2;
            DateTime OffsetTime = new DateTime();
            // Example: bytes 3 to 8 of 15, 6, 24, 10, 30, 0 give 15 June 2024 10:30:00. If the
            // bytes form no valid date, the exception is swallowed and OffsetTime keeps DateTime's
            // default minimum value.
            try { OffsetTime = new DateTime(2000 + (int)IntFromStream(answer, 5, 1), (int)IntFromStream(answer, 4, 1), (int)IntFromStream(answer, 3, 1), (int)IntFromStream(answer, 6, 1), (int)IntFromStream(answer, 7, 1), (int)IntFromStream(answer, 8, 1)); }
            catch { }
            // When a session is not in state 1 and the decoded date is already past (which
            // includes the minimum value from a failed parse), SessionOpen becomes 3.
            if ((SessionOpen != 1) && (OffsetTime < DateTime.Now))
                SessionOpen = 3;
            if (NewModel)//Для новых ккт, т.к. неизвестно изменилась ли дта последнего сообщения в ОФД, то нужен особый способ проверки
            {
                // The OFD fields are reset first, so a failed query leaves a zero number and a
                // default date rather than stale values.
                Kkm.OFD_NumErrorDoc = 0;
                Kkm.OFD_DateErrorDoc = new DateTime();
                answer = RunCommand(0xa4, new MemoryStream(new byte[] { 0x20 }));
                if (!IsCommandBad(null, answer))
                {
                    // The document number is little-endian in bytes 4 and 5. Example:
                    // answer[4]=0x10 and answer[5]=0x02 give 0x0210 = 528.
                    Kkm.OFD_NumErrorDoc = (((int)answer[5]) << 8) + answer[4];
                    // Bytes 10 to 14 are read as two-digit year, month, day, hour and minute. An
                    // invalid combination leaves the default date.
                    try { Kkm.OFD_DateErrorDoc = new DateTime(2000 + answer[10], answer[11], answer[12], answer[13], answer[14], 0); }
                    catch { }
                }
                else
                    Error = "";
            }
            Kkm.PaperOver = false;//Если датчика нет на аппарате, то ошибки тоже не будет. Будет нужно проверять на последнем коде ответа PrintReceipt, наличие "Нет бумаги"

            // The clock in this answer is in year, month, day, hour, minute order, which differs
            // from the register 0x12 layout above. Seconds are set to 0.
            answer = RunCommand(0x3f, new MemoryStream());
            if (answer.Length > 14)
            {
                // Paper is reported as out when bit 0x08 of byte 9 is clear.
                Kkm.PaperOver = (answer[9] & 0x08) == 0;
                Kkm.DateTimeKKT = new DateTime(2000 + (int)IntFromStream(answer, 3, 1), (int)IntFromStream(answer, 4, 1), (int)IntFromStream(answer, 5, 1), (int)IntFromStream(answer, 6, 1), (int)IntFromStream(answer, 7, 1), 0);
            }

            // With this setting on, running out of paper marks the device as not initialised, so
            // the next call runs ProcessInitDevice again.
            if (Global.Settings.SetNotActiveOnPaperOver)
                IsInit = !Kkm.PaperOver;

            // Entering mode 4 serves as a check that the device can accept work. On failure, the
            // error is copied to LastError and Status is left unchanged, because the Ok assignment
            // at the end is never reached.
            if (!EnterMode(4))
            {
                LastError = Error;
                if (Close)
                    PortClose();
                return;
            }
            // After the check the device is returned to mode 0, and that result is ignored.
            EnterMode(0);

            Error = "";
            base.GetDataKKT(DataCommand, RezultCommand);
            GetCheckAndSession(RezultCommand, true, true);
            // SessionOpen as computed above replaces whatever SessionState the base and
            // check/session calls set.
            RezultCommand.Info.SessionState = SessionOpen;

            answer = RunCommand(0x4d, new MemoryStream());
            if (answer.Length >= 7)
            {
                // Seven bytes from offset 1 hold the cash balance in hundredths. Example: 12345
                // gives BalanceCash 123.45.
                Int64 Balance = IntFromStream(answer, 1, 7);
                RezultCommand.Info.BalanceCash = (Decimal)Balance / 100;
            }

            Error = "";
            if (Close)
                PortClose();
            // Status is set to Ok only when every step up to here has gone through without an
            // early return.
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Builds a temporary device object from the given settings and probes it. A non-empty IP
        /// selects a network connection; otherwise the COM id is used.
        /// </summary>
        public static bool TestCommunication(string IP, string Port, string Com)
        {
            Atol_COM Kkm = new Atol_COM(null, 0);
            Kkm.AccessPassword = "";
            Kkm.OperatorPassword = "30";
            if (IP != "")
            {
                Kkm.SetPort.TypeConnect = SetPorts.enTypeConnect.IP;
                Kkm.SetPort.IP = IP;
                Kkm.SetPort.Port = Port;
            }
            else
            {
                Kkm.SetPort.TypeConnect = SetPorts.enTypeConnect.Com;
                Kkm.SetPort.ComId = Com;
            }
            bool Result = false;
            bool Close = Kkm.PortOpen();
            // If PortOpen reports an error, the method returns false before any probe is sent.
            if (Kkm.Error != "")
                return false;

            // The first probe uses the default protocol. IsCommandBad then judges the outcome from
            // the object's error state, because no answer array is passed.
            Kkm.RunCommand(0, null, true, 0xc4, 300);
            if (!Kkm.IsCommandBad(null, null, false, false, "ККМ не подключена!"))
            {
                Result = true;
            }
            else
            {
                // When the first probe fails, the object switches to protocol v20 and the error is
                // cleared, so that the second probe, command 0xa5, is judged on its own.
                Kkm.Protocol = enProtocol.v20;
                Kkm.Error = "";
                byte[] Answer = Kkm.RunCommand(0xa5, new MemoryStream(), true, 0, 300);
                if (!Kkm.IsCommandBad(null, Answer, false, false, "ККМ не подключена!", true))
                    Result = true;
            }
            if (Close)
                Kkm.PortClose();
            // Result is true when either probe succeeded.
            return Result;
        }

        /// <summary>
        /// Returns the mode as two characters, mode and submode. The fallback '9','0' is returned
        /// on any failure, and EnterMode treats "9.0" as a state it cannot leave.
        /// </summary>
        public char[] GetMode()
        {
            char[] Result = new char[2] { '9', '0' };
            Error = "";
            PortOpen();

            if (Error != "")
                return Result;

            byte[] Answer = RunCommand(0x45, new MemoryStream());
            if (Answer == null || Answer.Length < 3)
            {
                Error = "Не удалось получить режим ККМ";
                return Result;
            }
            Error = "";

            // The value in byte 1 is turned into decimal text and padded to two characters. The
            // ones digit is the mode and the tens digit is the submode. Example: a value of 23
            // gives "23", so the mode is '3' and the submode is '2' ("3.2"). A value of 5 gives
            // "05", which is mode '5', submode '0'.
            string Bit = IntFromStream(Answer, 1, 1).ToString();
            if (Bit.Length == 1)
                Bit = "0" + Bit;

            Result[0] = Bit[1];
            // The tens digit is re-emitted through hexadecimal formatting. For a single digit 0 to
            // 9, this yields the same character.
            Result[1] = Int32.Parse(Bit[0].ToString()).ToString("X1")[0];

            return Result;
        }

        /// <summary>
        /// Returns true once the device reports mode pMode with submode 0. It returns false with
        /// Error set otherwise. pMode 0 means only leaving the current mode; any other value is
        /// entered with the operator password.
        /// </summary>
        public bool EnterMode(int pMode)
        {
            bool Close = PortOpen();
            if (Error != "")
                return false;

            // This retry budget is shared by the exit and entry failures below. Two extra passes
            // of the outer loop, 200 ms apart, are allowed in total.
            int Error240Cnt = 2;

            // Each pass of the outer loop clears blocking states, leaves the current mode and
            // enters pMode. A continue restarts the whole sequence.
            while (true)
            {
                int CntPaperOver = 15;         //Пытаемся выйти из режима или перевести его в режим 2
                bool VyplataOk = false;        //Надо один раз сделать выплату
                bool TimeOk = false;           //Надо один раз установить дату 100 команда, если дата окажется не равной 0, то надо ещё раз установить эту команду
                bool NeedOut = false;          //Выходить из режима просим только один раз
                while (true)
                {
                    bool NeedVyplata = false;    //Надо делать выплату
                    bool NeedWait = false;       //Надо переждать и сделать обмен с ККТ
                    // Inside this loop, Error is a local that collects the message for a mode that
                    // cannot be used. The device's own error field is reached as this.Error.
                    string Error = "";           //Хотя бы одна ошибка произошла
                    bool NeedTime = false;       //Надо установить дату
                    bool Error4 = false;         //Выйти из режима скорей всего не получится

                    char[] _Mode = GetMode();
                    string OutputMode = _Mode[0] + "." + _Mode[1];
                    // This is the early exit: the device is already in the requested mode with
                    // submode 0. "1.0" is excluded, so mode 1 is always left through the pay-out
                    // path.
                    if (pMode == Int32.Parse(_Mode[0].ToString()))
                        if (_Mode[1] == '0')
                        {
                            if (OutputMode != "1.0")
                            {
                                if (Close)
                                    PortClose();
                                return true;
                            }
                        }
                    // The string built from mode and submode chooses the action. Modes with a wait
                    // set NeedWait, modes 1.x set NeedVyplata, some 7.x modes set NeedTime,
                    // blocking modes set Error, and unknown modes, or the GetMode fallback "9.0",
                    // set Error4.
                    switch (OutputMode)
                    {
                        case "0.0":
                            NeedOut = true;
                            break;
                        case "1.0":
                            NeedVyplata = true;
                            break;
                        case "1.1":
                            NeedVyplata = true;
                            break;
                        case "1.2":
                            NeedVyplata = true;
                            break;
                        case "1.3":
                            NeedVyplata = true;
                            break;
                        case "1.4":
                            NeedVyplata = true;
                            break;
                        case "1.5":
                            NeedWait = true;
                            NeedVyplata = true;
                            break;
                        case "1.6":
                            NeedWait = true;
                            NeedVyplata = true;
                            break;
                        case "2.2":
                            NeedWait = true;
                            break;
                        case "3.2":
                            NeedWait = true;
                            break;
                        case "3.6":
                            NeedWait = true;
                            break;
                        case "5.1":
                            Error = "ККТ в режиме ввода пароля. Выполнения команд не возможно";
                            break;
                        case "5.2":
                            Error = "ККТ в режиме ввода заводского номера. Выполнения команд не возможно";
                            break;
                        case "7.5":
                            NeedTime = true;
                            break;
                        case "7.6":
                            NeedTime = true;
                            break;
                        case "7.7":
                            Error = "Начальная инициализация ККТ. Выполнения команд не возможно";
                            break;
                        case "7.9":
                            Error = "Разные накопители памяти. Выполнения команд не возможно";
                            break;
                        case "7.A":
                            Error = "ККТ не инициализирована. Выполнения команд не возможно";
                            break;
                        case "7.B":
                            Error = "ККТ заблокирована при вводе даты, меньшей даты последней записи ФН ";
                            break;
                        case "7.C":
                            NeedTime = true;
                            break;
                        case "7.D":
                            Error = "Блокировка при ошибке ФН";
                            break;
                        case "7.F":
                            Error = "Блокировка при аппаратных ошибках ";
                            break;
                        case "9.0":
                            Error4 = true;
                            break;
                        default:
                            Error4 = true;
                            break;
                    }

                    // After 15 one-second waits the loop stops polling and moves on to the exit
                    // commands anyway.
                    if (NeedWait && (CntPaperOver == 0))
                        break;

                    // A waiting state is polled once per second. Example: a mode that stays "2.2"
                    // for 4 seconds costs 4 sleeps before the next branch is taken.
                    if (NeedWait && (CntPaperOver > 0))          //Больше всего ждем глюк с недопечатанной бумагой, т.к. она так медленно печатается
                    {
                        System.Threading.Thread.Sleep(1000);
                        CntPaperOver--;
                        continue;
                    }
                    // The pay-out command 0x59 is sent only once per outer pass. An answer code of
                    // 103 in byte 1 is paper-out, which stops polling with that message in
                    // this.Error.
                    if (NeedVyplata && !VyplataOk)              //Попробуем сделать выплату
                    {
                        byte[] Vyplata = RunCommand(0x59, new MemoryStream());
                        if (Vyplata.Length >= 2 && Vyplata[1] == 103)
                        {
                            this.Error = "103: Нет бумаги";
                            break;
                        }
                        this.Error = "";
                        VyplataOk = true;
                        continue;
                    }
                    // If the mode still needs a pay-out after one has been done, polling stops and
                    // the exit commands are tried.
                    if (NeedVyplata && VyplataOk)
                        break;
                    // The date is sent as day, month and two-digit year, then the time as hour,
                    // minute, second. Example: 5 March 2024 14:07:09 sends 5,3,24 with 0x64, then
                    // 14,7,9 with 0x4b.
                    if (NeedTime && !TimeOk)
                    {
                        DateTime time = DateTime.Now;
                        MemoryStream OutputStream = new MemoryStream();
                        BinaryWriter BinWr = new BinaryWriter(OutputStream);
                        IntToStream(BinWr, time.Day, 1);
                        IntToStream(BinWr, time.Month, 1);
                        IntToStream(BinWr, time.Year - 2000, 1);
                        var trr = RunCommand(0x64, OutputStream);
                        // If the date command fails, it is sent once more from the same buffer
                        // after rewinding it. A second failure is only cleared.
                        if (IsCommandBad(null, trr))
                        { 
                            this.Error = "";
                            OutputStream.Position = 0;
                            trr = RunCommand(0x64, OutputStream);
                            this.Error = "";
                        }         
                        OutputStream = new MemoryStream();
                        BinWr = new BinaryWriter(OutputStream);
                        IntToStream(BinWr, time.Hour, 1);
                        IntToStream(BinWr, time.Minute, 1);
                        IntToStream(BinWr, time.Second, 1);
                        trr = RunCommand(0x4b, OutputStream);
                        // The result of setting the time is checked but not acted on. Its error is
                        // cleared, and the loop re-reads the mode to see whether the block has
                        // gone.
                        IsCommandBad(null, trr);
                        this.Error = "";
                        TimeOk = true;
                        continue;
                    }
                    // A clock already set once, or a mode that cannot be handled, ends polling and
                    // goes on to the exit attempt.
                    if ((NeedTime && TimeOk) || Error4)
                        break;
                    if (!NeedOut)
                    {
                        // An empty local Error here means no state applied, so the mode is read
                        // again. A non-empty one is a blocking mode, reported through this.Error.
                        if (Error == "")
                            continue;
                        if (Close)
                            PortClose();
                        this.Error = Error;
                        return false;
                    }
                    // Only mode "0.0" gets here. NeedOut skips the exit commands, since the device
                    // is already out of any mode.
                    break;
                }
                // Exit sequence: command 0x48 is sent. Answer code 137 is handled by a pay-out
                // followed by a second 0x48. Here Error is the device field again, because the
                // loop's local has gone out of scope.
                if (!NeedOut)
                {
                    byte[] Answer = RunCommand(0x48, new MemoryStream());
                    if (Answer != null)
                    {
                        if (Answer.Length >= 2)
                        {
                            if (Answer[1] == 137)
                            {
                                Answer = RunCommand(0x59, new MemoryStream());
                                if (Answer.Length >= 2 && Answer[1] == 103)
                                {
                                    if (Close)
                                        PortClose();
                                    this.Error = "103: Нет бумаги";
                                    return false;
                                }
                                Error = "";
                                Answer = RunCommand(0x48, new MemoryStream());
                                Error = "";
                            }
                        }
                    }
                    // If the mode is still not "00" after the first attempt, exit is tried again.
                    // A non-zero code in byte 1 gets one more pay-out and exit before the shared
                    // retry budget is spent.
                    char[] FMode = GetMode();
                    if (FMode[0] != '0' || FMode[1] != '0')
                    {
                        Answer = RunCommand(0x48, new MemoryStream());
                        if (Error != "")
                        {
                            if (Close)
                                PortClose();
                            return false;
                        }
                        //Проверка не вышло ли из режима.
                        if (Answer[1] != 0)
                        {
                            Answer = RunCommand(0x59, new MemoryStream());
                            if (Answer.Length >= 2 && Answer[1] == 103)
                            {
                                if (Close)
                                    PortClose();
                                this.Error = "103: Нет бумаги";
                                return false;
                            }
                            Error = "";
                            Answer = RunCommand(0x48, new MemoryStream());
                            if (Error != "")
                            {
                                if (Close)
                                    PortClose();
                                return false;
                            }
                        }
                        if (Answer[1] != 0)
                        {
                            // When the exit still fails, the outer loop restarts after 200 ms
                            // while the budget lasts. After that, CreateTextError turns the device
                            // code into the error text.
                            if (Error240Cnt > 0)
                            {
                                Error240Cnt--;
                                System.Threading.Thread.Sleep(200);
                                continue;
                            }
                            if (Close)
                                PortClose();
                            CreateTextError(Answer[1], "Не выполнен выход из режима");
                            return false;
                        }
                    }
                }

                // Entry command 0x56 carries the mode as one byte, then the operator password
                // parsed to a 4-byte integer. Example: pMode 4 with password "30" sends 4 followed
                // by 30 in four bytes.
                if (pMode != 0)
                {
                    MemoryStream MemStream = new MemoryStream();
                    BinaryWriter bw = new BinaryWriter(MemStream);
                    IntToStream(bw, pMode, 1);
                    IntToStream(bw, Global.IntParse(OperatorPassword), 4);
                    Error = "";
                    byte[] Answer = RunCommand(0x56, MemStream);
                    // A non-zero code in byte 1 uses the same shared retry budget as the exit
                    // path. An empty answer fails at once and wraps the transport error text in
                    // parentheses.
                    if ((Answer.Length != 0) && (Answer[1] != 0))
                    {
                        if (Error240Cnt > 0)
                        {
                            Error240Cnt--;
                            System.Threading.Thread.Sleep(200);
                            continue;
                        }
                        if (Close)
                            PortClose();
                        CreateTextError(Answer[1], "Не выполнен вход в режим " + pMode.ToString());
                        return false;
                    }
                    else if (Answer.Length == 0)
                    {
                        if (Close)
                            PortClose();
                        Error = "Не выполнен вход в режим " + pMode.ToString() + " (" + Error + ")";
                        return false;
                    }
                }
                break;
            }

            if (Close)
                PortClose();

            return true;
        }

        /// <summary>
        /// Only EAN13, QR and PDF417 use the native barcode command. Every other type, and a device
        /// answer code of 122, go to the raster path in PrintBarCodeGR.
        /// </summary>
        public bool PrintBarCode(DataCommand.PrintBarcode PrintBarCode)
        {
            if ((PrintBarCode.BarcodeType != "EAN13") && (PrintBarCode.BarcodeType != "QR") && (PrintBarCode.BarcodeType != "PDF417"))
                return PrintBarCodeGR(PrintBarCode);
            MemoryStream InputStream = new MemoryStream();
            BinaryWriter bwr = new BinaryWriter(InputStream);
            string Barcode = PrintBarCode.Barcode;
            string Code = "";
            // The data is sent in chunks of at most 100 characters. Example: 250 characters go as
            // 100 with command 0xc1, then 100 and 50 with command 0xc2.
            if (Barcode.Length > 100)
            {
                Code = Barcode.Substring(0, 100);
                Barcode = Barcode.Substring(100);
            }
            else
            {
                Code = Barcode;
                Barcode = "";
            }
            // The value 128 in the first byte marks that more chunks follow. It is added to the
            // type-specific first byte written below.
            byte More = (byte)((Barcode.Length == 0) ? 0 : 128);

            if (PrintBarCode.BarcodeType == "EAN13")
            {
                // Each type writes a 14-byte parameter block before the data. Only the first byte
                // carries the continuation flag.
                bwr.Write((byte)(2 + More));
                bwr.Write((byte)0x02);
                bwr.Write((byte)0x02);
                bwr.Write((byte)0x1e);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x06);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
            }
            else if (PrintBarCode.BarcodeType == "QR")
            {
                bwr.Write(More);
                bwr.Write((byte)0x02);
                bwr.Write((byte)0x04);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x01);
                bwr.Write((byte)0x01);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
            }
            else if (PrintBarCode.BarcodeType == "PDF417")
            {
                bwr.Write((byte)(1 + More));   // s1          Ориентация штрикодов 0 - обычная 1 - на 90 градусов против чясовой            0
                bwr.Write((byte)0x02);//       0x11 - 17     s2          Коэффициент умножения баркода по горизонтали                   1
                bwr.Write((byte)0x04);//       0xf0 - 19     s3          Коэффициент умножения баркода по вертикали                     2
                bwr.Write((byte)0x00);//       0x0f - 0      Bits        Биты для включения опций                                       3
                bwr.Write((byte)0x00);//       0x80 - False  AutoHeight  Высота штрихкода, высчитывается автоматически по сопруг  4
                bwr.Write((byte)0x03);                      //Security    Уровень исправления ошибок (0-3)                               5
                bwr.Write((byte)0x00);                      //Выбираем разные опции (USH ECP)                                            6
                bwr.Write((byte)0x08);                       //Количество колонок 1-15       0                                            7

                bwr.Write((byte)0x00);//     бесполезные байты
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);
                bwr.Write((byte)0x00);

                bwr.Write((byte)0x5A);                  // Если включена опция USH - то задается внутреняя ширина блока               10
                bwr.Write((byte)0x00);
            }

            // The first chunk follows the parameter block in the same 0xc1 command.
            StringToStream(bwr, Code, 500);
            byte[] Result = RunCommand(0xc1, InputStream);
            // An empty answer is not treated as an error here. For a failed answer, Error is
            // cleared before the code is checked, so the fallback to raster printing starts
            // without an error.
            if ((Result.Length != 0) && IsCommandBad(null, Result, false, false, "Печать ШК: "))
            {
                Error = "";
                if (Result[1] == 122)
                    return PrintBarCodeGR(PrintBarCode);
                return false;
            }
            // Each later chunk is sent with 0xc2 and a leading flag byte: 128 while more remains
            // and 0 on the last chunk. Any failure ends printing with false.
            while (Barcode.Length > 0)
            {
                InputStream = new MemoryStream();
                bwr = new BinaryWriter(InputStream); ;
                Code = "";
                if (Barcode.Length > 100)
                {
                    Code = Barcode.Substring(0, 100);
                    Barcode = Barcode.Substring(100);
                }
                else
                {
                    Code = Barcode;
                    Barcode = "";
                }
                bwr.Write((byte)((Barcode.Length == 0) ? 0 : 128));
                StringToStream(bwr, Code, 500);
                Result = RunCommand(0xc2, InputStream);
                if (IsCommandBad(null, Result, false, false, "Печать ШК: "))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Draws the barcode as a bitmap and sends it row by row with command 0x8E. A null or empty
        /// type prints nothing and returns true.
        /// </summary>
        public bool PrintBarCodeGR(DataCommand.PrintBarcode PrintBarCode)
        {
            if ((PrintBarCode.BarcodeType != null) && (PrintBarCode.BarcodeType != ""))
            {
                // Dots is the printable width in bytes, so Dots times 8 is the width in dots.
                // Count is written into each row; for the models listed with 32, only a short
                // strip is printed and PDF417 or QR are skipped.
                byte Count = 1;  //28    29    30    31    32    33     47   52    51      53
                short Dots = 0;  //42 56  42 56  50 57  42 48 50 40  50 40      48        42  66
                switch (IdModel)
                {
                    case 30: Dots = 34; Count = 32; break;
                    case 31: Dots = 42; Count = 32; break;
                    case 32: Dots = 57; Count = 32; break;//28 - 42   30-57  29-56
                    case 33: Dots = 40; Count = 32; break;
                    case 35: Dots = 48; Count = 32; break;
                    case 47: Dots = 48; break;
                    case 52: Dots = 66; break;//52
                    case 51: Dots = 42; break;
                    case 53: Dots = 66; break;
                    default:
                        // For models not listed, register 0x18 bytes 3 and 4 give the line width
                        // in bits. Example: 384 bits gives Dots 48. If the answer is short,
                        // nothing is printed and true is returned.
                        byte[] Answer = GetValueInRegistr(0x18, 0, 0, typeof(byte[]), 0, 0);
                        if (Answer.Length >= 6)
                        {
                            //Кол-во бит в строке
                            Dots = (short)(IntFromStream(Answer, 3, 2) / 8);
                        }
                        else
                            return true;
                        break;
                }

                ImageBarCode Barcode = null;
                // Matching is done on the upper-case name, but the original type string is passed
                // on to GetImageBarCode. A type outside the five cases leaves Barcode null, so
                // nothing is printed.
                string NameBarCode = PrintBarCode.BarcodeType.ToUpper();
                int W, He, W39, He39, W128, He128, WP4, HeP4, W58, He58;
                // Image sizes are chosen by line width in dots. Example: Dots 48 gives 384, which
                // is at least 320, so EAN13 is drawn at 240×80. Dots 34 gives 272 and uses the
                // middle tier.
                if (Dots * 8 >= 320)
                {
                    W = 240; He = 80;
                    W39 = 320; He39 = 80;
                    W128 = 320; He128 = 80;
                    WP4 = 320; HeP4 = 136;
                    W58 = 200; He58 = 200;
                }
                else if (Dots * 8 >= 272)
                {
                    W = 240; He = 80;
                    W39 = 272; He39 = 64;
                    W128 = 272; He128 = 64;
                    WP4 = 272; HeP4 = 120;
                    W58 = 200; He58 = 200;
                }
                else
                {
                    W = 200; He = 72;
                    W39 = 240; He39 = 56;
                    W128 = 240; He128 = 56;
                    WP4 = 240; HeP4 = 104;
                    W58 = 160; He58 = 160;
                }
                if (Count != 1)
                {
                    if ((NameBarCode == "PDF417") || (NameBarCode == "QR"))
                        return true;
                }
                switch (NameBarCode)
                {
                    case "EAN13":
                        //Прорисовка штрихкода
                        Barcode = BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, W, He);
                        break;
                    case "CODE39":
                        Barcode = BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, W39, He39);
                        break;
                    case "CODE128":
                        Barcode = BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, W128, He128);
                        break;
                    case "PDF417":
                        Barcode = BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, WP4, HeP4);
                        break;
                    case "QR":
                        Barcode = BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode, W58, He58);
                        break;
                }
                if (Barcode != null)
                {
                    // WW is the number of bytes per row. Pixels holds one byte per 8 pixels, row
                    // after row, so row Y starts at index Y*WW.
                    int WW = Barcode.Width / 8;
                    int Start = 0;
                    int Fin = Barcode.Height;
                    // For models with Count 32, only two rows from the vertical middle are sent.
                    // Example: height 80 prints rows 40 and 41.
                    if (Count != 1)
                    {
                        Start = Fin / 2;
                        Fin = Start + 2;
                    }
                    for (int Y = Start; Y < Fin; Y++)
                    {
                        MemoryStream InputStream = new MemoryStream();
                        BinaryWriter bwr = new BinaryWriter(InputStream); ;
                        bwr.Write((byte)1);   //Номер графического поля (0—7)
                        bwr.Write((byte)0);
                        bwr.Write(Count);       //Кол-во групп
                        bwr.Write((byte)0);    //Масштаб(для режима 80мм, в одной строке может быть 2 растра подряд) 0-одинарный 1- двойной 2-тройной;
                        // The left margin in dots centres the image on the line. Example: Dots 48
                        // with a 240-wide barcode gives (384-240)/2 = 72.
                        bwr.Write((byte)((Dots * 8 - Barcode.Width) / 2));       //Кол-во точек слева
                        for (int i = 0; i < WW; i++)
                        {
                            int color = Barcode.Pixels[Y * WW + i];
                            int Code = 0;
                            // The bit order of each byte is reversed: bit 0 becomes 0x80 and bit 7
                            // becomes 0x01. Example: 0x03 becomes 0xC0.
                            Code += (color & 0x01) != 0 ? 0x80 : 0;
                            Code += (color & 0x02) != 0 ? 0x40 : 0;
                            Code += (color & 0x04) != 0 ? 0x20 : 0;
                            Code += (color & 0x08) != 0 ? 0x10 : 0;
                            Code += (color & 0x10) != 0 ? 0x08 : 0;
                            Code += (color & 0x20) != 0 ? 0x04 : 0;
                            Code += (color & 0x40) != 0 ? 0x02 : 0;
                            Code += (color & 0x80) != 0 ? 0x01 : 0;
                            bwr.Write((byte)Code);
                        }
                        byte[] Answer = RunCommand(0x8E, InputStream);
                        // An empty answer is not treated as a failure. A failed row stops
                        // printing, and the rows already sent stay printed.
                        if ((Answer.Length != 0) && IsCommandBad(null, Answer, false, true, "Не удалось напечатать штрих-код"))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Prints a Base64-encoded picture using the same line-width table and row format as
        /// PrintBarCodeGR. Models listed with Count 32 are refused with false, and an unreadable
        /// line width returns true without printing.
        /// </summary>
        public bool PrintImage(DataCommand.PrintImage PrintImage)
        {
            byte Count = 1;  //28    29    30    31    32    33     47   52    51      53     108  100
            short Dots = 0;  //42 56  42 56  50 57  42 48 50 40  50 40      48        42  66  57  57

            switch (IdModel)
            {
                case 30: Dots = 34; Count = 32; break;
                case 31: Dots = 42; Count = 32; break;
                case 32: Dots = 57; Count = 32; break;//28 - 42   30-57  29-56
                case 33: Dots = 40; Count = 32; break;
                case 35: Dots = 48; Count = 32; break;
                case 47: Dots = 48; break;
                case 52: Dots = 66; break;//52
                case 51: Dots = 42; break;
                case 53: Dots = 66; break;
                default:
                    byte[] Answer = GetValueInRegistr(0x18, 0, 0, typeof(byte[]), 0, 0);
                    if (Answer.Length >= 6)
                    {
                        //Кол-во бит в строке
                        Dots = (short)(IntFromStream(Answer, 3, 2) / 8);
                    }
                    else
                        return true;
                    break;
            }

            // The decoded bytes back a memory stream that is read by Image.FromStream. The image
            // and its bitmap copy are disposed when the method returns.
            byte[] ArrayBytes = Convert.FromBase64String(PrintImage.Image);
            System.IO.MemoryStream ms = new System.IO.MemoryStream(ArrayBytes, 0, ArrayBytes.Length);
            ms.Write(ArrayBytes, 0, ArrayBytes.Length);

            using Image Image = Image.FromStream(ms, true);
            using Bitmap Bitmap = new Bitmap(Image);

            // WW is the width divided by 8, so the last Width % 8 pixels of each row are not sent.
            // Example: a width of 203 sends 25 bytes, which is 200 pixels.
            int WW = Image.Width / 8;
            int Start = 0;
            int Fin = Image.Height;
            if (Count != 1)
                return false;

            for (int Y = Start; Y < Fin; Y++)
            {
                MemoryStream InputStream = new MemoryStream();
                BinaryWriter bwr = new BinaryWriter(InputStream); ;
                bwr.Write((byte)1);   //Номер графического поля (0—7)
                bwr.Write((byte)0);
                bwr.Write(Count);       //Кол-во групп
                bwr.Write((byte)0);    //Масштаб(для режима 80мм, в одной строке может быть 2 растра подряд) 0-одинарный 1- двойной 2-тройной;
                // The image is centred the same way as in PrintBarCodeGR. Example: Dots 48 with a
                // 200-pixel-wide image gives a margin of 92 dots.
                bwr.Write((byte)((Dots * 8 - Image.Width) / 2));       //Кол-во точек слева
                for (int i = 0; i < WW; i++)
                {
                    int Code = 0;
                    int Code2;
                    for (int j = 0; j < 8; j++)
                    {
                        // A pixel brighter than 0.5 counts as white (0), and anything darker as
                        // black (1). Pixel j of the group goes into bit j.
                        int px = Bitmap.GetPixel(i * 8 + j, Y).GetBrightness() > 0.5 ? 0 : 1;
                        Code += (byte)(px << j);
                    }                   
                    // Bits are then reversed, so the leftmost pixel of each group ends up in bit
                    // 0x80. Example: only the first two pixels dark gives 0x03, which is sent as
                    // 0xC0.
                    Code2 = 0;
                    Code2 += (Code & 0x01) != 0 ? 0x80 : 0;
                    Code2 += (Code & 0x02) != 0 ? 0x40 : 0;
                    Code2 += (Code & 0x04) != 0 ? 0x20 : 0;
                    Code2 += (Code & 0x08) != 0 ? 0x10 : 0;
                    Code2 += (Code & 0x10) != 0 ? 0x08 : 0;
                    Code2 += (Code & 0x20) != 0 ? 0x04 : 0;
                    Code2 += (Code & 0x40) != 0 ? 0x02 : 0;
                    Code2 += (Code & 0x80) != 0 ? 0x01 : 0;
                    Code = Code2;
                    bwr.Write((byte)Code);                   
                }
                byte[] Answer = RunCommand(0x8E, InputStream, false);
                // As in PrintBarCodeGR, an empty answer is not treated as a failure, and the first
                // failed row stops printing with false.
                if ((Answer.Length != 0) && IsCommandBad(null, Answer, false, true, "Не удалось напечатать штрих-код"))
                    return false;
            }

            return true;
        }
    }
}
