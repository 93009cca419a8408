using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService
{
    /// <summary>
    /// Implementation of <see cref="IAlarmService"/>
    /// </summary>
    public class AlarmService : IAlarmService
    {
        // Dictionary to store active alarms: <DetectionUnitId, <AlarmType, IsActive>>
        private Dictionary<string, Dictionary<AlarmType, bool>> activeAlarms = new Dictionary<string, Dictionary<AlarmType, bool>>();

        /// <summary>
        /// A key value pair containing <c>DetectionUnitId</c> as key and active <c>AlarmType</c> as value
        /// </summary>        
        /// <returns>Returns the dictionary containing active alarms for all detection units</returns>
        public Dictionary<string, Dictionary<AlarmType, bool>> GetCurrentAlarms()
        {
            // Returns the live map itself rather than a copy, so callers see later changes and can
            // change it.
            return activeAlarms;
        }

        /// <summary>
        /// Updates alarm status in the system.
        /// </summary>
        /// <param name="detectionUnitUid">Detection unit Id</param>
        /// <param name="alarmType">Alarm type to check: <see cref="AlarmType"/></param>
        /// <param name="isActive">Alarm is active or not</param>
        public void SetAlarm(string detectionUnitUid, AlarmType alarmType, bool isActive)
        {
            // An unknown unit gets an empty inner map on first use; a null id throws here.
            if (!activeAlarms.ContainsKey(detectionUnitUid))
            {
                activeAlarms[detectionUnitUid] = new Dictionary<AlarmType, bool>();
            }

            // This default is overwritten straight away, so any call leaves the entry equal to
            // isActive.
            if (!activeAlarms[detectionUnitUid].ContainsKey(alarmType))
            {
                activeAlarms[detectionUnitUid][alarmType] = false;
            }

            // Entries are never removed; clearing an alarm stores false, so the map grows with
            // each new unit and alarm type.
            activeAlarms[detectionUnitUid][alarmType] = isActive;
        }
    }
}
