/*
 * Drives a card payment terminal through a library object (DllClass) reached via Global.DllManger,
 * mapping the unit's payment, refund, reversal, settlement and card-read commands onto library
 * methods called by name. LoadParamets defines the unit's settings as an XML form, and
 * WriteParametsToUnits pushes the slip width from those settings to the library. Each command
 * builds a name-to-value dictionary, calls ExecuteMethod, reads output values back from that same
 * dictionary, turns the returned status into a bool and fills RezultCommandProcessing. After a
 * successful payment command or settlement, GetSlipSBRF collects the receipt text line by line,
 * adding [cut] markers for the configured cut character and between copies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static NordeTo.Global;
using static NordeTo.Unit;
using static NordeTo.DllManger;
 
namespace NordeTo
{
    class GateSbRf1c : Unit1c
    {
        /// <summary>
        /// Adds no setup of its own; settings and the unit number go straight to Unit1c.
        /// </summary>
        public GateSbRf1c(DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
        }
       

        /// <summary>
        /// Fills the unit's descriptive fields and loads three settings from an XML form: slip
        /// width (default 24, chosen from 24 to 48 characters), library version (false selects the
        /// 3-entry call, true the 7-entry call in CommandPayTerminal) and the partial-cut character
        /// code (default 22, used by GetSlipSBRF).
        /// </summary>
        public override void LoadParamets()
        {

            string ОписаниеXMLПоУмолчанию = @"<?xml version='1.0' encoding='UTF-8' ?>
                 <Settings>
                      <Page Caption='Параметры'>    
                      <Group Caption='Настройки'>
                           <Parameter Name='ШиринаСлипЧека' Caption='Ширина слип-чека' TypeValue='Number' DefaultValue='24'> 
                                <ChoiceList>
                                    <Item Value='24'>24 сим.</Item>
                                    <Item Value='32'>32 сим.</Item>
                                    <Item Value='36'>36 сим.</Item>
                                    <Item Value='40'>40 сим.</Item>
                                    <Item Value='48'>48 сим.</Item>
                               </ChoiceList>
                           </Parameter>
                           <Parameter Name='ВерсияБиблиотеки' Caption='Версия библиотеки (SBRFCOM)' TypeValue='Boolean' DefaultValue='false'>
                              <ChoiceList>
                                  <Item Value='false'>Старая версия (3 параметра)</Item>
                                  <Item Value='true'>Новая версия (7 параметров)</Item>
                               </ChoiceList>
                           </Parameter>
                           <Parameter Name='КодСимволаЧастичногоОтреза' Caption='Код символа частичного отреза' TypeValue='Number' DefaultValue='22'/>
                         </Group>
                      </Page>
                 </Settings>";

            // The unit name comes from the device settings' protocol rather than a fixed string,
            // so it matches however the device was configured.
            UnitName = SettDr.TypeDevice.Protocol;
            UnitDescription = "СБРФ:Эквайринговые терминалы";
            UnitEquipmentType = "ЭквайринговыйТерминал";
            UnitVersion = Global.Version;
            UnitInterfaceRevision = 1006;
            UnitIntegrationLibrary = false;
            UnitMainDriverInstalled = true;
            UnitDownloadURL = "Установка программного обеспечения 'UPOS' производиться специалистом Сбербанка. Пожалуйста, убедитесь, что библиотеки SBRF.dll, SBRFCOM.dll зарегистрированы в системе служебной программой Regsvr32.";
            NameDevice = "";
            // The XML is written with single quotes so it fits in a verbatim string without
            // doubled quotes. Every apostrophe becomes a double quote before parsing, so captions
            // must not contain one.
            ОписаниеXMLПоУмолчанию=ОписаниеXMLПоУмолчанию.Replace("'", "\"");
            LoadParametsFromXML(ОписаниеXMLПоУмолчанию);
        }
        /// <summary>
        /// Calls the base first, then sets the library property ШиринаСлипЧека from the setting of
        /// the same name.
        /// </summary>
        public override void WriteParametsToUnits()
        {
            base.WriteParametsToUnits();
            Global.DllManger.SetProperty(DllClass, "ШиринаСлипЧека", UnitParamets["ШиринаСлипЧека"]);

        }
        /// <summary>
        /// Handles payment, refund and emergency reversal; any other command code returns an error
        /// before the library is touched. The amount goes to the library as whole kopecks, so
        /// 123.45 becomes 12345; the cast truncates anything below a kopeck.
        /// </summary>
        public override void CommandPayTerminal(DataCommand DataCommand, RezultCommandProcessing RezultCommand, int Command)
        {
            dynamic Success = false;
            dynamic CardSber = null;
            dynamic NameCard = null;
            dynamic Summa = (int)(DataCommand.Amount * 100);
            dynamic RRNCode = DataCommand.RRNCode;
            dynamic AuthorizationCode = DataCommand.AuthorizationCode;
            dynamic ReceiptNumber = DataCommand.ReceiptNumber;
            dynamic CardNumber = "****************";
            string MethodName = "";
            // Payment starts with no reference data: RRN, authorization and receipt number are
            // cleared and the card number is a mask. Refund keeps the request's RRN and
            // authorization code and clears only the receipt number. Reversal keeps all the
            // request values.
            if (Command == ((int)CommandBank.Payment))
            {
                MethodName = "ОплатитьПлатежнойКартой";
                CardNumber = "****************";
                RRNCode = "";
                AuthorizationCode = "";
                ReceiptNumber = "";

            }
            else if (Command == ((int)CommandBank.Refund))
            {
                MethodName = "ВернутьПлатежПоПлатежнойКарте";
                ReceiptNumber = "";
            }
            else if (Command == ((int)CommandBank.EmergencyReversal))
            {
                MethodName = "ОтменитьПлатежПоПлатежнойКарте";
            }
            else
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = "Драйвер не поддерживает эту команду";
                return;
            }
            Dictionary<string, object> par = new Dictionary<string, object> { };
            dynamic ВыбраннаяКарта = 0;
            // Card type 0 is written to the library before every call this method makes.
            Global.DllManger.SetProperty(DllClass, "ТипКарты", ВыбраннаяКарта);
            try
            {
                // Reversal sends only amount and authorization code, whatever the library-version
                // setting, and reads back only the authorization code.
                if (Command == ((int)CommandBank.EmergencyReversal))
                {
                    par = new Dictionary<string, object>
                    {
                        { "Amount", Summa},
                        { "AuthorizationCode", AuthorizationCode}
                    };
                    Success = Global.DllManger.ExecuteMethod(DllClass, MethodName, par);
                    AuthorizationCode = par["AuthorizationCode"];

                }
                else
                {

                    // The version setting decides how many entries the call gets. With true, seven
                    // are sent (hash empty, two card entries null) and RRN, authorization code and
                    // card number are read back. With false, three are sent and the card number
                    // stays masked.
                    if (UnitParamets["ВерсияБиблиотеки"] == true)
                    {

                        par = new Dictionary<string, object>  {
                                    { "Amount", Summa},
                                    { "RRNCode", RRNCode},
                                    { "AuthorizationCode", AuthorizationCode},
                                    { "КодХеш", ""},
                                    { "КартаСбербанка", CardSber},
                                    { "НазваниеКарты", NameCard},
                                    { "CardNumber", CardNumber}
                              };
                        Success = Global.DllManger.ExecuteMethod(DllClass, MethodName, par);
                        RRNCode = par["RRNCode"];
                        AuthorizationCode = par["AuthorizationCode"];
                        CardNumber = par["CardNumber"];


                    }
                    else
                    {
                        par = new Dictionary<string, object>  {
                                        { "Amount", Summa},
                                        { "RRNCode", RRNCode},
                                        { "AuthorizationCode", AuthorizationCode}                                    
                                        
                                };
                        Success = Global.DllManger.ExecuteMethod(DllClass, MethodName, par);
                        RRNCode = par["RRNCode"];
                        AuthorizationCode = par["AuthorizationCode"];

                    }
                }

            }
            catch (Exception ex)
            {

                // A failure whose message contains "параметров" is taken as a parameter-count
                // mismatch. It returns only status and a hint to switch the library-version
                // setting, leaving the other result fields as they were.
                if (Global.GetErrorMessage(ex).IndexOf("параметров") != -1)
                {
                    RezultCommand.Status = ExecuteStatus.Error;
                    RezultCommand.Error = "Ошибка вызова метода библиотеки 'SBRFCOM'. Неверное количество параметров метода 'ОплатитьПлатежнойКартой'. "
                        + " Укажите в форме настройке оборудования другую версию библиотеки 'SBRFCOM'";
                    return;
                }
                
                // Any other exception clears the reference fields, reports the library's last
                // error and still asks for the slip, so a receipt printed during the failed
                // operation is returned.
                RezultCommand.CardNumber = "";
                RezultCommand.ReceiptNumber = "";
                RezultCommand.RRNCode = "";
                RezultCommand.AuthorizationCode = "";
                RezultCommand.Slip = "";
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.DllManger.GetLastError(DllClass);  
                RezultCommand.Slip = GetSlipSBRF();
                return;
            }
         
            // The library may return a number instead of a bool: 0 means failure and any other
            // value success, so 1 becomes true.
            if (Success.GetType() != typeof(bool))
            {
                Success = !(Success == 0);
            }
            // A plain failure status returns without fetching a slip, unlike the exception path
            // above.
            if (Success == false)
            {
                RezultCommand.CardNumber = "";
                RezultCommand.ReceiptNumber = "";
                RezultCommand.RRNCode = "";
                RezultCommand.AuthorizationCode = "";
                RezultCommand.Slip = "";
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.DllManger.GetLastError(DllClass);
                return;

            }
            // For payment and refund the receipt number is the empty string set earlier. For
            // reversal it is the request's own value.
            RezultCommand.CardNumber = (string)CardNumber;
            RezultCommand.ReceiptNumber = (string)ReceiptNumber;
            RezultCommand.RRNCode = (string)RRNCode;
            RezultCommand.AuthorizationCode = (string)AuthorizationCode;
            RezultCommand.Slip = "";
            RezultCommand.Status = ExecuteStatus.Ok;
            RezultCommand.Error = "";
            // The amount returned is the requested amount with its kopecks, the sum sent to the
            // library. For example, 123.45 is returned as 123.45.
            RezultCommand.Amount = DataCommand.Amount;
            // The slip is fetched after status was set to Ok. If fetching throws, status switches
            // to Error although the operation itself succeeded and the reference fields stay
            // filled.
            try
            {
                RezultCommand.Slip = GetSlipSBRF();
            }
            catch (Exception ex)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.GetErrorMessage(ex);
            }
        }

        /// <summary>
        /// Reverses a payment by amount and authorization code alone. It has no exception handling,
        /// no card-type reset and no slip fetch, so library exceptions reach the caller. On
        /// success, card, receipt and RRN are echoed from the request and only the authorization
        /// code comes from the library.
        /// </summary>
        public override void EmergencyReversal(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {

            dynamic Success = false;
            dynamic Summa = (int)(DataCommand.Amount * 100);
            dynamic AuthorizationCode = DataCommand.AuthorizationCode;
            Dictionary<string, object> par = new Dictionary<string, object>
                    {
                        { "Amount", Summa},
                        { "AuthorizationCode", AuthorizationCode}
                    };
            Success = Global.DllManger.ExecuteMethod(DllClass, "ОтменитьПлатежПоПлатежнойКарте", par);
            AuthorizationCode = par["AuthorizationCode"];
            if (Success.GetType() != typeof(bool))
            {
                Success = !(Success == 0);
            }
            if (Success == false)
            {
                RezultCommand.CardNumber = "";
                RezultCommand.ReceiptNumber = "";
                RezultCommand.RRNCode = "";
                RezultCommand.AuthorizationCode = "";
                RezultCommand.Slip = "";

                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.DllManger.GetLastError(DllClass);
                return;


            }

            RezultCommand.CardNumber = DataCommand.CardNumber;
            RezultCommand.ReceiptNumber = DataCommand.ReceiptNumber;
            RezultCommand.RRNCode = DataCommand.RRNCode;
            RezultCommand.AuthorizationCode = AuthorizationCode;
            RezultCommand.Slip = "";
            RezultCommand.Status = ExecuteStatus.Ok;
            RezultCommand.Error = "";
            RezultCommand.Amount = DataCommand.Amount;

        }

        /// <summary>
        /// Calls the library's day-totals method with no arguments. On success it echoes the
        /// request's reference fields and attaches the slip, using the same error handling for the
        /// slip fetch as CommandPayTerminal.
        /// </summary>
        public override void Settlement(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {
            //ИтогиДняПоКартам

            dynamic Success = false;
            Dictionary<string, object> par = new Dictionary<string, object>
                    {
                    };
            Success = Global.DllManger.ExecuteMethod(DllClass, "ИтогиДняПоКартам", par);
            if (Success.GetType() != typeof(bool))
            {
                Success = !(Success == 0);
            }
            if (Success == false)
            {
                RezultCommand.CardNumber = "";
                RezultCommand.ReceiptNumber = "";
                RezultCommand.RRNCode = "";
                RezultCommand.AuthorizationCode = "";
                RezultCommand.Slip = "";
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.DllManger.GetLastError(DllClass);
                return;


            }

            RezultCommand.CardNumber = DataCommand.CardNumber;
            RezultCommand.ReceiptNumber = DataCommand.ReceiptNumber;
            RezultCommand.RRNCode = DataCommand.RRNCode;
            RezultCommand.AuthorizationCode = DataCommand.AuthorizationCode;
            RezultCommand.Slip = "";
            RezultCommand.Status = ExecuteStatus.Ok;
            RezultCommand.Error = "";
            try
            {
                RezultCommand.Slip = GetSlipSBRF();
            }
            catch (Exception ex)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.GetErrorMessage(ex);
            }
        }
      /// <summary>
      /// Makes no library call. It echoes the request's reference fields, reports success and sets
      /// PrintSlipOnTerminal so the caller knows the terminal prints the slip itself.
      /// </summary>
      public override void PrintSlipOnTerminal(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {
            RezultCommand.CardNumber = DataCommand.CardNumber;
            RezultCommand.ReceiptNumber = DataCommand.ReceiptNumber;
            RezultCommand.RRNCode = DataCommand.RRNCode;
            RezultCommand.AuthorizationCode = DataCommand.AuthorizationCode;
            RezultCommand.Slip = "";
            RezultCommand.Status = ExecuteStatus.Ok;
            RezultCommand.Error = "";
            RezultCommand.PrintSlipOnTerminal = true;
        }
        /// <summary>
        /// Builds slip text from the library's line count and per-line getter, then repeats the
        /// text once per copy. Example: with 3 lines and 2 copies the result is the 3 lines, a
        /// [cut] line, then the 3 lines again. With 0 copies it returns an empty string.
        /// </summary>
        private string GetSlipSBRF()
        {
            dynamic Success = false;
            var СтрочкиСлип = new StringBuilder();            
            int КоличествоСтрок = Global.DllManger.GetProperty(DllClass, "КоличествоСтрокСлипЧека");
            // Line indexes run from 1 to the count inclusive. A line whose call fails is skipped
            // without any error.
            for (int НомерСтроки = 1; НомерСтроки <= КоличествоСтрок; НомерСтроки++)
            {

                var par = new Dictionary<string, object>
                    {
                        { "Индекс", НомерСтроки},
                        { "СтрокаЧека", ""}
                    };
                Success = Global.DllManger.ExecuteMethod(DllClass, "ПолучитьСтрокуСлипЧека", par);
                if (Success.GetType() != typeof(bool))
                {
                    Success = !(Success == 0);
                }
                if (Success)
                {
                    string СтрокаЧека = (string)par["СтрокаЧека"];
                    
                    // A cut code of 0 turns the check off. The length test keeps Substring from
                    // failing on an empty line. With code 22, a line starting with character 22
                    // becomes a [cut] line followed by the rest of that line.
                    if (UnitParamets["КодСимволаЧастичногоОтреза"] != 0 &&
                        СтрокаЧека.Length > 0 &&
                        СтрокаЧека.Substring(0, 1) == Convert.ToChar((int)UnitParamets["КодСимволаЧастичногоОтреза"]).ToString())
                    {
                        СтрочкиСлип.Append("[cut]\r\n");
                        СтрочкиСлип.Append(СтрокаЧека.Substring(1));
                        СтрочкиСлип.Append("\r\n");
                    }
                    else
                    {
                        СтрочкиСлип.Append(СтрокаЧека);
                        СтрочкиСлип.Append("\r\n");
                    }
                }
            }

            //КоличествоКопийСлипЧека
            int КоличествоКопий = Global.DllManger.GetProperty(DllClass, "КоличествоКопийСлипЧека");
            var СтрочкиСлипВсего = new StringBuilder();
            // [cut] goes between copies but not after the last. So with no lines and 2 copies the
            // result is a single [cut] line.
            for (int p = 1; p <= КоличествоКопий; p++)
            {
                СтрочкиСлипВсего.Append(СтрочкиСлип.ToString());
                if (p != КоличествоКопий)
                {
                    СтрочкиСлипВсего.Append("[cut]\r\n");
                }
            }
            return СтрочкиСлипВсего.ToString();

        }
        /// <summary>
        /// Reads a card through the library and returns its number in the result, clearing the
        /// other fields. It returns true on both success and failure, so callers must check
        /// RezultCommand.Status for the outcome.
        /// </summary>
        public bool DeviceTestSBRF(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {
            dynamic Success = false;
            var par = new Dictionary<string, object>
                    {
                        { "CardNumber", "" }
                    };
            Success = Global.DllManger.ExecuteMethod(DllClass, "ПрочитатьКарту", par);
            if (Success.GetType() != typeof(bool))
            {
                Success = !(Success == 0);
            }
            if (Success == false)
            {
                RezultCommand.CardNumber = "";
                RezultCommand.ReceiptNumber = "";
                RezultCommand.RRNCode = "";
                RezultCommand.AuthorizationCode = "";
                RezultCommand.Slip = "";

                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Global.DllManger.GetLastError(DllClass);
                return true;

            }
            RezultCommand.CardNumber = (string)par["CardNumber"];
            RezultCommand.ReceiptNumber = "";
            RezultCommand.RRNCode = "";
            RezultCommand.AuthorizationCode = "";
            RezultCommand.Slip = "";
            RezultCommand.Status = ExecuteStatus.Ok;
            RezultCommand.Error = "";
            return true;

        }
    }
}
