using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;

namespace NordeTo
{
    /// <summary>
    /// Драйвер Штрихкода (1С)
    /// </summary>
    partial class Different_1c : Unit1c 
    {
        public Different_1c(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)  { }

        // Устройство, открытое чтением штрихкода: его закрывает отложенное закрытие, даже когда
        // другие команды между тем сменили DeviceID
        string BarcodeDeviceID = "";

        /// <summary>
        /// CheckError с результатом команды первым аргументом, как его зовут команды этого драйвера.
        /// Сюда же приходит вызов в порядке Unit1c (ответ, результат команды), когда ответ драйвера null
        /// </summary>
        public bool CheckError(RezultCommand RezultCommand, dynamic Rez, string Descr, bool SetIsInit = false)
        {
            if ((object)Rez is RezultCommand Swapped) { return base.CheckError((object)RezultCommand, Swapped, Descr, SetIsInit); }
            return base.CheckError((object)Rez, RezultCommand, Descr, SetIsInit);
        }
        
        #region Обязательные пораметры конструктора.

		/// <summary>
		/// Получить Штрихкод
		/// </summary>
		/// <param name="DataCommand"></param>
		/// <param name="RezultCommand"></param>
		[Obfuscation(Feature = "virtualization", Exclude = false)]
        public override void GetBarcode(Unit.DataCommand DataCommand, Unit.RezultCommandBarCode RezultCommand)
        {
            // Закрытие вторым потоком
            lock (this)
			{
				// The first caller opens the device; later callers share it through the UnitOpen
				// counter, which must change only under this lock.
				if (UnitOpen == 0)
				{
					WriteParametsToUnits();

					var Params = new object[] { "" };
					var ret = Global.DllManger.ExecuteMethod(DllClass, "Open", ref Params);
					if (CheckError(RezultCommand, ret, "Ошибка открытия устройства")) { return; }
					BarcodeDeviceID = (string)Params[0];
				}
				UnitOpen++;
			}

			#region Получить штрихкод
			DateTime TimeEnd = DateTime.Now;
            TimeEnd = TimeEnd.AddSeconds(10);
            // Polls the driver's event queue every 200 ms for up to 10 seconds; if nothing
            // arrives, Event stays null and the result is still reported as Ok.
            while (TimeEnd > DateTime.Now)
            {
                // The queue is shared with the driver, so Dequeue must happen under the same lock
                // the driver uses when adding events.
                lock (DllClass.Events)
                {
                    if (DllClass.Events.Count > 0)
                    {
                        var Event = DllClass.Events.Dequeue();
                        RezultCommand.Event = new Unit.RezultCommandBarCode.UnitEvent();
						// A command other than these two leaves Source and Message unset but still
						// copies Data.
						if (DataCommand.Command == "GetBarcode") 
						{
							RezultCommand.Event.Source = Event.Source;
							RezultCommand.Event.Message = "Штрихкод"; 
						}
						else if (DataCommand.Command == "GetCodeCard")
						{
							RezultCommand.Event.Source = Event.Source;
							RezultCommand.Event.Message = "ДанныеКарты"; 
						}
                        RezultCommand.Event.Data = Event.Data;
						// Carriage returns and line feeds are stripped, so scanned data arrives as
						// one line.
						RezultCommand.Event.Data = RezultCommand.Event.Data.Replace("\r", "");
						RezultCommand.Event.Data = RezultCommand.Event.Data.Replace("\n", "");
					}
                }

                // Если получили событие Штрихкод то выходим из цикла
                if (RezultCommand.Event != null) { break; }

                Thread.Sleep(200);
            }
			#endregion

			//закрываем, если не закрылось само (закрытие через 5 секунд)
			Task Task = new Task(() =>
			{
				Thread.Sleep(5000);
				// Закрытие вторым потоком
				lock (this)
				{
					// Each finished GetBarcode call releases its own open after 5 seconds; the
					// device closes only when the last pending release brings the count to zero,
					// so overlapping scans reuse one open.
					UnitOpen--;
					if (UnitOpen == 0)
					{
						Global.DllManger.ExecuteMethod(DllClass, "Close", BarcodeDeviceID);
					}
				}
			});
			Task.Start();

			ComDevice.PostCheck(RezultCommand, 
                this, false, false, false);

            RezultCommand.Status = Unit.ExecuteStatus.Ok;
        }
        #endregion

        #region Дополнительные методы драйвера.

        /// <summary>
        /// Инициализация принтера
        /// </summary>
        /// <param name="DataCommand"></param>
        /// <param name="RezultCommand"></param>
        public override void InitializePrinter(Unit.DataCommand DataCommand, Unit.RezultCommand RezultCommand)
		{
			WriteParametsToUnits();

			var ParamsOpen = new object[] { "" };
			// This open is not counted in UnitOpen, so it does not keep a GetBarcode session
			// alive.
			var retOpen = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
			if (CheckError(RezultCommand, retOpen, "Ошибка открытия устройства")) { return; }
			DeviceID = (string)ParamsOpen[0];

			Dictionary<string, object> Params = new() { { "DeviceID", DeviceID } };
			var ret = Global.DllManger.ExecuteMethod(DllClass, "InitializePrinter", Params);
			// On error CheckError closes the device before the method returns.
			if (CheckError(RezultCommand, ret, "Ошибка инициализации принтера")) { return; }

			Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = Unit.ExecuteStatus.Ok;
		}
        #endregion
    }
}
