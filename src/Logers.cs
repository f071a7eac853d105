/*
 * Keeps two in-memory journals, one for commands and one for errors. Each is capped at MaxCount
 * entries, with the oldest entry dropped first.
 */
using System;
using System.Collections.Generic;

namespace Logers
{
    /// <summary>
    /// Журнал команд и ошибок сервиса
    /// </summary>
    public class Logs
    {
        public class ItemLog
        {
            public DateTime Date = DateTime.Now;
            public string Name = "";
            public string TextCommand = "";
            public string Rezult = "";
            public string Error = "";
        }

        public List<ItemLog> CommandLogs = new List<ItemLog>();
        public List<ItemLog> ErrorLogs = new List<ItemLog>();
    }

    public class Loger
    {
        public const int MaxCount = 1000;
        public Logs Log = new Logs();

        public Logs.ItemLog AddCommand(string TextCommand)
        {
            // The returned item is the same object that is stored, so setting Rezult or Error on
            // it later updates the journal.
            Logs.ItemLog Item = new Logs.ItemLog { Name = "Command", TextCommand = TextCommand };
            Add(Log.CommandLogs, Item);
            return Item;
        }

        public void AddError(string Name, string Error, string TextCommand, string Rezult)
        {
            Add(Log.ErrorLogs, new Logs.ItemLog { Name = Name, Error = Error, TextCommand = TextCommand, Rezult = Rezult });
        }

        private void Add(List<Logs.ItemLog> List, Logs.ItemLog Item)
        {
            // One lock on Log covers both lists. Once the 1001st item is added, the first one is
            // removed, which keeps each list at 1000 entries.
            lock (Log)
            {
                List.Add(Item);
                if (List.Count > MaxCount) { List.RemoveAt(0); }
            }
        }
    }
}
