/*
 * Gives a device a byte stream over either a TCP connection or a serial port, chosen from the
 * device settings. SetPorts holds the connection kind, the address and whether the port is open,
 * and PortLog keeps a bounded, timestamped journal of the exchange. UnitPort reads the connection
 * settings in LoadParamets. PortOpen then builds the stream that PortWrite and PortReadByte use,
 * and PortClose releases it; reads and writes throw when no stream is open. Destroy closes the
 * port, and ExecuteCommand clears IsNotErrorStatus before handing over to the base class.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace NordeTo
{
    /// <summary>
    /// Подключение устройства: COM-порт или TCP (IP и порт)
    /// </summary>
    public class SetPorts
    {
        public enum enTypeConnect
        {
            None,
            Com,
            IP
        }

        /// <summary>
        /// Stays None until LoadParamets finds a non-empty IP or ComId. PortOpen then refuses to
        /// open and sets Error.
        /// </summary>
        public enTypeConnect TypeConnect = enTypeConnect.None;
        public string ComId = "";
        /// <summary>
        /// Used only when the settings have no ComSpeed.
        /// </summary>
        public int ComSpeed = 115200;
        public string IP = "";
        /// <summary>
        /// Kept as text and parsed with Global.IntParse only when the TCP connection is opened.
        /// </summary>
        public string Port = "";
        // Порт сейчас открыт
        public bool PortOpen = false;
    }

    /// <summary>
    /// Журнал обмена с устройством: направление и текст
    /// </summary>
    public class PortLog
    {
        /// <summary>
        /// The journal keeps only the last 100000 characters. After an append that makes it longer,
        /// the oldest text is cut, possibly in the middle of a line: a length of 100040 removes the
        /// first 40 characters.
        /// </summary>
        public const int MaxLength = 100000;
        private readonly StringBuilder Text = new StringBuilder();

        public void Append(string Line, string Direction)
        {
            // Appends and reads lock the builder, so lines from concurrent threads do not
            // interleave and ToString never sees a half-trimmed text.
            lock (Text)
            {
                Text.Append(DateTime.Now.ToString("HH:mm:ss.fff ")).Append(Direction).Append(' ').Append(Line).Append("\r\n");
                if (Text.Length > MaxLength) { Text.Remove(0, Text.Length - MaxLength); }
            }
        }

        public override string ToString()
        {
            lock (Text) { return Text.ToString(); }
        }
    }

    /// <summary>
    /// Устройство, подключенное через порт. Параметры устройства из настроек: IP и Port для TCP или ComId (и ComSpeed) для COM-порта
    /// </summary>
    public class UnitPort : Unit
    {
        public SetPorts SetPort = new SetPorts();
        public PortLog PortLogs = new PortLog();
        /// <summary>
        /// In milliseconds, set on the stream before each read and each write. PortWriteTimeout
        /// plus 2000 ms also bounds the TCP connect, which is 3000 ms with the default values.
        /// </summary>
        public int PortReadTimeout = 1000;
        public int PortWriteTimeout = 1000;
        // Пароль доступа к регистратору
        public string AccessPassword = "";
        // Ставка налога (процент, -1 - без НДС) -> номер налога в регистраторе
        public System.Collections.Generic.Dictionary<int, byte> Nalogs = new System.Collections.Generic.Dictionary<int, byte>();
        // Ошибка завершившейся команды переносится в Warning, статус результата не меняется
        public bool IsNotErrorStatus = false;

        private SerialPort Serial;
        private TcpClient Tcp;
        private Stream PortStream;

        public UnitPort(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
        }

        public override void LoadParamets()
        {
            base.LoadParamets();
            // IP takes precedence: when a non-empty IP is set, ComId and ComSpeed are not read.
            if (SettDr.Paramets.TryGetValue("IP", out string IP) && IP != "")
            {
                SetPort.TypeConnect = SetPorts.enTypeConnect.IP;
                SetPort.IP = IP;
                // TryGetValue writes straight into the field, so a missing Port setting leaves
                // SetPort.Port null.
                SettDr.Paramets.TryGetValue("Port", out SetPort.Port);
            }
            else if (SettDr.Paramets.TryGetValue("ComId", out string ComId) && ComId != "")
            {
                SetPort.TypeConnect = SetPorts.enTypeConnect.Com;
                SetPort.ComId = ComId;
                if (SettDr.Paramets.TryGetValue("ComSpeed", out string Speed)) { SetPort.ComSpeed = Global.IntParse(Speed); }
            }
        }

        /// <summary>
        /// Открывает порт; true, если порт открыт этим вызовом (тогда его закрывает вызвавший)
        /// </summary>
        public virtual bool PortOpen()
        {
            // An already open port returns false, telling the caller that it did not open the port
            // and must leave closing it to whoever did. Nested open/close pairs therefore keep the
            // outer owner's port open.
            if (SetPort.PortOpen) { return false; }
            try
            {
                if (SetPort.TypeConnect == SetPorts.enTypeConnect.IP)
                {
                    Tcp = new TcpClient();
                    if (!Tcp.ConnectAsync(SetPort.IP, Global.IntParse(SetPort.Port)).Wait(PortWriteTimeout + 2000))
                    {
                        throw new TimeoutException("Нет подключения к " + SetPort.IP + ":" + SetPort.Port);
                    }
                    // Disables Nagle's algorithm, so short command frames are sent at once instead
                    // of being held back for coalescing.
                    Tcp.NoDelay = true;
                    PortStream = Tcp.GetStream();
                }
                else if (SetPort.TypeConnect == SetPorts.enTypeConnect.Com)
                {
                    // The framing is fixed at 8 data bits, no parity and one stop bit; only the
                    // port name and the speed come from the settings.
                    Serial = new SerialPort(SetPort.ComId, SetPort.ComSpeed, Parity.None, 8, StopBits.One);
                    Serial.Open();
                    PortStream = Serial.BaseStream;
                }
                else
                {
                    // With no connection kind, only Error is set: nothing is written to the port
                    // journal and no cleanup runs.
                    Error = "Устройство не настроено";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = "Не удалось открыть порт: " + Global.GetInnerErrorMessage(ex);
                PortLogs.Append(Error, ">");
                // Releases a half-built TcpClient or SerialPort. Since SetPort.PortOpen is still
                // false, no "closed" line is journaled.
                PortClose();
                return false;
            }
            SetPort.PortOpen = true;
            PortLogs.Append("Порт открыт", ">");
            return true;
        }

        public virtual bool PortClose()
        {
            // Each release is wrapped on its own so that one failure does not skip the rest. The
            // method can be called when nothing is open.
            try { PortStream?.Dispose(); } catch { }
            try { Tcp?.Close(); } catch { }
            try { Serial?.Close(); } catch { }
            PortStream = null;
            Tcp = null;
            Serial = null;
            // The closed line is journaled only if the port was open, so the cleanup after a
            // failed open does not add one.
            if (SetPort.PortOpen) { PortLogs.Append("Порт закрыт", ">"); }
            SetPort.PortOpen = false;
            return true;
        }

        public void PortWrite(byte[] Buffer, int Offset, int Count)
        {
            if (PortStream == null) { throw new IOException("Порт не открыт"); }
            // The timeout is set on every write, so a change to PortWriteTimeout takes effect on
            // the next call. Flush pushes the bytes out before the method returns.
            PortStream.WriteTimeout = PortWriteTimeout;
            PortStream.Write(Buffer, Offset, Count);
            PortStream.Flush();
        }

        /// <summary>
        /// Читает байт из порта; по истечении PortReadTimeout - исключение
        /// </summary>
        public byte PortReadByte()
        {
            if (PortStream == null) { throw new IOException("Порт не открыт"); }
            PortStream.ReadTimeout = PortReadTimeout;
            // ReadByte returns -1 at the end of the stream, which for TCP means the device closed
            // the connection. An elapsed ReadTimeout makes the stream itself throw.
            int b = PortStream.ReadByte();
            if (b == -1) { throw new IOException("Соединение закрыто устройством"); }
            return (byte)b;
        }

        public override void Destroy()
        {
            PortClose();
            base.Destroy();
        }

        // IsNotErrorStatus действует только в пределах одной команды
        public override void ExecuteCommand(DataCommand DataCommand, ref RezultCommand RezultCommand)
        {
            // Reset before the base runs, so a value set during the previous command does not
            // carry over into this one.
            IsNotErrorStatus = false;
            base.ExecuteCommand(DataCommand, ref RezultCommand);
        }
    }
}
