/*
 * Read-only view of the TaskAlarm settings: an Enabled flag and its TimerOptions.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    public interface ITaskAlarmConfig
    {
        public bool Enabled { get; }

        public TimerOptions Timer { get; }
    }
}
