/*
 * Builds the device objects from the settings and runs commands against them. InitUnits rebuilds
 * the Units map while holding a lock on that map: it destroys the old units first, then creates a
 * new subclass for each setting through CreateUnit, chosen by the driver kind. AddCommand looks a
 * unit up under the same lock and checks the unit password. It then runs ExecuteCommand on a
 * worker task while holding a lock on the unit itself, so commands to one device run one at a
 * time, and waits no longer than the command's timeout. Each command gets a log entry on entry,
 * and its serialized result is attached to that entry at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>
    /// Устройства из настроек и выполнение команд на них
    /// </summary>
    public class UnitManager
    {
        /// <summary>
        /// Keyed by NumDevice from the settings, not by the sequential NumUnit given to the
        /// constructors. A later setting with the same NumDevice replaces the earlier unit in the
        /// map.
        /// </summary>
        public Dictionary<int, Unit> Units = new Dictionary<int, Unit>();

        /// <summary>
        /// Создает устройства по настройкам; NumUnit - порядковый номер устройства, начиная с 1
        /// </summary>
        public void InitUnits(List<Global.DeviceSettings> Devices)
        {
            lock (Units)
            {
                // Old units are destroyed before the map is cleared, so that port-based units
                // close their ports (UnitPort.Destroy calls PortClose).
                foreach (Unit Unit in Units.Values) { Unit.Destroy(); }
                Units.Clear();
                foreach (Global.DeviceSettings SettDr in Devices)
                {
                    // NumUnit is Units.Count + 1 at this moment. With three settings of distinct
                    // NumDevice values the units get 1, 2 and 3. If two settings share a
                    // NumDevice, the count does not grow, so the next unit repeats a number.
                    Unit Unit = CreateUnit(SettDr, Units.Count + 1);
                    // A unit whose initialisation throws is still stored, with its Error set, so
                    // AddCommand finds it instead of answering that the device is not found.
                    try
                    {
                        Unit.InitDll();
                        Unit.LoadParamets();
                        Unit.WriteParametsToUnits();
                    }
                    catch (Exception ex)
                    {
                        Unit.Error = Global.GetInnerErrorMessage(ex);
                        Global.Logers.AddError("InitUnit", Unit.Error, SettDr.NumDevice.ToString(), "");
                    }
                    Units[SettDr.NumDevice] = Unit;
                }
            }
        }

        /// <summary>
        /// Класс устройства по его драйверу (TypeDevice.UnitDevice)
        /// </summary>
        public static Unit CreateUnit(Global.DeviceSettings SettDr, int NumUnit)
        {
            // Driver kinds not listed here fall back to the base Unit. Atol and KktUmka both map
            // to Atol_COM.
            switch (SettDr.TypeDevice.UnitDevice)
            {
                case TypeDevice.enUnitDevice.Kkt_1c:
                    return new Kkt_1c(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.Kkm_1c:
                    return new Kkm_1c(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.Different_1c:
                    return new Different_1c(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.GateSbRf1c:
                    return new GateSbRf1c(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.ScanBarCode:
                    return new ScanBarCode(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.StarRus:
                    return new StarRus(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.KktMicroteh:
                    return new KktMicroteh(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.Atol:
                    return new Atol_COM(SettDr, NumUnit);
                case TypeDevice.enUnitDevice.KktUmka:
                    return new Atol_COM(SettDr, NumUnit);
                default:
                    return new Unit(SettDr, NumUnit);
            }
        }

        /// <summary>
        /// Выполняет команду на устройстве DataCommand.NumDevice не дольше DataCommand.Timeout секунд;
        /// если в настройках устройства задан UnitPassword, команда с другим паролем не выполняется.
        /// Команда и результат пишутся в журнал команд, ошибки - в журнал ошибок.
        /// </summary>
        public Unit.RezultCommand AddCommand(Unit.DataCommand DataCommand, string Mode, string TextCommand, string TextRezult = "")
        {
            // The log entry is created before any check, so rejected commands (unknown device,
            // wrong password, timeout) are journaled too. Its Rezult is filled in at the end.
            Logers.Logs.ItemLog Log = Global.Logers.AddCommand(TextCommand);
            Unit.RezultCommand Rezult = new Unit.RezultCommand { Command = DataCommand.Command, IdCommand = DataCommand.IdCommand, NumDevice = DataCommand.NumDevice };
            Unit Unit;
            // The map lock is held only for the lookup, so InitUnits can replace the units while a
            // command is still executing on an old unit object.
            lock (Units) { Units.TryGetValue(DataCommand.NumDevice, out Unit); }

            if (Unit == null)
            {
                Rezult.Status = Unit.ExecuteStatus.Error;
                Rezult.Error = "Устройство " + DataCommand.NumDevice + " не найдено";
            }
            else if (Unit.SettDr.Paramets.TryGetValue("UnitPassword", out string Password) && Password != "" && DataCommand.UnitPassword != Password)
            {
                // Reached when the device has a non-empty UnitPassword setting that differs from
                // the command's. A missing or empty setting lets every command through.
                Rezult.Status = Unit.ExecuteStatus.Error;
                Rezult.Error = "Неверный пароль устройства " + DataCommand.NumDevice;
            }
            else
            {
                Task<Unit.RezultCommand> Run = Task.Run(() =>
                {
                    Unit.RezultCommand R = Rezult;
                    // Locking the unit serialises commands per device. A command waiting here for
                    // an earlier one spends its own timeout while it waits.
                    lock (Unit)
                    {
                        Unit.ExecuteCommand(DataCommand, ref R);
                    }
                    return R;
                });
                try
                {
                    // On timeout the task is not cancelled: it keeps running and holding the unit
                    // lock while this method returns an error at once. A Timeout of 0 reports a
                    // timeout unless the task has already finished.
                    if (Run.Wait(TimeSpan.FromSeconds(DataCommand.Timeout)))
                    {
                        // ExecuteCommand takes the result by ref and may put another object in its
                        // place (PostReceipt casts it to RezultCommandKKm). That is why the task's
                        // R is used here rather than the original Rezult.
                        Rezult = Run.Result;
                    }
                    else
                    {
                        Rezult.Status = Unit.ExecuteStatus.Error;
                        Rezult.Error = "Превышено время ожидания выполнения команды (" + DataCommand.Timeout + " сек.)";
                    }
                }
                catch (AggregateException ex)
                {
                    Rezult.Status = Unit.ExecuteStatus.Error;
                    // An exception thrown inside ExecuteCommand reaches Wait wrapped in an
                    // AggregateException, and the inner exception gives the message.
                    Rezult.Error = Global.GetInnerErrorMessage(ex.InnerException);
                }
            }

            // TextRezult is put in front of the result JSON in the command log. Errors also go to
            // the error log together with the command text and the same JSON.
            string TextRez = JsonConvert.SerializeObject(Rezult);
            Log.Rezult = TextRezult + TextRez;
            if (Rezult.Status == Unit.ExecuteStatus.Error)
            {
                Global.Logers.AddError(DataCommand.Command, Rezult.Error, TextCommand, TextRez);
            }
            return Rezult;
        }
    }
}
