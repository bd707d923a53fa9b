using System;

namespace DBoxMan.Core.Entities
{
    public class DataBox
    {
        [Flags]
        public enum Flag { Recipient = 1, Sender = 2 }

        /// <summary>
        /// The ISDS dbID of the box.
        /// </summary>
        public string ID { get; set; }
        public string Name { get; set; }
        public Flag Flags { get; set; }
    }
}
