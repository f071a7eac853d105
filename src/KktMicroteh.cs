/*
 * Registers, re-registers or closes the fiscal storage of a cash register, as chosen by
 * DataCommand.RegKkmOfd.Command. KkmRegOfd first refreshes device state and refuses to run while a
 * session is open. It then syncs the device clock and sends one fiscal transaction built from the
 * registration data. For Open and ChangeOFD it also writes the OFD server address and port. It
 * ends by pausing and re-reading device and OFD status. Each step reuses the one Response
 * dictionary as both request parameters and reply, and the shared Error field carries failure
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace NordeTo
{
    public partial class KktMicroteh : UnitPort
    {
        /// <summary>
        /// Any command other than the six recognised values skips every device step except the
        /// clock sync and final status refresh, and still reports Ok.
        /// </summary>
        public override void KkmRegOfd(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            // Forced to true, so this flag is passed as the print argument to both Transaction
            // calls regardless of what the caller sent.
            DataCommand.NotPrint = true;
            Dictionary<string, object> Response = null;

            Error = "";

            // Refreshes SessionOpen before it is checked below.
            ProcessInitDevice(true, false);
            // Values 2 and 3 are treated as an open session, and registration is rejected with the
            // Status set to Error.
            if (SessionOpen == 2 || SessionOpen == 3)
            {
                RezultCommand.Status = Unit.ExecuteStatus.Error;
                Error = "Нельзя выполнить команду при открытой смене.";
                return;
            }

            //----------------------- синхронизация времени
            Response = new Dictionary<string, object>();
            Response.Add("DateTime", DateTime.Now);
            // The "zz" format gives the signed hour offset, such as "+03", which int.Parse turns
            // into 3.
            Response.Add("TimeZone", int.Parse(DateTime.Now.ToString("zz")));
            // Because the catch also clears Error, an exception from the clock sync cannot abort
            // registration or leave failure text behind.
            try
            {
                Response = RunCommand("SetParam", "", Response, false);
                if (IsCommandBad(null, Response, "Ошибка установки даты-времени"))
                {
                    Error = "";
                //  не выходим если не получилось синхронизировать время т.к. это последний этап регистрации
                //  и отчет о регистрации в фн нужно сохранить
                }
            }
            catch { Error = ""; }
            //------------------------------------------------------------
            //----------------------- выполняем команды со страницы 
            if (DataCommand.RegKkmOfd.Command == "Open" ||
                DataCommand.RegKkmOfd.Command == "ChangeFN" ||
                DataCommand.RegKkmOfd.Command == "ChangeOrganization" ||
                DataCommand.RegKkmOfd.Command == "ChangeKkm" ||
                DataCommand.RegKkmOfd.Command == "ChangeOFD"
                )
            {

                //Регистрация ККТ:fiscalReport
                //Перерегистрация ККТ по причине: смена ФН: fiscalReportCorrection / correctionReasonCode = 1
                //Перерегистрация ККТ по причине: смена ОФД: fiscalReportCorrection / correctionReasonCode = 2
                //Перерегистрация ККТ по причине: смена реквизитов пользователя: fiscalReportCorrection / correctionReasonCode = 3
                //Перерегистрация ККТ по причине: смена реквизитов ККТ: fiscalReportCorrection / correctionReasonCode = 4
                //входные параметры fiscalReport и fiscalReportCorrection почти одинаковы, различие только в поле correctionReasonCode, которое есть только у fiscalReportCorrection.


                Response = new Dictionary<string, object>();
                // An absent cashier name is sent as an empty string, so Trim is never called on
                // null.
                Response.Add("operator ", (DataCommand.CashierName == null ? "" : DataCommand.CashierName.Trim()));     // ФИО кассира
                Response.Add("user", DataCommand.RegKkmOfd.NameOrganization);                                           // Наименование пользователя (организации)
                Response.Add("userInn", DataCommand.RegKkmOfd.InnOrganization);                                         // ИНН пользователя   10 или 12 цифр  

                // Comma-separated bit positions, with empty entries dropped, so "0,,3" yields
                // {"0","3"}.
                string[] TaxVariant = DataCommand.RegKkmOfd.TaxVariant.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                byte TaxVariantByte = 0;
                // When the request lists no tax systems, the device's own Kkm.TaxVariant list is
                // used instead.
                if (TaxVariant.Length == 0)
                    TaxVariant = Kkm.TaxVariant.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Each listed number sets one bit in the mask, so "0,3" gives 1 + 8 = 9.
                foreach (string item in TaxVariant)
                    TaxVariantByte = (byte)(TaxVariantByte + (1 << (int.Parse(item))));

                Response.Add("taxationType", TaxVariantByte);                                                           // Применяемые системы налогообложения - битовая маска

                Response.Add("kktRegId", DataCommand.RegKkmOfd.RegNumber);                                              // Регистрационный номер ККТ
                Response.Add("machineNumber", DataCommand.RegKkmOfd.AutomaticNumber);                                   // Номер автомата (в случае установки ККТ в автомате)

                Response.Add("offlineMode", DataCommand.RegKkmOfd.OfflineMode);                                         // Признак работы ККТ в режиме офлайн
                Response.Add("encryptionSign", DataCommand.RegKkmOfd.EncryptionMode);                                   // Признак шифрования
                Response.Add("autoMode", DataCommand.RegKkmOfd.AutomaticMode);                                          // Признак использования ККТ в автоматическом режиме
                Response.Add("serviceSign", DataCommand.RegKkmOfd.ServiceMode);                                         // Признак применения ККТ в сфере услуг
                Response.Add("bsoSign", DataCommand.RegKkmOfd.BSOMode);                                                 // Признак БСО
                Response.Add("internetSign", DataCommand.RegKkmOfd.InternetMode);                                       // Признак расчетов в Интернет
                Response.Add("signPrinterInAutomat", DataCommand.RegKkmOfd.PrinterAutomatic);
                Response.Add("akzizSign", DataCommand.RegKkmOfd.SaleExcisableGoods);
                Response.Add("gamblingSign", DataCommand.RegKkmOfd.SignOfGambling);
                Response.Add("lotterySign", DataCommand.RegKkmOfd.SignOfLottery);

                // Built the same way as the tax mask from SignOfAgent, for example "1,2" gives 2 +
                // 4 = 6.
                byte FlagsAgent = 0;
                foreach (string item in DataCommand.RegKkmOfd.SignOfAgent.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    FlagsAgent = (byte)(FlagsAgent + (1 << (int.Parse(item))));
                // The agent flags key is sent only when at least one bit is set, so an empty
                // SignOfAgent omits it entirely.
                if (FlagsAgent != 0)
                    Response.Add("flagsAgent", FlagsAgent);//Признаки агента 

                Response.Add("retailPlaceAddress", DataCommand.RegKkmOfd.AddressSettle);                                // Адрес расчетов
                Response.Add("placeMarket", DataCommand.RegKkmOfd.PlaceSettle);                                         // Место расчетов
                Response.Add("urlFNS", "www.nalog.ru");
                Response.Add("senderAddress", DataCommand.RegKkmOfd.SenderEmail);                                       // Адрес электронной почты отправителя

                Response.Add("ofdInn", DataCommand.RegKkmOfd.InnOfd);
                Response.Add("ofdName", DataCommand.RegKkmOfd.NameOFD);

                // Open keeps fiscalReport without a reason code, and each of the four change
                // commands switches to fiscalReportCorrection with its own code.
                string Command = "fiscalReport";
                if (DataCommand.RegKkmOfd.Command == "ChangeFN")
                {
                    Response.Add("correctionReasonCode", 1);                                                            // 1 — смена ФН;
                    Command = "fiscalReportCorrection";
                }
                else if (DataCommand.RegKkmOfd.Command == "ChangeOFD")
                {
                    Response.Add("correctionReasonCode", 2);                                                            // 2 — смена ОФД;
                    Command = "fiscalReportCorrection";
                }
                else if (DataCommand.RegKkmOfd.Command == "ChangeOrganization")
                {
                    Response.Add("correctionReasonCode", 3);                                                            // 3 — смена реквизитов пользователя;
                    Command = "fiscalReportCorrection";
                }
                else if (DataCommand.RegKkmOfd.Command == "ChangeKkm")
                {
                    Response.Add("correctionReasonCode", 4);                                                            // 4 — смена реквизитов ККТ.
                    Command = "fiscalReportCorrection";
                }


                    // Response is replaced by the device reply, so the request parameters are no
                    // longer available after this call.
                    Response = RunCommand("Transaction", Command, Response, DataCommand.NotPrint);
                // On failure, the method returns before the Status is set to Ok and skips the OFD
                // port setup and status refresh.
                if (IsCommandBad(null, Response, "Ошибка отчета о переригистрации"))
                      return;
                // Takes dateTime from the first entry of the reply's JSON dictionary, then appends
                // the fiscal document number and short fiscal sign as plain integers ("D0"). The
                // result is a summary line formatted as dd.MM.yyyy HH:mm.
                RezultCommand.QRCode = "Дата: " + DateFromStream(((Dictionary<string, dynamic>)(dynamic)Response["JSON"]).First().Value, "dateTime").
                    ToString("dd.MM.yyyy HH:mm") + ", ФД: " + NumberFromStream(Response, "fiscalDocumentNumber").ToString("D0")+ ", ФПД: " + NumberFromStream(Response, "fiscalSignShort").ToString("D0");
               // Clears any leftover text so a successful registration reports no error.
               Error = "";
            }
            //---------------------------------------------
            //делаем чистку и печатаем отчет о закрытии ФН
            if (DataCommand.RegKkmOfd.Command == "Close")
            {
                // Only the cashier name is sent for the closing report.
                Response = new Dictionary<string, object>();
                Response.Add("operator ", (DataCommand.CashierName == null ? "" : DataCommand.CashierName.Trim()));     // ФИО кассира

                // The closeArchive reply is parsed into the same summary line as registration.
                Response = RunCommand("Transaction", "closeArchive", Response, DataCommand.NotPrint);
                if (IsCommandBad(null, Response, "Ошибка отчета о закрытии ФН"))
                    return;
   RezultCommand.QRCode = "Дата: " + DateFromStream(((Dictionary<string, dynamic>)(dynamic)Response["JSON"]).First().Value, "dateTime").
    ToString("dd.MM.yyyy HH:mm") + ", ФД: " + NumberFromStream(Response, "fiscalDocumentNumber").ToString("D0")+ ", ФПД: " + NumberFromStream(Response, "fiscalSignShort").ToString("D0");
                Error = "";
            }
            //---------------------------------------------
            //----------------------- установка параметров портов    
            if (DataCommand.RegKkmOfd.Command == "Open" ||
                DataCommand.RegKkmOfd.Command == "ChangeOFD"
                )
            {
                Response = new Dictionary<string, object>();
                // Address and port are passed as trimmed strings taken from the request.
                Response.Add("OfdAddr", DataCommand.RegKkmOfd.UrlServerOfd.Trim());                                     // IP адрес ОФД для передачи фискальных данных.
                Response.Add("OfdIPPort", DataCommand.RegKkmOfd.PortServerOfd.Trim());
                // As with the clock sync, a failure here is cleared rather than returned, since
                // the fiscal report has already been made.
                try
                {
                    Response = RunCommand("SetParam", "", Response, false);
                    if (IsCommandBad(null, Response, "Ошибка установки данных ОФД"))
                    {
                        Error = "";
                    }
                }
                catch { Error = ""; }
            }
            // Pauses five seconds before re-reading device state, giving the device time between
            // the last command and the status queries.
            Thread.Sleep(5000);
            // Re-initialises so that fields such as SessionOpen reflect the newly written
            // registration.
            ProcessInitDevice(true, false);
            // Refreshes the OFD exchange status after any address or port change.
            ReadStatusOFD(true, false, false);

            // Reached whenever no Transaction call failed; clock and OFD setting errors do not
            // block it.
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
    }
}
