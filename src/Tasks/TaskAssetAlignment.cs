/*
 * On every tick, reads the RTMS units from rtms_live_view, builds one Asset per unit with one
 * detector child per lane, and sends the list to the asset alignment queue. The answer arrives
 * later on the response queue through the broker's MessageReceived event, which SetupMessageBroker
 * wires before the timer starts. That answer replaces statusMap.Assets, which tasks read back
 * through TaskBase.GetAssetsFromCache. Requests and answers are not paired, so the last answer to
 * arrive is the one the cache holds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks
{
    /// <summary>
    /// Timer-driven task that sends every RTMS unit, with one detector per lane, to the asset
    /// alignment queue, and puts the server's answer in the status map as the new asset cache.
    /// </summary>
    public class TaskAssetAlignment : TaskBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly ITaskAssetAlignmentConfig config;
        private readonly IMySqlDataLink mySqlDataLink;

        public TaskAssetAlignment(IMessageBroker messageBroker, IStatusMap statusMap, ITaskAssetAlignmentConfig config, IMySqlDataLink mySqlDataLink) : base(statusMap)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.mySqlDataLink = mySqlDataLink ?? throw new ArgumentNullException(nameof(mySqlDataLink));
        }

        protected override void OnTimerElapsed(object state)
        {
            try
            {
                Logger.Info("Work has been started...");

                // DISTINCT drops rows that are equal in all fifteen selected columns. Ordering by
                // id keeps the units in id order in the sent list.
                DataTable dataTable = mySqlDataLink.ExecuteQuery("SELECT DISTINCT id,name,LanesCnt,Lane1,Lane2,Lane3,Lane4,Lane5,Lane6,Lane7,Lane8,Lane9,Lane10,Lane11,Lane12 FROM rtms_live_view Order By id");

                // The whole list is built before anything is sent, so one bad row makes the tick
                // send nothing.
                var detectionUnits = new List<Asset>();
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    string id = dataRow["id"].ToString();
                    // int.Parse throws on an empty or non-numeric LanesCnt, and the outer catch
                    // then ends the tick. For id "7" with LanesCnt 3, the detectors are "7-1",
                    // "7-2" and "7-3", named from Lane1 to Lane3. A count of 0 gives no detectors,
                    // and a count above 12 names a column that was not selected, which throws. The
                    // unit's single parameter carries the lane count.
                    int lanesCount = int.Parse(dataRow["LanesCnt"].ToString());

                    // Lanes are 1-based; a detector's ExternalId is "<unit id>-<lane>".
                    detectionUnits.Add(new Asset
                    {
                        ExternalId = id,
                        Name = dataRow["name"].ToString(),
                        Type = config.DetectionUnitType,
                        ParentUid = config.RtmsSystemUID,
                        Parameters = new List<Parameter> { new Parameter { Key = config.DetectionUnitParameterId.ToString(), Value = lanesCount } },
                        Children = Enumerable.Range(1, lanesCount).Select(lane => new Asset
                        {
                            ExternalId = $"{id}-{lane}",
                            Name = dataRow[$"Lane{lane}"].ToString(),
                            Type = config.DetectorType
                        }).ToList()
                    });
                }

                Logger.Info($"Sending {detectionUnits.Count} detection units to {config.AssetAlignmentQueue}");
                // A refused send is only logged. The next tick rebuilds the request from the
                // database anyway.
                if (!messageBroker.Send(config.AssetAlignmentQueue, detectionUnits))
                {
                    Logger.Warn("Asset alignment request has not been sent");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Error while accomplishing the task: {e.Message}");
                Logger.Debug($"Details: {e.StackTrace}");
            }
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When the task is disabled, there is no broker connection, no subscription and no
            // timer.
            if (!config.Enabled)
            {
                return Task.CompletedTask;
            }

            try
            {
                // The handler and subscription are set up before the timer starts, so the answer
                // to the first request already has a listener.
                SetupMessageBroker();
                messageBroker.Name = GetType().Name;
                StartTimer(config.Timer);
            }
            catch (Exception e)
            {
                // An error from the broker setup or from StartTimer is only logged, and the host
                // keeps running without alignment.
                Logger.Error(e.Message ?? "");
            }

            return Task.CompletedTask;
        }

        protected void SetupMessageBroker()
        {
            // The handler is attached before Connect and Subscribe, so messages taken by the first
            // poll are not missed.
            messageBroker.MessageReceived += MessageBrokerMessageReceived;
            messageBroker.Connect();
            messageBroker.Subscribe(config.AssetAlignmentResponseQueue);
        }

        /// <summary>
        /// The answer holds the aligned units with their detectors and replaces the whole cache, so
        /// units gone from the database leave it.
        /// </summary>
        private void MessageBrokerMessageReceived(object sender, MessageEventArgs e)
        {
            try
            {
                // Malformed JSON throws here, before the map is touched, so the previous cache
                // stays in place.
                var detectionUnits = JsonConvert.DeserializeObject<List<Asset>>(e.Message);
                // A single assignment swaps the whole list. Tasks see the new units on their next
                // GetAssetsFromCache call.
                statusMap.Assets = detectionUnits;
                Logger.Info($"Asset cache aligned: {detectionUnits.Count} detection units");
            }
            catch (Exception ex)
            {
                Logger.Error($"Cannot read asset alignment response: {ex.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base disposes the timers first, so no new tick starts. The handler is then
            // detached and the broker disposed.
            base.Dispose(disposing);

            if (disposing && messageBroker != null)
            {
                messageBroker.MessageReceived -= MessageBrokerMessageReceived;
                messageBroker.Dispose();
            }
        }
    }
}
