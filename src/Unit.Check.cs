/*
 * Finds an earlier fiscal check in the shared command log and reprints it as non-fiscal copies.
 * Each log entry's result text is parsed to match a successful RegisterCheck with the same device
 * and check number. The command text of that entry then yields the check lines and payments. The
 * copy is built as plain text lines and printed through the same RegisterCheck used for ordinary
 * checks.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace NordeTo
{
    public partial class Unit
    {
        /// <summary>
        /// Чек, зарегистрированный этим устройством под номером FiscalNumber, по журналу команд.
        /// При NumberCopies > 0 печатается его копия нефискальным документом.
        /// </summary>
        public virtual void GetDataCheck(DataCommand DataCommand, RezultCommandCheck RezultCommand)
        {
            DataCommand Check = null;
            // Holding the lock on the log object for the whole scan keeps out other code that
            // locks it while entries are read; printing starts only after the lock is released.
            lock (Global.Logers.Log)
            {
                foreach (Logers.Logs.ItemLog L in Global.Logers.Log.CommandLogs)
                {
                    try
                    {
                        // Результат команды - первый JSON в Rezult, команда - последний в TextCommand
                        int End = L.Rezult.IndexOf("</b>");
                        // An entry whose text is not such JSON throws, and the empty catch below
                        // skips it, so one bad entry does not stop the search.
                        RezultCommandKKm Rez = JsonConvert.DeserializeObject<RezultCommandKKm>(End == -1 ? L.Rezult : L.Rezult.Substring(0, End));
                        // Only successful RegisterCheck results for the requested device count; a
                        // failed attempt with the same number is ignored.
                        if (Rez.Command == "RegisterCheck" && Rez.Status == ExecuteStatus.Ok && Rez.NumDevice == DataCommand.NumDevice && Rez.CheckNumber == DataCommand.FiscalNumber)
                        {
                            int Start = L.TextCommand.LastIndexOf("</b>\r\n");
                            // Start + 6 skips the six characters of the "</b>\r\n" marker itself.
                            DataCommand Data = JsonConvert.DeserializeObject<DataCommand>(Start == -1 ? L.TextCommand : L.TextCommand.Substring(Start + 6));
                            // The loop does not stop at a match, so when several fiscal entries
                            // share the number the last one enumerated wins; non-fiscal prints
                            // with that number are ignored.
                            if (Data.IsFiscalCheck) { Check = Data; }
                        }
                    }
                    catch { }
                }
            }
            if (Check == null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = "Чек с номером " + DataCommand.FiscalNumber + " не найден";
                return;
            }

            RezultCommand.Status = ExecuteStatus.Ok;
            // With NumberCopies 0 or negative nothing is printed and the call only confirms that
            // the check is in the log; with 2, two identical copies print.
            for (int i = DataCommand.NumberCopies; i > 0; i--)
            {
                DataCommand Copy = new DataCommand { Command = "RegisterCheck", IsFiscalCheck = false, NumDevice = DataCommand.NumDevice, UnitPassword = DataCommand.UnitPassword };
                // An item line becomes "Name Quantity x Price = Amount", e.g. "Milk 2 x 50 = 100";
                // other lines keep their PrintText, and barcode or image lines, having neither,
                // give null and are dropped by the Where below.
                Copy.CheckStrings = new[] { "КОПИЯ ЧЕКА № " + DataCommand.FiscalNumber }
                    .Concat(Check.CheckStrings.Where(S => S != null).Select(S => S.Register != null ? S.Register.Name + " " + S.Register.Quantity + " x " + S.Register.Price + " = " + S.Register.Amount : S.PrintText?.Text))
                    .Concat(new[] { "ИТОГ: " + (Check.Cash + Check.ElectronicPayment + Check.CashLessType1 + Check.CashLessType2 + Check.CashLessType3 + Check.AdvancePayment + Check.Credit + Check.CashProvision) })
                    .Where(Text => Text != null)
                    .Select(Text => new DataCommand.CheckString { PrintText = new DataCommand.PrintString { Text = Text } }).ToArray();
                RezultCommandKKm RezCopy = new RezultCommandKKm { Command = Copy.Command };
                RegisterCheck(Copy, RezCopy);
                // The first failing copy stops the loop and its error becomes the command's error;
                // copies already printed stay printed.
                if (RezCopy.Status == ExecuteStatus.Error)
                {
                    RezultCommand.Status = ExecuteStatus.Error;
                    RezultCommand.Error = RezCopy.Error;
                    return;
                }
            }
        }
    }
}
