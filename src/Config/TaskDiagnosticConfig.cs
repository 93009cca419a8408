/*
 * Holds the settings bound from the "TaskDiagnostic" section: an Enabled flag, TimerOptions, and
 * the diagnostic status and alarm queue names. It also holds a maximum number of tries and two
 * integer intervals, one for recovery and one for storing.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    [ConfigSection("TaskDiagnostic")]
    public class TaskDiagnosticConfig: ITaskDiagnosticConfig
    {
        public bool Enabled { get; set; }

        public TimerOptions Timer { get; set; }

        public string DiagnosticStatusQueue { get; set; }

        public string AlarmQueue { get; set; }

        public int MaxNumberOfTries { get; set; }

        public int RecoveryTimerInterval { get; set; }

        public int StoreTimerInterval { get; set; }
    }
}
