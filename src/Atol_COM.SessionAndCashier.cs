/*
 * Reads the receipt and shift numbers from device registers into a command result, and writes
 * cashier name and tax ID as tagged properties. GetCheckAndSession tries register 52 on newer
 * models, falls back to register 19, and runs IsCommandBad after each read. It fills only the
 * result fields the flags ask for. SetCashier writes tag 1021, and tag 1203 when FfdVersion is at
 * least 2, clearing Error after each write.
 */
using System;
using static NordeTo.Unit;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        //Метод получает номер чека и номер смены
        public override void GetCheckAndSession(RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true)
        {
            // A register 52 answer of fewer than 8 bytes leaves Find unset, so the fallback read
            // below gives the number.
            Int64 CheckNumber = 0;
            bool Find = false;

            if (NewModel)
            {
                //Первый способ
                {
                    Error = "";
                    byte[] cc = GetValueInRegistr(52, 0, 0, typeof(byte[]), 0, 0);
                    // A failed register 52 read has its error cleared, so the fallback read gets a
                    // clean start and the failure does not reach IsCommandBad.
                    if (Error != "") { Error = ""; }
                    else
                    {
                        if (cc.Length >= 8) { CheckNumber = IntFromStream(cc, 2, 5); Find = true; }
                    }
                }
            }
            if (!NewModel || !Find)
            {
                //Если не нашли способ 1
                CheckNumber = (Int64)GetValueInRegistr(19, 0, 0, typeof(int), 2, 2);
            }
            {
                if (IsCommandBad(RezultCommand, null, false, false, "Не удалось получить номер чека")) return;
            }


            //Номер смены
            {
                // One is added to the register value, so a stored 41 gives a session number of 42.
                int SessionNumber = GetValueInRegistr(21, 0, 0, typeof(int), 2, 0) + 1;
                if (IsCommandBad(RezultCommand, null, false, false, "Не удалось получить номер смены")) return;

                if (IsSessionNumber) RezultCommand.SessionNumber = SessionNumber;
            }
            // The check number is stored only after both checks pass, so an early return leaves
            // both result fields unset.
            if (IsCheckNumber) RezultCommand.CheckNumber = CheckNumber;
        }
        public void SetCashier(DataCommand DataCommand)
        {
            if (NewModel && DataCommand.CashierName != null && DataCommand.CashierName != "")
            {

                WriteProp(!DataCommand.NotPrint, 1021, DataCommand.CashierName, 64, 0);
                // Clearing Error here means a failed name write does not carry an error into later
                // steps.
                Error = "";
            }
            //Если касса 54-фз, можно установить ИНН кассира
            if (NewModel && Kkm.FfdVersion >= 2 && DataCommand.CashierVATIN != null && DataCommand.CashierVATIN != "")
            {
                WriteProp(!DataCommand.NotPrint, 1203, DataCommand.CashierVATIN, 12, 0);
                Error = "";
            }
        }
    }
}
