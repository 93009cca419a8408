/*
 * Holds the settings bound from the "TaskMeasurement" section: an Enabled flag, the live outgoing
 * queue name and TimerOptions. It also holds a recovery timer interval and a recovery period,
 * whose units are given in their names.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    [ConfigSection("TaskMeasurement")]
    public class TaskMeasurementConfig : ITaskMeasurementConfig
    {
        public bool Enabled { get; set; }

        public string OutcomingQueueLive { get; set; }

        public TimerOptions Timer { get; set; }

        public int RecoveryTimerIntervalInMinutes { get; set; }
        public int RecoveryPeriodInHours { get; set; }
    }
}
