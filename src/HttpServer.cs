using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>
    /// Запрос HTTP: метод, путь (Paths - его части), заголовки и тело
    /// </summary>
    public class HttpRequest
    {
        public string Method = "";
        public string Url = "";
        public string[] Paths = new string[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public EndPoint RemoteEndPoint;

        public string GetBodyAsString()
        {
            return Encoding.UTF8.GetString(Body);
        }

        /// <summary>
        /// Читает запрос из потока; null, если соединение закрыто до запроса
        /// </summary>
        public static HttpRequest Read(Stream Stream, EndPoint RemoteEndPoint)
        {
            // Example: "POST /Execute?x=1 HTTP/1.1" gives Method "POST", Url "/Execute?x=1" and
            // Paths ["Execute"].
            string Line = ReadLine(Stream);
            if (string.IsNullOrEmpty(Line)) { return null; }
            string[] Parts = Line.Split(' ');
            HttpRequest Request = new HttpRequest { Method = Parts[0].ToUpperInvariant(), Url = Parts.Length > 1 ? Parts[1] : "/", RemoteEndPoint = RemoteEndPoint };
            // The query is cut off before unescaping, so an escaped "%3F" stays part of the path.
            string Path = Uri.UnescapeDataString(Request.Url.Split('?')[0]);
            // Empty segments are dropped: "/icash//a/" gives ["icash","a"], and "/" gives an empty
            // array.
            Request.Paths = Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Headers end at the first empty line. A repeated header keeps its last value, and a
            // line with nothing before ':' is ignored.
            while ((Line = ReadLine(Stream)) != "")
            {
                int Colon = Line.IndexOf(':');
                if (Colon > 0) { Request.Headers[Line.Substring(0, Colon).Trim()] = Line.Substring(Colon + 1).Trim(); }
            }

            // The body is read only when Content-Length parses to a positive number. If the
            // connection ends early, the unread tail of Body stays as zero bytes.
            if (Request.Headers.TryGetValue("Content-Length", out string Length) && int.TryParse(Length, out int Count) && Count > 0)
            {
                Request.Body = new byte[Count];
                for (int Read = 0; Read < Count;)
                {
                    int n = Stream.Read(Request.Body, Read, Count - Read);
                    if (n <= 0) { break; }
                    Read += n;
                }
            }
            return Request;
        }

        /// <summary>
        /// Reads up to LF and drops every CR. The bytes are decoded as UTF-8 only once the whole
        /// line is in, so a multi-byte character is never split.
        /// </summary>
        private static string ReadLine(Stream Stream)
        {
            MemoryStream Line = new MemoryStream();
            int b;
            while ((b = Stream.ReadByte()) != -1 && b != '\n')
            {
                if (b != '\r') { Line.WriteByte((byte)b); }
            }
            // Returns null only at end of stream with no bytes read; a last line without LF is
            // still returned.
            if (b == -1 && Line.Length == 0) { return null; }
            return Encoding.UTF8.GetString(Line.ToArray());
        }
    }

    /// <summary>
    /// Ответ HTTP; тело-объект передается как JSON
    /// </summary>
    public class HttpResponse
    {
        public HttpStatusCode StatusCode;
        public string ContentType;
        public byte[] Body;

        public HttpResponse(HttpRequest Request, HttpStatusCode StatusCode, string Body, string ContentType)
        {
            this.StatusCode = StatusCode;
            // The charset suffix is added to every content type, JSON included.
            this.ContentType = ContentType + "; charset=utf-8";
            this.Body = Encoding.UTF8.GetBytes(Body ?? "");
        }

        public HttpResponse(HttpRequest Request, HttpStatusCode StatusCode, object Body, string ContentType = "application/json")
            : this(Request, StatusCode, JsonConvert.SerializeObject(Body), ContentType)
        {
        }

        public void Write(Stream Stream)
        {
            // The reason phrase is the enum name, e.g. "HTTP/1.1 404 NotFound". Connection: close
            // matches Serve, which answers one request per connection. Content-Length is the byte
            // count of Body, not the character count.
            string Head = "HTTP/1.1 " + (int)StatusCode + " " + StatusCode + "\r\nContent-Type: " + ContentType + "\r\nContent-Length: " + Body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] HeadBytes = Encoding.ASCII.GetBytes(Head);
            Stream.Write(HeadBytes, 0, HeadBytes.Length);
            Stream.Write(Body, 0, Body.Length);
            Stream.Flush();
        }
    }

    /// <summary>
    /// Построение HTML-страниц сервера
    /// </summary>
    public static class HttpService
    {
        /// <summary>
        /// Template with two &amp;Заголовок markers and one &amp;ТелоСтраницы; VersionPage fills
        /// the title and removes whatever body marker is left.
        /// </summary>
        public const string Page = "<!DOCTYPE html>\r\n<html>\r\n<head><meta charset=\"utf-8\"/><title>&Заголовок</title></head>\r\n<body>\r\n<h1>&Заголовок</h1>\r\n&ТелоСтраницы</body>\r\n</html>\r\n";

        /// <summary>
        /// Раздел страницы; GetLine закрывает его и оставляет место (&amp;ТелоСтраницы) для следующего раздела
        /// </summary>
        public static StringBuilder GetBodyRazdel(string Title)
        {
            // Title and cell texts are escaped so device data cannot break the markup. Each
            // section must be closed with GetLine, or its table stays open.
            return new StringBuilder("<h2>" + System.Security.SecurityElement.Escape(Title) + "</h2>\r\n<table>\r\n");
        }

        public static void GetText(StringBuilder Razdel, string Name, string Value)
        {
            Razdel.Append("<tr><td>" + System.Security.SecurityElement.Escape(Name) + "</td><td>" + System.Security.SecurityElement.Escape(Value) + "</td></tr>\r\n");
        }

        public static void GetLine(StringBuilder Razdel)
        {
            // Appends the body marker again so the next section can take its place.
            Razdel.Append("</table>\r\n<hr/>\r\n&ТелоСтраницы");
        }

        public static string VersionPage()
        {
            // NameProduct goes in unescaped; it is a constant.
            StringBuilder Html = new StringBuilder(Page.Replace("&Заголовок", Global.NameProduct));
            ComDevice.HttpVersion(Html);
            return Html.Replace("&ТелоСтраницы", "").ToString();
        }
    }

    /// <summary>
    /// HTTP-сервер: страница версии (GET /), выполнение команд (POST /Execute с DataCommand в JSON) и API icash (/icash/...);
    /// с Settings.Https - по TLS с сертификатом UtilSertificate.GetCertAndKey()
    /// </summary>
    public class HttpServer
    {
        private TcpListener Listener;
        private bool Https;
        private X509Certificate2 Certificate;

        public void Start(string IP, int Port)
        {
            Https = Global.Settings.Https;
            // The certificate is loaded only here, so a change to Settings.Https or to the
            // certificate takes effect only after the server is started again.
            if (Https) { Certificate = UtilSertificate.GetCertAndKey(); }
            Listener = new TcpListener(IPAddress.Parse(IP), Port);
            Listener.Start();
            // Accept loop on its own long-running thread. AcceptTcpClient throws once Stop closes
            // the listener, and that ends the loop.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    TcpClient Client;
                    try { Client = Listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    // Each connection is served on the thread pool, so requests run at the same
                    // time.
                    Task.Run(() => Serve(Client));
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            Listener.Stop();
        }

        private void Serve(TcpClient Client)
        {
            // Disposing the client closes its stream, which the TLS stream wraps.
            using (Client)
            {
                try
                {
                    Stream Stream = Client.GetStream();
                    if (Https)
                    {
                        SslStream Ssl = new SslStream(Stream);
                        // A TLS handshake is made for each connection. A failed handshake, read or
                        // write is only logged, and the connection closes without a response.
                        Ssl.AuthenticateAsServer(Certificate);
                        Stream = Ssl;
                    }
                    HttpRequest Request = HttpRequest.Read(Stream, Client.Client.RemoteEndPoint);
                    if (Request != null) { Route(Request).Write(Stream); }
                }
                catch (Exception ex)
                {
                    Global.Logers.AddError("HttpServer", Global.GetErrorMessage(ex), "", "");
                }
            }
        }

        /// <summary>
        /// Ответ на запрос; исключение обработчика дает ответ 500 с текстом ошибки
        /// </summary>
        public static HttpResponse Route(HttpRequest Request)
        {
            try
            {
                // Order matters. POST /Execute is matched first, then any method under /icash with
                // at least one more segment, then GET / for the version page. Anything else gets
                // 404 with an empty body.
                if (Request.Method == "POST" && Request.Paths.Length == 1 && Request.Paths[0] == "Execute")
                {
                    return Execute(Request);
                }
                if (Request.Paths.Length > 1 && Request.Paths[0] == "icash")
                {
                    return icash.Execute(Request, UnitPassword(Request));
                }
                if (Request.Method == "GET" && Request.Paths.Length == 0)
                {
                    return new HttpResponse(Request, HttpStatusCode.OK, HttpService.VersionPage(), "text/html");
                }
                return new HttpResponse(Request, HttpStatusCode.NotFound, "", "text/html");
            }
            catch (Exception ex)
            {
                // Any exception, including a bad Authorization header, becomes 500 with the
                // message chain as plain text and is logged with the request body.
                string Error = Global.GetInnerErrorMessage(ex);
                Global.Logers.AddError(Request.Url, Error, Request.GetBodyAsString(), "");
                return new HttpResponse(Request, HttpStatusCode.InternalServerError, Error, "text/plain");
            }
        }

        /// <summary>
        /// Пароль устройства из авторизации Basic (пустой, если ее нет)
        /// </summary>
        public static string UnitPassword(HttpRequest Request)
        {
            // The scheme match is case-sensitive and needs the space, so "basic ..." gives "".
            if (!Request.Headers.TryGetValue("Authorization", out string Auth) || !Auth.StartsWith("Basic ")) { return ""; }
            // Invalid Base64 throws FormatException, which Route turns into 500.
            string UserPassword = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Auth.Substring(6).Trim()));
            // Example: "Basic dXNlcjpwYXNz" decodes to "user:pass" and gives "pass". Without a
            // colon IndexOf is -1, so the whole decoded text is returned.
            return UserPassword.Substring(UserPassword.IndexOf(':') + 1);
        }

        /// <summary>
        /// Команда из тела запроса выполняется синхронно; тело не в JSON дает результат с ошибкой
        /// </summary>
        private static HttpResponse Execute(HttpRequest Request)
        {
            string Text = Request.GetBodyAsString();
            Unit.DataCommand DataCommand;
            try
            {
                DataCommand = JsonConvert.DeserializeObject<Unit.DataCommand>(Text);
                // A body of "null" deserializes to null without an exception, so one is thrown
                // here to take the same error path.
                if (DataCommand == null) { throw new JsonException("Пустое тело запроса"); }
            }
            catch (JsonException ex)
            {
                Unit.RezultCommand Error = new Unit.RezultCommand { Status = Unit.ExecuteStatus.Error, Error = "Ошибка разбора JSON: " + ex.Message };
                Global.Logers.AddError("Execute", Error.Error, Text, "");
                // Parse errors return status 200 with an Error result, so the client reads the
                // outcome from the JSON, not from the HTTP code.
                return new HttpResponse(Request, HttpStatusCode.OK, Error);
            }
            // The client address always comes from the socket; any IP_client in the body is
            // overwritten.
            DataCommand.IP_client = Request.RemoteEndPoint?.ToString();
            // RunComPort = false только у предупреждения о лицензии, которое печатает сам сервер
            DataCommand.RunComPort = true;
            try
            {
                // The result of AddCommand is serialized as JSON in a 200 response.
                return new HttpResponse(Request, HttpStatusCode.OK, Global.UnitManager.AddCommand(DataCommand, "sync", Text));
            }
            catch (Exception ex)
            {
                // The error result echoes Command, IdCommand and NumDevice so the client can match
                // it to its request. Here the status is 500, unlike a parse error.
                Unit.RezultCommand Error = new Unit.RezultCommand { Command = DataCommand.Command, IdCommand = DataCommand.IdCommand, NumDevice = DataCommand.NumDevice, Status = Unit.ExecuteStatus.Error, Error = Global.GetInnerErrorMessage(ex) };
                Global.Logers.AddError(DataCommand.Command, Error.Error, Text, "");
                return new HttpResponse(Request, HttpStatusCode.InternalServerError, Error);
            }
        }
    }
}
