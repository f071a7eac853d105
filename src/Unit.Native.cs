using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>
    /// Члены базового класса для устройств, подключенных через компоненту 1С (Unit1c и наследники)
    /// </summary>
    public partial class Unit
    {
        /// <summary>
        /// Менеджер компонент 1С; один объект на весь сервис (Global.DllManger)
        /// </summary>
        public DllManger DllManger { get { return Global.DllManger; } }

        // Параметры драйвера по именам из его XML настроек, значения типизированы (string, int, double, bool)
        public Dictionary<string, dynamic> UnitParamets = new Dictionary<string, dynamic>() { { "NameDevice", "" } };
        // Дополнительные действия драйвера: имя -> заголовок
        public Dictionary<string, string> AdditionalActions = new Dictionary<string, string>();
        // Журнал обмена с драйвером последней команды
        public StringBuilder NetLogs = new StringBuilder();

        // Описание драйвера (ПолучитьОписание)
        public string UnitName = "";
        public dynamic UnitVersion = "";
        public string UnitDescription = "";
        public string UnitEquipmentType = "";
        public int UnitInterfaceRevision = 0;
        public bool UnitIntegrationLibrary = false;
        public bool UnitMainDriverInstalled = false;
        public string UnitDownloadURL = "";
        public string NameDevice = "";

        // Результат теста устройства (ТестУстройства)
        public string InfoUnit = "";
        public string DemoModeIsActivated = "";

        // Идентификатор устройства, выданный драйвером при подключении (Open)
        public string DeviceID = "";
        // Число команд, которые держат устройство открытым (чтение штрихкода)
        public int UnitOpen = 0;

        /// <summary>
        /// Номер команды эквайринга в CommandPayTerminal (порядок PayTerminalCommands); отмена платежа - EmergencyReversal
        /// </summary>
        public enum CommandBank
        {
            Payment = 0,
            Refund = 1,
            EmergencyReversal = 2,
            Authorisation = 3,
            AuthConfirmation = 4,
            CancelAuthorisation = 5
        }
        // Данные ККТ и ОФД прочитаны (ReadStatusOFD)
        public bool IsInitOfd = false;

        /// <summary>
        /// Параметры из XML настроек драйвера: Settings/Page/Group/Parameter с атрибутами Name, TypeValue, DefaultValue
        /// </summary>
        public void LoadParametsFromXML(string XML)
        {
            XDocument Doc = XDocument.Parse(XML);
            lock (UnitParamets)
            {
                foreach (XElement Parameter in Doc.Root.Descendants("Parameter"))
                {
                    UnitParamets[(string)Parameter.Attribute("Name")] = ParametValue((string)Parameter.Attribute("TypeValue"), (string)Parameter.Attribute("DefaultValue"));
                }
            }
        }

        /// <summary>
        /// Дополнительные действия из XML драйвера: Actions/Action с атрибутами Name, Caption
        /// </summary>
        public void LoadAdditionalActionsFromXML(string XML)
        {
            AdditionalActions.Clear();
            if (string.IsNullOrWhiteSpace(XML)) return;
            foreach (XElement Action in XDocument.Parse(XML).Root.Descendants("Action"))
            {
                AdditionalActions[(string)Action.Attribute("Name")] = (string)Action.Attribute("Caption") ?? "";
            }
        }

        /// <summary>
        /// Значение параметра по его типу: Number - int (дробное - double), Boolean - bool, иначе строка
        /// </summary>
        public static dynamic ParametValue(string TypeValue, string Text)
        {
            Text = Text ?? "";
            if (TypeValue == "Number")
            {
                if (Text.Trim() == "") return 0;
                if (int.TryParse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int Int)) return Int;
                return double.Parse(Text.Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            if (TypeValue == "Boolean") return Text.Trim().ToLower() == "true" || Text.Trim() == "1";
            return Text;
        }

        /// <summary>
        /// Значения из настроек устройства (SettDr.Paramets) в UnitParamets, с типом уже известного параметра
        /// </summary>
        public virtual void WriteParametsToUnits()
        {
            lock (UnitParamets)
            {
                foreach (KeyValuePair<string, string> Item in SettDr.Paramets)
                {
                    UnitParamets.TryGetValue(Item.Key, out dynamic Old);
                    string TypeValue = Old is bool ? "Boolean" : Old is int || Old is double ? "Number" : "String";
                    UnitParamets[Item.Key] = ParametValue(TypeValue, Item.Value);
                }
            }
        }

        /// <summary>
        /// X-отчет для ККТ без своей команды отчета: данные ККТ (GetDataKKT) печатаются нефискальным документом (RegisterCheck)
        /// </summary>
        public virtual void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            GetDataKKT(DataCommand, RezultCommand);
            if (RezultCommand.Status == ExecuteStatus.Error || Error != "") return;

            string[] Lines =
            {
                "X-ОТЧЕТ (без гашения)",
                DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                "ККТ: " + Kkm.NumberKkm,
                "Рег. номер: " + Kkm.RegNumber,
                "Смена: " + RezultCommand.SessionNumber + (SessionOpen == 2 ? " открыта" : SessionOpen == 3 ? " истекла" : " закрыта"),
                "Чек: " + RezultCommand.CheckNumber,
                "Не отправлено в ОФД: " + Kkm.OFD_NumErrorDoc
            };
            DataCommand Document = new DataCommand
            {
                Command = DataCommand.Command, NumDevice = DataCommand.NumDevice, UnitPassword = DataCommand.UnitPassword,
                KeySubLicensing = DataCommand.KeySubLicensing, RunComPort = DataCommand.RunComPort, IsFiscalCheck = false,
                CheckStrings = Lines.Select(Line => new DataCommand.CheckString { PrintText = new DataCommand.PrintString { Text = Line } }).ToArray()
            };
            RegisterCheck(Document, RezultCommand);
        }

        /// <summary>
        /// Строка для печати шириной Width: каждая строка текста переносится по словам, перенесенные строки дополняются пробелами до Width
        /// </summary>
        public static string GetPrintString(string Text, int Width)
        {
            Text = Text ?? "";
            if (Width <= 0) return Text;

            StringBuilder Rezult = new StringBuilder();
            string[] Lines = Text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < Lines.Length; i++)
            {
                string Line = Lines[i];
                while (Line.Length > Width)
                {
                    int Cut = Line.LastIndexOf(' ', Width);
                    if (Cut <= 0) Cut = Width;
                    Rezult.Append(Line.Substring(0, Cut).PadRight(Width));
                    Line = Line.Substring(Cut).TrimStart(' ');
                }
                Rezult.Append(i < Lines.Length - 1 ? Line.PadRight(Width) : Line);
            }
            return Rezult.ToString();
        }

        public partial class KkmInfo
        {
            // Типы чека (DataCommand.TypeCheck) для сравнения: Kkm.TypeCheckEnum.Sale
            [JsonIgnore]
            public readonly TypeCheckValues TypeCheckEnum = new TypeCheckValues();

            public class TypeCheckValues
            {
                public readonly int Sale = 0;
                public readonly int Return = 1;
            }
        }
    }
}
