/*
 * Drives a device through an external component that DllManger loads, mapping the Unit base
 * class's lifecycle onto named calls to that component. InitDll loads the component manager
 * library if it is not already loaded and gets the component object. LoadParamets then asks that
 * object for its version, description, settings XML and additional actions. WriteParametsToUnits
 * sends the current parameters back through SetParameter, and it runs before the test and
 * additional-action calls. DllClass is the shared state: ExecuteCommand answers with an error
 * while it is null. IsRezError decides whether a component result is a failure, and CheckError
 * turns a failure into an error text and closes the device.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using static NordeTo.Global;
using System.Runtime.CompilerServices;

namespace NordeTo
{
    /// <summary>
    /// Оборудование подключенное через компоненту 1с
    /// </summary>
    public class Unit1c : Unit
    {
        /// <summary>
        /// Component object returned by DllManger.GetClassObject in InitDll; it stays null until
        /// that call succeeds, which ExecuteCommand relies on.
        /// </summary>
        public DllManger.DllClass DllClass;

        public Unit1c(DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
        }

        public override void Destroy()
        {
            // The component object is released before the base cleanup runs.
            DllManger.DestroyObject(DllClass);

            base.Destroy();
        }

        public override void InitDll()
        {
            // Библиотека менеджера компонент загружается с первым устройством, которое через нее работает
            if (!DllManger.isLoad)
            {
                // A load failure is rethrown as an ArgumentException that names the library and
                // keeps the original exception as its inner exception.
                try { DllManger.Load(); }
                catch (Exception ex) { throw new ArgumentException(string.Format("Не загружена библиотека менеджера компонент '{0}'", DllManger.NameDll), ex); }
            }
            // The object is requested on every InitDll call, whether or not the library was loaded
            // just now.
            DllClass = DllManger.GetClassObject(SettDr);
        }

        public override void LoadParamets()
        {
            // Provisional name taken from the protocol; it is replaced by the component's reported
            // Name if the GetDescription block below completes.
            UnitName = SettDr.TypeDevice.Protocol;

            dynamic Rez;

            string EquipmentType = "";
            // Maps the device type to the equipment-type string stored in the parameters; a type
            // with no case here stores an empty string.
            switch (SettDr.TypeDevice.Type)
            {
                case TypeDevice.enType.СканерШтрихкода:
                    EquipmentType = "СканерШтрихкода";
                    break;
                case TypeDevice.enType.СчитывательМагнитныхКарт:
                    EquipmentType = "СчитывательМагнитныхКарт";
                    break;
                case TypeDevice.enType.ФискальныйРегистратор:
                    EquipmentType = "ФискальныйРегистратор";
                    break;
                case TypeDevice.enType.ПринтерЧеков:
                    EquipmentType = "ПринтерЧеков";
                    break;
                case TypeDevice.enType.ПринтерЭтикеток:
                    EquipmentType = "ПринтерЭтикеток";
                    break;
                case TypeDevice.enType.ДисплейПокупателя:
                    EquipmentType = "ДисплейПокупателя";
                    break;
                case TypeDevice.enType.ТерминалСбораДанных:
                    EquipmentType = "ТерминалСбораДанных";
                    break;
                case TypeDevice.enType.ЭквайринговыйТерминал:
                    EquipmentType = "ЭквайринговыйТерминал";
                    break;
                case TypeDevice.enType.ЭлектронныеВесы:
                    EquipmentType = "ЭлектронныеВесы";
                    break;
                case TypeDevice.enType.ВесыСПечатьюЭтикеток:
                    EquipmentType = "ВесыСПечатьюЭтикеток";
                    break;
            }
            lock (UnitParamets)
            {
                UnitParamets.Add("EquipmentType", EquipmentType);
            }

            UnitVersion = DllManger.ExecuteMethod(DllClass, "GetVersion");

            // Defaults that the component fills in place; the values are read back from this same
            // dictionary after the call.
            Dictionary<string, dynamic> Description = new Dictionary<string, dynamic>
            {
                { "Name", "" },
                { "Description", "" },
                { "EquipmentType", "" },
                { "InterfaceRevision", 0 },
                { "IntegrationLibrary", false },
                { "MainDriverInstalled", false },
                { "DownloadURL", "" }
            };
            Rez = DllManger.ExecuteMethod(DllClass, "GetDescription", Description);
            // If a returned value cannot be assigned to its field, the empty catch keeps whatever
            // fields were already set, and NameDevice is cleared only when every assignment
            // succeeds.
            try
            {
                UnitName = Description["Name"];
                UnitDescription = Description["Description"];
                UnitEquipmentType = Description["EquipmentType"];
                UnitInterfaceRevision = Description["InterfaceRevision"];
                UnitIntegrationLibrary = Description["IntegrationLibrary"];
                UnitMainDriverInstalled = Description["MainDriverInstalled"];
                UnitDownloadURL = Description["DownloadURL"];

                NameDevice = "";
            }
            catch
            {
            }

            // Получить настроечные параметры
            dynamic[] Param1 = new dynamic[] { "" };
            // The one-element array goes by ref so the component can hand back its settings XML in
            // slot 0.
            Rez = DllManger.ExecuteMethod(DllClass, "ПолучитьПараметры", ref Param1);
            // The settings are parsed only when the component reports success, as IsRezError
            // judges it.
            if (IsRezError(Rez) == false)
            {
                string NewSettings = Param1[0];
                LoadParametsFromXML(NewSettings);

                // Для обратной совместимости если в старом профиле не будет
                if (UnitParamets.ContainsKey("NameDevice") && UnitParamets["NameDevice"] == "")
                {
                    // An empty NameDevice is filled with UnitName; the same fallback is repeated
                    // in InitDevice and WriteParametsToUnits.
                    UnitParamets["NameDevice"] = UnitName;
                }
            }

            // Получить дополнительные действия
            Param1 = new dynamic[] { "" };
            Rez = DllManger.ExecuteMethod(DllClass, "GetAdditionalActions", ref Param1);
            if (IsRezError(Rez) == false)
            {
                string NewSettings = Param1[0];
                LoadAdditionalActionsFromXML(NewSettings);
            }
        }

        public override bool InitDevice(bool FullInit = false, bool Program = false)
        {
            bool Result = base.InitDevice(FullInit, Program);

            // Для обратной совместимости если в старом профиле не будет
            if (UnitParamets.ContainsKey("NameDevice") && UnitParamets["NameDevice"] == "")
            {
                UnitParamets["NameDevice"] = UnitName;
            }

            // IsInit is set to true only when both the name and the version are non-empty;
            // otherwise it keeps the value the base call left, and the base result is returned
            // unchanged.
            if (UnitName != "" && UnitVersion != "")
            {
                IsInit = true;
            }

            return Result;
        }

        public override void WriteParametsToUnits()
        {
            // Для обратной совместимости если в старом профиле не будет
            if (UnitParamets.ContainsKey("NameDevice") && UnitParamets["NameDevice"] == "")
            {
                UnitParamets["NameDevice"] = UnitName;
            }

            base.WriteParametsToUnits();

            // The loop runs over a copy, so changes to UnitParamets during the SetParameter calls
            // cannot break the enumeration.
            Dictionary<string, object> Settings2 = new Dictionary<string, object>(UnitParamets);
            foreach (KeyValuePair<string, object> Item in Settings2)
            {
                // Не актуальные параметры в драйвер не передаются
                if (Item.Key.IndexOf("_EGAIS") == -1 && Item.Key.IndexOf("NameDevice") == -1 && Item.Key.IndexOf("UnitPassword") == -1 && Item.Key.IndexOf("PaymentCashOnClouseShift") == -1)
                {
                    // The filter matches substrings, so a key such as "Old_EGAISUrl" is skipped as
                    // well; each remaining key is sent as its own SetParameter call, and the
                    // result is not checked.
                    object[] Param1 = new object[] { Item.Key, Item.Value };
                    DllManger.ExecuteMethod(DllClass, "SetParameter", ref Param1);
                }
            }
        }

        public override void DeviceTest(DataCommand DataCommand, RezultCommand RezultCommand)
        {
            // The logs are cleared and the parameters pushed first, so the test runs with the
            // current settings.
            NetLogs.Clear();
            WriteParametsToUnits();

            // Выполнить тест. Например: Проверку связи.
            Dictionary<string, dynamic> Description = new Dictionary<string, dynamic>
            {
                { "InfoUnit", "" },
                { "DemoModeIsActivated", "" }
            };
            // Both fields are read back from the dictionary whatever Rez is.
            bool Rez = DllManger.ExecuteMethod(DllClass, "DeviceTest", Description);

            InfoUnit = Description["InfoUnit"];
            DemoModeIsActivated = Description["DemoModeIsActivated"];
        }

        public override void DoAdditionalAction(DataCommand DataCommand, ref RezultCommand RezultCommand)
        {
            NetLogs.Clear();
            WriteParametsToUnits();

            Dictionary<string, object> Description = new Dictionary<string, object>
            {
                { "AdditionalActions", DataCommand.AdditionalActions }
            };
            // The requested action travels in the dictionary under AdditionalActions;
            // RezultCommand is not changed here.
            bool Rez = DllManger.ExecuteMethod(DllClass, "DoAdditionalAction", Description);
        }

        public override void ExecuteCommand(DataCommand DataCommand, ref RezultCommand RezultCommand)
        {
            NetLogs.Clear();

            // Компонента не создана при старте: команда отвечает ошибкой, с которой не удалось ее загрузить
            if (DllClass == null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                // Error holds the last recorded message, such as the one set by CheckError.
                RezultCommand.Error = Error;
                return;
            }

            base.ExecuteCommand(DataCommand, ref RezultCommand);
        }

        public bool CheckError(dynamic Rez, RezultCommand RezultCommand, string Descr, bool SetIsInit = false)
        {
            // The last error is fetched before the result is checked, so it is fetched on success
            // too.
            dynamic LastError = DllManger.GetLastError(DllClass);
            if (IsRezError(Rez))
            {
                // For example, Descr "Open" with a last error of "timeout" gives "Open (timeout)".
                Error = Descr + " (" + LastError + ")";
                if (RezultCommand != null)
                {
                    RezultCommand.Status = ExecuteStatus.Error;
                }

                // После ошибки закрыть устройство
                DllManger.ExecuteMethod(DllClass, "Close", DeviceID);

                // After closing the device, IsInit is cleared only when the caller asks for it and
                // the global SetNotActiveOnError setting is on.
                if (SetIsInit && Global.Settings.SetNotActiveOnError)
                {
                    IsInit = false;
                }

                // True means an error occurred, which is the opposite of a success flag.
                return true;
            }

            return false;
        }

        public bool IsRezError(dynamic Rez)
        {
            // Rules: null is an error, a bool is an error when false, and any other value is an
            // error unless it equals 0; for example 0 gives false, -1 gives true, and true gives
            // false.
            if (Rez == null)
            {
                return true;
            }

            if (Rez.GetType() == typeof(bool))
            {
                return !(bool)Rez;
            }

            if (Rez == 0)
            {
                return false;
            }

            return true;
        }
    }
}
