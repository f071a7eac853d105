/*
 * Data holder pairing a command payload with an active_till string.
 */
namespace NordeTo
{
    public class EvotorSendPUSH
    {
        public class Packag
        {
            public string IdCommand;
            public string Command;
        }
        public Packag payload = new Packag();

        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string active_till = "";

    }    
}
