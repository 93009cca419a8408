/*
 * Exposes read-only diagnostic task settings: an on/off switch, a timer, alarm and status queue
 * names, a retry limit, and two further intervals.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    /// <summary>
    /// Defines DiagnosticConfig configuration.
    /// </summary>
    public interface ITaskDiagnosticConfig
    {
        bool Enabled { get; }
        TimerOptions Timer { get; }
        string AlarmQueue { get; }
        string DiagnosticStatusQueue { get; }
        int MaxNumberOfTries { get; }
        int RecoveryTimerInterval { get; }
        int StoreTimerInterval { get; }
    }
}
