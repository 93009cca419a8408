/*
 * Exposes read-only measurement task settings: an on/off switch, a live outgoing queue name, a
 * timer, and recovery timing values.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    /// <summary>
    /// Defines Measurement configuration.
    /// </summary>
    public interface ITaskMeasurementConfig
    {
        bool Enabled { get;  }
        string OutcomingQueueLive { get; }
        TimerOptions Timer { get; }
        int RecoveryTimerIntervalInMinutes { get; }
        int RecoveryPeriodInHours { get; }
    }
}
