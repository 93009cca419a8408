/*
 * On every timer tick, reads the current alarm states of each detection unit from the alarm
 * service and compares each one with the state last posted for that unit. Only the alarms that
 * changed are posted to the Omnia server, as one AlarmCollection per unit. postedAlarms holds the
 * posted states between ticks and is updated only after a post succeeds, so a failed post is
 * retried on a later tick. ExecuteAsync starts the timer only when the config is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest.Model;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks
{
    /// <summary>
    /// Timer-driven task that posts to the Omnia server each alarm whose state changed since it
    /// was last posted, one collection per detection unit.
    /// </summary>
    public class TaskAlarm : TaskBase
    {
        private readonly ITaskAlarmConfig config;
        private readonly IAlarmService alarmService;
        private readonly IOmniaServerRestClient omniaServerRestClient;

        /// <summary>
        /// Last posted state of each alarm by detection unit UID; an alarm never posted counts as
        /// cleared.
        /// </summary>
        private readonly Dictionary<string, Dictionary<AlarmType, bool>> postedAlarms = new Dictionary<string, Dictionary<AlarmType, bool>>();

        /// <summary>
        /// Null arguments throw ArgumentNullException; the base constructor checks statusMap in the
        /// same way.
        /// </summary>
        public TaskAlarm(IStatusMap statusMap, ITaskAlarmConfig config, IAlarmService alarmService, IOmniaServerRestClient omniaServerRestClient) : base(statusMap)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.alarmService = alarmService ?? throw new ArgumentNullException(nameof(alarmService));
            this.omniaServerRestClient = omniaServerRestClient ?? throw new ArgumentNullException(nameof(omniaServerRestClient));
        }

        protected override void OnTimerElapsed(object state)
        {
            try
            {
                // ToList fixes the list of units before any post starts, so the loop works on a
                // snapshot taken at the start of the tick.
                foreach (var unitAlarms in alarmService.GetCurrentAlarms().ToList())
                {
                    // The first time a unit is seen it gets an empty map, so all its alarms count
                    // as cleared: an alarm reported true is posted, and one reported false is not.
                    if (!postedAlarms.TryGetValue(unitAlarms.Key, out var posted))
                    {
                        postedAlarms[unitAlarms.Key] = posted = new Dictionary<AlarmType, bool>();
                    }

                    // GetValueOrDefault gives false for an alarm that was never posted. For
                    // example, with posted {X=true} and current {X=true, Y=false, Z=true}, changed
                    // is [Z=true].
                    var changed = unitAlarms.Value.Where(alarm => posted.GetValueOrDefault(alarm.Key) != alarm.Value).ToList();
                    // A unit with no change is neither posted nor logged.
                    if (!changed.Any())
                    {
                        continue;
                    }

                    // One timestamp, in the round-trip "o" format, is shared by every alarm in
                    // this post.
                    string now = Clock.Now.ToString("o");
                    var alarmCollection = new AlarmCollection();
                    // Type is the enum name and Code is its integer value. A raised alarm carries
                    // only StartTime, and a cleared one carries only EndTime.
                    alarmCollection.Alarms.AddRange(changed.Select(alarm => new Alarm
                    {
                        Type = alarm.Key.ToString(),
                        Code = ((int)alarm.Key).ToString(),
                        StartTime = alarm.Value ? now : null,
                        EndTime = alarm.Value ? null : now
                    }));

                    try
                    {
                        // Wait blocks the tick until the post ends. A failure arrives wrapped in
                        // an AggregateException, which is why GetBaseException is used for the
                        // log.
                        omniaServerRestClient.PostAlarmAsync(alarmCollection, unitAlarms.Key, AssetType.DetectionUnit).Wait();
                        // Reached only after the post succeeds.
                        changed.ForEach(alarm => posted[alarm.Key] = alarm.Value);
                        Logger.Info($"Alarms posted for detection unit {unitAlarms.Key}: {string.Join(", ", changed.Select(alarm => $"{alarm.Key}={alarm.Value}"))}");
                    }
                    catch (Exception e)
                    {
                        // Not marked as posted, so it is tried again on the next tick.
                        Logger.Warn($"Cannot post alarms of detection unit {unitAlarms.Key}: {e.GetBaseException().Message}");
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-unit post, such as one from the alarm service, ends
                // this tick. Units not yet reached wait for the next tick, while entries already
                // updated in postedAlarms stay as they are.
                Logger.Error($"Error while accomplishing the task: {e.Message}");
                Logger.Debug($"Details: {e.StackTrace}");
            }
        }

        /// <summary>
        /// When the task is disabled, no timer is started and the task does nothing. An error from
        /// StartTimer is logged rather than thrown, so the host keeps running without alarm posts.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!config.Enabled)
            {
                return Task.CompletedTask;
            }

            try
            {
                StartTimer(config.Timer);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message ?? "");
            }

            return Task.CompletedTask;
        }
    }
}
