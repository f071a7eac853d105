using System;
using System.Collections.Generic;

namespace NordeTo
{
    partial class Different_1c : Unit1c
    {
        #region Перева
        /// <summary>
        /// Opens the device, passes the tare weight to the driver's Calibrate, then closes it. If
        /// open or calibrate fails, the method returns early after CheckError has called Close.
        /// </summary>
        public override void Calibrate(Unit.DataCommand DataCommand, Unit.RezultCommandLibra RezultCommand)
        {
            //ремапим свойства из общей таблицы в таблицу принтера
            WriteParametsToUnits();

            //открываем устройство, но перед, делаем проверку его, как устройства 
            dynamic[] mass = new dynamic[] { "" };
            // The driver writes the opened device's identifier into mass[0]; the single-element
            // array gives it a slot to fill by reference.
            var rezult = Global.DllManger.ExecuteMethod(DllClass, "Open", ref mass);
            if (CheckError(rezult, RezultCommand, "Ошибка открытия устройства"))
                return;
            // Close needs this identifier, so it must be stored before any later call.
            DeviceID = mass[0];
            
            //формируем общий слаловрь параметров (типизированный)
            var parametrsDict = new Dictionary<string, object>
            {
                {"DeviceID", DeviceID},
                {"TareWeight", Convert.ToDouble(DataCommand.TareWeight + 0.0000000000000001M)},

            };
            //в словаре после выполнения будут новые или изменённые значения - дополнительная информация
            rezult = Global.DllManger.ExecuteMethod(DllClass, "Calibrate", parametrsDict);
            // On this early return CheckError has already closed the device.
            if (CheckError(rezult, RezultCommand, "Ошибка калибровки весов"))
                return;
            //закрываем устройство
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }

        /// <summary>
        /// The existing comment says not to touch this attribute.
        /// </summary>
        [System.Reflection.Obfuscation(Feature = "virtualization", Exclude = false)] //НЕ ТРОГАТЬ
        public override void GetWeight(Unit.DataCommand DataCommand, Unit.RezultCommandLibra RezultCommand)
        {
            //ремапим свойства из общей таблицы в таблицу принтера
            WriteParametsToUnits();

            //открываем устройство, но перед, делаем проверку его, как устройства 
            dynamic[] mass = new dynamic[] { "" };
            // Same open sequence as Calibrate; the identifier comes back in mass[0].
            var rezult = Global.DllManger.ExecuteMethod(DllClass, "Open", ref mass);
            if (CheckError(rezult, RezultCommand, "Ошибка открытия устройства"))
                return;
            DeviceID = mass[0];
            
            //формируем общий слаловрь параметров (типизированный)
            var parametrsDict = new Dictionary<string, object>
            {
                {"DeviceID", DeviceID},
                //результирующие параметры
                {"Weight", 0D }
            };
            //в словаре после выполнения будут новые или изменённые значения - дополнительная информация
            rezult = Global.DllManger.ExecuteMethod(DllClass, "GetWeight", parametrsDict);
            if (CheckError(rezult, RezultCommand, "Ошибка получения веса"))
                return;
            // The driver overwrites the preset 0D in the dictionary, and it is read back as
            // decimal. If the key still holds 0D, zero weight is reported.
            RezultCommand.Weight = Convert.ToDecimal(parametrsDict["Weight"]);
            //закрываем устройство
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            //выполняем записть если были какие-то запросы
            ComDevice.PostCheck(RezultCommand, this, false, false, false);
            // Ok is set only after Close and PostCheck have run.
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
        #endregion
    }
}
