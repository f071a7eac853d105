/*
 * Turns HTTP requests for a cash register into device commands sent through
 * Global.UnitManager.AddCommand in "sync" mode, and turns each result into a JSON reply object.
 * Execute picks a handler from the HTTP method and Paths[1], plus Paths[2] for shift routes. Each
 * handler fills a Unit.DataCommand with the caller's password, client endpoint, the fixed timeout,
 * device 0 and a fresh GUID. After the command returns, the handler scans the shared command log
 * under a lock for the entry holding that GUID and appends the reply JSON to it. POST handlers
 * parse the body from its first '{'. Settings and registration first read the device state with
 * GetDataKKT and go on only when SessionState is 1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace NordeTo
{
    partial class icash
    {
        /// <summary>
        /// Timeout copied into every command built here, so all handlers share one value.
        /// </summary>
        const int StandartTimeout = 600;
        /// <summary>
        /// Every command in this class targets device number 0.
        /// </summary>
        const int NumDevice = 0;
        // Вызов команды
        public static HttpResponse Execute(HttpRequest Request, string UnitPassword)
        {
            // Checks run in order and the first match returns. Paths[1] is read on every request,
            // so Paths needs at least two entries. Both "print" (POST) and "search" (GET) go to
            // PostPrint, and the boolean argument is what tells the two routes apart.
            if (Request.Method == "GET" && Request.Paths[1] == "status") return GetStatus(Request, UnitPassword);
            if (Request.Method == "GET" && Request.Paths[1] == "settings") return GetSettings(Request, UnitPassword);
            if (Request.Method == "POST" && Request.Paths[1] == "settings") return PostSettings(Request, UnitPassword);
            if (Request.Method == "POST" && Request.Paths[1] == "register") return PostRegister(Request, UnitPassword);
            if (Request.Method == "POST" && Request.Paths[1] == "finalize") return PostFinalize(Request, UnitPassword);
            // Plain and corrective receipts share PostReceipt and differ only in the flag passed
            // to it.
            if (Request.Method == "POST" && Request.Paths[1] == "receipt") return PostReceipt(Request, UnitPassword, false);
            if (Request.Method == "POST" && Request.Paths[1] == "correctivereceipt") return PostReceipt(Request, UnitPassword, true);
            if (Request.Method == "POST" && Request.Paths[1] == "print") return PostPrint(Request, UnitPassword, true);
            if (Request.Method == "GET" && Request.Paths[1] == "search") return PostPrint(Request, UnitPassword, false);

            // These routes are answered at once with 404 and an empty text/html body, and no
            // device command is sent.
            if (Request.Method == "GET" && Request.Paths[1] == "ofd") return new HttpResponse(Request, HttpStatusCode.NotFound, "", "text/html");
            if (Request.Method == "POST" && Request.Paths[1] == "ofd") return new HttpResponse(Request, HttpStatusCode.NotFound, "", "text/html");
            if (Request.Method == "GET" && Request.Paths[1] == "log") return new HttpResponse(Request, HttpStatusCode.NotFound, "", "text/html");
            if (Request.Method == "POST" && Request.Paths[1] == "firmware") return new HttpResponse(Request, HttpStatusCode.NotFound, "", "text/html");

            // Paths[2] is read only when Paths[1] is "shift", because && stops at the first false
            // test.
            if (Request.Method == "POST" && Request.Paths[1] == "shift" && Request.Paths[2] == "open") return PostShiftOpen(Request, UnitPassword);
            if (Request.Method == "POST" && Request.Paths[1] == "shift" && Request.Paths[2] == "close") return PostShiftClose(Request, UnitPassword);


            // A request that matches no route gets 200 OK with a null result object. The body text
            // this produces is decided by HttpResponse.
            Unit.RezultCommand rez = null;
            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }


        #region Статус ККТ
        /// <summary>
        /// Reads the device data with GetDataKKT and maps it to RezGetStatus. The HTTP status is
        /// always 200. A device failure shows up only in the body, as ok=false with code 9.
        /// </summary>
        public static HttpResponse GetStatus(HttpRequest Request, string UnitPassword)
        {
            RezGetStatus rez = new RezGetStatus();
            Unit.DataCommand dataCommand = new Unit.DataCommand();
            dataCommand.UnitPassword = UnitPassword;
            // The client endpoint text goes with the command so the command log can show who sent
            // it.
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;
            Unit.RezultCommandKKm r = null;

            dataCommand.Command = "GetDataKKT";
            dataCommand.NumDevice = NumDevice;
            // A new GUID for each call. The log update below finds its entry by searching for this
            // text, so it must not repeat between calls.
            dataCommand.IdCommand = Guid.NewGuid().ToString();
            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            // The result is cast to RezultCommandKKm. An explicit cast throws InvalidCastException
            // if AddCommand returns another RezultCommand type.
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Js, "");

            if (r.Status == Unit.ExecuteStatus.Ok)
            {
                rez.ok = true;
                rez.fiscal_drive_number = r.Info.Fn_Number;
                // state is 3 when FN_IsFiscal is true and 1 otherwise. shift_status is 1 only when
                // SessionState equals 2, and any other value gives 0.
                rez.state = r.Info.FN_IsFiscal ? 3 : 1;
                rez.shift_status = r.Info.SessionState == 2 ? 1 : 0;
                // Alert bits are added together: 0x2 when the fiscal drive memory is full, and 0x1
                // (urgent replacement) when FN_DateEnd is less than three days ahead. Example: today
                // is the 10th and FN_DateEnd is the 12th, so the date bit is set. With memory also
                // full the result is 3.
                rez.alert_flags = (r.Info.FN_MemOverflowl ? 0x2 : 0) + (r.Info.FN_DateEnd < DateTime.Today.AddDays(3) ? 0x1 : 0);
            }
            else
            {
                rez.ok = false;
                // Code 9 marks a failure reported by the device, and message carries r.Error.
                rez.code = 9;
                rez.message = r.Error;
            }
            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        // The scan holds the lock on Global.Logers.Log. It stops at the first
                        // entry whose TextCommand contains the command GUID. Any exception on an
                        // entry is swallowed, so a bad entry does not end the scan and never
                        // changes the HTTP reply.
                        if (L.TextCommand.Contains(dataCommand.IdCommand))
                        {
                            // The reply is appended after the same "</b>\r\n" separator used
                            // between body and command text, so an entry reads request, command,
                            // reply.
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }
            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Статус ККТ


        #region Просмотр Настроек
        /// <summary>
        /// Reports the device clock and OFD server address as RezGetSettings. A device failure
        /// returns 500 with r.Error as plain text instead of a JSON error. That return comes before
        /// the log update, so the log entry gets no reply appended.
        /// </summary>
        public static HttpResponse GetSettings(HttpRequest Request, string UnitPassword)
        {
            RezGetSettings rez = new RezGetSettings();
            Unit.DataCommand dataCommand = new Unit.DataCommand();
            Unit.RezultCommandKKm r = null;
            dataCommand.UnitPassword = UnitPassword;
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;

            dataCommand.Command = "GetDataKKT";
            dataCommand.NumDevice = NumDevice;
            dataCommand.IdCommand = Guid.NewGuid().ToString();
            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Js, "");

            if (r.Status == Unit.ExecuteStatus.Ok)
            {
                rez.dateTime = r.Info.DateTimeKKT;
                rez.ofdHost = r.Info.UrlServerOfd;
                // If PortServerOfd is not a number, TryParse sets ofdPort to 0 and the reply still
                // goes out with 200.
                Int32.TryParse(r.Info.PortServerOfd, out rez.ofdPort);
            }
            else
            {
                return new HttpResponse(Request, HttpStatusCode.InternalServerError, r.Error, "text/html");
            }
            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        if (L.TextCommand.Contains(dataCommand.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }
            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Просмотр Настроек


        #region Изменить настройки ККТ
        /// <summary>
        /// Changes only the OFD server host and port. It reads the current device data first,
        /// refuses to act unless SessionState is 1, and then sends a KkmRegOfd "ChangeOFD" command.
        /// </summary>
        public static HttpResponse PostSettings(HttpRequest Request, string UnitPassword)
        {
            RezGetSettings arg = new RezGetSettings();
            string s = Request.GetBodyAsString();
            string Body = s;
            while (s.Length > 0 && s[0] != '{') s = s.Substring(1);
            // By here s starts at the first '{' of the body. For example,
            // "data={\"ofdPort\":7777}" becomes "{\"ofdPort\":7777}". A body with no '{' is cut to
            // an empty string, which Json.NET reads as null, and that null triggers the "Пустая
            // команда" exception.
            try
            {
                // Body keeps the untrimmed text, and that is what goes into the error log and
                // command log.
                arg = JsonConvert.DeserializeObject<RezGetSettings>(s) ?? throw new JsonSerializationException("Пустая команда");
            }
            catch (Exception exc)
            {
                // A parse failure is logged through AddError with the raw body and answered with
                // 400 and a RezultCommand in Error status. No device command is sent.
                Unit.RezultCommand rezError = new Unit.RezultCommand();
                rezError.Error = "Ошибка разбора (парсинга) команды: " + Global.GetErrorMessage(exc);
                rezError.Status = Unit.ExecuteStatus.Error;
                Global.Logers.AddError("<Не опознана>", "Ошибка разбора (парсинга) команды", Body, rezError.Error);
                return new HttpResponse(Request, HttpStatusCode.BadRequest, rezError, "application/json");
            }


            Unit.DataCommand dataCommand = new Unit.DataCommand();
            Unit.RezultCommandKKm r = null;
            dataCommand.UnitPassword = UnitPassword;
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;
            // This read is needed both for the SessionState check and to copy the OFD name, URL
            // and INN that the change command must resend unchanged.
            dataCommand.Command = "GetDataKKT";
            dataCommand.NumDevice = NumDevice;
            dataCommand.IdCommand = Guid.NewGuid().ToString();
            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Js, "");

            // Device failure gives 500 as plain text. Only SessionState equal to 1 passes the next
            // check, and any other value gives 409 with a message asking to close the shift.
            if (r.Status != Unit.ExecuteStatus.Ok) return new HttpResponse(Request, HttpStatusCode.InternalServerError, r.Error, "text/html");
            if (r.Info.SessionState != 1) return new HttpResponse(Request, HttpStatusCode.Conflict, "Необходимо закрыть смену перед внесением изменений!", "text/html");

            Unit.DataCommand dataPost = new Unit.DataCommand();
            dataPost.UnitPassword = UnitPassword;
            dataPost.IP_client = Request.RemoteEndPoint.ToString();
            dataPost.Timeout = StandartTimeout;
            dataPost.Command = "KkmRegOfd";
            dataPost.NumDevice = NumDevice;
            dataPost.IdCommand = Guid.NewGuid().ToString();
            // Host and port come from the client. NameOFD, UrlOfd and InnOfd come from the
            // device's current info, so only the server address changes.
            Unit.DataCommand.TypeRegKkmOfd typeRegKkmOfd = new Unit.DataCommand.TypeRegKkmOfd();
            typeRegKkmOfd.Command = "ChangeOFD";
            typeRegKkmOfd.UrlServerOfd = arg.ofdHost;
            // If the client leaves out ofdPort, the int keeps its default 0 and the device is sent
            // "0".
            typeRegKkmOfd.PortServerOfd = arg.ofdPort.ToString();
            typeRegKkmOfd.NameOFD = r.Info.NameOFD;
            typeRegKkmOfd.UrlOfd = r.Info.UrlOfd;
            typeRegKkmOfd.InnOfd = r.Info.InnOfd;
            dataPost.RegKkmOfd = typeRegKkmOfd;
            // The log text is the raw client body, then the separator, then the change command
            // JSON. A device error comes back as ok=false with code 9, as on registration.
            Js = JsonConvert.SerializeObject(dataPost, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataPost, "sync", Body + "</b>\r\n" + Js, "");
            RezOk rez = new RezOk();
            if (r.Status == Unit.ExecuteStatus.Ok)
            {
                rez.ok = true;
            }
            else
            {
                rez.ok = false;
                rez.code = 9;
                rez.message = r.Error;
            }
            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        // The search uses dataPost's GUID, so only the ChangeOFD entry gets the
                        // reply. The earlier GetDataKKT entry is left as it was.
                        if (L.TextCommand.Contains(dataPost.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }
            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Изменить настройки ККТ


        #region Регистрация
        /// <summary>
        /// Sends a full KkmRegOfd registration built from the parsed RezPostRegister fields. The
        /// device must first report SessionState 1. The OFD server URL, port and UrlOfd are kept
        /// from the device's current data.
        /// </summary>
        public static HttpResponse PostRegister(HttpRequest Request, string UnitPassword)
        {
            RezPostRegister arg = new RezPostRegister();
            string s = Request.GetBodyAsString();
            string Body = s;
            while (s.Length > 0 && s[0] != '{') s = s.Substring(1);
            try
            {
                arg = JsonConvert.DeserializeObject<RezPostRegister>(s) ?? throw new JsonSerializationException("Пустая команда");
            }
            catch (Exception exc)
            {
                Unit.RezultCommand rezError = new Unit.RezultCommand();
                rezError.Error = "Ошибка разбора (парсинга) команды: " + Global.GetErrorMessage(exc);
                rezError.Status = Unit.ExecuteStatus.Error;
                Global.Logers.AddError("<Не опознана>", "Ошибка разбора (парсинга) команды", Body, rezError.Error);
                return new HttpResponse(Request, HttpStatusCode.BadRequest, rezError, "application/json");
            }


            Unit.DataCommand dataCommand = new Unit.DataCommand();
            Unit.RezultCommandKKm r = null;
            dataCommand.UnitPassword = UnitPassword;
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;
            dataCommand.Command = "GetDataKKT";
            dataCommand.NumDevice = NumDevice;
            dataCommand.IdCommand = Guid.NewGuid().ToString();
            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Js, "");

            if (r.Status != Unit.ExecuteStatus.Ok) return new HttpResponse(Request, HttpStatusCode.InternalServerError, r.Error, "text/html");
            // Same gate as the settings change: SessionState must be exactly 1, or the reply is
            // 409.
            if (r.Info.SessionState != 1) return new HttpResponse(Request, HttpStatusCode.Conflict, "Необходимо закрыть смену перед перерегистрацией!", "text/html");

            // Регистрация
            Unit.DataCommand dataPost = new Unit.DataCommand();
            dataPost.UnitPassword = UnitPassword;
            dataPost.IP_client = Request.RemoteEndPoint.ToString();
            dataPost.Timeout = StandartTimeout;
            dataPost.Command = "KkmRegOfd";
            dataPost.NumDevice = NumDevice;
            dataPost.IdCommand = Guid.NewGuid().ToString();
            // T1021 and T1203 from the body go into CashierName and CashierVATIN of the command.
            dataPost.CashierName = arg.T1021;
            dataPost.CashierVATIN = arg.T1203;

            Unit.DataCommand.TypeRegKkmOfd typeRegKkmOfd = new Unit.DataCommand.TypeRegKkmOfd();
            // T1101 picks the registration kind: 0 or any negative value gives Open, 1 ChangeFN, 2
            // ChangeOFD, 3 ChangeOrganization, 4 ChangeKkm. No branch sets Command for values
            // above 4. For example, T1101 = 2 sends ChangeOFD.
            if (arg.T1101 < 1) typeRegKkmOfd.Command = "Open";           // Регистрация нового KKM  Open (Open)
            else if (arg.T1101 == 1) typeRegKkmOfd.Command = "ChangeFN"; // Замена ФН               ChangeFN(Замена ФН)
            else if (arg.T1101 == 2) typeRegKkmOfd.Command = "ChangeOFD"; // Смена ОФД               ChangeOFD (Смена ОФД)
            else if (arg.T1101 == 3) typeRegKkmOfd.Command = "ChangeOrganization";  // Перерегистрация организации
            else if (arg.T1101 == 4) typeRegKkmOfd.Command = "ChangeKkm";      // Смена исполнения ККТ    ChangeKkm (Смена исполнения ККТ)

            typeRegKkmOfd.NameOrganization = arg.T1048;
            typeRegKkmOfd.InnOrganization = arg.T1018;
            typeRegKkmOfd.AddressSettle = arg.T1009;
            typeRegKkmOfd.PlaceSettle = arg.T1187;
            typeRegKkmOfd.SenderEmail = arg.T1117;

            typeRegKkmOfd.TaxVariant = "";
            // TaxVariant becomes a comma list of each T1062 value minus one. For example, [1, 3]
            // gives "0,2". An empty array leaves "". The check for "" keeps a comma off the front
            // of the list.
            foreach (Int32 Ta in arg.T1062) typeRegKkmOfd.TaxVariant += (typeRegKkmOfd.TaxVariant == "" ? "" : ",") + (Ta - 1).ToString();

            typeRegKkmOfd.RegNumber = arg.T1037;
            // Server URL, port and UrlOfd come from the device, while the OFD name and INN come
            // from the client's T1046 and T1017.
            typeRegKkmOfd.UrlServerOfd = r.Info.UrlServerOfd;
            typeRegKkmOfd.PortServerOfd = r.Info.PortServerOfd;
            typeRegKkmOfd.NameOFD = arg.T1046;
            typeRegKkmOfd.UrlOfd = r.Info.UrlOfd;
            typeRegKkmOfd.InnOfd = arg.T1017;
            typeRegKkmOfd.EncryptionMode = arg.T1056;
            typeRegKkmOfd.OfflineMode = arg.T1002;
            typeRegKkmOfd.AutomaticMode = arg.T1001;
            typeRegKkmOfd.AutomaticNumber = arg.T1036;
            typeRegKkmOfd.InternetMode = arg.T1108;
            typeRegKkmOfd.BSOMode = arg.T1110;
            typeRegKkmOfd.ServiceMode = arg.T1109;
            typeRegKkmOfd.PrinterAutomatic = arg.T1221;
            typeRegKkmOfd.SignOfGambling = arg.T1193;
            typeRegKkmOfd.SignOfLottery = arg.T1126;
            typeRegKkmOfd.SaleExcisableGoods = arg.T1207;
            typeRegKkmOfd.SignOfAgent = "";
            // SignOfAgent is built like TaxVariant, with each value shifted down by one. For
            // example, [2, 5] gives "1,4".
            foreach (Int32 Sa in arg.T1057) typeRegKkmOfd.SignOfAgent += (typeRegKkmOfd.SignOfAgent == "" ? "" : ",") + (Sa - 1).ToString();

            dataPost.RegKkmOfd = typeRegKkmOfd;

            Js = JsonConvert.SerializeObject(dataPost, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            // The log text is the raw client body, the separator, then the command JSON, so the
            // GUID search below finds this entry through the command part.
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataPost, "sync", Body + "</b>\r\n" + Js, "");
            RezOk rez = new RezOk();
            if (r.Status == Unit.ExecuteStatus.Ok)
            {
                rez.ok = true;
                // On success, document_number is the device's CheckNumber for the registration
                // document.
                rez.document_number = r.CheckNumber;
            }
            else
            {
                rez.ok = false;
                rez.code = 9;
                rez.message = r.Error;
            }
            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        if (L.TextCommand.Contains(dataPost.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }

            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Регистрация


        #region Перерегистрация-закрытие
        /// <summary>
        /// Closes fiscal mode with a KkmRegOfd "Close" command. Unlike registration, it does not
        /// read the device state or check SessionState first. Of the parsed body only T1021 and
        /// T1203 are used, as the cashier fields.
        /// </summary>
        public static HttpResponse PostFinalize(HttpRequest Request, string UnitPassword)
        {
            RezPostRegister arg = new RezPostRegister();
            string s = Request.GetBodyAsString();
            string Body = s;
            while (s.Length > 0 && s[0] != '{') s = s.Substring(1);
            try
            {
                arg = JsonConvert.DeserializeObject<RezPostRegister>(s) ?? throw new JsonSerializationException("Пустая команда");
            }
            catch (Exception exc)
            {
                Unit.RezultCommand rezError = new Unit.RezultCommand();
                rezError.Error = "Ошибка разбора (парсинга) команды: " + Global.GetErrorMessage(exc);
                rezError.Status = Unit.ExecuteStatus.Error;
                Global.Logers.AddError("<Не опознана>", "Ошибка разбора (парсинга) команды", Body, rezError.Error);
                return new HttpResponse(Request, HttpStatusCode.BadRequest, rezError, "application/json");
            }


            Unit.DataCommand dataPost = new Unit.DataCommand();
            dataPost.UnitPassword = UnitPassword;
            dataPost.IP_client = Request.RemoteEndPoint.ToString();
            dataPost.Timeout = StandartTimeout;
            dataPost.Command = "KkmRegOfd";
            dataPost.NumDevice = NumDevice;
            dataPost.IdCommand = Guid.NewGuid().ToString();
            dataPost.CashierName = arg.T1021;
            dataPost.CashierVATIN = arg.T1203;

            Unit.DataCommand.TypeRegKkmOfd typeRegKkmOfd = new Unit.DataCommand.TypeRegKkmOfd();
            // No other TypeRegKkmOfd fields are set, so the command carries only this Command
            // value and the cashier data.
            typeRegKkmOfd.Command = "Close";           // Закрытие фискального режима
            dataPost.RegKkmOfd = typeRegKkmOfd;

            string Js = JsonConvert.SerializeObject(dataPost, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            Unit.RezultCommandKKm r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataPost, "sync", Body + "</b>\r\n" + Js, "");
            RezOk rez = new RezOk();
            if (r.Status == Unit.ExecuteStatus.Ok)
            {
                rez.ok = true;
                rez.document_number = r.CheckNumber;
            }
            else
            {
                rez.ok = false;
                rez.code = 9;
                rez.message = r.Error;
            }
            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        if (L.TextCommand.Contains(dataPost.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }

            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Перерегистрация-закрытие


        #region Открытие смены
        /// <summary>
        /// Opens a shift with the cashier from the body. On success it fills RezShiftOpen from the
        /// device's session number, CheckNumber and the fields taken out of r.QRCode. A device
        /// failure returns 200 with ok=false and code 9 before the log update runs.
        /// </summary>
        public static HttpResponse PostShiftOpen(HttpRequest Request, string UnitPassword)
        {
            RezCashier arg = new RezCashier();
            string s = Request.GetBodyAsString();
            string Body = s;
            while (s.Length > 0 && s[0] != '{') s = s.Substring(1);
            try
            {
                arg = JsonConvert.DeserializeObject<RezCashier>(s) ?? throw new JsonSerializationException("Пустая команда");
            }
            catch (Exception exc)
            {
                Unit.RezultCommand rezError = new Unit.RezultCommand();
                rezError.Error = "Ошибка разбора (парсинга) команды: " + Global.GetErrorMessage(exc);
                rezError.Status = Unit.ExecuteStatus.Error;
                Global.Logers.AddError("<Не опознана>", "Ошибка разбора (парсинга) команды", Body, rezError.Error);
                return new HttpResponse(Request, HttpStatusCode.BadRequest, rezError, "application/json");
            }


            Unit.DataCommand dataCommand = new Unit.DataCommand();
            Unit.RezultCommandKKm r = null;
            dataCommand.UnitPassword = UnitPassword;
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;
            dataCommand.Command = "OpenShift";
            dataCommand.NumDevice = NumDevice;
            dataCommand.IdCommand = Guid.NewGuid().ToString();
            dataCommand.CashierName = arg.T1021;
            dataCommand.CashierVATIN = arg.T1203;

            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            // The log text has the same shape as in registration: raw body, separator, then the
            // command JSON.
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Body + "</b>\r\n" + Js, "");

            RezShiftOpen rez = new RezShiftOpen();
            if (r.Status != Unit.ExecuteStatus.Ok)
            {
                rez.ok = false;
                rez.code = 9;
                rez.message = r.Error;
                return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
            }
            // QRCode is read as '&'-separated key=value pairs, and empty pieces are dropped. For
            // example, "fn=111&i=22&fp=333" gives the keys fn, i and fp. Add needs each key to
            // appear only once.
            string[] QrArr = r.QRCode.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, string> QrDic = new Dictionary<string, string>();
            foreach (string Param in QrArr)
            {
                string[] Par = Param.Split(new char[] { '=' });
                QrDic.Add(Par[0], Par[1]);
            }

            rez.ok = true;
            rez.document_number = r.CheckNumber;
            // T1038 comes from SessionNumber, not from the QR string.
            rez.data.T1038 = r.SessionNumber;
            try
            {
                // A missing key throws KeyNotFoundException, which is caught, so fields after it
                // stay unset. For example, with no "fn" key, T1040 is filled but T1041 and T1077
                // are not, and the reply still says ok=true.
                rez.data.T1040 = QrDic["i"];
                rez.data.T1041 = QrDic["fn"];
                rez.data.T1077 = QrDic["fp"];
            }
            catch { }

            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        // Matched by the OpenShift command GUID, which sits in the command JSON
                        // after the raw body in the log text.
                        if (L.TextCommand.Contains(dataCommand.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }
            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Открытие смены


        #region Закрытие смены
        /// <summary>
        /// Closes the shift with a CloseShift command, built the same way as the open. The reply
        /// reuses RezShiftOpen, with the session number, document number and the i, fn and fp
        /// values from the QR string.
        /// </summary>
        public static HttpResponse PostShiftClose(HttpRequest Request, string UnitPassword)
        {
            RezCashier arg = new RezCashier();
            string s = Request.GetBodyAsString();
            string Body = s;
            while (s.Length > 0 && s[0] != '{') s = s.Substring(1);
            try
            {
                arg = JsonConvert.DeserializeObject<RezCashier>(s) ?? throw new JsonSerializationException("Пустая команда");
            }
            catch (Exception exc)
            {
                Unit.RezultCommand rezError = new Unit.RezultCommand();
                rezError.Error = "Ошибка разбора (парсинга) команды: " + Global.GetErrorMessage(exc);
                rezError.Status = Unit.ExecuteStatus.Error;
                Global.Logers.AddError("<Не опознана>", "Ошибка разбора (парсинга) команды", Body, rezError.Error);
                return new HttpResponse(Request, HttpStatusCode.BadRequest, rezError, "application/json");
            }


            Unit.DataCommand dataCommand = new Unit.DataCommand();
            Unit.RezultCommandKKm r = null;
            dataCommand.UnitPassword = UnitPassword;
            dataCommand.IP_client = Request.RemoteEndPoint.ToString();
            dataCommand.Timeout = StandartTimeout;
            dataCommand.Command = "CloseShift";
            dataCommand.NumDevice = NumDevice;
            dataCommand.IdCommand = Guid.NewGuid().ToString();
            dataCommand.CashierName = arg.T1021;
            dataCommand.CashierVATIN = arg.T1203;

            string Js = JsonConvert.SerializeObject(dataCommand, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            // As with the open, a device failure returns ok=false with code 9 and HTTP 200 before
            // the log entry is updated.
            r = (Unit.RezultCommandKKm)Global.UnitManager.AddCommand(dataCommand, "sync", Body + "</b>\r\n" + Js, "");

            RezShiftOpen rez = new RezShiftOpen();
            if (r.Status != Unit.ExecuteStatus.Ok)
            {
                rez.ok = false;
                rez.code = 9;
                rez.message = r.Error;
                return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
            }
            // The same '&' and '=' parsing as in PostShiftOpen, applied to the QR string from the
            // close result.
            string[] QrArr = r.QRCode.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, string> QrDic = new Dictionary<string, string>();
            foreach (string Param in QrArr)
            {
                string[] Par = Param.Split(new char[] { '=' });
                QrDic.Add(Par[0], Par[1]);
            }

            rez.ok = true;
            rez.document_number = r.CheckNumber;
            rez.data.T1038 = r.SessionNumber;
            try
            {
                // If any of the three keys is missing, the catch keeps the reply ok=true, and the
                // fields after the missing key stay unset.
                rez.data.T1040 = QrDic["i"];
                rez.data.T1041 = QrDic["fn"];
                rez.data.T1077 = QrDic["fp"];
            }
            catch { }

            // Обновим запись
            lock (Global.Logers.Log)
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                    try
                    {
                        // The command log entry for the CloseShift GUID gets the reply appended
                        // after the separator, under the same lock as every other handler.
                        if (L.TextCommand.Contains(dataCommand.IdCommand))
                        {
                            L.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(rez, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                            break;
                        }
                    }
                    catch { }
            return new HttpResponse(Request, HttpStatusCode.OK, rez, "application/json");
        }
        #endregion Закрытие смены
    }
}
