/*
 * Queries the cash register over its port and fills the shared Kkm object with storage and
 * operator connection details, the supported document format version, exchange status, decoded
 * error text and firmware update state. The work is a fixed sequence of RunCommand, table and
 * register reads. After most failed reads the code clears Error and falls back to a default, so
 * one missing value does not stop the rest. The version detected early on decides which later tag
 * reads run. The port flag from the start decides whether each exit closes the port again.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Management;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Text;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

namespace NordeTo
{
    public partial class Atol_COM
    {
        /// <summary>
        /// Reads storage and operator status into Kkm; Full adds the registration report, and
        /// ReadInfoReg adds registration date and document numbers. Any exception clears
        /// OfdStatusFullRead, so the next Full call repeats the long read.
        /// </summary>
        public override void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false)
        {
            // Older models get no query at all, and Kkm keeps whatever values it already held.
            if (!NewModel) return;

            Error = "";
            byte[] dt;

            // The returned flag is kept for every exit below, so the port is closed again only on
            // paths where this value is true.
            bool portClosed = PortOpen();
            if (IsCommandBad(null, null, portClosed)) return;

            try
            {
                // A non-empty Error after this register read triggers the fallback command below.
                Kkm.Fn_Number = GetValueInRegistr(47, 0, 0, typeof(string), 16, 0);
                if(Error != "")
                {
                    // Версия не поддерживает ФУ через тег, читаем старым способом
                    byte[] data = RunCommand(0xA4, new MemoryStream(new byte[1] { 0x31 }), true);
                    if(!IsCommandBad(null, data, false, false, "Ошибка получения номера ФН"))
                    { 
                        Kkm.Fn_Number = StringFromStream(data, 2, 16, false);
                    }
                    // Cleared whether or not the fallback worked, so a missing storage number does
                    // not abort the rest of the status read.
                    Error = "";
                }

                // The table reads that follow need this mode. On failure the call returns before
                // any flag is updated, closing the port first when this call opened it.
                if (!EnterMode(0x04)) { if (portClosed) PortClose(); return; }

                Kkm.UrlOfd = GetValueInTable(19, 1, 6).Trim();
                Kkm.UrlServerOfd = GetValueInTable(19, 1, 1).Trim();

                byte[] serverPort = GetValueInTable(19, 1, 2, typeof(byte[]), 2, false, true);
                // The port number is taken big-endian from bytes 2 and 3 of the reply, for example
                // 0x1B and 0x58 give 27*256+88 = "7000".
                Kkm.PortServerOfd = (serverPort[2] * 256 + serverPort[3]).ToString();

                // Leaves the mode entered above before the register and command reads continue.
                // Its result is not checked.
                EnterMode(0);

                if (SettDr.TypeDevice.UnitDevice == TypeDevice.enUnitDevice.KktUmka)
                {
                    dt = RunCommand(0xDC, new MemoryStream(new byte[1] { 0 }));
                    if (!IsCommandBad(null, dt, false, false, "Ошибка получения данных регистрации"))
                    { 
                        Error = "";
                    }
                }

                Kkm.UrlTax = ReadProp(1060, typeof(string));
                Error = "";

                // A null or empty tag value falls back to the table cell. The trim below then
                // turns a remaining null into "", so UrlTax is never null after this step.
                if (Kkm.UrlTax == null || Kkm.UrlTax == "")
                {
                    Kkm.UrlTax = GetValueInTable(19, 1, 8);
                    Error = "";
                }
                Kkm.UrlTax = (Kkm.UrlTax ?? "").Trim();

                Kkm.FfdMinimumVersion = 1;
                bool FFD10 = false;
                try
                {
                    Kkm.FfdVersion = 1;
                    // The reply length selects the case. With 9 or more bytes, byte 8 is both the
                    // supported and the active version. With 3 to 8 bytes, only byte 2 is used and
                    // the table check below runs. Anything shorter, or an Error, gives 1 and also
                    // runs the check. For example, an 11-byte reply with byte 8 = 4 and byte 10 =
                    // 2 gives support and version 4 and a minimum of 2.
                    byte[] DATA1 = GetValueInRegistr(54, 0, 0, typeof(byte[]), 0, 0);
                    if (Error == "" && DATA1.Length >= 9)
                    {
                        Kkm.FfdSupportVersion = DATA1[8];
                        Kkm.FfdVersion = Kkm.FfdSupportVersion;
                    }
                    else if (Error == "" && DATA1.Length >= 3)
                    {
                        Kkm.FfdSupportVersion = DATA1[2];
                        FFD10 = true;
                    }
                    else
                    {
                        Kkm.FfdSupportVersion = 1;
                        FFD10 = true;
                    }
                    if(Error == "" && DATA1.Length >= 11)
                    { 
                        Kkm.FfdMinimumVersion = DATA1[10];
                    }
                }
                catch
                {
                    // An exception here leaves FfdVersion at 1 and FFD10 false, so the table check
                    // below is skipped.
                    Kkm.FfdSupportVersion = 1;
                }
                if (FFD10)
                {
                    // Defaults to 2. Byte 2 of the table cell replaces it only if that byte is
                    // non-zero and the read left Error empty. A null reply keeps the placeholder
                    // 1, so only the Error test decides.
                    Kkm.FfdVersion = 2;
                    byte[] dtStat = GetValueInTable(2, 1, 0x7B, typeof(byte[]), 0, true, true);
                    byte ffd_otd10 = 0x1;
                    if (dtStat != null)
                    {
                        ffd_otd10 = dtStat[2];
                    }
                    if (Error == "" && ffd_otd10 != 0)
                    {
                        Kkm.FfdVersion = ffd_otd10;
                    }
                    Error = "";
                }

                Error = "";
                if (Full && !OfdStatusFullRead)
                {
                    dt = RunCommand(0xA4, new MemoryStream(new byte[1] { 0x43 }), true);
                    // Requests indexed records 1 to 19 and keeps the last reply longer than 40
                    // bytes. It stops at the first short one, so dt ends up holding the base reply
                    // if record 1 is already short.
                    for (int i = 1; i < 20; i++)
                    {
                        byte[] dt1 = RunCommand(0xA4, new MemoryStream(new byte[2] { 0x43, (byte)i }), true);
                        if (dt1.Length <= 40) break;
                        dt = dt1;
                    }
                    // Short replies from the loop may have set Error, and that must not leak into
                    // the reads below.
                    Error = "";
                    // Bytes 39 and 40 are read only when the reply is at least 41 bytes long.
                    if (dt.Length > 40)
                    {
                        Kkm.TaxVariant = "";
                        byte sys_byte = dt[39];
                        // Bits 0 to 5 of byte 39 become a comma list of bit positions, for example
                        // 0x05 gives "0,2".
                        for (int iv = 0; iv <= 5; iv++)
                        {
                            if ((sys_byte >> iv & 0x1) == 0x1)
                            {
                                if (Kkm.TaxVariant != "")
                                {
                                    Kkm.TaxVariant += ",";
                                }
                                Kkm.TaxVariant += iv.ToString();
                            }
                        }
                        Kkm.RegNumber = StringFromStream(dt, 18, 20, true).Trim();
                        // Each mode flag is one bit of byte 40, from bit 0 for encryption up to
                        // bit 5 for internet.
                        Kkm.EncryptionMode = ((dt[40] & 0x1) > 0);
                        Kkm.OfflineMode = ((dt[40] & 0x2) > 0);
                        Kkm.AutomaticMode = ((dt[40] & 0x4) > 0);
                        Kkm.ServiceMode = ((dt[40] & 0x8) > 0);
                        Kkm.BSOMode = ((dt[40] & 0x10) > 0);
                        Kkm.InternetMode = ((dt[40] & 0x20) > 0);
                    }
                    if (Kkm.FfdVersion >= 2)
                    {
                        // Дополнительная информация об агенте
                        byte? agent_sign = ReadPropReg(1057, typeof(byte));
                        // A missing tag counts as no agent flags, and its Error is cleared.
                        if (agent_sign == null)
                        {
                            agent_sign = 0;
                            Error = "";
                        }
                        Kkm.SignOfAgent = "";
                        // Bits 0 to 6 become a comma list in the same way as TaxVariant, for
                        // example 0x03 gives "0,1".
                        for (int i = 0; i <= 6; i++)
                        {
                            if ((agent_sign >> i & 1) == 1)
                            {
                                if (Kkm.SignOfAgent != "")
                                {
                                    Kkm.SignOfAgent += ",";
                                }
                                Kkm.SignOfAgent += i;
                            }
                        }

                        // Действие автомата
                        byte? auto_act = ReadPropReg(1221, typeof(byte));
                        if (auto_act == null)
                        {
                            auto_act = 0;
                            Error = "";
                        }
                        Kkm.PrinterAutomatic = ((auto_act) > (0));
                    }
                    if (Kkm.FfdVersion >= 2)
                    {
                        Kkm.SignOfGambling = ReadPropReg(1193, typeof(byte)) > 0;
                        Kkm.SignOfLottery = ReadPropReg(1126, typeof(byte)) > 0;
                        Kkm.SaleExcisableGoods = ReadPropReg(1207, typeof(byte)) > 0;
                    }
                    Kkm.InnOfd = ReadProp(1017, typeof(string)).Trim();
                    Kkm.AddressSettle = ReadProp(1009, typeof(string)).Trim();
                    Kkm.AutomaticNumber = ReadProp(1036, typeof(string)).Trim();
                    Error = "";
                    // The same version test guards each tag read below. For lower versions the
                    // fields are set to "" rather than left with old values.
                    if (Kkm.FfdVersion >= 2)
                    {
                        // Тег 1187
                        Kkm.PlaceSettle = ReadProp(1187, typeof(string)).Trim();
                    }
                    else
                    {
                        Kkm.PlaceSettle = "";
                    }
                    if (Kkm.FfdVersion >= 2)
                    {
                        // Тег 1117
                        Kkm.SenderEmail = ReadProp(1117, typeof(string)).Trim();
                    }
                    else
                    {
                        Kkm.SenderEmail = "";
                    }
                    if (Kkm.FfdVersion >= 2)
                    {
                        // Тег 1046
                        Kkm.NameOFD = ReadProp(1046, typeof(string)).Trim();
                    }
                    else
                    {
                        Kkm.NameOFD = "";
                    }

                    // Tick 0 (DateTime.MinValue) stays as the value when the command fails or the
                    // bytes do not form a valid date.
                    Kkm.FN_DateEnd = new DateTime(0, 0);
                    dt = RunCommand(0xA4, new MemoryStream(new byte[1] { 0x32 }), true);
                    if (!IsCommandBad(null, dt))
                    {
                        try
                        {
                            // Bytes 2 to 4 hold year minus 2000, month and day. An invalid
                            // combination, such as a month byte of 13, throws and is swallowed
                            // here.
                            Kkm.FN_DateEnd = new DateTime(dt[2] + 2000, dt[3], dt[4]);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        Error = "";
                    }
                    
                    // Set only after the whole full-read block completes without an exception.
                    IsInitOfd = true;
                }

                Kkm.FN_IsFiscal = false;
                Kkm.FN_MemOverflowl = false;
                dt = RunCommand(0xA4, new MemoryStream(new byte[1] { 0x30 }), true);
                if (!IsCommandBad(null, dt))
                {
                    // FN_Status keeps only the low nibble of byte 2. FN_IsFiscal needs the whole
                    // byte to equal 3, so 0x13 gives status 3 but FN_IsFiscal stays false.
                    Kkm.FN_Status = (byte)(dt[2] & 0xF);
                    if (dt[2] == 3)
                    {
                        Kkm.FN_IsFiscal = true;
                    }
                    // Bit 2 of byte 6 marks the memory overflow.
                    if ((dt[6] & 4) == 4)
                    {
                        Kkm.FN_MemOverflowl = true;
                    }
                }
                else
                {
                    Kkm.FN_Status = 0;
                    // Without storage status the rest is skipped: OfdStatusFullRead and
                    // LastReadErrorOFD stay unchanged, and the port is closed when this call
                    // opened it.
                    if (portClosed) PortClose();
                    return;
                }

                Kkm.OFD_NumErrorDoc = 0;
                Kkm.OFD_DateErrorDoc = new DateTime(0, 0);
                dt = RunCommand(0xA4, new MemoryStream(new byte[1] { 0x20 }), true);
                if (!IsCommandBad(null, dt))
                {
                    // Little-endian count from bytes 4 and 5, for example 0x0A and 0x01 give 266.
                    Kkm.OFD_NumErrorDoc = (dt[5] << 8) + dt[4];
                    try
                    {
                        // Bytes 10 to 14 hold year minus 2000, month, day, hour and minute. An
                        // invalid value leaves the tick-0 date set above.
                        Kkm.OFD_DateErrorDoc = new DateTime(dt[10] + 2000, dt[11], dt[12], dt[13], dt[14], 0); 
                    }
                    catch { }
                }
                else
                {
                    Error = "";
                }
                
                // Only the outcome matters here: a failure clears Error, and the reply itself is
                // not read.
                dt = RunCommand(0xA4, new MemoryStream(new byte[2] { 0x21 , 0x01}), true);
                if (IsCommandBad(null, dt))
                {
                    Error = "";
                }

                int err = GetValueInRegistr(43, 0, 0, typeof(int), 3, 0);
                // The value is padded to six digits and split into three two-digit codes: network,
                // operator and storage. For example 20016 becomes "020016", which gives network
                // "02", no operator text for "00", and storage "16".
                string errStr = err.ToString("D6");

                var errText = new StringBuilder();
                switch (errStr.Substring(0, 2))
                {
                    case "01":
                        errText.Append("1 net: Отсутствует физический канал связи");
                        errText.Append("\r\n");
                        break;
                    case "02":
                        errText.Append("2 net: Ошибка сетевых настроек/нет соединение с сервером ОФД");
                        errText.Append("\r\n");
                        break;
                    case "03":
                        errText.Append("3 net: Ошибка при передачи документа на сервер");
                        errText.Append("\r\n");
                        break;
                    case "04":
                        errText.Append("4 net: Некорректный заголовок сессионного пакета");
                        errText.Append("\r\n");

                        break;
                    case "05":
                        errText.Append("5 net: Превышен тайм-аут ожидания квитанции");
                        errText.Append("\r\n");
                        break;
                    case "06":
                        errText.Append("5 net: Разрыв соединения при приеме квитанции");
                        errText.Append("\r\n");
                        break;
                    case "07":
                        errText.Append("6 net: Превышен таймаут передачи документа на сервер");
                        errText.Append("\r\n");
                        break;
                    case "08":
                        errText.Append("7 net: ОФД-процесс не инициализирован");
                        errText.Append("\r\n");
                        break;
                    default:
                        break;
                }
                errText.Append("\r\n");

                switch (errStr.Substring(2, 2))
                {
                    case "01":
                        errText.Append("1 ofd: Неверный фискальный признак");
                        errText.Append("\r\n");
                        break;
                    case "02":
                        errText.Append("2 ofd: Неверный формат сообщения оператора");
                        errText.Append("\r\n");
                        break;
                    case "03":
                        errText.Append("3 ofd: Неверный номер ФД");
                        errText.Append("\r\n");
                        break;
                    case "04":
                        errText.Append("4 ofd: Неверный номер ФН");
                        errText.Append("\r\n");
                        break;
                    case "05":
                        errText.Append("5 ofd: Неисправимая ошибка");
                        errText.Append("\r\n");
                        break;
                    case "06":
                        errText.Append("6 ofd: Разрыв связи на этапе приема сообщения");
                        errText.Append("\r\n");
                        break;

                    case "11":
                        errText.Append("11 ofd: Неисправимая ошибка ");
                        errText.Append("\r\n");
                        break;
                    case "14":
                        errText.Append("14 ofd: Ошибка обработки документа ");
                        errText.Append("\r\n");
                        break;
                    default:

                        break;
                }
                switch (errStr.Substring(4, 2))
                {
                    case "01":
                        errText.Append("1 fn: Неизвестная команда");
                        errText.Append("\r\n");
                        break;
                    case "02":
                        errText.Append("2 fn: Неверное состояние ФН");
                        errText.Append("\r\n");
                        break;
                    case "03":
                        errText.Append("3 fn: Ошибка");
                        errText.Append("\r\n");
                        break;
                    case "04":
                        errText.Append("4 fn: Ошибка КС");
                        errText.Append("\r\n");
                        break;
                    case "05":
                        errText.Append("5 fn: Закончен срок эксплуатации ФН");
                        errText.Append("\r\n");
                        break;
                    case "06":
                        errText.Append("6 fn: Архив ФН переполнен");
                        errText.Append("\r\n");
                        break;
                    case "08":
                        errText.Append("8 fn: Нет запрошенных данных");
                        errText.Append("\r\n");
                        break;
                    case "16":
                        errText.Append("16 fn: Превышен размер TLV");
                        errText.Append("\r\n");
                        break;
                    case "17":
                        errText.Append("17 fn: Нет транспортного соединения");
                        errText.Append("\r\n");
                        break;
                    case "18":
                        errText.Append("18 fn: Исчерпан ресурс КС");
                        errText.Append("\r\n");
                        break;
                    case "32":
                        errText.Append("32 fn: Сообщение от ОФД не может быть принято");
                        errText.Append("\r\n");
                        break;
                }
                Kkm.OFD_Error = errText.ToString();
                // Only the case where all three codes are unknown is reduced to "". A single
                // matched code keeps its trailing breaks.
                if (Kkm.OFD_Error == "\r\n")
                {
                    Kkm.OFD_Error = "";
                }
                


                // Статус обновления
                Kkm.Firmware_Status = -1;
                dt = RunCommand(0x9D, new MemoryStream(new byte[1] { 0x91 }), true);
                if (IsCommandBad(null, dt))
                { 
                    Error = "";
                    Kkm.Firmware_Version = "<Не определено>";
                }
                else
                {
                    // The two values are joined with no separator, for example 3 and 12 give
                    // "312".
                    Kkm.Firmware_Version = IntFromStream(dt, 5).ToString() + IntFromStream(dt, 6).ToString();
                    Kkm.Firmware_Status = 1;
                }


                // This read runs whenever ReadInfoReg is set, whatever Full and the cached flag
                // say. It requests indexed record 1 again.
                if (ReadInfoReg)
                { 
                    try
                    {
                        dt = null;

                        dt = RunCommand(0xA4, new MemoryStream(new byte[2] { 0x43, (byte)01 }), true);
                        // Bytes 2 to 6 hold year minus 2000, month, day, hour and minute. A short
                        // reply or an invalid date throws, and the catch below replaces the text
                        // with an error message.
                        var date_kt = new DateTime(dt[2] + 2000, dt[3], dt[4], dt[5], dt[6], 0);
                        // Both numbers are little-endian 32-bit values, from bytes 42 to 45 and
                        // from bytes 46 to 49. For example 0x10, 0x27, 0, 0 give 10000.
                        var number_fd = dt[42] + (((uint)dt[43]) << 8) + (((uint)dt[44]) << 16) + (((uint)dt[45]) << 24);
                        var number_kt = dt[46] + (((uint)dt[47]) << 8) + (((uint)dt[48]) << 16) + (((uint)dt[49]) << 24);
                        Error = "";
                        Kkm.InfoRegKkt = "Дата: " + date_kt.ToString("dd.MM.yyyy HH:mm") + ", ФД: " + number_fd.ToString("D0") + ", ФПД: " + number_kt.ToString("D0");
                        Kkm.FN_DateStart = date_kt.Date;
                    }
                    catch (System.Exception)
                    {
                        Kkm.InfoRegKkt = "Ошибка чтения параметров регистрации";
                    }
                }

                // Only a Full call that gets this far marks the long read as done. A non-Full call
                // clears the mark.
                OfdStatusFullRead = Full;
                // Stamped only when the whole sequence completes, not on the early returns above.
                LastReadErrorOFD = DateTime.Now;
            }
            catch
            {
                OfdStatusFullRead = false;
            }
            // Reached after both normal completion and the catch, so the port opened by this call
            // is closed in either case.
            if (portClosed) PortClose();
        }
    }
}
