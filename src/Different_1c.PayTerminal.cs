/*
 * Drives a card payment terminal through an external library called via Global.DllManger and
 * addressed by DllClass. Three of the four operations follow the same sequence: refresh unit
 * parameters, call Open to get a device identifier kept in the shared DeviceID field, pass a
 * dictionary of arguments to the named library method, check the result, copy outputs into
 * RezultCommand, then call Close. Output values are read back from the same dictionary after the
 * call, so the library is expected to fill its keys in place. A failed check returns early with
 * the error handled by CheckError.
 */
using static NordeTo.Global;
using System.Collections.Generic;
using static NordeTo.Unit;

namespace NordeTo
{
    partial class Different_1c:Unit1c
    {
        [System.Reflection.Obfuscation(Exclude = false, Feature = "virtualization")]
        public override void CommandPayTerminal(DataCommand DataCommand, RezultCommandProcessing RezultCommand, int Command)
        {
            WriteParametsToUnits();
            // One-element array passed by ref so Open can write the device identifier into slot 0,
            // which is then stored in DeviceID for the calls that follow.
            dynamic[] ParamsOpen = new dynamic[] { "" };

            var Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(RezultCommand, Result, "Ошибка открытия устройства"))
                return;
            DeviceID = ParamsOpen[0];

            Dictionary<string, dynamic> param;
            // Payment and Authorisation send empty RRN and authorization codes, while every other
            // command passes the codes supplied in DataCommand. Slip always starts empty and is
            // read back after the call.
            if (Command == (int)CommandBank.Payment || Command == (int)CommandBank.Authorisation)
            {
                param = new Dictionary<string, dynamic>
                {
                    {"DeviceID", DeviceID},
                    {"CardNumber", DataCommand.CardNumber},
                    {"Amount", (double)DataCommand.Amount},
                    {"ReceiptNumber", DataCommand.ReceiptNumber},
                    {"RRNCode", ""},
                    {"AuthorizationCode", ""},
                    {"Slip", ""}
                };
            }
            else
            {
                param = new Dictionary<string, dynamic>
                {
                    {"DeviceID", DeviceID},
                    {"CardNumber", DataCommand.CardNumber},
                    {"Amount", (double)DataCommand.Amount},
                    {"ReceiptNumber", DataCommand.ReceiptNumber},
                    {"RRNCode", DataCommand.RRNCode},
                    {"AuthorizationCode", DataCommand.AuthorizationCode},
                    {"Slip", ""}
                };
            }

            // If Command matches no case, Result still holds the Open result, and that value is
            // what gets checked below.
            switch (Command)
            {
                case (int)CommandBank.Payment:
                    Result = Global.DllManger.ExecuteMethod(DllClass, "PayByPaymentCard", param);
                    break;
                case (int)CommandBank.Refund:
                    Result = Global.DllManger.ExecuteMethod(DllClass, "ReturnPaymentByPaymentCard", param);
                    break;
                case (int)CommandBank.EmergencyReversal:
                    Result = Global.DllManger.ExecuteMethod(DllClass, "CancelPaymentByPaymentCard", param);
                    break;
                case (int)CommandBank.Authorisation:
                    Result = Global.DllManger.ExecuteMethod(DllClass, "AuthorisationByPaymentCard", param);
                    break;
                case (int)CommandBank.AuthConfirmation:
                    Result = Global.DllManger.ExecuteMethod(DllClass, "AuthConfirmationByPaymentCard", param);
                    break;
                case (int)CommandBank.CancelAuthorisation:
                    Result = Global.DllManger.ExecuteMethod(DllClass, "CancelAuthorisationByPaymentCard", param);
                    break;

            }

            // On error CheckError closes the device before the method returns.
            if (CheckError(RezultCommand, Result, "Ошибка выполнения команды эквайрингового терминала"))
                return;

            // Card number and receipt number are taken from the dictionary after the call rather
            // than from DataCommand, so any value the library writes back replaces the input.
            // Amount is copied from the request.
            RezultCommand.CardNumber = param["CardNumber"];
            RezultCommand.ReceiptNumber = param["ReceiptNumber"];
            RezultCommand.Slip = param["Slip"];
            RezultCommand.Amount = DataCommand.Amount;

            // For AuthConfirmation and CancelAuthorisation, RezultCommand.RRNCode and
            // AuthorizationCode are left as they were.
            if (Command == (int)CommandBank.Payment || Command == (int)CommandBank.Refund
                || Command == (int)CommandBank.EmergencyReversal || Command == (int)CommandBank.Authorisation)
            {
                RezultCommand.RRNCode = param["RRNCode"];
                RezultCommand.AuthorizationCode = param["AuthorizationCode"];
            }

            // Close is reached only after a successful check, and its result is not checked.
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);

            // Post-processing runs after the device is closed, and only then is the command marked
            // Ok.
            ComDevice.PostCheck(RezultCommand, this, false, false, false);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Same Open, call, Close sequence as above, but the library method gets only the device
        /// identifier, and nothing from it is copied into RezultCommand.
        /// </summary>
        public override void EmergencyReversal(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {
            WriteParametsToUnits();
            dynamic[] ParamsOpen = new dynamic[] { "" };
         
            var Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(RezultCommand, Result, "Ошибка открытия устройства"))
                return;
            DeviceID = ParamsOpen[0];

            var param = new Dictionary<string, object>
                {
                    {"DeviceID", DeviceID}
                };

            Result = Global.DllManger.ExecuteMethod(DllClass, "EmergencyReversal", param);

            if (CheckError(RezultCommand, Result, "Ошибка аварийной отмены транзакции"))
                return;
            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        public override void Settlement(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {
            WriteParametsToUnits();
            dynamic[] ParamsOpen = new dynamic[] { "" };

            var Result = Global.DllManger.ExecuteMethod(DllClass, "Open", ref ParamsOpen);
            if (CheckError(RezultCommand, Result, "Ошибка открытия устройства"))
                return;
            DeviceID = ParamsOpen[0];

            var param = new Dictionary<string, dynamic>
                {
                    {"DeviceID", DeviceID},
                    {"Slip", ""}
                };

            // The settlement report comes back through the Slip key and is copied to RezultCommand
            // before Close.
            Result = Global.DllManger.ExecuteMethod(DllClass, "Settlement", param);

            if (CheckError(RezultCommand, Result, "Ошибка получения итогов по картам"))
                return;
            RezultCommand.Slip = param["Slip"];

            Global.DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Calls the library without Open or Close and without a device identifier. The returned
        /// value itself becomes the bool result, and Status is not set here.
        /// </summary>
        public override void PrintSlipOnTerminal(DataCommand DataCommand, RezultCommandProcessing RezultCommand)
        {
            WriteParametsToUnits();
            var param = new Dictionary<string, object>();

            var Result = Global.DllManger.ExecuteMethod(DllClass, "PrintSlipOnTerminal", param);
            if (CheckError(RezultCommand, Result, "Ошибка получения данных о дисплее"))
                return;
            RezultCommand.PrintSlipOnTerminal = (bool)Result;
        }
    }
}
