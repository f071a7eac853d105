using System;
using System.Threading;

namespace NordeTo
{
    public static class Program
    {
        /// <summary>
        /// Загружает настройки, создает устройства и запускает HTTP-сервер на адресе и порту из настроек
        /// </summary>
        public static int Main(string[] args)
        {
            // Команды сертификатов (в том числе перезапуск через Global.RightsUp): выполнить и выйти
            if (args.Length == 2 && args[0] == "InstallNewSertificate")
            {
                UtilSertificate.InstallNewSertificate(args[1]);
                return 0;
            }
            if (args.Length == 1 && args[0] == "SaveP12FromX509Certificate")
            {
                UtilSertificate.GetCertAndKey();
                return 0;
            }
            Global.UnitManager = new UnitManager();
            Global.LoadSettings();
            HttpServer Server = new HttpServer();
            Server.Start(Global.Settings.IP, Global.Settings.Port);
            Global.WriteLine(Global.NameProduct + " " + Global.Version + ": " + (Global.Settings.Https ? "https" : "http") + "://" + Global.Settings.IP + ":" + Global.Settings.Port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
