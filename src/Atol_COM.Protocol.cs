/*
 * Frames commands to the device over the unit's port in two transport protocols, sends them,
 * receives the replies, and converts field values to and from the device's byte formats. In v2,
 * v2SendFrame and v2GetFrame each run an ENQ/ACK/EOT handshake around one frame that is escaped
 * with DLE and closed by an XOR checksum. In v3, v3SendFrame builds a frame that starts with 0xFE,
 * escapes bytes with 0xFD and ends with a checksum from AtolCalcCRC. It returns the bytes it sent
 * so that v3GetFrame can resend them while it loops over reply statuses, re-requests and waits.
 * The four frame routines clear Error on entry and set it on failure, and they clear IsInit when
 * Global.Settings.SetNotActiveOnError is on. IsCommandBad then turns Error and the reply buffer
 * into a pass or fail for callers, while PortOpen and PortClose wrap the base port with v3
 * transport buffer probes and resets.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.IO.Ports;


namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        // *************************************************************
        // ***              Протокол обмена v2.0                     ***
        // *************************************************************

        public bool v2SendFrame(byte Command, MemoryStream Msg)
        {
            // Builds the whole escaped frame in ms first, then runs the handshake: ENQ until ACK,
            // then the frame until ACK, then EOT. Returns true only when both steps got ACK; any
            // failure sets Error and returns false.
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            Error = "";

            try
            {
                // Запись в порт массива передачи
                byte b;

                // v2 frame is STX(2), then the 2-byte BCD password, the command and the data, then
                // ETX(3). Password and data bytes 16 (DLE) and 3 are preceded by DLE so ETX cannot
                // appear inside the frame.
                bw.Write((byte)2);
                // The password is packed as two BCD bytes into a throwaway writer and taken from
                // the returned array, so each byte can be escaped before it enters the frame; a
                // parsed value of 30 gives 0x00 0x30.
                foreach (byte bt in IntToStream(new BinaryWriter(new MemoryStream()), Global.IntParse(AccessPassword), 2, true)) { if (bt == 16 || bt == 3) { bw.Write((byte)16); } bw.Write(bt); }
                bw.Write(Command);
                foreach (byte bt in Msg.ToArray())
                {
                    b = bt;
                    if (b == 16 || b == 3)
                    {
                        bw.Write((byte)16);
                    }
                    bw.Write(b);
                }
                bw.Write((byte)3);

                // Подсчет контрольной суммы
                byte[] buf = ms.ToArray();
                // The XOR starts at index 1, so it skips STX but covers the escaped bytes and ETX;
                // for a body 0x00 0x30 0x41 followed by ETX 0x03 it is 0x30^0x41^0x03 = 0x72. The
                // checksum byte itself is appended without escaping.
                int CRC = 0;
                for (int i = 1; i < buf.Length; i++)
                {
                    b = buf[i];
                    CRC = CRC ^ b;
                }

                // Дозапись в поток контрольной суммы
                bw.Write((byte)CRC);

                // Передача сообщения
                byte Answer = 0;
                // A one-byte control buffer is used for ENQ (5) and later for EOT (4); the device
                // answers ACK (6) when ready.
                byte[] Buf = new byte[1];
                Buf[0] = 5;

                // Up to five ENQs are sent, each followed by a 500 ms wait for one byte; a read
                // timeout or any other read exception counts as answer 0, and the next ENQ
                // follows.
                for (int i = 1; i <= 5; i++)
                {
                    // Отправили запрос на начало передачи
                    PortWrite(Buf, 0, 1);

                    PortReadTimeout = 500;
                    try
                    {
                        Answer = PortReadByte();
                    }
                    catch (Exception)
                    {
                        Answer = 0;
                    }
                    // Если ККМ готово принимать, то ответ 6 и мы выходим
                    if (Answer == 6) break;
                }

                // With no ACK after five tries, EOT ends the exchange before the failure is
                // reported.
                if (Answer != 6)
                {
                    // Ошибка передачи начала кадра сообщения
                    Buf[0] = 4; // Команда конца передачи
                    PortWrite(Buf, 0, 1); // Отправили запрос на конец передачи

                    Error = "Ошибка передачи начала кадра сообщения";
                    PortLogs.Append(Error, ">");
                    // When the setting is on, a transport failure marks the unit as not
                    // initialised; the other frame failure paths repeat this check.
                    if (Global.Settings.SetNotActiveOnError)
                    {
                        IsInit = false;
                    }
                    return false;
                }

                // передаем кадр сообщения, ждем ответ
                for (int i = 1; i <= 5; i++)
                {
                    // Отправили кадр сообщения
                    PortWrite(ms.ToArray(), 0, (int)ms.Length);

                    // On each retry the whole frame is resent, up to five times, until the device
                    // returns ACK.
                    PortReadTimeout = 500;
                    try
                    {
                        Answer = PortReadByte();
                    }
                    catch (Exception)
                    {
                        Answer = 0;
                    }

                    // Если ККМ получило сообщение, то ответ 6 и мы выходим
                    if (Answer == 6) break;
                }
                // EOT closes the exchange whether or not the frame was acknowledged.
                Buf[0] = 4; // Команда конца передачи
                PortWrite(Buf, 0, 1); // Отправили запрос на конец передачи
                if (Answer != 6)
                {
                    // Ошибка передачи кадра сообщения
                    Error = "Ошибка передачи кадра сообщения";
                    PortLogs.Append(Error, ">");
                    if (Global.Settings.SetNotActiveOnError)
                    {
                        IsInit = false;
                    }
                    return false;
                }
            }
            catch
            {
                // Ошибка передачи данных
                Error = "Ошибка передачи данных: ";
                // Any exception while building the frame or writing to the port ends here; unlike
                // v3SendFrame, the message carries no exception text.
                PortLogs.Append(Error, ">");
                if (Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }
                return false;
            }

            // Сообщение передали
            return true;

        }

        // Прием кадра сообщения
        public byte[] v2GetFrame(int TimeOut)
        {
            // Receives one v2 frame. It waits for ENQ, answers ACK, reads STX..ETX plus the
            // checksum with up to five NAK retries, reads one trailing byte and returns the
            // unescaped frame content, which ends with the ETX byte and has no STX. On failure it
            // sets Error and returns whatever ms1 holds at that point, so Error, not the array,
            // tells the caller about failure.
            MemoryStream ms = new MemoryStream();
            Error = "";

            bool b1;

            // Запрос сообщения должен придти в теечении TimeOut
            byte rb = 0;

            // ms1 collects the raw, still escaped bytes after STX up to and including ETX; it is
            // cleared at the start of each attempt that got STX.
            MemoryStream ms1 = new MemoryStream();
            BinaryWriter bw1 = new BinaryWriter(ms1);

            // ms, written through bw_b, records every byte read after the ACK, including STX and
            // the trailing byte; it is not returned.
            BinaryWriter bw_b = new BinaryWriter(ms);

            // Only the first wait for ENQ uses the caller's TimeOut; later waits are 500 ms, so
            // five misses take at most TimeOut plus 2 s. Any byte other than ENQ also uses up an
            // attempt.
            PortReadTimeout = TimeOut;
            for (int i1 = 1; i1 <= 5; i1++) // 5 попыток на прием
            {
                try
                {
                    rb = PortReadByte();
                }
                catch (Exception)
                {
                    rb = 0;
                }
                if (rb == 5) break;
                PortReadTimeout = 500; // во всех последующих попытках ждем только полсекунды
            }

            // Five reads brought no ENQ, so ms1 is still empty here.
            if (rb != 5)
            {
                // ККМ не передает сообщение. Выходим с ошибкой
                Error = "Ошибка приема кадра сообщения (1)";
                PortLogs.Append(Error, ">");
                if (Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }
                return ms1.ToArray();
            }

            // Ответим, что готовы принимать
            byte[] bytes = new byte[1];
            bytes[0] = 6;
            // ACK tells the device to send its frame.
            PortWrite(bytes, 0, 1);

            // Нам передают запрос на передачу. На всякий случай даем возможность перепередачи до 5 раз
            for (int i = 1; i <= 5; i++)
            {
                // Ждем начала кадра сообщения 2 секунды
                PortReadTimeout = 2000;
                // Each attempt waits up to 2 s for STX; a timeout ends the method.
                try
                {
                    rb = PortReadByte();
                    bw_b.Write(rb);
                }
                catch (Exception)
                {
                    Error = "Ошибка приема кадра сообщения (2)";
                    PortLogs.Append(Error, ">");
                    if (Global.Settings.SetNotActiveOnError)
                    {
                        IsInit = false;
                    }
                    // After a NAK retry, ms1 still holds the previous attempt's bytes, so in that
                    // case this return is not empty.
                    return ms1.ToArray();
                }

                // Any first byte other than STX (2) ends the method without sending a NAK.
                if (rb != 02)
                {
                    // Не пришли данные
                    Error = "Ошибка приема кадра сообщения (3)";
                    PortLogs.Append(Error, ">");
                    if (Global.Settings.SetNotActiveOnError)
                    {
                        IsInit = false;
                    }
                    return ms1.ToArray();
                }

                PortReadTimeout = 500;
                // Принимаем кадр сообщения
                ms1.SetLength(0);
                b1 = false;
                // Reads until an ETX that no escaping DLE precedes; b1 is true only right after an
                // unpaired DLE. For example, DLE ETX continues, while DLE DLE ETX stops at the ETX
                // because the second DLE clears b1.
                for (; ; )
                {
                    try
                    {
                        rb = PortReadByte();
                        bw_b.Write(rb);
                    }
                    catch (Exception)
                    {
                        Error = "Ошибка приема кадра сообщения (4)";
                        PortLogs.Append(Error, ">");
                        if (Global.Settings.SetNotActiveOnError)
                        {
                            IsInit = false;
                        }
                        return ms1.ToArray();
                    }

                    bw1.Write(rb);
                    if (rb == 3 && !b1) break;
                    b1 = (!b1 && rb == 16);
                }

                // Принимаем контрольную сумму
                try
                {
                    // The checksum byte follows ETX and is read as is, unescaped.
                    rb = PortReadByte();
                }
                catch (Exception)
                {
                    Error = "Ошибка приема кадра сообщения (5)";
                    PortLogs.Append(Error, ">");
                    if (Global.Settings.SetNotActiveOnError)
                    {
                        IsInit = false;
                    }
                    return ms1.ToArray();
                }

                // Подсчитываем контрольную сумму
                byte[] bt = ms1.ToArray();
                // The XOR over ms1 (escaped bytes and ETX, no STX) mirrors the checksum that
                // v2SendFrame computes.
                int CRC = 0;
                foreach (byte b in bt)
                {
                    CRC = CRC ^ b;
                }
                // Сравниваем контрольные суммы
                if ((byte)CRC == rb)
                {
                    // Одинаковые контрольные суммы
                    // Команда успешно принята
                    bytes[0] = 6;
                    // The checksum matched, so ACK is sent and the retry loop ends.
                    PortWrite(bytes, 0, 1);
                    break;
                }
                else
                {
                    // A bad checksum gets NAK (21), and the next pass waits for the device to send
                    // STX again.
                    bytes[0] = 21;
                    PortWrite(bytes, 0, 1);
                }
            }

            // Принимаем последний байт
            try
            {
                // The byte after the exchange is read but its value is not checked; only a read
                // failure is reported.
                rb = PortReadByte();
                bw_b.Write(rb);
            }
            catch (Exception)
            {
                Error = "Ошибка приема кадра сообщения";
                PortLogs.Append(Error, ">");
                if (Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }
                return ms1.ToArray();
            }
            // Снимаем маскировку датных байт
            MemoryStream ms2 = new MemoryStream();
            BinaryWriter bw2 = new BinaryWriter(ms2);
            // Undoes escaping: a DLE is dropped unless the byte before it was an escaping DLE. For
            // example, 0x10 0x10 0x41 0x03 becomes 0x10 0x41 0x03, and the trailing ETX stays in
            // the result.
            byte[] btarr = ms1.ToArray();
            b1 = false;
            for (int i = 0; i < ms1.Length; i++)
            {
                byte b = btarr[i];
                if (b != 16 || (b1 == true))
                {
                    bw2.Write(b);
                }
                // Проверка на маскировку
                // Это был признак маскировки 
                b1 = (!b1 && b == 16);
            }

            // Вернем буфер
            return ms2.ToArray();
        }


        // *************************************************************
        // ***              Протокол обмена v3.0                     ***
        // *************************************************************
        public MemoryStream v3SendFrame(byte Command, byte TrCommand, byte TrFlag, MemoryStream Data)
        {
            // Если буфер передан не с начала, то установим сначала буфера
            if (Data != null) Data.Position = 0;
            // Encodes and writes one v3 frame: 0xFE, two length bytes, the frame number, the
            // transport code, the body for that code, then the checksum, with data bytes and
            // checksum escaped. Returns the stream holding the bytes sent, so v3GetFrame can
            // resend it as OldMs; on failure it sets Error and returns null.
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            Error = "";
            // IdFrame advances before every frame, runs up to 222, then wraps to 0.
            IdFrame++;
            if (IdFrame >= 223) IdFrame = 0;

            try
            {
                // The checksum is seeded with 0xFF and covers the frame number onward, not the
                // preamble or the length bytes; every byte enters it unescaped.
                int CRC = 0xff;
                // Преамбула
                bw.Write((byte)0xfe);
                // X is the unescaped byte count from the transport code to the end of the body.
                // For 193 with 10 data bytes it is 16: code, flag, manager frame number, two
                // password bytes, command and data. For 194 and 195 it counts the code plus one
                // byte, and for 196 the code alone.
                int X = 0;
                if (TrCommand == 193)
                {
                    X = 6 + (int)Data.Length;
                }
                else if (TrCommand == 194 || TrCommand == 195)
                {
                    X = 2;
                }
                else if (TrCommand == 196)
                {
                    X = 1;
                }
                else if (TrCommand == 197)
                {
                    X = 4;
                }
                // The length is sent as its low 7 bits first, then the rest, so 300 becomes 44 and
                // 2, since 300 = 2 * 128 + 44. These two bytes are neither escaped nor part of the
                // checksum.
                X = ((((X / 128) << 8) + (X % 128)));
                bw.Write((byte)(X & 0xff));
                bw.Write((byte)(X >> 8));

                // Логический номер кадра
                bw.Write(IdFrame);
                CRC = AtolCalcCRC(CRC, IdFrame);

                // Код транспортного протокола
                bw.Write(TrCommand);
                CRC = AtolCalcCRC(CRC, TrCommand);

                if (TrCommand == 193) // Data Frame
                {
                    // Data was rewound at entry, so the reader sends it from its first byte. If
                    // Data is null, the Data.Length read above throws and the catch returns null.
                    BinaryReader br = new BinaryReader(Data);

                    // Флаг транспортного протокола
                    bw.Write(TrFlag);
                    CRC = AtolCalcCRC(CRC, TrFlag);

                    // Логический номер кадра менеджера ККМ
                    bw.Write(TIdFrame);
                    CRC = AtolCalcCRC(CRC, TIdFrame);

                    // Внутренний пароль ККМ
                    byte[] Buf = IntToStream(bw, Global.IntParse(AccessPassword), 2, true);
                    // IntToStream has already written the two password bytes straight into the
                    // frame, unescaped; the returned copy feeds them into the checksum.
                    CRC = AtolCalcCRC(CRC, Buf[0]);
                    CRC = AtolCalcCRC(CRC, Buf[1]);

                    // Код команды
                    bw.Write(Command);
                    CRC = AtolCalcCRC(CRC, Command);

                    // Copies data one byte at a time: 0xFE becomes 0xFD 0xEE and 0xFD becomes 0xFD
                    // 0xED, while the checksum takes the original byte.
                    while (true)
                    {
                        byte[] buf = br.ReadBytes(1);
                        if (buf.Length == 0) break;
                        byte b = buf[0];

                        if (b == 0xfe)
                        {
                            bw.Write((byte)0xfd);
                            bw.Write((byte)0xee);
                            CRC = AtolCalcCRC(CRC, b);
                        }
                        else if (b == 0xfd)
                        {
                            bw.Write((byte)0xfd);
                            bw.Write((byte)0xed);
                            CRC = AtolCalcCRC(CRC, b);
                        }
                        else
                        {
                            bw.Write(b);
                            CRC = AtolCalcCRC(CRC, b);
                        }

                    }
                }
                else if (TrCommand == 194 || TrCommand == 195)
                {
                    // Логический номер кадра менеджера ККМ
                    bw.Write(TrFlag);
                    // Codes 194 and 195 carry one byte after the code, taken from TrFlag;
                    // v3GetFrame passes a frame number there.
                    CRC = AtolCalcCRC(CRC, TrFlag);
                }
                // Контрольная сумма

                if ((byte)CRC == 0xfe)
                {
                    // The checksum is escaped the same way as the data; only its low byte goes
                    // out.
                    bw.Write((byte)0xfd);
                    bw.Write((byte)0xee);
                }
                else if ((byte)CRC == 0xfd)
                {
                    bw.Write((byte)0xfd);
                    bw.Write((byte)0xed);
                }
                else
                {
                    bw.Write((byte)CRC);
                }

                // Передача сообщения
                PortWriteTimeout = 3000;
                // Writes the whole frame in one call with a 3 s write timeout.
                PortWrite(ms.ToArray(), 0, (int)ms.Length);
            }
            catch (Exception e)
            {
                // Ошибка передачи данных
                Error = "Ошибка передачи данных: " + Global.GetErrorMessage(e);
                PortLogs.Append(Error, ">");
                if (Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }
                // Any exception, including a null Data for code 193, ends with null, so callers
                // can tell no frame went out.
                return null;
            }

            // Сообщение передали
            return ms;
        }

        /// <summary>
        /// Reads v3 reply frames until one settles the exchange. Each pass first acts on the
        /// previous result, re-requesting or waiting after a missed or bad frame, or handling a
        /// finished frame's status, and then receives the next frame. It returns the payload after
        /// the status byte (and MT) of the deciding frame, or rets on failure or when the device is
        /// still busy and NeedResult is false. IdFrame and TIdFrame hide the fields of the same
        /// name.
        /// </summary>
        public byte[] v3GetFrame(bool NeedResult, byte IdFrame, byte TIdFrame, MemoryStream OldMs = null, int Timeout = 5000, byte TrCommand = 0)
        {
            Error = "";

            // rets is six zero bytes, so a caller that checks the error code at index 1 sees 0
            // when rets comes back with Error empty.
            byte[] rets = new byte[6];
            PortReadTimeout = Timeout;

            // ST is 1 before any trouble, 2 once the device has reported it is still working, and
            // 3 after a re-request or a first wait; the miss branches below re-request only while
            // ST is 1 or 2.
            int ST = 1;
            bool IsError = false;
            Exception LastError = null;
            byte b = 0;
            byte b1 = 0;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            byte NumFrame = 0;
            byte MT = 0;
            byte Status = 0;
            bool IsKadrFinished = false;
            // TempOut counts missed answers and wait passes, and a good frame resets it; TTempOver
            // counts buffer-overflow resends within this call.
            int TempOut = 0;
            int TTempOver = 0;

            while (true)
            {
                if (IsError)
                {
                    // Может предыдущее сообщение потерялось
                    if (TIdFrame != 255 && (ST == 1 || ST == 2))
                    {
                        // Перезапросим последний кадр
                        PortLogs.Append("Нет ответа. Перезапрашиваем", ">");
                        // With a real frame number, the first miss sends transport code 195 for
                        // TIdFrame and sets ST to 3; a second miss then falls to the final error,
                        // which gives two receive attempts in all.
                        v3SendFrame(0, 195, TIdFrame, null);
                        ST = 3;
                        TempOut++;
                    }
                    else if (TIdFrame == 255 && (ST == 1 || ST == 2))
                    {
                        // With TIdFrame 255, a missed answer is only waited on. On the first miss
                        // the catch makes TempOut 1 and this branch 2; the second miss makes it 3
                        // and the next branch 4; the third miss makes it 5, which fails the
                        // TempOut < 5 test, so three receive attempts are made.
                        ST = 3;
                        TempOut++;
                        PortLogs.Append("Нет ответа. Ждем.", ">");
                    }
                    else if (TIdFrame == 255 && ST == 3 && TempOut < 5)
                    {
                        TempOut++;
                        PortLogs.Append("Нет ответа. Ждем.", ">");
                    }
                    else
                    {
                        // Это последний запрос, точно ошибка
                        if (LastError != null)
                        {
                            Error = "Ошибка приема кадра сообщения: " + LastError.Message;
                            PortLogs.Append(Error, ">");
                            if (Global.Settings.SetNotActiveOnError)
                            {
                                IsInit = false;
                            }
                        }
                        else
                        {
                            Error = "Ошибка приема кадра сообщения";
                            PortLogs.Append(Error, ">");
                            if (Global.Settings.SetNotActiveOnError)
                            {
                                IsInit = false;
                            }
                        }
                        if (TempOut >= 3 && Global.Settings.SetNotActiveOnError && IsInit)
                        {
                            IsInitDate = DateTime.Now;
                            IsInit = false;
                        }
                        PortLogs.Append(Error, ">");
                        return rets;
                    }
                }
                else if (IsKadrFinished)
                {
                    // Statuses 161, 162 and 168 mean the device is still executing. With
                    // NeedResult the loop keeps reading frames; without it, rets is returned at
                    // once with Error empty.
                    if (Status == 161 || Status == 162 || Status == 168)
                    { // Продолжается выполнение. Ждем
                        if (ST != 3) ST = 2;
                        if (!NeedResult) return rets;
                    }
                    else if (Status == 163)
                    { // Кадр завершен
                        // Status 163 means the frame is complete, and the payload collected after
                        // the status byte is the result.
                        return ms.ToArray();
                    }
                    else if (Status == 166)
                    {
                        // For status 166 with MT equal to TIdFrame, transport code 194 goes out
                        // with MT, a further reply is read and its result is dropped, and this
                        // frame's payload is returned. With any other MT, the loop reads another
                        // frame.
                        if (MT == TIdFrame)
                        { // ККМ ждет повтора
                            v3SendFrame(0, 194, MT, null);
                            v3GetFrame(true, IdFrame, TIdFrame);
                            return ms.ToArray();
                        }
                    }
                    else if (Status == 164 || Status == 167)
                    { // Сбросим буфер передачи
                        // Statuses 164 and 167 reset the transport buffer with code 196;
                        // CurrentCommand is restored to its value before the reset, and the
                        // payload is returned.
                        byte x = CurrentCommand;
                        RunCommand(0, null, true, 196, 5001);
                        CurrentCommand = x;
                        return ms.ToArray();
                    }
                    else if (Status == St_Stopped)
                    { // Перезапрашиваем состояние
                        // On St_Stopped the state is re-requested with code 195 and the frame's
                        // MT, unless this exchange was itself a 196 reset, in which case the
                        // payload is returned.
                        if (TrCommand == 196)
                        { // Если пришла ошибка в ответ на St_Stopped, то нормально
                            return ms.ToArray();
                        }
                        PortLogs.Append("St_Stopped. Перезапрашиваем", ">");
                        v3SendFrame(0, 195, MT, null);
                        ST = 3;
                    }
                    else if (Status == 178 || Status == 179 || Status == 180)
                    { // Ошибка при передачи кадра в ККМ
                        Error = "Ошибка приема кадра сообщения";
                        if (Global.Settings.SetNotActiveOnError)
                        {
                            IsInit = false;
                        }
                        PortLogs.Append(Error, ">");
                        return rets;
                    }
                    else if (Status == 177)
                    { // Переполнение при передаче в ККМ
                        // For status 177 with the sent frame at hand, the method waits 200 ms,
                        // writes OldMs again unchanged and goes back to reading. From the eleventh
                        // overflow in this call onward, a 196 reset is sent before each rewrite.
                        if (OldMs != null)
                        {
                            // Пробуем передать еще раз
                            PortLogs.Append("Переполнение буфера. Передаем повторно.\r\n> ", ">");
                            System.Threading.Thread.Sleep(200);
                            TTempOver++;
                            if (TTempOver > 10)
                            {
                                // Перестраховка, иногда заклинивает
                                v3SendFrame(0, 196, 0, null);
                            }
                            OldMs.Position = 0;
                            PortWrite(OldMs.ToArray(), 0, (int)OldMs.Length);
                        }
                        else
                        {
                            // Переполнение буфера при передачи данных в ККМ
                            Error = "Переполнение буфера при передачи данных в ККМ, Сбросить буфер не удалось";
                            PortLogs.Append(Error, ">");
                            if (Global.Settings.SetNotActiveOnError)
                            {
                                IsInit = false;
                            }
                            PortLogs.Append(Error, ">");
                            return rets;
                        }
                    }
                    else if (Status != 0)
                    { // Не опознанный статус кадра
                        Error = "Не опознанный статус кадра!!!!!";
                        PortLogs.Append(Error, ">");
                        if (Global.Settings.SetNotActiveOnError)
                        {
                            IsInit = false;
                        }
                        PortLogs.Append(Error, ">");
                        return rets;
                    }
                }

                // *********************************************
                // **** Прием ответа от ККМ.
                // *********************************************
                IsError = false;
                // Each frame starts from fresh state, and the checksum accumulator n is seeded
                // with 0xFF like the sender's.
                LastError = null;
                int n = 0xff;
                ms = new MemoryStream();
                bw = new BinaryWriter(ms);
                NumFrame = 0;
                MT = 0;
                Status = 0;
                IsKadrFinished = false;

                try
                {
                    // *********************************************
                    // *** Прием префикса. Ждем первый FE
                    // *********************************************
                    do
                    {
                        // Bytes before the 0xFE preamble are skipped; a read timeout here lands in
                        // the catch.
                        b = PortReadByte();
                    } while (b != 0xfe);

                    // Прием длины сообщения
                    b = PortReadByte();
                    b1 = PortReadByte();
                    // Length decoding mirrors v3SendFrame: the bytes 44 and 2 give 44 + (2 << 7) =
                    // 300.
                    int BytesLeft = b + (b1 << 7);

                    // Прием логического номера кадра
                    NumFrame = PortReadByte();
                    // The frame number is read raw and enters the checksum, but it is not part of
                    // the length count.
                    n = AtolCalcCRC(n, NumFrame);

                    // BytesLeft counts the status byte, the MT byte where present and the payload.
                    // Once it reaches 0, the next decoded byte is the checksum, which ends the
                    // frame.
                    bool Ex = false;
                    bool MtRead = false;
                    // Прием данных и проверка ответа
                    while (BytesLeft > -1)
                    {
                        Ex = false;

                        // Снимаем маскировку байта
                        for (; ; )
                        {
                            // Undoes escaping: 0xFD sets Ex, after which 0xEE gives 0xFE and 0xED
                            // gives 0xFD. Ex followed by any other byte flags a masking error, and
                            // reading goes on.
                            b = PortReadByte();
                            if (b == 0xfd)
                            {
                                Ex = true;
                            }
                            else if (Ex && b == 0xee)
                            {
                                b = 0xfe;
                                break;
                            }
                            else if (Ex && b == 0xed)
                            {
                                b = 0xfd;
                                break;
                            }
                            else if (!Ex)
                            {
                                break;
                            }
                            else
                            {
                                IsError = true;
                                Error = "Ошибка маскирования кадра";
                                PortLogs.Append(Error, ">");
                            }

                        }

                        // Only counted bytes enter the checksum; the checksum byte, read when
                        // BytesLeft is 0, stays out.
                        if (BytesLeft > 0) n = AtolCalcCRC(n, b);
                        // Status 0 stands for "not read yet", so the first decoded byte becomes
                        // the frame status.
                        if (Status == 0)
                        {
                            Status = b; // Первый байт - статус кадра
                            BytesLeft--;
                        }
                        else
                        {
                            // These statuses carry one extra byte, MT, right after the status; the
                            // status handling above compares it with TIdFrame for 166 and sends it
                            // back for St_Stopped.
                            if (!MtRead && (Status == St_Stopped || Status == 180 || Status == 177 || Status == 166 || Status == 167))
                            {
                                // МТ
                                MT = b;
                                MtRead = true;
                                BytesLeft--;
                                continue;
                            }

                            if (BytesLeft > 0)
                            {
                                bw.Write(b);
                                BytesLeft--;
                            }
                            else
                            { // А это контрольная сумма кадра
                                // A checksum mismatch sets IsError without counting a miss, so the
                                // next pass takes the retry path.
                                if ((byte)n != b)
                                {
                                    IsError = true;
                                    Error = "Ошибка контрольной суммы кадра";
                                    PortLogs.Append(Error, ">");
                                    break;
                                }
                                // Кадр принят. Выходим
                                IsKadrFinished = true;
                                // A good frame resets the miss count, so the TempOut < 5 wait test
                                // starts over.
                                TempOut = 0;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Ответ не получен, будет обработан в начале следующего цикла
                    LastError = e;
                    // A read timeout or any other exception ends this frame; the next pass chooses
                    // between retry and failure, and LastError supplies the message.
                    IsError = true;
                    TempOut++;
                }
            }
        }


        /// <summary>
        /// One step of an 8-bit CRC with polynomial 0x31, shifted most significant bit first;
        /// callers seed it with 0xFF and feed bytes in order. Bits above bit 7 are not masked off,
        /// but shifting left never moves them back down, and every use keeps only the low byte.
        /// Example: CRC 0xFF with Data 0xFE gives 0x01, which after eight shifts becomes 0x131,
        /// whose low byte 0x31 is the checksum.
        /// </summary>
        public int AtolCalcCRC(int CRC, byte Data)
        {
            CRC = ((byte)CRC ^ (byte)Data);
            for (int j = 0; j < 8; j++)
            {
                if ((CRC & 0x80) != 0)
                {
                    CRC = ((CRC << 1) ^ 0x31);
                }
                else
                {
                    CRC = (CRC << 1);
                }
            }
            return CRC;
        }

        /// <summary>
        /// Opens the base port in up to five attempts. When this call is the one that opened the
        /// port in v3, it sends a transport code 196 reset as a probe. If the probe fails, it
        /// closes the port (except a COM port kept open by NotCloseCom) and retries after 1 s.
        /// Returns the last base.PortOpen result, so a failed probe on the last attempt shows only
        /// in Error.
        /// </summary>
        public override bool PortOpen()
        {
            if (SetPort.TypeConnect == SetPorts.enTypeConnect.None)
            {
                Error = "Устройство не настроено";
                PortLogs.Append(Error, ">");
                return false;
            }
            // Records whether the port was already open, so the probe runs only when this call
            // opened it.
            bool Open = SetPort.PortOpen;
            bool b = false;
            for (int i = 0; i <= 4; i++)
            {
                b = base.PortOpen();
                if (!Open && SetPort.PortOpen && Protocol == enProtocol.v30)
                {
                    RunCommand(0, null, true, 196, 2000);
                    if (IsCommandBad(null, null, false, false, "ККМ не подключена!"))
                    {
                        // Попробуем переоткрыть порт 4 раза, для гарантии
                        if (i == 4)
                        {
                            break;
                        }

                        // Error is cleared because IsCommandBad treats any non-empty Error as
                        // failure, which would fail the next probe too.
                        Error = "";
                        if (SetPort.TypeConnect != SetPorts.enTypeConnect.Com || !NotCloseCom)
                        {
                            // Протокол Com не закрываем без необходимости, чтобы зря не перезагружать комп.
                            base.PortClose();
                        }
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // If the port was open before this call, or the protocol is v2, the loop stops
                    // as soon as the port reports open; otherwise it tries again at once.
                    if (SetPort.PortOpen == true) break;
                }
            }
            return b;
        }

        /// <summary>
        /// For an open v3 port, runs command 89 when ClearCheck is set and resets the transport
        /// buffer with code 196, then clears ClearCheck and closes the base port. A COM port with
        /// NotCloseCom set stays open, and true is returned.
        /// </summary>
        public override bool PortClose()
        {
            if (SetPort.TypeConnect == SetPorts.enTypeConnect.None)
            {
                Error = "Устройство не настроено";
                PortLogs.Append(Error, ">");
                return false;
            }
            if (SetPort.PortOpen && Protocol == enProtocol.v30)
            {
                if (ClearCheck)
                {
                    // Error is saved and restored, so the cancel command's own result does not
                    // replace it.
                    string Err = Error;
                    RunCommand(89, new MemoryStream(), true, 0, 1000); // Отменим чек
                    Error = Err;
                }
                RunCommand(0, null, true, 196, 1000); // Сбросим буфер передачи
            }
            if (SetPort.PortOpen)
            {
                ClearCheck = false;
            }
            if (SetPort.TypeConnect == SetPorts.enTypeConnect.Com && NotCloseCom) return true;
            return base.PortClose();
        }

        /// <summary>
        /// Returns true when the last command failed and false when it succeeded. Failure means a
        /// non-empty Error, a reply shorter than two bytes or a non-zero device error code, while a
        /// null Buffer with Error empty counts as success. On failure it may cancel the receipt,
        /// close the port and mark RezultCommand, and with IsNotErrorStatus set the Error text
        /// moves into Warning.
        /// </summary>
        public bool IsCommandBad(Unit.RezultCommand RezultCommand, byte[] Buffer, bool OpenSerial = false, bool fClearCheck = false, string ErrorText = "", Boolean ErrorInFirstByte = false)
        {
            // ErrorInFirstByte - код ошибки в первом байте ответа, иначе во втором
            // Проверка сообщения на ошибку
            if (Error != "")
            {
                // The cancel here depends on the ClearCheck field, while the device-error branch
                // below uses the fClearCheck parameter.
                if (ClearCheck)
                {
                    string S = Error;
                    Error = "";
                    byte CC = CurrentCommand;
                    RunCommand(89, new MemoryStream(), true, 0, 5001); // Отменим чек
                    CurrentCommand = CC;
                    Error = S;
                }

                if (OpenSerial == true) PortClose();
                if (RezultCommand != null)
                {
                    if (!IsNotErrorStatus)
                    {
                        RezultCommand.Status = Unit.ExecuteStatus.Error;
                    }
                    // Only when RezultCommand is given is Error wrapped: ErrorText "X" with Error
                    // "timeout" becomes "X (timeout)".
                    Error = ErrorText + " (" + Error + ")";
                }
            }
            else if (Buffer == null)
            {
                return false;
            }
            else if (Buffer.Length < 2)
            {
                // Данные не пришли
                if (OpenSerial == true) PortClose();
                // Error stays empty in this branch: the message goes to RezultCommand.Error or,
                // with IsNotErrorStatus, to Warning, and nothing is written when RezultCommand is
                // null.
                if (RezultCommand != null)
                {
                    if (!IsNotErrorStatus)
                    {
                        RezultCommand.Status = Unit.ExecuteStatus.Error;
                        RezultCommand.Error = ErrorText + " Ошибка приема данных";
                    }
                    else
                    {
                        Warning = ErrorText + " Ошибка приема данных";
                    }
                }
            }
            else
            {
                // The device error code is at index 1, or at index 0 with ErrorInFirstByte. In that
                // mode a leading 85 shifts it to index 1.
                int c = 1;
                // Example: with ErrorInFirstByte, the reply 0x55 0x00 reads its code at index 1
                // and passes, while 0x03 0x00 reads 3 at index 0 and fails.
                if (ErrorInFirstByte) c = 0;
                if (ErrorInFirstByte && Buffer != null && Buffer[c] == 85) c++;  // Внешнее требование

                if (Buffer != null && Buffer[c] != 0)
                {
                    // Сообщение ККМ, в принятой посылке была ошибка
                    CreateTextError(Buffer[c], ErrorText);
                    if (fClearCheck)
                    {
                        string S = Error;
                        Error = "";
                        byte CC = CurrentCommand;
                        RunCommand(89, new MemoryStream(), true, 0, 5001); // Отменим чек
                        CurrentCommand = CC;
                        Error = S;
                    }
                    if (OpenSerial == true) PortClose();
                    if (RezultCommand != null)
                    {
                        if (!IsNotErrorStatus)
                        {
                            RezultCommand.Status = Unit.ExecuteStatus.Error;
                        }
                    }
                }
                else
                {
                    // Все в порядке
                    return false;
                }
            }
            // This applies to every failure branch: the error becomes a warning and Error is
            // cleared, yet true is still returned.
            if (IsNotErrorStatus)
            {
                Warning += Error;
                Error = "";
            }
            return true;
        }

        // *********************************************
        // **** Запись целого числа в поток
        // **** Возвращает массив байт послезаписи
        // ****  если стоит retArr=true
        // *********************************************
        public byte[] IntToStream(BinaryWriter bw, int Value, byte CountByte, bool retArr = false)
        {
            // Writes Value as CountByte packed BCD bytes, most significant first, and also returns
            // them when retArr is set. Non-digit characters such as a minus sign are dropped.
            StringBuilder s = new StringBuilder();
            string Valuestr = Value.ToString();
            for (int i = 0; i < Valuestr.Length; i++)
            {
                char Ch = Valuestr[i];
                if (Ch == '0' || Ch == '1' || Ch == '2' || Ch == '3' || Ch == '4' || Ch == '5' || Ch == '6' || Ch == '7' || Ch == '8' || Ch == '9') s.Append(Ch);
            }
            // В строке только числа
            for (; s.Length / 2 < CountByte;)
            {
                // Pads with zeros until there are at least 2 * CountByte digits, so 30 with
                // CountByte 2 becomes "0030".
                s.Insert(0, "0"); // Гасить слева нулями
            }
            byte[] Ret = null;
            if (retArr) Ret = new byte[CountByte];
            // Only the first 2 * CountByte digits are packed, so longer numbers lose their
            // trailing digits: 12345 with CountByte 2 gives 0x12 0x34.
            for (int i = 0; i < CountByte; i++)
            {
                long b1 = Int32.Parse(s.ToString(i * 2, 1));
                long b0 = Int32.Parse(s.ToString(i * 2 + 1, 1));
                long b = b1 * 16 + b0;
                bw.Write((byte)b);
                if (retArr) Ret[i] = (byte)b;
            }
            if (retArr) return Ret;
            return null;
        }

        // *********************************************
        // **** Запись строки в поток
        // *********************************************
        public void StringToStream(BinaryWriter bw, string Value, int PrintingWidth = -1, int Fill = -1, int MaxPrintingWidth = -1)
        {
            // Writes Value through e866, cut first to MaxPrintingWidth and then to PrintingWidth,
            // and pads with Fill bytes up to PrintingWidth. With no width given, the width becomes
            // the value's length and nothing is padded. For example, "AB" with width 5 and Fill 32
            // gives the two text bytes and three 0x20 bytes.
            if (MaxPrintingWidth != -1)
            {
                if (Value.Length > MaxPrintingWidth)
                {
                    Value = Value.Substring(0, MaxPrintingWidth);
                }
            }

            if (PrintingWidth == -1)
            {
                PrintingWidth = Value.Length;
            }
            if (Value.Length > PrintingWidth)
            {
                Value = Value.Substring(0, PrintingWidth);
            }

            byte[] buf = e866.GetBytes(Value);
            bw.Write(buf);

            // Padding is counted in characters of Value, which matches the byte count only while
            // e866 maps one character to one byte.
            if (PrintingWidth != -1 && Fill != -1)
            {
                for (int i = Value.Length; i < PrintingWidth; i++)
                {
                    bw.Write((byte)Fill);
                }
            }
        }

        // *********************************************
        // **** Чтения целого числа из потока
        // *********************************************
        public long IntFromStream(byte[] Data, int Pos, int Length = 1)
        {
            // Reads Length packed BCD bytes starting at Pos, most significant first, so 0x12 0x34
            // gives 1234. Nibbles above 9 are not rejected: 0x1A adds 20.
            Int64 x = 0;
            for (int i = 0; i < Length; i++)
            {
                byte L = Data[i + Pos];
                byte L1 = (byte)(L >> 4);
                byte L0 = (byte)(L - (L1 * 16));

                x = x * 100 + L1 * 10 + L0;
            }
            return x;
        }


        // *********************************************
        // **** Чтения строки из потока (с перекодировкой из ККМ)
        // *********************************************
        public string StringFromStream(byte[] Data, int index, int count, bool NulTerminate = false)
        {
            // Decodes with e866; with NulTerminate, the text is cut at the first NUL character.
            String s = e866.GetString(Data, index, count);
            if (NulTerminate && s.IndexOf('\0') != -1)
            {
                s = s.Substring(0, s.IndexOf('\0'));
            }
            return s;
        }


        // *********************************************
        // **** Перекодировка ККМ в виндовскую (вдруг по-другому начнут)
        // *********************************************
        public string KkmStringFromStream(byte[] Data, int index, int count, bool NulTerminate = false) // Перекодировка данных из ККМ
        {
            // Decodes device bytes one at a time through e866 after the remapping below. A count
            // of 0 means everything from index to the end of the array. With NulTerminate a zero
            // byte stops decoding; otherwise it is remapped like 0x01..0x1F.
            StringBuilder s = new StringBuilder();
            byte[] buf1 = new byte[1];
            if (count == 0) count = Data.Length - index;
            for (int i = index; i < index + count; i++)
            {
                buf1[0] = Data[i];
                if (buf1[0] == 0 & NulTerminate) break;
                // Device byte ranges are shifted into e866 positions before decoding. For example,
                // 0x85 becomes 0xA5 and 0x95 becomes 0xE5. Bytes 0xA3 through 0xEF, and 0xF2 and
                // above, are dropped.
                if (buf1[0] >= 0x00 && buf1[0] <= 0x1F)
                {
                    buf1[0] = (byte)(buf1[0] + 0x80);
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] == 0x24)
                {
                    // 0x24 is decoded as e866 byte 252, and 0xA0 below as byte 36.
                    buf1[0] = (byte)252;
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] == 0xA0)
                {
                    buf1[0] = (byte)36;
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] == 0xA1)
                {
                    buf1[0] = (byte)242;
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] == 0xA2)
                {
                    buf1[0] = (byte)196;
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] == 0xf0)
                {
                    // 0xF0 and 0xF1 pass through unchanged.
                    buf1[0] = (byte)0xf0;
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] == 0xf1)
                {
                    buf1[0] = (byte)0xf1;
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] >= 0x20 && buf1[0] <= 0x7F) // Почти как в UTF8
                {
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] >= 0x80 && buf1[0] <= 0x8F)
                {
                    buf1[0] = (byte)(buf1[0] + 0x20);
                    s.Append(e866.GetString(buf1));
                }
                else if (buf1[0] >= 0x90 && buf1[0] <= 0x9F)
                {
                    buf1[0] = (byte)(buf1[0] + 0x50);
                    s.Append(e866.GetString(buf1));
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// Swaps '$' and '№' in one pass, with 'ÿ' as a temporary, so "№5 $" becomes "$5 №". Any
        /// 'ÿ' already in the text also ends up as '№'.
        /// </summary>
        public string StrToPrnStr(string Val)
        {
            // У всех ККМ ascii № заменяется на $
            return Val.Replace('$', 'ÿ').Replace('№', '$').Replace('ÿ', '№');
        }


    }
}
