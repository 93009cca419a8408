/*
 * Periodically reads each cached detection unit's state and last-update time from the
 * rtms_live_view table, maps the state to a diagnostic status and publishes it to the diagnostic
 * status queue for the unit and for each of its detectors. ExecuteAsync wires up the message
 * broker and starts the timer; each tick then runs OnTimerElapsed, which calls
 * SendDiagnosticStatus once per asset. SendDiagnosticStatus also raises or clears the two
 * detection-unit alarms according to the status. Incoming broker messages are ignored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Timer = System.Timers.Timer;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using DetectionUnit = Braroro.Elvovia.TC.Libs.DataModels.Asset;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks

{
    /// <summary>
    /// Timer-driven task whose work runs in OnTimerElapsed once ExecuteAsync has started the timer.
    /// </summary>
    public class TaskDiagnostic : TaskBase
    {
        private object locker = new object();

        private readonly IMessageBroker messageBroker;
        private readonly ITaskDiagnosticConfig config;
        private readonly IOmniaServerRestClient omniaServerRestClient;
        private readonly IDependencyResolver dependencyResolver;
        /// <summary>
        /// Source of the rtms_live_view rows that each tick reads.
        /// </summary>
        private readonly IMySqlDataLink mySqlDataLink;
        private readonly IAlarmService alarmService;

        /// <summary>
        /// All six dependencies are required and throw ArgumentNullException when null; statusMap
        /// is handed to the base unchecked.
        /// </summary>
        public TaskDiagnostic(IMessageBroker messageBroker, IStatusMap statusMap, ITaskDiagnosticConfig config, IOmniaServerRestClient omniaServerRestClient, IDependencyResolver dependencyResolver, IAlarmService alarmService, IMySqlDataLink mySqlDataLink) : base(statusMap)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.omniaServerRestClient = omniaServerRestClient ?? throw new ArgumentNullException(nameof(omniaServerRestClient));
            this.dependencyResolver = dependencyResolver ?? throw new ArgumentNullException(nameof(dependencyResolver));
            this.mySqlDataLink = mySqlDataLink ?? throw new ArgumentNullException(nameof(mySqlDataLink));
            this.alarmService = alarmService ?? throw new ArgumentNullException(nameof(alarmService));
        }

        /// <summary>
        /// Runs on each timer tick; any exception aborts the rest of the pass and is only logged,
        /// so the remaining units are reported on the next tick.
        /// </summary>
        protected override void OnTimerElapsed(object state)
        {
            try
            {
                Logger.Info("Work has been started...");

                // Called before the loop so that detectionunitsCache and detectorsCache are read
                // after it runs.
                GetAssetsFromCache();
                // One query per tick serves every unit; rows are looked up in memory below.
                DataTable dataTable = mySqlDataLink.ExecuteQuery("SELECT DISTINCT id,enabled,State,lastUpdate FROM rtms_live_view"); 

                foreach (DetectionUnit du in detectionunitsCache)
                {
                    int intStatus = 0;
                    // Defaults to now; overwritten below when a matching row gives a parseable
                    // lastUpdate.
                    DateTime dateTime = Clock.Now;
                    if (dataTable != null)
                    {
                        // Single quotes are doubled so a quote inside the id does not end the
                        // filter literal, e.g. A'1 becomes id = 'A''1'; when several rows match,
                        // only the first is used.
                        DataRow dataRow = dataTable.Select("id = '" + du.ExternalId?.Replace("'", "''") + "'").FirstOrDefault();
                        // A unit with no row gets no status and no alarm change on this tick.
                        if (dataRow == null)
                        {
                            Logger.Warn($"DetectionUnit with ExternalId {du.ExternalId} not in DB - detection unit will be deleted from cache next time assets alignment task runs");
                            continue;
                        }
                        try
                        {
                            // A null or DBNull State, or any non-integer text, makes the parse
                            // throw and falls back to NOINFO.
                            intStatus = int.Parse(dataRow["State"]?.ToString());
                        }
                        catch (Exception)
                        {
                            Logger.Warn("Cannot cast status from DB - considering as NOINFO");
                            intStatus = (int)RTMSState.NOINFO;
                        }
                        // A failed TryParse leaves dateTime at its default value, so it is reset
                        // to now.
                        if (!DateTime.TryParse(dataRow["lastUpdate"]?.ToString(), out dateTime))
                        {
                            Logger.Warn($"Cannot get lastUpdate of device with id {dataRow["id"]}");
                            dateTime = Clock.Now;
                        }
                    }
                    else
                    {
                        // If the query returned no table, every unit is reported as NoInformation
                        // with the current time.
                        intStatus = (int)RTMSState.NOINFO;
                    }

                    // Any state value other than the three handled cases keeps this NoInformation
                    // default.
                    WellKnownDetectionUnitStatusType status = WellKnownDetectionUnitStatusType.NoInformation;

                    switch (intStatus)
                    {
                        case (int)RTMSState.NOINFO:
                            status = WellKnownDetectionUnitStatusType.NoInformation;
                            break;
                        case (int)RTMSState.ON:
                            status = WellKnownDetectionUnitStatusType.Online;
                            break;
                        case (int)RTMSState.OFF:
                            status = WellKnownDetectionUnitStatusType.Offline;
                            break;
                    }

                    SendDiagnosticStatus(status, dateTime, du, AssetType.DetectionUnit);

                    // Detectors are found by their unit's ExternalId and inherit the unit's status
                    // and time, but are sent with AssetType.Detector, so no alarms are set for
                    // them.
                    foreach (DetectionUnit d in detectorsCache[du.ExternalId])
                    {
                        SendDiagnosticStatus(status, dateTime, d, AssetType.Detector);
                    }
                }
                Logger.Info("Work done.");
            }
            catch (Exception e)
            {
                Logger.Error($"Error while accomplishing the task: {e.Message}");
                Logger.Debug($"Details: {e.StackTrace}");
            }
        }

        /// <summary>
        /// The broker is connected before the timer starts, so the first tick already has a
        /// connected broker to send through.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!config.Enabled)
            {
                // A disabled task connects nothing and starts no timer, so OnTimerElapsed is never
                // scheduled.
                return Task.CompletedTask;
            }

            try
            {
                SetupMessageBroker();
                if (messageBroker != null) messageBroker.Name = GetType().Name;
                StartTimer(config.Timer);
            }
            catch (Exception e)
            {
                // Setup failures are logged and the task still completes normally, leaving it
                // without a running timer.
                Logger.Error(e.Message ?? "");
            }

            return Task.CompletedTask;
        }
        protected void SetupMessageBroker()
        {
            // The handler is attached before Connect and Subscribe; it does nothing.
            messageBroker.MessageReceived += MessageBrokerMessageReceived;
            messageBroker.Connect();
            messageBroker.Subscribe("testSubscribe");
        }

        private void MessageBrokerMessageReceived(object sender, MessageEventArgs e)
        {
             // NOP - task doesn't have to handle messages
        }
        /// <summary>
        /// Sends diagnostic status to server
        /// </summary>
        /// <param name="status">Diagnostic status</param>
        /// <param name="lastUpdate">Time of last update</param>
        /// <param name="asset">Asset</param>
        /// <param name="assetType">Asset type</param>
        private void SendDiagnosticStatus(WellKnownDetectionUnitStatusType status, DateTime lastUpdate, DetectionUnit asset, AssetType assetType)
        {
            Logger.Info($"Sending diagnostic status {status} to {assetType} with UID {asset.Uid}");
            

            // One message per asset: StatusTime is the send time, LastUpdateTime comes from the
            // database, and parameter key "1" carries the status as its integer value.
            var m = new DiagnosticStatusCollection()
            {
                Items = new List<DiagnosticStatus> { new DiagnosticStatus() { AssociatedAsset = asset.Uid,
                                              StatusTime = Clock.Now,
                                              LastUpdateTime = lastUpdate,
                                              Parameters = new List<Parameter>(){ new Parameter(){ Key = "1", Value = (int)status } }

                                            } }
            };

            Logger.Info($"Sending diagnostic status: {status}");
            // A failed send is only logged; the alarm updates below still run.
            bool isSent = messageBroker.Send(config.DiagnosticStatusQueue, m);

            if (!isSent)
            {
                Logger.Warn($"Current diagnostic status has not been sent");
            }

            
            // Online clears both alarms; Offline raises DetectionUnitDisconnetted and clears
            // DetectionUnitOff; NoInformation raises DetectionUnitOff and clears
            // DetectionUnitDisconnetted.
            if (assetType == AssetType.DetectionUnit)
            {
                if (status == WellKnownDetectionUnitStatusType.Online)
                {
                    alarmService.SetAlarm(asset.Uid, AlarmType.DetectionUnitDisconnetted, false);
                    alarmService.SetAlarm(asset.Uid, AlarmType.DetectionUnitOff, false);
                }
                else if(status == WellKnownDetectionUnitStatusType.Offline)
                {
                    alarmService.SetAlarm(asset.Uid, AlarmType.DetectionUnitDisconnetted, true);
                    alarmService.SetAlarm(asset.Uid, AlarmType.DetectionUnitOff, false);
                }
                else if (status == WellKnownDetectionUnitStatusType.NoInformation)
                {
                    alarmService.SetAlarm(asset.Uid, AlarmType.DetectionUnitDisconnetted, false);
                    alarmService.SetAlarm(asset.Uid, AlarmType.DetectionUnitOff, true);
                }
            }
        }

        /// <summary>
        /// The base is disposed first; the handler is detached and the broker disposed only on an
        /// explicit Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && messageBroker != null)
            {
                messageBroker.MessageReceived -= MessageBrokerMessageReceived;
                messageBroker.Dispose();
            }
        }
    }
}
