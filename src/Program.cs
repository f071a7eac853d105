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
            Global.UnitManager = new UnitManager();
            Global.LoadSettings();
            HttpServer Server = new HttpServer();
            Server.Start(Global.Settings.IP, Global.Settings.Port);
            Global.WriteLine(Global.NameProduct + " " + Global.Verson + ": http://" + Global.Settings.IP + ":" + Global.Settings.Port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
