/*
 * Holds the settings bound from the "TaskAlarm" section: an Enabled flag and the TimerOptions,
 * exposed read-only through ITaskAlarmConfig.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    [ConfigSection("TaskAlarm")]
    public class TaskAlarmConfig: ITaskAlarmConfig
    {
        public bool Enabled { get; set; }

        public TimerOptions Timer { get; set; }
    }
}
