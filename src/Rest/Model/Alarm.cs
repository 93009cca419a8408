/*
 * One alarm as sent in the JSON body. Its times are plain strings passed through as given.
 * AlarmParameters starts as an empty list, so parameters can be added without a null check.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest.Model
{
    public class Alarm
    {
        public Alarm()
        {
            this.AlarmParameters = new List<AlarmParameter>();
        }

        public string GUID { get; set; }
        public string Severity { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string StartTime { get; set; }
        public string UpdateTime { get; set; }
        public string EndTime { get; set; }
        public string Description { get; set; }
        public List<AlarmParameter> AlarmParameters { get; set; }
        public bool Acknowledged { get; set; }
        public bool Blocked { get; set; }
    }
}
