using System.Collections.Generic;

namespace Updater.Utility
{
    public class ThrottleConfig
    {
        /// <summary>
        /// Starts with an empty list so a configuration without time slots has none rather than
        /// null.
        /// </summary>
        public ThrottleConfig()
        {
            kbpsPerTimeSlot = new List<KbpsPerTimeSlot>();
        }

        /// <summary>
        /// Indicates whether or not throttling should be supported.
        /// </summary>
        public bool enable { get; set; }
         
        /// <summary>
        /// Indicates whether or not throttling should be supported during weekend.
        /// </summary>
        public bool weekend { get; set; }

        /// <summary>
        /// Time constraints to set user preffered speed in bps.
        /// </summary>
        public List<KbpsPerTimeSlot> kbpsPerTimeSlot { get; set; }

    }
}
