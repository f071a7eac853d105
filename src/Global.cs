using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>
    /// Общие данные сервиса: имена, настройки, менеджер устройств и журнал.
    /// </summary>
    public static partial class Global
    {
        public const string NameService = "UnitServer";
        public const string NameProduct = "UnitServer";
        public const string Product = "UnitServer";
        public const string Description = "Web-сервер: управление торговым оборудованием";
        public const string Copyright = "Copyright ©";
        /// <summary>
        /// Read once when the type is initialized; the assembly version always has four
        /// dot-separated parts.
        /// </summary>
        public static string Version = typeof(Global).Assembly.GetName().Version.ToString();

        public static string ErrorLicense = "";
        public static SettingsServer Settings = new SettingsServer();
        /// <summary>
        /// Has no initializer here, so it must be assigned before LoadSettings is called with
        /// InitUnits true.
        /// </summary>
        public static UnitManager UnitManager;
        public static DllManger DllManger = new DllManger();
        public static Logers.Loger Logers = new Logers.Loger();

        /// <summary>
        /// Настройки сервиса: файл Settings.json в папке GerPahtSettings()
        /// </summary>
        public class SettingsServer
        {
            public string IP = "127.0.0.1";
            public int Port = 5893;
            public bool SetNotActiveOnError = false;
            public bool SetNotActiveOnPaperOver = false;
            public bool RegisterAllCommand = false;
            public string LicenseEmail = "";
            public string LicensePass = "";
            public DateTime OldRun = new DateTime(2000, 1, 1);
            public string Marke = "";
            public string IdSSLProtocol = "";
            public string SerialNumber = "";
            public bool Https = false;
            public string ServerSertificate = "";
            public List<DeviceSettings> Devices = new List<DeviceSettings>();
        }

        /// <summary>
        /// Устройство из файла настроек: номер, тип и параметры
        /// </summary>
        public class DeviceSettings
        {
            public int NumDevice = 0;
            public TypeDevice TypeDevice = new TypeDevice();
            public Dictionary<string, string> Paramets = new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns the Settings folder next to the executable and creates it if absent.
        /// CreateDirectory does nothing when the folder exists, so every read and write can call
        /// this.
        /// </summary>
        public static string GerPahtSettings()
        {
            string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            Directory.CreateDirectory(Path);
            return Path;
        }

        /// <summary>
        /// Читает Settings.json; InitUnits создает устройства по прочитанным настройкам
        /// </summary>
        public static void LoadSettings(bool InitUnits = true)
        {
            string File = Path.Combine(GerPahtSettings(), "Settings.json");
            // A missing file, or one holding only JSON null, gives default settings; malformed
            // JSON throws to the caller. Fields absent from the file keep their initializer
            // values.
            Settings = System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<SettingsServer>(System.IO.File.ReadAllText(File)) ?? new SettingsServer() : new SettingsServer();
            if (InitUnits)
            {
                UnitManager.InitUnits(Settings.Devices);
            }
        }

        public static void SaveSettings()
        {
            // Locks the current Settings instance so that two saves do not write the file at the
            // same moment.
            lock (Settings)
            {
                System.IO.File.WriteAllText(Path.Combine(GerPahtSettings(), "Settings.json"), JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
        }

        public static string GetErrorMessage(Exception ex)
        {
            return ex.Message;
        }

        public static string GetInnerErrorMessage(Exception ex)
        {
            // Example: "A" with inner "B", which has inner "C", gives "A (B) (C)".
            string Text = ex.Message;
            for (Exception Inner = ex.InnerException; Inner != null; Inner = Inner.InnerException)
            {
                Text += " (" + Inner.Message + ")";
            }
            return Text;
        }

        public static int IntParse(string Text)
        {
            // Null, non-numeric or out-of-range text gives 0, the same as a literal "0".
            int.TryParse(Text, out int Value);
            return Value;
        }

        /// <summary>
        /// Значение части имени сертификата, например GetNameCert(Issuer, "OU=")
        /// </summary>
        public static string GetNameCert(string Name, string Part)
        {
            // Example: Name "CN=Srv, OU=Unit, O=Org" with Part "OU=" gives Start 8+3=11 and End
            // 15, so the result is "Unit". The last part has no comma after it and is read to the
            // end.
            int Start = Name.IndexOf(Part);
            // A part that is not found gives "", which looks the same as a part with an empty
            // value.
            if (Start == -1) { return ""; }
            Start += Part.Length;
            int End = Name.IndexOf(",", Start);
            return (End == -1 ? Name.Substring(Start) : Name.Substring(Start, End - Start)).Trim();
        }

        public static bool IsAdmin()
        {
            // Checks the token of the current process; this is Windows only.
            return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Перезапуск программы с правами администратора и аргументами Args
        /// </summary>
        public static void RightsUp(string Args)
        {
            try
            {
                // Starts the entry assembly again through the shell with the "runas" verb, which
                // asks for elevation. UseShellExecute must be true for the verb to apply.
                ProcessStartInfo Info = new ProcessStartInfo(System.Reflection.Assembly.GetEntryAssembly().Location, Args) { Verb = "runas", UseShellExecute = true };
                // Blocks until the elevated copy exits. Start can return null, hence the ?.
                // operator. A refused prompt throws and is only printed.
                Process.Start(Info)?.WaitForExit();
            }
            catch (Exception ex)
            {
                WriteLine(GetErrorMessage(ex));
            }
        }

        public static void WriteLine(string Text)
        {
            Console.WriteLine(Text);
        }
    }
}
