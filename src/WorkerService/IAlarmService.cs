using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService
{
    /// <summary>
    /// Defines all alarm types
    /// </summary>
    public enum AlarmType
    {
        /// <summary>
        /// Members have implicit values starting at zero; reordering them changes those values.
        /// </summary>
        DetectionUnitOff,
        DetectionUnitDisconnetted,
        LastMeasurementNotFound
    }

    /// <summary>
    /// Defines which type of alarms are supported by RTMS
    /// </summary>
    public interface IAlarmService
    {
        /// <summary>
        /// Sets alarm to state. An alarm is fired only when its state changes.
        /// </summary>
        /// <param name="detectionUnitUid">Detection unit UID</param>
        /// <param name="alarmType">Alarm type</param>
        /// <param name="isActive">Alarm state</param>
        void SetAlarm(string detectionUnitUid, AlarmType alarmType, bool isActive);
        /// <summary>
        /// Outer key is the detection unit UID and inner key the alarm type, with each alarm's
        /// current state as the value.
        /// </summary>
        public Dictionary<string, Dictionary<AlarmType, bool>> GetCurrentAlarms();
    }
}
