/*
 * Base device object that runs named commands: ExecuteCommand looks up a public method of the
 * runtime type whose name matches the command, creates the result type that method declares,
 * invokes it and then settles the result's status, error and warning. Error and Warning are
 * instance fields cleared before each call and read after it, so a handler can report a device
 * failure by setting Error alone. Most command methods here answer not-supported and are virtual,
 * so a derived device class replaces only those it handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NordeTo
{
    /// <summary>
    /// Базовый класс устройства: команды, их выполнение и общее состояние
    /// </summary>
    public partial class Unit
    {
        /// <summary>
        /// Команды эквайринга, которые выполняет CommandPayTerminal с номером команды по порядку
        /// </summary>
        public static readonly string[] PayTerminalCommands = { "PayByPaymentCard", "ReturnPaymentByPaymentCard", "CancelPaymentByPaymentCard", "AuthorisationByPaymentCard", "AuthConfirmationByPaymentCard", "CancelAuthorisationByPaymentCard" };

        public Global.DeviceSettings SettDr;
        public int NumUnit;
        public bool IsInit = false;
        public string Error = "";
        public string Warning = "";
        /// <summary>
        /// Created with the unit, and GetDataKKT hands this same object to callers.
        /// </summary>
        public KkmInfo Kkm = new KkmInfo();
        // 0 - не известно, 1 - смена закрыта, 2 - смена открыта, 3 - смена истекла
        public int SessionOpen = 0;

        public Unit(Global.DeviceSettings SettDr, int NumUnit)
        {
            this.SettDr = SettDr;
            this.NumUnit = NumUnit;
        }

        /// <summary>
        /// Выполняет DataCommand.Command методом команды с тем же именем (не самим ExecuteCommand); RezultCommand создается по типу результата метода
        /// </summary>
        public virtual void ExecuteCommand(DataCommand DataCommand, ref RezultCommand RezultCommand)
        {
            string Name = DataCommand.Command;
            // The six pay-terminal names share one handler; the index found here, e.g. 0 for
            // PayByPaymentCard or 2 for CancelPaymentByPaymentCard, is later passed as its third
            // argument and matches CommandBank.
            int PayCommand = Array.IndexOf(PayTerminalCommands, Name);
            if (PayCommand != -1) { Name = "CommandPayTerminal"; }
            // The result still carries the requested name, because Rezult.Command is taken from
            // DataCommand.Command, not from Name.
            if (Name == "GetCodeCard") { Name = "GetBarcode"; }

            // Requires DataCommand first and a RezultCommand type second, by value or ref;
            // GetType() is the runtime type, so overrides are found, and the name check keeps
            // ExecuteCommand from matching itself.
            MethodInfo Method = GetType().GetMethods().FirstOrDefault(M => M.Name == Name && M.Name != nameof(ExecuteCommand) && M.GetParameters().Length >= 2
                && M.GetParameters()[0].ParameterType == typeof(DataCommand) && typeof(RezultCommand).IsAssignableFrom(M.GetParameters()[1].ParameterType.IsByRef ? M.GetParameters()[1].ParameterType.GetElementType() : M.GetParameters()[1].ParameterType));
            // An unknown name reports its error in the caller's own RezultCommand, whose type is
            // left unchanged.
            if (Method == null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = "Неизвестная команда: " + DataCommand.Command;
                return;
            }

            ParameterInfo[] Params = Method.GetParameters();
            Type TypeRezult = Params[1].ParameterType.IsByRef ? Params[1].ParameterType.GetElementType() : Params[1].ParameterType;
            // The new result has the declared parameter type, e.g. RezultCommandLibra for
            // GetWeight, so the handler receives the subclass it expects.
            RezultCommand Rezult = (RezultCommand)Activator.CreateInstance(TypeRezult);
            Rezult.Command = DataCommand.Command;
            Rezult.IdCommand = DataCommand.IdCommand;
            Rezult.NumDevice = DataCommand.NumDevice;
            Rezult.RunComPort = DataCommand.RunComPort;
            Rezult.Status = ExecuteStatus.Run;

            // Extra parameters take their declared defaults, e.g. CloseShift's ClearText becomes
            // false; one without a default gets null.
            object[] Args = Params.Select(P => P.HasDefaultValue ? P.DefaultValue : null).ToArray();
            Args[0] = DataCommand;
            Args[1] = Rezult;
            // Only pay-terminal names reach this; they resolve to CommandPayTerminal, whose third
            // parameter is the int command index.
            if (PayCommand != -1) { Args[2] = PayCommand; }

            // Cleared first so a value left by the previous command is not reported for this one.
            Error = "";
            Warning = "";
            try
            {
                Method.Invoke(this, Args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            // Read back from the argument array because a ref parameter, as in DoAdditionalAction,
            // lets the handler replace the result object.
            RezultCommand = (RezultCommand)Args[1];

            // Метод, не выставивший статус, завершен с ошибкой устройства, если она есть
            if (RezultCommand.Status == ExecuteStatus.Run)
            {
                // E.g. a handler that only sets Error = "no paper" ends as Error, and the next
                // check copies that text into the result.
                RezultCommand.Status = Error == "" ? ExecuteStatus.Ok : ExecuteStatus.Error;
            }
            if (RezultCommand.Status == ExecuteStatus.Error && string.IsNullOrEmpty(RezultCommand.Error))
            {
                RezultCommand.Error = Error;
            }
            // A warning the handler put on the result wins; otherwise the instance Warning,
            // possibly empty, is copied.
            if (string.IsNullOrEmpty(RezultCommand.Warning))
            {
                RezultCommand.Warning = Warning;
            }
        }

        /// <summary>
        /// Ответ на команду, которую устройство не выполняет
        /// </summary>
        public void NotSupported(RezultCommand RezultCommand)
        {
            // The text uses RezultCommand.Command, which ExecuteCommand has set to the requested
            // name, e.g. GetCodeCard rather than GetBarcode.
            RezultCommand.Status = ExecuteStatus.Error;
            RezultCommand.Error = "Устройство не поддерживает команду " + RezultCommand.Command;
        }

        public virtual void InitDll() { }
        public virtual void LoadParamets() { }
        public virtual void Destroy() { }

        public virtual bool InitDevice(bool FullInit = false, bool Program = false)
        {
            if (FullInit)
            {
                InitDll();
                LoadParamets();
            }
            return true;
        }

        /// <summary>
        /// Обмен с ЕГАИС перед чеком. Команда не несет данных ЕГАИС, поэтому чек продолжается без изменений
        /// </summary>
        public virtual bool WorkEGAIS(ref DataCommand DataCommand, ref RezultCommandKKm RezultCommand)
        {
            return true;
        }

        /// <summary>
        /// Состояние ККТ, прочитанное устройством, в результат команды
        /// </summary>
        public virtual void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // Writing SessionState on the next line therefore also changes Kkm itself.
            RezultCommand.Info = Kkm;
            RezultCommand.Info.SessionState = SessionOpen;
            RezultCommand.LineLength = Kkm.PrintingWidth;
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        // Фискальный регистратор
        public virtual void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        /// <summary>
        /// Answering through NotSupported means ExecuteCommand still finds these by name and
        /// reports not-supported rather than an unknown command.
        /// </summary>
        public virtual void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false) { NotSupported(RezultCommand); }
        public virtual void OfdReport(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void DepositingCash(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void PaymentCash(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void GetLineLength(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void KkmRegOfd(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        public virtual void PrintDocument(DataCommand DataCommand, RezultCommandKKm RezultCommand) { NotSupported(RezultCommand); }
        /// <summary>
        /// These two do nothing here and cannot be reached as commands, since their parameters do
        /// not fit ExecuteCommand's DataCommand-first pattern.
        /// </summary>
        public virtual void GetCheckAndSession(RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true) { }
        public virtual void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false) { }

        // Сканер, весы, дисплей, ТСД, эквайринг, принтер этикеток
        public virtual void GetBarcode(DataCommand DataCommand, RezultCommandBarCode RezultCommand) { NotSupported(RezultCommand); }
        public virtual void Calibrate(DataCommand DataCommand, RezultCommandLibra RezultCommand) { NotSupported(RezultCommand); }
        public virtual void GetWeight(DataCommand DataCommand, RezultCommandLibra RezultCommand) { NotSupported(RezultCommand); }
        public virtual void UploadGoods(DataCommand DataCommand, RezultCommand RezultCommand) { NotSupported(RezultCommand); }
        public virtual void ClearGoods(DataCommand DataCommand, RezultCommand RezultCommand) { NotSupported(RezultCommand); }
        public virtual void StringOutputOnCustomerDisplay(DataCommand DataCommand, RezultCommandDilplay RezultCommand) { NotSupported(RezultCommand); }
        public virtual void ClearCustomerDisplay(DataCommand DataCommand, RezultCommandDilplay RezultCommand) { NotSupported(RezultCommand); }
        public virtual void GetOutputOptions(DataCommand DataCommand, RezultCommandDilplay RezultCommand) { NotSupported(RezultCommand); }
        /// <summary>
        /// Command receives the PayTerminalCommands index from ExecuteCommand, e.g. 1 for
        /// ReturnPaymentByPaymentCard, matching CommandBank.Refund.
        /// </summary>
        public virtual void CommandPayTerminal(DataCommand DataCommand, RezultCommandProcessing RezultCommand, int Command) { NotSupported(RezultCommand); }
        public virtual void EmergencyReversal(DataCommand DataCommand, RezultCommandProcessing RezultCommand) { NotSupported(RezultCommand); }
        public virtual void Settlement(DataCommand DataCommand, RezultCommandProcessing RezultCommand) { NotSupported(RezultCommand); }
        public virtual void PrintSlipOnTerminal(DataCommand DataCommand, RezultCommandProcessing RezultCommand) { NotSupported(RezultCommand); }
        public virtual void UploadTable(DataCommand DataCommand, RezultCommandTSD RezultCommand) { NotSupported(RezultCommand); }
        public virtual void DownloadTable(DataCommand DataCommand, RezultCommandTSD RezultCommand) { NotSupported(RezultCommand); }
        public virtual void ClearTable(DataCommand DataCommand, RezultCommandTSD RezultCommand) { NotSupported(RezultCommand); }
        public virtual void InitializePrinter(DataCommand DataCommand, RezultCommand RezultCommand) { NotSupported(RezultCommand); }
        public virtual void PrintLabels(DataCommand DataCommand, RezultCommand RezultCommand) { NotSupported(RezultCommand); }

        // Общие
        public virtual void DeviceTest(DataCommand DataCommand, RezultCommand RezultCommand) { NotSupported(RezultCommand); }
        /// <summary>
        /// The ref parameter lets an override return a different result object, which
        /// ExecuteCommand reads back from its argument array.
        /// </summary>
        public virtual void DoAdditionalAction(DataCommand DataCommand, ref RezultCommand RezultCommand) { NotSupported(RezultCommand); }
    }
}
