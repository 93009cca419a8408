using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks
{
    /// <summary>
    /// Background task run on a timer, reading the aligned assets from the status map.
    /// </summary>
    public abstract class TaskBase : BackgroundService
    {
        protected readonly IStatusMap statusMap;

        /// <summary>
        /// The aligned detection units, as of the last GetAssetsFromCache.
        /// </summary>
        protected List<Asset> detectionunitsCache = new List<Asset>();

        /// <summary>
        /// The detectors of each cached unit, keyed by the unit's ExternalId.
        /// </summary>
        protected Dictionary<string, List<Asset>> detectorsCache = new Dictionary<string, List<Asset>>();

        protected TaskBase(IStatusMap statusMap)
        {
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
        }

        /// <summary>
        /// Makes the task's timers; they stop when the task is disposed.
        /// </summary>
        protected TimerFactory TimerFactory { get; } = new TimerFactory();

        protected void GetAssetsFromCache()
        {
            var detectionUnits = statusMap.Assets.ToList();
            detectorsCache = detectionUnits.ToDictionary(du => du.ExternalId, du => du.Children ?? new List<Asset>());
            detectionunitsCache = detectionUnits;
        }

        protected void StartTimer(TimerOptions timerOptions)
        {
            Logger.Info($"{GetType().Name} started, running every {timerOptions.Interval} s");
            TimerFactory.CreateInstance(OnTimerElapsed, timerOptions.Interval, GetType().Name).Start();
        }

        protected abstract void OnTimerElapsed(object state);

        public override void Dispose()
        {
            Dispose(true);
            base.Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                TimerFactory.Dispose();
            }
        }
    }
}
