/*
 * Builds a machine key, gets a signed license file from a remote license service, verifies that
 * file, and decides per device command whether the command may run. CalculationKey hashes hardware
 * identifiers, or a string saved earlier in the registry, into a 32-character hex key cached in
 * ck. LicenseVerification reads ComPort.obj from the settings folder and checks the file against
 * that key and the stored e-mail, an RSA signature and an expiry date, then sets the shared
 * CountLicense, DataLicense and LicenzeOptions. GetComSettings fetches and writes that file and
 * re-verifies through InitLicenseKkm. PostCheck samples these checks per command and, past the
 * grace periods, throws or rewrites the command data through CheckData, while Logs collects a
 * trace across all of these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using NordeTo;
using Microsoft.Win32;

namespace NordeTo
{
    
    static public class ComDevice
    {
        /// <summary>
        /// Trace text that the verification and fetch steps append to. Pass 0 of
        /// LicenseVerification resets it, and so does GetComSettings when called with SaveError; it
        /// is handed to Global.Logers.AddError as the detail text.
        /// </summary>
        public static string Logs = "";
        /// <summary>
        /// License count parsed from the last verified file; 0 means no usable license. PostCheck
        /// reads it and CountComDevice exposes it.
        /// </summary>
        private static int CountLicense = 0;
        /// <summary>
        /// Two-digit number that follows the first '/' in the file header. PostCheck tests bit 1 to
        /// allow electronic lock devices; bit 2 zeroes the count.
        /// </summary>
        private static int LicenzeOptions = 0;
        /// <summary>
        /// Expiry date from the last parsed file. default(DateTime) means no file has been parsed
        /// yet, and PostCheck treats that as a signal to load the file.
        /// </summary>
        public static DateTime DataLicense = new DateTime();
        /// <summary>
        /// Lock object held by PostCheck around LicenseVerification, which mutates the shared
        /// statics and the license file.
        /// </summary>
        public static object Syn = new object();
        public const bool test = false;
        public static int CountComDevice 
        {
            get {
                return CountLicense;
            }
        }

        [Obfuscation(Feature = "virtualization", Exclude = false)]
        static public int NewComDevice()
        {
            // The key is computed first so that ck and Settings.SerialNumber are filled before
            // pass 0 of verification compares the file against them.
            CalculationKey();
            return LicenseVerification();
        }

        static public string ck = "";
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static string CalculationKey()
        {
            // The key is computed once per process; later calls return the cached value even if
            // the hardware or the settings change.
            if (ck != "")
            {
                return ck;
            }
            byte[] hash = null;
            StringBuilder sb = null;
            Dictionary<string, string> ListParam = new Dictionary<string, string>();
            // This service name adds a fixed entry, so ListParam is never empty and the hardware
            // query below is skipped entirely for it.
            if (Global.NameService == "Driver1cKkm")
            {
                ListParam.Add("Product", "TUWS");
            }

            string ProcessorId = "";
            // IdSSLProtocol holds a GUID saved by an earlier run. The MD5 hex of that GUID names a
            // registry key whose default value holds the raw hardware string from that run, so
            // later runs reuse it instead of querying the hardware again.
            if (Global.Settings.IdSSLProtocol != "")
            {
                try
                {
                    hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Global.Settings.IdSSLProtocol));
                    sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2"));
                    }
                    string hashw0w = sb.ToString();

                    RegistryKey loggedInuserRegKey = Registry.Users;

                    // Every user hive under HKEY_USERS is scanned, which includes the hive written
                    // through HKEY_CURRENT_USER below. Any exception abandons the lookup, and
                    // control falls through to a fresh hardware query.
                    foreach (string subKeyName in loggedInuserRegKey.GetSubKeyNames())
                    {
                        object oiq = Registry.GetValue(loggedInuserRegKey.Name + "\\" + subKeyName + @"\Software\Google\Chrome\NativeMessagingHosts\" + hashw0w, string.Empty, null);
                        // The break stops at the first hive that has the value, so the fixed
                        // "ProcessorId" key is added at most once.
                        if (oiq != null) { ListParam.Add("ProcessorId", (string)oiq); break; }
                    }
                }
                catch { }
            }

            // Hardware is queried only when neither the service tag nor a saved registry value
            // supplied an entry.
            if (ListParam.Count == 0)
            {
                string StrCalculat = "";

                string filec = System.IO.Path.Combine(Global.GerPahtSettings(), "ComPort.obj");

                        try
                        {
                            ManagementObjectSearcher MOS = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
                            foreach (ManagementObject mo in MOS.Get())
                            {
                                // On machines with several processors the loop keeps only the id
                                // of the last one returned.
                                ProcessorId = mo["ProcessorId"].ToString();
                            }
                            ListParam.Add("ProcessorId", ProcessorId);
                        }
                        catch { }

                        try
                        {
                            ManagementObjectSearcher objMOS = new ManagementObjectSearcher("root\\CIMV2", "SELECT * From Win32_BaseBoard");
                            foreach (ManagementObject mo in objMOS.Get())
                            {
                                // The keys are fixed, so a second baseboard would throw on the
                                // duplicate key inside the try and leave the first board's values.
                                // A null SerialNumber throws too, and the catch swallows it.
                                ListParam.Add("CardID", mo["SerialNumber"].ToString());
                                ListParam.Add("CardType", mo["Product"].ToString());
                            }
                        }
                        catch { }

                        // Values are joined in the dictionary's enumeration order with no
                        // separator. For example, processor "ABC" with card "123" and type "X"
                        // gives "ABC123X".
                        foreach (KeyValuePair<string, string> V in ListParam)
                        {
                            StrCalculat += V.Value;
                        }

                        // A new GUID is generated, its MD5 hex names a registry key under the
                        // current user, and the raw string is stored in that key. The GUID goes
                        // into settings so the next run takes the registry branch above. If this
                        // step fails, the key is still computed from this run's values.
                        try
                        {
                            string GuidR = Guid.NewGuid().ToString();
                            hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(GuidR));
                            sb = new StringBuilder();
                            for (int i = 0; i < hash.Length; i++)
                            {
                                sb.Append(hash[i].ToString("x2"));
                            }
                            string hashw = sb.ToString();

                            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Google\Chrome\NativeMessagingHosts\" + hashw, string.Empty, StrCalculat);
                            Global.Settings.IdSSLProtocol = GuidR;
                            Global.SaveSettings();
                        }
                        catch { }
                    
            }

            // The service name is always appended last, so the same hardware gives a different key
            // for each service.
            ListParam.Add("NameService", Global.NameService);

            string StrCalculatAll = "";
            foreach (KeyValuePair<string, string> V in ListParam)
            {
                StrCalculatAll += V.Value;
            }


            // The result is the lowercase MD5 hex, 32 characters long. LicenseVerification
            // compares it against the first 32 characters of the license header.
            hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(StrCalculatAll));
            sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            string hash0 = sb.ToString();
            // The key is only assigned to Settings here; it is persisted when some later code
            // calls SaveSettings.
            Global.Settings.SerialNumber = hash0;
            ck = hash0;

            return hash0;
        }

        /// <summary>
        /// Uses Rijndael with a 256-bit block and a 256-bit key in CBC mode, with the key bytes
        /// also used as the IV. ISO10126 padding fills the final block with random bytes. When Cryp
        /// is true, UTF-8 text becomes Base64 ciphertext; when false, the Base64 is decrypted back
        /// to text. Malformed Base64 or a bad final block throws to the caller.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static string SymmetricEncrypt(string text, bool Cryp)
        {
            RijndaelManaged crypto = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 256,
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_CHAR_SECRET_KEY_"),
            };

            if (Cryp)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                var t = crypto.CreateEncryptor(crypto.Key, crypto.Key);

                return Convert.ToBase64String(t.TransformFinalBlock(bytes, 0, bytes.Length));
            }
            else
            {
                var de = crypto.CreateDecryptor(crypto.Key, crypto.Key);
                var b = Convert.FromBase64String(text);
                var desBytes = de.TransformFinalBlock(b, 0, b.Length);
                string desStr = System.Text.Encoding.UTF8.GetString(desBytes);

                return desStr;
            }
        }


        /// <summary>
        /// Sends a request for a trial with the machine key and e-mail. Any failure to get a
        /// response returns silently; on success only Settings.OldRun is stamped and saved.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static void GetTest(string EmailTest = "")
        {
            string CKey = CalculationKey();
            string Email;
            if (EmailTest != "")
            { Email = EmailTest; }
            else { Email = Global.Settings.LicenseEmail; }
            // A placeholder is used when there is no e-mail, so the URL path segment is never
            // empty.
            if (Email == "") { Email = "<не указан>"; }

            var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://belmevel.example/base/hs/license/test/"+Global.NameProduct+"/" + CKey + "/" + Email + "/");
            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "application/json; charset=UTF-8";
            httpWebRequest.Timeout = 20000;
            httpWebRequest.PreAuthenticate = true;
            NetworkCredential Network = new NetworkCredential("<LICENSE_SERVICE_USER>", "<LICENSE_SERVICE_PASSWORD>");
            httpWebRequest.Credentials = Network;

            HttpWebResponse httpResponse;

            try
            {
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (Exception)
            {
                return;
            }

            StreamReader ss = new StreamReader(httpResponse.GetResponseStream(), System.Text.Encoding.UTF8);
            string V = ss.ReadToEnd();

            Global.Settings.OldRun = DateTime.Now;
            Global.SaveSettings();
        }


        /// <summary>
        /// Runs in two modes. With Verifi true it is a background check-in that almost always
        /// returns "Ok". With Verifi false it asks the service to allocate CountLic licenses,
        /// writes the returned file and re-verifies it. It returns "Ok" on the handled paths,
        /// otherwise the error or response text.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static string GetComSettings(bool Verifi = true, int CountLic = 0, string KeySubLicensing = "", bool ForcedSave = false, bool SaveError = false)
        {
            if (Verifi)
            {
                Random rand = new Random();
                // In check-in mode, rand.Next(0, 40) returns 0 for only 1 call in 40; the other 39
                // return "Ok" without any network traffic.
                if (rand.Next(0, 40) != 0)
                {
                    return "Ok";
                }
            }


            string CCou = CountLic.ToString();


            string CKey = CalculationKey();
            string Email;
            Email = Global.Settings.LicenseEmail;
            if (Email == "") { Email = "<не указан>"; }
            string passwordHash = "None";

            // An external key has the form "email/hash". The second part is sent prefixed with
            // "%23", the URL-encoded '#'. A key without a '/' makes strs[1] throw out of this
            // method.
            if (KeySubLicensing != "")
            {
                string[] strs = KeySubLicensing.Split('/');
                Email = strs[0];
                passwordHash = "%23"+strs[1];
            }
            else if (Global.Settings.LicensePass != "")
            {
                // The user's own password is sent only as its lowercase MD5 hex.
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Global.Settings.LicensePass));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                passwordHash = sb.ToString();
            }

            //Если работаем с внешней лицензией запоминаем е-мейл
            if (KeySubLicensing != "" && Email != Global.Settings.LicenseEmail && CountLic != 0)
            {
                // The external e-mail is stored with an empty password, so the e-mail comparison
                // in LicenseVerification matches the file fetched for it.
                Global.Settings.LicenseEmail = Email;
                Global.Settings.LicensePass = "";
                Global.SaveSettings();
            }
            //Если вызов был с внешней лицензией и не вернулась лицензия, то очищаем признак внешней лицензии
            if (KeySubLicensing != "" && CountLic == 0)
            {
                // The stored credentials are cleared before the request is sent, whatever the
                // service then answers.
                Global.Settings.LicenseEmail = "";
                Global.Settings.LicensePass = "";
                Global.SaveSettings();
            }

            HttpWebRequest httpWebRequest;
            if (Verifi)
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create("https://belmevel.example/base/hs/license/verifi/" + Global.NameProduct + "/" + CKey + "/" + Email + "/" + passwordHash + "/");
            }
            else
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create("https://belmevel.example/base/hs/license/get/" + Global.NameProduct + "/" + CKey + "/" + Email + "/" + passwordHash + "/?CountLic=" + CCou);
            }





            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "application/json; charset=UTF-8";
            httpWebRequest.Timeout = 40000;
            httpWebRequest.PreAuthenticate = true;
            // The Basic authorization header is set explicitly, so credentials go out with the
            // first request instead of after a challenge.
            var bytes = Encoding.UTF8.GetBytes("<LICENSE_SERVICE_USER>:<LICENSE_SERVICE_PASSWORD>");
            httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(bytes));

            // SaveError starts a fresh trace so the logged entry covers only this fetch.
            if (SaveError) { Logs = ""; }
            Global.ErrorLicense = "";
            HttpWebResponse httpResponse = null;

            try
            {
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // In check-in mode a network failure still counts as "Ok", so a machine without
                // connectivity keeps its current license.
                if (Verifi)
                {
                    return "Ok";
                }

                Logs += "\r\n Ошибка вызова сервиса лицензирования";

                string TextError = "";
                try
                {
                    TextError = ex.Message;

                    // ex.Response can be null, for example on a timeout. The resulting exception
                    // is swallowed, and the text keeps only the message.
                    StreamReader ss = new StreamReader(ex.Response.GetResponseStream(), System.Text.Encoding.UTF8);
                    TextError += "<br/>" + ss.ReadToEnd();
                }
                catch { }

                Logs += "\r\n" + TextError;
                Global.ErrorLicense = TextError;
                if (SaveError)
                {
                    Global.Logers.AddError("GetLicense", "Ошибка вызова сервиса лицензирования", TextError, Logs);
                }
                if (!SaveError)
                {
                    // When errors are not logged immediately, the text is appended to Logs again
                    // so the caller's later log entry includes it.
                    Logs += ":\r\n" + TextError;
                }
                return TextError;
            }

            if (Verifi)
            {
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    var dataStream = httpResponse.GetResponseStream();
                    StreamReader ss = new StreamReader(httpResponse.GetResponseStream(), System.Text.Encoding.UTF8);
                    string V = ss.ReadToEnd();
                    // One specific response body makes the check-in delete the local license file
                    // and zero the count. Any other body only stamps OldRun.
                    if (V == "F4DV58ERF86EVDD")
                    {
                        File.Delete(System.IO.Path.Combine(Global.GerPahtSettings(), "ComPort.obj"));
                        CountLicense = 0;
                    }
                    Global.Settings.OldRun = DateTime.Now;
                    Global.SaveSettings();
                }

                return "Ok";
            }

            // Reached only in get mode. The body is read and saved when licenses were requested or
            // when saving is forced.
            if (httpResponse.StatusCode == HttpStatusCode.OK && !Verifi)
            {
                if (CountLic > 0 || ForcedSave)
                {
                    var dataStream = httpResponse.GetResponseStream();
                    StreamReader ss = new StreamReader(httpResponse.GetResponseStream(), System.Text.Encoding.UTF8);
                    string V = ss.ReadToEnd();
                    // The body is written if it is longer than 20 characters, if no license date
                    // is held in memory, or if saving is forced. A short reply while a license is
                    // loaded keeps the existing file. For example, a 3-character body with
                    // DataLicense set is not written.
                    if (V.Length > 20 || (DataLicense == new DateTime() || ForcedSave))
                    {
                        File.WriteAllText(System.IO.Path.Combine(Global.GerPahtSettings(), "ComPort.obj"), V);
                        Global.Settings.OldRun = DateTime.Now;
                        Global.SaveSettings();
                        Logs += "\r\n Лицензия записана на диск";
                    }
                    else
                    {
                        Logs += "\r\n Лицензия не выделена, нет записи";
                    }

                    // Re-verifies starting at pass 3, so a bad or missing file cannot trigger
                    // another fetch. A failure on pass 3 recurses to pass 4, which returns 0.
                    InitLicenseKkm(3);

                    if (SaveError && Global.Settings.RegisterAllCommand)
                    {
                        Global.Logers.AddError("GetLicense", "", "", Logs);
                    }

                    return "Ok";
                }
            }

            // Reached when a successful response came for zero requested licenses without a forced
            // save, or when the status was not OK.
            if (CountLic == 0)
            {
                // Only the user's own license file is deleted. A file fetched for an external key
                // is kept.
                if (KeySubLicensing == null || KeySubLicensing == "")
                {
                    File.Delete(System.IO.Path.Combine(Global.GerPahtSettings(), "ComPort.obj"));
                }

                Global.Settings.OldRun = DateTime.Now;
                Global.SaveSettings();
                Logs += "\r\n Получено 0 лицензий";
                InitLicenseKkm(3);
                if (SaveError && Global.Settings.RegisterAllCommand)
                {
                    Global.Logers.AddError("GetLicense", "", "", Logs);
                }
                return "Ok";
            }

            // Remaining case: a non-OK status while licenses were requested. The response body is
            // logged and returned as the error text.
            Logs += "\r\n Ошибка записи лицензии на диск";

            var dataStreamE = httpResponse.GetResponseStream();
            StreamReader ssE = new StreamReader(httpResponse.GetResponseStream(), System.Text.Encoding.UTF8);
            string VE = ssE.ReadToEnd();

            Logs += "\r\n" + VE;

            if (SaveError)
            {
                Global.Logers.AddError("GetLicense", "Ошибка записи лицензии на диск", "Error", Logs);
            }

            return VE;
        }

        /// <summary>
        /// Status is a pass counter that drives a retry chain by recursion. Each failure (a read
        /// error, a key or e-mail mismatch, a bad signature, an expired date or a parse error)
        /// calls again with Status+1. Passes 0, 1 and 3 re-read the file, pass 2 fetches a new file
        /// from the service, and pass 4 or higher returns 0. Trace: a bad signature on pass 0 goes
        /// to pass 1, fails again, and pass 2 fetches. The nested InitLicenseKkm(3) then verifies
        /// the new file and sets CountLicense, which pass 2 returns.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static int LicenseVerification(int Status = 0, String KeySubLicensing = "", bool NotGet = false, bool SaveError = false)
        {
            if (Status == 0)
            {
                DataLicense = new DateTime();
                Logs = "\r\n Первый проход";

                if (Global.Settings.LicenseEmail != "") { Logs += "\r\n Есть Емайл"; }
                else { Logs += "\r\n Нет Email-a"; }

                if (Global.Settings.LicensePass != "") { Logs += "\r\n Есть пароль"; }
                else { Logs += "\r\n Нет пароля"; }

            }
            else if (Status == 1)
            {
                Logs += "\r\n Второй проход";
                // A short pause before the second read gives a file that is still being written
                // time to settle.
                System.Threading.Thread.Sleep(100);
            }
            else if (Status == 2)
            {
                Logs += "\r\n Третий проход";
                // A fetch needs either both a stored e-mail and a password, or an external key.
                if ((Global.Settings.LicenseEmail != "" && Global.Settings.LicensePass != "") || KeySubLicensing != "")
                {
                    int C = 1;
                    Logs += "\r\n Начинаем вызов сервиса";
                    // The return value is ignored. The count arrives through CountLicense, which
                    // the nested InitLicenseKkm(3) call sets, and the request asks for 1 license.
                    GetComSettings(false, C, KeySubLicensing, false, false);

                    if (SaveError && Global.Settings.RegisterAllCommand)
                    {
                        Global.Logers.AddError("GetLicense", "", "", Logs);
                    }

                    return CountLicense;
                }
                else
                {
                    Logs += "\r\n Получение прервано";
                    CountLicense = 0;
                    if (SaveError)
                    {
                        Global.Logers.AddError("GetLicense", "Error", "", Logs);
                    }

                    return 0;
                }
            }
            else if (Status == 3) //Четвертый проход
            {
                Logs += "\r\n Выход из запроса";
            }
            else if (Status >= 4)
            {
                Logs += "\r\n Запрос неудачный";
                CountLicense = 0;
                if (SaveError && Global.Settings.RegisterAllCommand)
                {
                    Global.Logers.AddError("GetLicense", "", "", Logs);
                }
                return 0;
            }


            string path = Global.GerPahtSettings();

            string CKey = CalculationKey();


            string Myfile = System.IO.Path.Combine(path, "ComPort.obj");
            if (!System.IO.File.Exists(Myfile))
            {
                Logs += "\r\n Файл не существует";
                // With NotGet the method reports 0 without contacting the service and leaves
                // CountLicense unchanged.
                if (NotGet)
                {
                    Logs += "\r\n Выход без запроса";
                    if (SaveError && Global.Settings.RegisterAllCommand)
                    {
                        Global.Logers.AddError("GetLicense", "", "", Logs);
                    }
                    //Только проверка подпись/дата
                    return 0;
                }

                // With an external key and no file, the method jumps straight to the fetch pass.
                if (KeySubLicensing != "" && Status < 2)
                {
                    int CountLicF = LicenseVerification(2, KeySubLicensing, true);

                    if (SaveError && Global.Settings.RegisterAllCommand)
                    {
                        Global.Logers.AddError("GetLicense", "", "", Logs);
                    }

                    return CountLicF;
                }

                CountLicense = 0;


                if (SaveError && Global.Settings.RegisterAllCommand)
                {
                    Global.Logers.AddError("GetLicense", "", "", Logs);
                }

                return 0;
            }

            Logs += "\r\n Файл существует";

            string CountLic;
            try
            {
                CountLic = System.IO.File.ReadAllText(Myfile);
                Logs += "\r\n Файл прочитан";
            }
            catch
            {
                Logs += "\r\n Ошибка чтения файла";

                int CountLicF = LicenseVerification(++Status, KeySubLicensing, NotGet);

                if (SaveError)
                {
                    Global.Logers.AddError("GetLicense", "Error", "", Logs);
                }

                return CountLicF;
            }

            try
            {
                // The count and date are reset before parsing, so any failure below leaves 0 and
                // the default date, except for an expired file, which keeps its date.
                CountLicense = 0;
                DataLicense = new DateTime();

                // The header is the text before the first '\r'. Its last 8 characters are digits
                // in the order count (2), day, month and two-digit year. For example, a header
                // ending in "05311224" means 5 licenses valid through 2024-12-31. d2b is the
                // header without those 8 digits.
                string d2 = CountLic.Substring(0, CountLic.IndexOf('\r'));
                string d2b = d2.Substring(0, d2.Length - 8);

                // The signature is the Base64 text after the header. Convert.FromBase64String
                // skips the leading line break as whitespace.
                byte[] dataBuffer = Convert.FromBase64String(CountLic.Substring(CountLic.IndexOf('\r')));


                string Ey = "";
                // Without a colon, everything in d2b after the 32-character key counts as the
                // e-mail part. With a colon, the field between the first and second colon is used.
                if (d2b.IndexOf(':') == -1)
                {
                    Ey = d2b.Substring(32);
                }
                else
                {
                    Ey = d2b.Split(':')[1];
                }

                string Ey1 = "";
                // The stored e-mail is split the same way, so its second field is what gets
                // compared.
                if (Global.Settings.LicenseEmail.IndexOf(':') == -1)
                {
                    Ey1 = Global.Settings.LicenseEmail;
                }
                else
                {
                    Ey1 = Global.Settings.LicenseEmail.Split(':')[1];
                }

                LicenzeOptions = 0;
                if (d2b.IndexOf('/') != -1)
                {
                    try
                    {
                        // The options are read as the two characters after the first '/'.
                        // Non-digits, or fewer than two characters, leave the options at 0.
                        LicenzeOptions = int.Parse(d2b.Substring(d2b.IndexOf('/') + 1, 2));
                    }
                    catch { }
                }


                // A key or e-mail mismatch moves on to the next pass. A header shorter than 32
                // characters throws and reaches the outer catch, which also moves on.
                if (d2b.Substring(0, 32) != CKey || Ey != Ey1)
                {
                    Logs += "\r\n Не совпадает: (" + d2b + " != " + CKey + Global.Settings.LicenseEmail + ")";
                    int CountLicF = LicenseVerification(++Status, KeySubLicensing, NotGet);

                    if (SaveError)
                    {
                        Global.Logers.AddError("GetLicense", "Error", "", Logs);
                    }

                    return CountLicF;
                }

                // The signature covers the MD5 of the whole header, including the count and date
                // digits, so changing either one breaks verification.
                byte[] hash1 = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(d2));

                string Pek = "<RSAKeyValue><Modulus>vSfFtanriHM9eSQQSYdyLGs1l5b3q+Qogjw90Km/77TuNmQnXh0pvKVLHLaufXxhN1mBPjb0FVDYZ+r3UvbymcxMS1GEokl230wwy74T7OWiP5hdiWkx/H56sYRHrX5g7+VDbVvKvhZy1XnLM3cZFP0WZ40jInV7/wa9wE+TQU94+GTpLu10+FWSoo5EDIWsxjN0Y/dYkLg6cjUNadjjEg/9EdF3AM5XgLjEgb4JKGbi1geQRJueMTimOjpsjpOqh5SL5ckFghJ2RK7VchaC7LE+E0lkx2R03lyJfGZN9X0iPzhO+AF18FdqJ/IeJB9erfyGRu41PQ+ruFj7P8PEuQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

                var csp1 = new RSACryptoServiceProvider();
                csp1.FromXmlString(Pek);
                // The check uses PKCS#1 v1.5 padding with MD5. Only a public key is embedded, so
                // this code can check a file but cannot produce one.
                if (!csp1.VerifyHash(hash1, dataBuffer, HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1))
                {
                    //Не верно
                    Logs += "\r\n Подпись не совпадает";
                    int CountLicF = LicenseVerification(++Status, KeySubLicensing, NotGet);

                    if (SaveError)
                    {
                        Global.Logers.AddError("GetLicense", "Error", "", Logs);
                    }

                    return CountLicF;
                }

                // For example, the final digits "311224" give year 2000+24, month 12 and day 31.
                // An impossible date such as month 13 throws, and the catch moves on to the next
                // pass.
                DateTime date = new DateTime(2000 + Int32.Parse(d2.Substring(d2.Length - 2, 2)), Int32.Parse(d2.Substring(d2.Length - 4, 2)), Int32.Parse(d2.Substring(d2.Length - 6, 2)));

                DataLicense = date;

                TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById("Russian Standard Time");
                // Today is taken as the date in the "Russian Standard Time" zone. A license stays
                // valid through its own date. An expired file keeps DataLicense set with the count
                // at 0, and PostCheck's grace periods rely on that date.
                if (date < (TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzi).Date))
                {
                    //Просрочена
                    Logs += "\r\n Дата просрочена";
                    return LicenseVerification(++Status, KeySubLicensing, NotGet);
                }

                // The count is the two digits before the date, so one file carries at most 99
                // licenses.
                int dd = Int32.Parse(d2.Substring(d2.Length - 8, 2));
                CountLicense = dd;
                Logs += "\r\n Есть лицензия";

                if (SaveError && Global.Settings.RegisterAllCommand)
                {
                    Global.Logers.AddError("GetLicense", "Ок", "", Logs);
                }

                return dd;

            }
            catch (Exception)
            {
                //Ошибка
                Logs += "\r\n Ошибка проверки лицензии";
                int CountLicF = LicenseVerification(++Status, KeySubLicensing, NotGet);

                if (SaveError)
                {
                    Global.Logers.AddError("GetLicense", "Error", "", Logs);
                }

                return CountLicF;
            }
        }

        
        /// <summary>
        /// Runs verification starting at the given pass, then repairs a last-run timestamp that
        /// lies in the future.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        private static void InitLicenseKkm(int Status = 0)
        {
            int CountL = LicenseVerification(Status);

            if (CountL == -1) { return; }

            // Время последней попытки
            if (Global.Settings.OldRun > DateTime.Now)
            {
                Global.Settings.OldRun = new DateTime(2000, 1, 1);
            }
        }

        /// <summary>
        /// Called per device command. It returns true to let the command proceed. It may throw
        /// SystemException once the grace periods are over, and it may rewrite Data through
        /// CheckData. NoRandom forces a full check instead of a sampled one.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static bool PostCheck(dynamic Data, Unit Unit, bool NewTask = false, bool NoRandom = false, bool  NotPrint = false)
        {
            int Lic = 0;
            Random rand = new Random();
            string KeySubLicensing = "";
            string UnitPassword = "";

            // Data is dynamic. The external key and the unit password are read only from
            // DataCommand objects.
            if (Data is Unit.DataCommand)
            {
                if (Data.KeySubLicensing != null && Data.KeySubLicensing != "")
                {
                    KeySubLicensing = Data.KeySubLicensing;
                }
            }

            if (Data is Unit.DataCommand)
            {
                UnitPassword = Data.UnitPassword;
            }

            // Commands and results flagged with RunComPort false skip licensing entirely. The
            // warning receipt below relies on this to avoid calling back into this method.
            if (Data is Unit.DataCommand && Data.RunComPort == false)
            {
                return true;
            }
            else if (Data is Unit.RezultCommand && Data.RunComPort == false)
            {
                return true;
            }

            if (NewTask && KeySubLicensing != "")
            {
                // With an external key the check can run in a background task, and the caller gets
                // true at once. An exception thrown inside that task does not reach the caller.
                Task taskCheck = new Task(() => { PostCheck(Data, Unit, false, NoRandom); });
                taskCheck.Start();
                return true;
            }

            // Any DataCommand or RezultCommand that reaches this point has RunComPort true, so for
            // those types a full check is always forced.
            if (Data is Unit.DataCommand && Data.RunComPort == true)
            {
                NoRandom = true;
            }

            if (Data is Unit.RezultCommand && Data.RunComPort == true)
            {
                NoRandom = true;
            }

            // Both branches do the same thing: without NoRandom, only a 1-in-20 draw of 0 leads to
            // a full check, and values 1 to 19 let the command through early.
            if (KeySubLicensing == "")
            {
                if (!NoRandom)
                {
                    Lic = rand.Next(0, 20);
                }
            }
            else
            {
                if (!NoRandom)
                {
                    Lic = rand.Next(0, 20);
                }
            }

            // An external key with no licenses counted always gets a full check.
            if (CountLicense == 0 && KeySubLicensing != "")
            {
                Lic = 0;
            }

            if (DataLicense == default(DateTime))
            {
                // On first use the file is loaded without fetching (NotGet), only to fill
                // DataLicense.
                LicenseVerification(0, KeySubLicensing, true);
            }
            int ZapuskGetLicense = 0;
            // From 2 days before expiry onward a full check is forced, starting at the fetch pass.
            // For example, expiry on the 10th and today the 8th gives 8 ≤ 8, so pass 2.
            if (DataLicense != default(DateTime) && (DataLicense.AddDays(-2) <= DateTime.Today))
            {
                Lic = 0;
                ZapuskGetLicense = 2;
            }


            // Electronic lock devices are always checked unless option bit 1 is set.
            if (Unit.SettDr.TypeDevice.Type == TypeDevice.enType.ЭлектронныеЗамки && ((LicenzeOptions & 1) == 0)){
                Lic = 0;
            }



            if (Lic != 0) {  
                return true; 
            }

            int CountLic = 0;
            // The lock prevents concurrent commands from interleaving the shared statics and the
            // file operations.
            lock (Syn)
            {
                CountLic = LicenseVerification(ZapuskGetLicense, KeySubLicensing, false, true);
            }

            Logs += "/" + CountLic.ToString();


            //Если это замок и нет подтвержденной лицензии обнуляем
            if (Unit.SettDr.TypeDevice.Type == TypeDevice.enType.ЭлектронныеЗамки && ((LicenzeOptions & 1) == 0))
            {
                CountLic = 0;
                DataLicense = new DateTime();
            }

            //Evotor obhodim vsegda
            if (Unit.SettDr.TypeDevice.UnitDevice == TypeDevice.enUnitDevice.Evotor) { return true; }

            //Если запрещено лечатать на этом ПК
            if (CountLic >= 1 && ((LicenzeOptions & 2) != 0))
            {
                CountLic = 0;
                DataLicense = new DateTime();
            }



            if (CountLic == -1)
            { return true; }

            // Время последней попытки
            if (Global.Settings.OldRun > DateTime.Now)
            {
                Global.Settings.OldRun = new DateTime(2000, 1, 1);
            }
            if (CountLic > 0)
            {
                // Check-ins apply only when there is a password or an external key. They run every
                // 10 days for the user's own license, and in effect never (300000 days) for an
                // external key. The background call contacts the service only on its 1-in-40 draw.
                if (!string.IsNullOrEmpty(Global.Settings.LicensePass) || !string.IsNullOrEmpty(KeySubLicensing))
                {
                    int Days = 10;
                    if (KeySubLicensing != "")
                    {
                        Days = 300000;
                    }

                    if (Global.Settings.OldRun < DateTime.Now.AddDays(-Days))
                    {
                        Task task = new Task(() => {GetComSettings(true,CountLic,KeySubLicensing); });
                        task.Start();
                    }
                }
            }

            // Any positive count is treated as 10000, so every unit number up to 10000 passes the
            // check below.
            if (CountLic > 0) { CountLic = 10000; }

            if (CountLic >= Unit.NumUnit)
            { return true; }

            if (NotPrint)
            { return true; }

            bool PrintEvent = true;

            // One day of grace after expiry. For example, expiry on the 10th still allows commands
            // through the 11th. The default date never passes this test.
            if (DataLicense.AddDays(1) >= DateTime.Today)
            {
                //Запас на день, не закрываем
                return true;
            }

            // External keys get five days of grace after expiry.
            if (KeySubLicensing != "" && DataLicense.AddDays(5) >= DateTime.Today)
            {
                //Запас на 5 дней, не закрываем
                return true;
            }

            // More than ten days past expiry with an external key stops the command.
            if (KeySubLicensing != "" && DataLicense.AddDays(10) < DateTime.Today)
            {
                //Если по прошествин 10 дней ничего не нашлос
                throw new SystemException("Нет лицензии!");
            }
            


            // For the user's own license: a known date more than ten days past stops the command.
            // With no date at all, lock devices stop and other devices have their data rewritten
            // by CheckData and continue. A license 2 to 10 days past expiry falls through to the
            // warning below and returns true.
            if (DataLicense.AddDays(10) < DateTime.Today)
            {
                //Если по прошествин 10 дней ничего не нашлос
                if (DataLicense != default(DateTime))
                {
                    throw new SystemException("Нет лицензии!");
                }

                if (DataLicense == default(DateTime))
                {
                    if(Unit.SettDr.TypeDevice.Type == TypeDevice.enType.ЭлектронныеЗамки)
                    {
                        throw new SystemException("Нет лицензии!");
                    }

                    CheckData(Data);
                }
                else
                {
                    PrintEvent = false;
                }
            }
            //Печатаем ошибку для чековых ККМ
            if (Unit.SettDr.TypeDevice.Type == TypeDevice.enType.ФискальныйРегистратор || Unit.SettDr.TypeDevice.Type == TypeDevice.enType.ПринтерЧеков)
                { 
                Task task = new Task(() =>
                {
                    //Печатаем предупреждение
                    Unit.DataCommand DataC = new Unit.DataCommand();
                    DataC.Command = "RegisterCheck";
                    DataC.IsFiscalCheck = false;
                    DataC.NotPrint = false;
                    DataC.NumDevice = Unit.SettDr.NumDevice;
                    DataC.UnitPassword = UnitPassword;
                    DataC.RunComPort = false;

                    // The warning has four lines: a large, intense header, two message lines, and
                    // an action line whose text depends on whether an external key is in use.
                    DataC.CheckStrings = new Unit.DataCommand.CheckString[4];

                    DataC.CheckStrings[0] = new Unit.DataCommand.CheckString();
                    DataC.CheckStrings[0].PrintText = new Unit.DataCommand.PrintString();
                    DataC.CheckStrings[0].PrintText.Font = 1;
                    DataC.CheckStrings[0].PrintText.Intensity = 15;
                    DataC.CheckStrings[0].PrintText.Text = "ВНИМАНИЕ!";



                    DataC.CheckStrings[1] = new Unit.DataCommand.CheckString();
                    DataC.CheckStrings[1].PrintText = new Unit.DataCommand.PrintString();
                    DataC.CheckStrings[1].PrintText.Text = "Закончился период действия лицензии!";

                    DataC.CheckStrings[2] = new Unit.DataCommand.CheckString();
                    DataC.CheckStrings[2].PrintText = new Unit.DataCommand.PrintString();
                    DataC.CheckStrings[2].PrintText.Text = "Через несколько дней чеки перестанут печататся.";

                    DataC.CheckStrings[3] = new Unit.DataCommand.CheckString();
                    DataC.CheckStrings[3].PrintText = new Unit.DataCommand.PrintString();

                    string TextPrint = "Необходимо оформить новую лицензию на " + Global.NameProduct;
                    if (KeySubLicensing != "")
                        {
                        TextPrint = "Сообщите поставщику услуг учета о проблеме с лицензией!";
                    }
                    DataC.CheckStrings[3].PrintText.Text = TextPrint;

                    string TextComand = Newtonsoft.Json.JsonConvert.SerializeObject(DataC);

                    Global.UnitManager.AddCommand(DataC, "sync", TextComand);

                });
                task.Start();
            }


            


            return PrintEvent;
        }

        /// <summary>
        /// Rewrites the command or result in place according to its runtime type; more than one
        /// branch can apply to the same object. For a DataCommand: every register line gets the
        /// no-license label, positive prices become 0.01 with a zero amount, text lines are
        /// replaced, and all payment fields are zeroed. Processing results throw.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        static public void CheckData(dynamic Data)
        {
            string DownStr = "";
            // The brand setting picks the label that replaces item names and printed text.
            if (Global.Settings.Marke == "VelsaRen")
            {
                DownStr = "НЕТ ЛИЦЕНЗИИ: http://VelsaRen.example/";
            }
            else if(Global.Settings.Marke == "QuariLio")
            {
                DownStr = "НЕТ ЛИЦЕНЗИИ: https://quarilio.example/";
            }
            else
            {
                DownStr = "НЕТ ЛИЦЕНЗИИ: https://belmevel.example/";
            }
            

            if (Data is Unit.DataCommand)
            {
                Unit.DataCommand Request = (Unit.DataCommand)Data;
                Request.IsGood = false;

                // A null CheckStrings array makes this loop throw; null entries are skipped.
                foreach (var CheckString in Request.CheckStrings)
                {
                    if(CheckString != null)
                    {
                        if(CheckString.Register != null)
                        {
                            if(CheckString.Register.Price > 0)
                            {
                                CheckString.Register.Price = (decimal)0.01;
                                CheckString.Register.Amount = 0m;
                            }

                            CheckString.Register.Name = DownStr;
                        }

                        if (CheckString.PrintText != null)
                        {
                            CheckString.PrintText.Text = DownStr;
                        }
                    }
                }

                Request.ElectronicPayment = 0m;
                Request.AdvancePayment = 0m;
                Request.Credit = 0m;
                Request.CashProvision = 0m;
                Request.CashLessType1 = 0m;
                Request.CashLessType2 = 0m;
                Request.CashLessType3 = 0m;
            }

            if (Data is Unit.RezultCommandBarCode)
            {
                Unit.RezultCommandBarCode Temp1 = (Unit.RezultCommandBarCode)Data;
                if(Temp1.Event != null)
                {
                    Temp1.Event.Data = "Нет лицензии";
                }

            }

            if (Data is Unit.RezultCommandLibra)
            {
                Unit.RezultCommandLibra Request = (Unit.RezultCommandLibra)Data;
                // Scale results get a fixed weight value in place of the measured one.
                Request.Weight = 66666.6666m;
            }

            if (Data is Unit.RezultCommandProcessing)
            {
                throw new SystemException("Нет лицензии!");
            }

            if (Data is Unit.DataCommand)
            {
                Unit.DataCommand Request = (Unit.DataCommand)Data;
                Request.Strings = "Нет лицензии";
            }

            if (Data is Unit.RezultCommandProcessing)
            {
                Unit.RezultCommandProcessing Temp1 = (Unit.RezultCommandProcessing)Data;
                Temp1.Slip = "Нет лицензии";
            }

            if (Data is Unit.RezultCommandTSD)
            {
                Unit.RezultCommandTSD Temp1 = (Unit.RezultCommandTSD)Data;

                foreach (var Rec in Temp1.GoodsTable)
                {
                    // Every barcode in the terminal's goods table is replaced with the no-license
                    // text.
                    Rec.BarCode = "Нет лицензии";
                }

            }
        }

    

        /// <summary>
        /// Fills a vendor section and substitutes it for the page-body token. StringBuilder.Replace
        /// swaps every occurrence, so the build-for section below is inserted only where the token
        /// still appears after the first replacement.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static void HttpVersion(StringBuilder html)
        {
            StringBuilder Resp = HttpService.GetBodyRazdel("Производитель");


            // Both branded builds show the same product and description text; other builds use the
            // values from Global.
            if (Global.Settings.Marke == "VelsaRen")
            {
                HttpService.GetText(Resp, "Product:", "Kkm web-server");
                HttpService.GetText(Resp, "Description:", "Web-сервер: Kkm Server");
                HttpService.GetText(Resp, "Web-site:", "https://belmevel.example");
            }
            else if (Global.Settings.Marke == "QuariLio")
            {
                HttpService.GetText(Resp, "Product:", "Kkm web-server");
                HttpService.GetText(Resp, "Description:", "Web-сервер: Kkm Server");
                HttpService.GetText(Resp, "Web-site:", "https://belmevel.example");
            }
            else
            {
                HttpService.GetText(Resp, "Product:", Global.Product);
                HttpService.GetText(Resp, "Description:", Global.Description);
            }

            HttpService.GetText(Resp, "Developer:", "belmevel.example, Иванов Иван Иванович");
            HttpService.GetText(Resp, "Version:", Global.Version);
            HttpService.GetText(Resp, "Copyright:", Global.Copyright + " belmevel.example");
            HttpService.GetText(Resp, "Web-site:", "https://belmevel.example");
            HttpService.GetText(Resp, "Address:", "Город, ул. Примерная 1 оф. 1");
            HttpService.GetLine(Resp);



            html.Replace("&ТелоСтраницы", Resp.ToString());



            if (Global.Settings.Marke == "VelsaRen")
            {
                Resp = HttpService.GetBodyRazdel("Сборка для");
                HttpService.GetText(Resp, "For:", "VelsaRen");
                HttpService.GetText(Resp, "Web-site:", "http://VelsaRen.example");
                HttpService.GetLine(Resp);

                html.Replace("&ТелоСтраницы", Resp.ToString());
            }
            else if (Global.Settings.Marke == "QuariLio")
            {
                Resp = HttpService.GetBodyRazdel("Сборка для");
                HttpService.GetText(Resp, "For:", "QuariLio");
                HttpService.GetText(Resp, "Web-site:", "https://quarilio.example");
                HttpService.GetLine(Resp);

                html.Replace("&ТелоСтраницы", Resp.ToString());
            }



        }

    }
}
