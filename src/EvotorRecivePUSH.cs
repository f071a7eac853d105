/*
 * Plain data holder with only public fields: an id, status and modification time, plus per-device
 * detail entries with their own timestamps.
 */
using System;
using System.Collections.Generic;

namespace NordeTo
{
    public class EvotorRecivePUSH
    {
        public class tdetails
        {
            public System.DateTime active_till;
            public System.DateTime created_at;
            public System.DateTime rejected_at;
            public System.DateTime sent_at;
            public string device_id;
            public string status;
        }
        /// <summary>
        /// No initializer here, so the list is null until a caller assigns it.
        /// </summary>
        public List<tdetails> details;
        public string id;
        public System.DateTime modified_at;
        public string status;
    }
}
