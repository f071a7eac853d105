/*
 * Starts the server the way Main does, filling the static Global.Settings and Global.UnitManager
 * and then starting HttpServer, and checks the version page and the /Execute command endpoint. The
 * file also holds helpers that the other test classes call: FreePort, StartServer and Post. It
 * also covers the command timeout in UnitManager, the per-device password and the save-then-load
 * cycle of the settings file. All tests share that static state and the single running server, so
 * parallel runs are turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using NordeTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnitServer.Tests
{
    /// <summary>
    /// The start as Main joins it: settings, UnitManager, HTTP server.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// A unit on device number 7 whose XReport blocks for 3 seconds and only then reports
        /// success, so a shorter command timeout is sure to expire first.
        /// </summary>
        class SlowUnit : Unit
        {
            public SlowUnit() : base(new Global.DeviceSettings { NumDevice = 7 }, 1) { }
            public override void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Thread.Sleep(3000); RezultCommand.Status = ExecuteStatus.Ok; }
        }

        /// <summary>
        /// Port 0 asks the OS for any free loopback port. The listener is stopped at once and only
        /// the number is kept, so the server can bind that port next.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return Port;
        }

        /// <summary>
        /// Only one server runs at a time; each StartServer call replaces the one held here.
        /// </summary>
        static HttpServer Server;

        /// <summary>Starts the server as Main does, with the given devices; returns its base address.</summary>
        public static string StartServer(params Global.DeviceSettings[] Devices)
        {
            Global.UnitManager = new UnitManager();
            Global.Settings = new Global.SettingsServer { Devices = new List<Global.DeviceSettings>(Devices), Port = FreePort() };
            Global.UnitManager.InitUnits(Global.Settings.Devices);
            // one server at a time: the previous test's server stops, and its threads with it
            Server?.Stop();
            Server = new HttpServer();
            Server.Start(Global.Settings.IP, Global.Settings.Port);
            return "http://127.0.0.1:" + Global.Settings.Port + "/";
        }

        /// <summary>
        /// The body is sent as given without a JSON check, so malformed text reaches the server
        /// unchanged; the answer is always parsed as JSON.
        /// </summary>
        public static JObject Post(string Url, string Body)
        {
            using (HttpClient Client = new HttpClient())
                return JObject.Parse(Client.PostAsync(Url + "Execute", new StringContent(Body)).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void VersionPageAndCommandEndpoint()
        {
            string Url = StartServer(new Global.DeviceSettings { NumDevice = 0 });
            // The root page must show the version label and Global.Version.
            string Page = new HttpClient().GetStringAsync(Url).Result;
            Assert.Contains("Version:", Page);
            Assert.Contains(Global.Version, Page);
            // The page must not still contain the &ТелоСтраницы marker, so the body has been
            // filled in.
            Assert.DoesNotContain("&ТелоСтраницы", Page);

            JObject Rez = Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0}");
            Assert.Equal((int)Unit.ExecuteStatus.Ok, (int)Rez["Status"]);

            // Device 3 was never configured, so the command must fail with an error that names the
            // number.
            Rez = Post(Url, "{\"Command\":\"XReport\",\"NumDevice\":3}");
            Assert.Equal((int)Unit.ExecuteStatus.Error, (int)Rez["Status"]);
            Assert.Contains("3", (string)Rez["Error"]);

            // A body that is not JSON must come back as an error status, not a dropped connection.
            Rez = Post(Url, "not json");
            Assert.Equal((int)Unit.ExecuteStatus.Error, (int)Rez["Status"]);

            Rez = Post(Url, "{\"Command\":\"NoSuchCommand\",\"NumDevice\":0}");
            Assert.Equal((int)Unit.ExecuteStatus.Error, (int)Rez["Status"]);
            Assert.Contains("NoSuchCommand", (string)Rez["Error"]);

            // Device 0 with default settings rejects XReport, and the error must name the command.
            Rez = Post(Url, "{\"Command\":\"XReport\",\"NumDevice\":0}");
            Assert.Equal((int)Unit.ExecuteStatus.Error, (int)Rez["Status"]);
            Assert.Contains("XReport", (string)Rez["Error"]);
        }

        [Fact]
        public void AddCommandTimeoutIsAnErrorAndLogged()
        {
            UnitManager Manager = new UnitManager();
            // The slow unit is put straight into the manager's Units table, without InitUnits or
            // an HTTP server.
            Manager.Units[7] = new SlowUnit();
            // XReport sleeps 3 seconds while the command's Timeout is 1, so AddCommand must give
            // up and return an error that mentions the timeout value.
            Unit.RezultCommand Rez = Manager.AddCommand(new Unit.DataCommand { Command = "XReport", NumDevice = 7, Timeout = 1 }, "sync", "slow-command");
            Assert.Equal(Unit.ExecuteStatus.Error, Rez.Status);
            Assert.Contains("1", Rez.Error);
            // The shared log is locked while it is searched, as the server's threads may add
            // entries at the same time.
            lock (Global.Logers.Log)
                Assert.Contains(Global.Logers.Log.CommandLogs, L => L.TextCommand == "slow-command" && L.Rezult.Contains("\"Status\":2"));
        }

        [Fact]
        public void DevicePasswordMustMatch()
        {
            // The device gets a UnitPassword parameter; the first request has the matching
            // password and succeeds, the second has a wrong one and must fail.
            string Url = StartServer(new Global.DeviceSettings { NumDevice = 0, Paramets = { { "UnitPassword", "s3cret" } } });
            Assert.Equal(0, (int)Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0,\"UnitPassword\":\"s3cret\"}")["Status"]);
            JObject Rez = Post(Url, "{\"Command\":\"GetDataKKT\",\"NumDevice\":0,\"UnitPassword\":\"nope\"}");
            // Status 2 with an error that mentions the password.
            Assert.Equal(2, (int)Rez["Status"]);
            Assert.Contains("пароль", (string)Rez["Error"]);
        }

        [Fact]
        public void SettingsRoundTripThroughTheFile()
        {
            Global.UnitManager = new UnitManager();
            Global.Settings = new Global.SettingsServer { Port = 6001 };
            Global.Settings.Devices.Add(new Global.DeviceSettings { NumDevice = 4, Paramets = { { "IP", "127.0.0.1" } } });
            Global.SaveSettings();
            // The settings are cleared so the values checked next can only have come from the
            // file.
            Global.Settings = null;
            // Loading also rebuilds the units: device 4 is read back through
            // Global.UnitManager.Units with its IP parameter.
            Global.LoadSettings();
            Assert.Equal(6001, Global.Settings.Port);
            Assert.Equal("127.0.0.1", Global.UnitManager.Units[4].SettDr.Paramets["IP"]);
            // The file is deleted so a later test does not start from these saved settings.
            System.IO.File.Delete(System.IO.Path.Combine(Global.GerPahtSettings(), "Settings.json"));
        }
    }
}
