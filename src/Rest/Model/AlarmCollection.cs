/*
 * The request body wrapper; Alarms starts as an empty list.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest.Model
{
    public class AlarmCollection
    {
        public AlarmCollection()
        {
            this.Alarms = new List<Alarm>();
        }
        public List<Alarm> Alarms { get; set; }
    }
}
