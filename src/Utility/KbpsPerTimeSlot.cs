/*
 * Holds one bandwidth rule: a rate in kbps and a time window whose bounds arrive as text, as in
 * the sample below. The startTime and endTime setters parse that text into full DateTime values,
 * which GetStartDateTime and GetEndDateTime return. The getters turn those values back into
 * 12-hour text with the culture's AM/PM marker.
 */
using System;
using System.Linq;
using Updater.Log;

namespace Updater.Utility
{
    public class KbpsPerTimeSlot
    {
        //convert from string to KbpsPerTimeSlot.
        /*
          "kbpsPerTimeSlot": [
            {
              "kbps": 10
              "startTime": "2:00am",
              "endTime": "5:00am"
            },
            {
              "kbps": 100
              "startTime": "2:00pm",
              "endTime": "5:00pm"
            },
          ]
        }
        */

        public long kbps { get; set; }

        /// <summary>
        /// Starts as DateTime.MinValue and is kept unchanged when a set value fails to parse. A
        /// time-only string such as "2:00pm" takes the current date, so the value is today at
        /// 14:00.
        /// </summary>
        DateTime startTimeFull { get; set; }
        DateTime endTimeFull { get; set; }

        public DateTime GetStartDateTime()
        {
            return startTimeFull;
        }

        public DateTime GetEndDateTime()
        {
            return endTimeFull;
        }
        
        public string startTime
        {
            get
            {
                return startTimeFull.ToString("hh:mmtt");
            }
            set
            {
                DateTime output;
                // On failure only an error is logged and the previous value stays, so a bad string
                // never throws out of the setter.
                if (DateTime.TryParse(value, out output))
                {
                    startTimeFull = output;
                }
                else
                {
                    Logger.Error("In Slot. startTime: {0} is invalid.", value);
                }
            }
        }

        public string endTime
        {
            get
            {
                return endTimeFull.ToString("hh:mmtt");
            }
            set
            {
                DateTime output; 
                if (DateTime.TryParse(value, out output))
                {
                    endTimeFull = output;
                }
                else
                {
                    Logger.Error("In Slot. endTime: {0} is invalid.", value);
                }
            }
        }


    }
}
