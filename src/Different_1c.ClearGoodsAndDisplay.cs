/*
 * Each method runs one request against a customer display or scale through a library class called
 * by name via Global.DllManger. They all follow the same order: WriteParametsToUnits, Open with a
 * one-element array that receives the device id, store it in the shared DeviceID field, call the
 * named operation with a parameter dictionary, check the result, Close, and set status Ok. A true
 * result from CheckError ends the method before Close and before the status is set.
 * GetOutputOptions also reads the display size back from its dictionary, and
 * StringOutputOnCustomerDisplay first runs ComDevice.PostCheck.
 */
using System.Collections.Generic;

namespace NordeTo
{
    // Выполнение действий для промежуточной библиотеки для работы с оборудованием на клиенте
    partial class Different_1c : Unit1c
    {
        //Запрос очиска весов
        public override void ClearGoods(Unit.DataCommand DataCommand, Unit.RezultCommand RezultCommand)
        {
            WriteParametsToUnits();
            // The single slot starts as an empty string and is passed by ref, so Open can replace
            // it with the device id read back below.
            dynamic[] ParamsOpen = new dynamic[] { "" };
            var ret = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(ret, RezultCommand, "Ошибка открытия устройства")) return;
            // DeviceID is a class field, so every call overwrites it; the operation and Close
            // below both use this latest value.
            this.DeviceID = ParamsOpen[0];
            var parameters = new Dictionary<string, object>{
                { "DeviceID", DeviceID}
            };
            ret = Global.DllManger.ExecuteMethod(DllClass, "ClearGoods", parameters);
            // When clearing fails, CheckError closes the device and the method returns.
            if (CheckError(ret, RezultCommand, "Ошибка очистки товаров")) return;
            // The Close result is not checked; status becomes Ok once ClearGoods has succeeded.
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
        //Запрос вывода сообщения на экран покупателя.
        [System.Reflection.Obfuscation(Feature = "virtualization", Exclude = false)]
        public override void StringOutputOnCustomerDisplay(Unit.DataCommand DataCommand, Unit.RezultCommandDilplay RezultCommand)
        {
            // PostCheck runs before any device is opened, with its three flags all false.
            ComDevice.PostCheck(DataCommand, this, false, false, false);
            WriteParametsToUnits();
            dynamic[] ParamsOpen = new dynamic[] { "" };
            var ret = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(ret, RezultCommand, "Ошибка открытия устройства")) return;
            this.DeviceID = ParamsOpen[0];
            // Strings are passed from DataCommand to the library as they are, with no length or
            // count check here.
            var parameters = new Dictionary<string, object>{
                { "DeviceID", DeviceID},
                { "Strings", DataCommand.Strings}
            };
            ret = Global.DllManger.ExecuteMethod(DllClass, "StringOutputOnCustomerDisplay", parameters);
            if (CheckError(ret, RezultCommand, "Ошибка вывода строк на дисплей")) return;
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
        //Запрос очистки дисплей покупателя
        public override void ClearCustomerDisplay(Unit.DataCommand DataCommand, Unit.RezultCommandDilplay RezultCommand)
        {
            WriteParametsToUnits();
            dynamic[] ParamsOpen = new dynamic[] { "" };
            var ret = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(ret, RezultCommand, "Ошибка открытия устройства")) return;
            this.DeviceID = ParamsOpen[0];
            var parameters = new Dictionary<string, object>{
                { "DeviceID", DeviceID}
            };
            ret = Global.DllManger.ExecuteMethod(DllClass, "ClearCustomerDisplay", parameters);
            if (CheckError(ret, RezultCommand, "Ошибка очисти дисплея покупателя")) return;
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
        //Запрос получения выходных параметров дисплея покупателя
        public override void GetOutputOptions(Unit.DataCommand DataCommand, Unit.RezultCommandDilplay RezultCommand)
        {
            WriteParametsToUnits();
            dynamic[] ParamsOpen = new dynamic[] { "" };
            var ret = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(ret, RezultCommand, "Ошибка открытия устройства")) return;
            this.DeviceID = ParamsOpen[0];
            // The values are dynamic so that whatever the library puts back can be assigned to the
            // result fields. Both start at 0, so if the call leaves them unchanged the result
            // reports 0 columns and 0 rows.
            var parameters = new Dictionary<string, dynamic>{
                { "DeviceID", DeviceID},
                { "DeviceColumns", 0},
                { "DeviceRows", 0}
            };
            ret = Global.DllManger.ExecuteMethod(DllClass, "GetOutputOptions", parameters);
            if (CheckError(ret, RezultCommand, "Ошибка получения данных о дисплее")) return;
            // These values are read only after CheckError has reported no error, so a failed call
            // leaves the result's size fields untouched.
            RezultCommand.DeviceColumns = parameters["DeviceColumns"];
            RezultCommand.DeviceRows = parameters["DeviceRows"];
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
    }
}
