/*
 * Reads traffic rows for each detection unit from the MySQL table rtmsdata in 300-second windows,
 * turns them into per-detector measurements (volume, speed and occupancy, plus volumes for six
 * classes) and publishes them through the message broker. Each main timer tick stores its slot
 * under the key "LastRun". When the gap to the previous slot spans more than one slot, the slots
 * in between are queued in measureNotFoundRepository; a slot whose row count does not match is
 * queued too. A separate recovery timer reads that queue and re-queries a window of configured
 * hours. It publishes slots that are now complete, deletes their entries and purges entries older
 * than the window. ExecuteAsync must run first: it loads the asset caches, connects the broker and
 * starts both timers.
 */
using MySql.Data.MySqlClient;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data.Models;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clock = Braroro.Elvovia.TC.Libs.Abstractions.Clock;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks
{
    /// <summary>
    /// Both timer callbacks share detectionunitsCache, detectorsCache and the
    /// measureNotFoundRepository queue; OnTimerElapsed and RecoverMissingPeriods add entries and
    /// RecoverData removes them.
    /// </summary>
    public class TaskMeasurement : TaskBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly ITaskMeasurementConfig config;
        private readonly IDependencyResolver dependencyResolver;
        private readonly IMySqlDataLink mySqlDataLink;
        private readonly IOmniaServerRestClient omniaServerRestClient;
        private readonly IAlarmService alarmService;
        /// <summary>
        /// Queue of slots still to publish, keyed by detection unit Id and slot TimeStamp; callers
        /// look up that key with Get before Add so a slot is queued once per unit.
        /// </summary>
        private readonly IRepository<MeasureNotFoundDb> measureNotFoundRepository;
        /// <summary>
        /// Holds the "LastRun" entry, whose value is text in the format "yyyyMMdd-HHmm", so only
        /// minute precision survives a round trip.
        /// </summary>
        private readonly IRepository<ConfigDB> configRepository;

        private ITimer timerForRecovery;
        /// <summary>
        /// Set once in the constructor as configured minutes times 60; for example, 15 minutes
        /// gives 900.
        /// </summary>
        private int recoveryTimerInterval;
        private object locker = new object();

        public TaskMeasurement(IMessageBroker messageBroker,
                               IStatusMap statusMap,
                               IMySqlDataLink mySqlDataLink,
                               ITaskMeasurementConfig config,
                               IOmniaServerRestClient omniaServerRestClient,
                               IAlarmService alarmService,
                               IDependencyResolver dependencyResolver,
                               IRepository<MeasureNotFoundDb> measureNotFoundRepository,
                               IRepository<ConfigDB> configRepository) : base(statusMap)
        {
            // Every dependency is checked here, so the rest of the class dereferences these fields
            // without null checks.
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.dependencyResolver = dependencyResolver ?? throw new ArgumentNullException(nameof(dependencyResolver));
            this.mySqlDataLink = mySqlDataLink ?? throw new ArgumentNullException(nameof(mySqlDataLink));
            this.omniaServerRestClient = omniaServerRestClient ?? throw new ArgumentNullException(nameof(omniaServerRestClient));
            this.alarmService = alarmService ?? throw new ArgumentNullException(nameof(alarmService));
            this.measureNotFoundRepository = measureNotFoundRepository ?? throw new ArgumentNullException(nameof(measureNotFoundRepository));
            this.configRepository = configRepository ?? throw new ArgumentNullException(nameof(configRepository));

            recoveryTimerInterval = config.RecoveryTimerIntervalInMinutes * 60;
        }

        /// <summary>
        /// Main timer callback. It refreshes the caches, fixes the slot, reads the previous LastRun
        /// and only then overwrites it, queues gaps, and finally processes each unit; any exception
        /// ends the tick in the catch below.
        /// </summary>
        protected override void OnTimerElapsed(object state)
        {
            try
            {
                Logger.Info("Work has been started...");

                GetAssetsFromCache();

                // The queries below treat endPeriod as the end of a 300-second window, with the
                // start exclusive and the end inclusive.
                DateTime endPeriod = Clock.Now.ToLocalTime().RoundToPeriod(300);

                // Must be read before SetLastRun; reading afterwards would always return the
                // current slot and make the gap zero.
                var lastRun = GetLastRun();
                // saved is the value read back from storage, so its seconds are cut off by the
                // "yyyyMMdd-HHmm" format.
                var saved = SetLastRun(endPeriod);

                Logger.Info($"Version 2 Last run time saved: {saved}, previous was: {lastRun}");

                // MinValue means no LastRun was ever stored; skipping recovery here avoids queuing
                // every slot since year one.
                if (lastRun != DateTime.MinValue)
                {
                    // Fires only when more than one 5-minute slot passed since the previous run.
                    // Example: lastRun 10:00, saved 10:15 gives 15 minutes, so the slots 10:05
                    // and 10:10 are queued for recovery; the previous run handled 10:00, and the
                    // current slot 10:15 is handled by the loop below.
                    if ((saved - lastRun).TotalMinutes > 5)
                    {
                        RecoverMissingPeriods(lastRun, saved);
                    }
                }

                // Units whose ExternalId has no entry in detectorsCache are skipped without a
                // query, an alarm or a queue entry.
                foreach (Asset detectionUnit in detectionunitsCache)
                {
                    if (detectorsCache.ContainsKey(detectionUnit.ExternalId))
                    {
                        int numberOfExpectedMeasures = 5;
                        // The expected row count scales with this detector count, so a detector
                        // added to the cache changes what counts as complete.
                        int numberOfDetectors = detectorsCache[detectionUnit.ExternalId].Count();

                        // Selects the unit's rows with date in (endPeriod - 300 s, endPeriod]; a
                        // null ExternalId is queried as an empty string after escaping.
                        var measuresDataTable = mySqlDataLink.ExecuteQuery($"SELECT * FROM rtmsdata WHERE date <= '{endPeriod:yyyy-MM-dd HH:mm:ss}' and date > '{endPeriod.AddSeconds(-300):yyyy-MM-dd HH:mm:ss}' and id = '{MySqlHelper.EscapeString(detectionUnit.ExternalId ?? string.Empty)}'");

                        // A period counts as complete only when every detector of the unit has
                        // exactly five rows; with 3 detectors that is 15 rows. Any other count,
                        // more or fewer, raises the alarm and queues the period instead of
                        // publishing partial data, and so does a query that failed.
                        if (measuresDataTable?.Rows.Count == (numberOfExpectedMeasures * numberOfDetectors))
                        {
                            // Two batches are built from the same rows, unclassified first, then
                            // classified, and each is sent as its own MeasurementCollection; an
                            // empty batch is not sent.
                            new List<List<Measurement>>
                            {
                                GetNotClassifiedMeasurementToSend(endPeriod, detectionUnit.ExternalId, measuresDataTable.Select()),
                                GetClassifiedMeasurementToSend(endPeriod, detectionUnit.ExternalId, measuresDataTable.Select())
                            }.ForEachItem(measurementsPerDU =>
                            {
                                if (measurementsPerDU.Any())
                                {
                                    MeasurementCollection packageToSend = new MeasurementCollection(measurementsPerDU);

                                    Logger.Info($"Sending measures to topic {config.OutcomingQueueLive}");

                                    if (packageToSend.Items.Count > 0)
                                    {
                                        // A failed send is only logged; the slot is not queued and
                                        // the alarm below is still cleared, because that step
                                        // depends only on the row count.
                                        if (!messageBroker.Send(config.OutcomingQueueLive, packageToSend))
                                        {
                                            Logger.Warn($"Cannot send measurement to topic");
                                        }
                                    }
                                }
                            });

                            // Clears the unit's LastMeasurementNotFound alarm once the row count
                            // matched.
                            alarmService.SetAlarm(detectionUnit.Uid, AlarmType.LastMeasurementNotFound, false);
                        }
                        else
                        {
                            Logger.Info($"No measurements found for period {endPeriod} and detection unit with ExternalId {detectionUnit.ExternalId}");
                            // The alarm is raised on the unit's Uid, while the queue entry below
                            // uses its Id and ExternalId.
                            alarmService.SetAlarm(detectionUnit.Uid, AlarmType.LastMeasurementNotFound, true);
                            // The existence check keeps a second tick within the same slot from
                            // adding a duplicate entry.
                            if (measureNotFoundRepository.Get(new object[] { detectionUnit.Id, endPeriod }) == null)
                            {
                                measureNotFoundRepository.Add(new MeasureNotFoundDb { DetectionUnitId = detectionUnit.Id, TimeStamp = endPeriod, ExternalId = detectionUnit.ExternalId });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If the exception comes after SetLastRun, the new LastRun stays stored, so the
                // next tick's gap check does not cover this slot.
                Logger.Error($"Error while accomplishing the task: {ex.Message}");
                Logger.Debug($"Details: {ex.StackTrace}");
            }
        }

        #region RecoverMissingPeriods
        /// <summary>
        /// Set missing periods to be recovered.
        /// </summary>
        private void RecoverMissingPeriods(DateTime lastRun, DateTime saved)
        {
            Logger.Info("Setting missing periods to be recovered");

            // Example: with 2 units, lastRun 10:00 and saved 10:15, each unit gets 10:05 and
            // 10:10, and the total logged is 4.
            int totalPendingToRecover = 0;

            foreach (Asset detectionUnit in detectionunitsCache)
            {
                // The loop walks 5-minute steps starting after lastRun, which the previous run
                // handled, and stops before saved, so saved itself is never queued here. Each
                // detection unit gets one entry per step, and the total counts attempted slots,
                // including ones already queued.
                for (var missingPeriod = lastRun.AddMinutes(5); missingPeriod < saved; missingPeriod = missingPeriod.AddMinutes(5))
                {
                    totalPendingToRecover = totalPendingToRecover + 1;
                    // Same key as the live path uses, so a slot already queued by a failed tick is
                    // not added twice.
                    if (measureNotFoundRepository.Get(new object[] { detectionUnit.Id, missingPeriod }) == null)
                    {
                        measureNotFoundRepository.Add(new MeasureNotFoundDb { DetectionUnitId = detectionUnit.Id, TimeStamp = missingPeriod, ExternalId = detectionUnit.ExternalId });
                    }
                }
            }
            Logger.Info($"Total periods set to be recovered: {totalPendingToRecover}");
        }
        #endregion RecoverMissingPeriods

        /// <summary>
        /// When the task is disabled, it returns at once and neither timer starts. Setup runs in
        /// order: caches, broker, recovery timer, main timer. An exception is logged and the task
        /// still completes, but every step after the failing one is skipped.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!config.Enabled)
            {
                return Task.CompletedTask;
            }

            try
            {
                GetAssetsFromCache();

                SetupMessageBroker();
                InitializeTimers();
                StartTimer(config.Timer);

                if (messageBroker != null)
                {
                    // The broker name is set only after Connect, Subscribe and both timers have
                    // started.
                    messageBroker.Name = GetType().Name;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"{ex}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The handler is attached before Connect so that messages arriving on the subscription
        /// reach it; Dispose detaches it again.
        /// </summary>
        protected void SetupMessageBroker()
        {
            // Setup MessageBroker for receiving messages from the task
            messageBroker.MessageReceived += MessageBrokerMessageReceived;
            messageBroker.Connect();
            messageBroker.Subscribe("testSubscribe");
        }

        private void MessageBrokerMessageReceived(object sender, MessageEventArgs e)
        {
        }

        #region InitializeTimers
        private void InitializeTimers()
        {
            // RecoverData runs on its own timer named "RecoveryMeasure", independent of the main
            // timer, and starts as soon as it is created.
            timerForRecovery = TimerFactory.CreateInstance(RecoverData, recoveryTimerInterval, "RecoveryMeasure");
            timerForRecovery.Start();
        }
        #endregion InitializeTimers

        #region GetClassifiedMeasurementToSend
        /// <summary>
        /// Builds one measurement per detector of the unit, with up to six classifications read
        /// from the columns volume0 to volume5. Each classification holds one sample with the
        /// class's summed volume. A detector with no rows still yields a measurement with no
        /// classifications. Classification UIds are picked by index from the unit's distinct
        /// MeasurementClassifications, so that list needs at least six distinct entries or
        /// ElementAt throws.
        /// </summary>
        private List<Measurement> GetClassifiedMeasurementToSend(DateTime endPeriod, string detectionUnitExternalId, DataRow[] dataRows)
        {
            var measurementsPerDU = new List<Measurement>();

            foreach (var detector in detectorsCache[detectionUnitExternalId])
            {
                Measurement measurement = new Measurement
                {
                    AssociatedAsset = detector.Uid,
                    MeasurementTime = Clock.Now,
                    Classifications = new List<MeasurementClassificationData>(),
                    Type = MeasurementType.Raw
                };

                Asset detectionUnitFromGraph = detectionunitsCache.FirstOrDefault(d => d.ExternalId == detectionUnitExternalId);// there is no other object that connect graph detection unit with measuring one

                int numberOfClasses = 6;

                for (int classNumber = 0; classNumber < numberOfClasses; classNumber++)
                {
                    MeasurementClassificationData classification = new MeasurementClassificationData
                    {
                        UId = detectionUnitFromGraph?.MeasurementClassifications.Distinct().ToList().ElementAt(classNumber),
                        Samples = new List<Sample>()
                    };

                    // The lane is the second dash-separated part of the detector ExternalId; a
                    // missing part or non-numeric text throws, and the exception reaches the
                    // caller's catch.
                    int laneNumber = int.Parse(detector.ExternalId.Split("-")[1]);

                    // zone in the table is zero-based and the lane number is one-based: lane 2
                    // matches rows with zone 1.
                    var filteredRows = dataRows.Where(r => int.Parse(r["zone"].ToString()) + 1 == laneNumber).ToArray();

                    if (filteredRows.Any())
                    {
                        // Example: five rows with volume2 values 1, 0, 3, 2 and 1 give a class
                        // volume of 7.
                        int numberOfVehiclesPerClass = filteredRows.Sum(r => int.Parse(r[$"volume{classNumber}"].ToString()));

                        if (numberOfVehiclesPerClass >= 0)
                        {
                            Sample sample = new Sample
                            {
                                SampleTime = endPeriod,
                                Value = numberOfVehiclesPerClass,
                                Period = 300,
                                Type = new SampleTypeInfo { Type = SampleType.Volume, Unit = SampleUnitType.Count },
                                Accuracy = 100
                            };

                            classification.Samples.Add(sample);

                            measurement.Classifications.Add(classification);
                        }
                    }
                    else
                    {
                        // This sits inside the class loop, so a detector with no rows logs this
                        // warning six times.
                        Logger.Warn($"Detector {detector.ExternalId} not found in DB");
                    }
                }
                // MeasurementTime is the wall clock at build time, while each sample carries the
                // slot time endPeriod.
                measurementsPerDU.Add(measurement);
            }

            return measurementsPerDU;
        }
        #endregion GetClassifiedMeasurementToSend

        #region GetNotClassifiedMeasurementToSend
        /// <summary>
        /// Builds one measurement per detector with three samples: summed volume, volume-weighted
        /// speed and volume-weighted occupancy. Unlike the classified path, a detector with no rows
        /// produces no measurement at all.
        /// </summary>
        private List<Measurement> GetNotClassifiedMeasurementToSend(DateTime endPeriod, string detectionUnitExternalId, DataRow[] dataRows)
        {
            var measurementsPerDU = new List<Measurement>();

            foreach (var detector in detectorsCache[detectionUnitExternalId])
            {
                var laneNumber = int.Parse(detector.ExternalId.Split("-")[1]);

                var filteredRows = dataRows.Where(r => int.Parse(r["zone"].ToString()) + 1 == laneNumber).ToArray();

                if (filteredRows.Any())
                {
                    // The volume sums every row of the lane, including rows that the speed and
                    // occupancy filters drop.
                    int volume = filteredRows.Sum(r => int.Parse(r["volume"].ToString()));
                    // Both lists use the same filter (speed > 0) and the same ordering by msg, so
                    // value i and weight i come from the same row. The speed text must parse as an
                    // int here. Example: speeds 60 and 80 with volumes 10 and 30 give (600 + 2400)
                    // / 40 = 75.
                    double speed = GetWeightedAverageSpeed(filteredRows.Where(r => double.Parse(r["speed"].ToString()) > 0).OrderBy(r => int.Parse(r["msg"].ToString())).Select(r => int.Parse(r["speed"].ToString())).ToList(), filteredRows.Where(r => double.Parse(r["speed"].ToString()) > 0).OrderBy(r => int.Parse(r["msg"].ToString())).Select(r => int.Parse(r["volume"].ToString())).ToList());
                    // Rows with occupancy > 0 are weighted by their volume, and the result is
                    // rounded to a whole number. Example: occupancies 10.5 and 20 with volumes 2
                    // and 2 give 61 / 4 = 15.25, which becomes 15.
                    double occupancy = GetWeightedAverageOccupancy(filteredRows.Where(r => double.Parse(r["occupancy"].ToString()) > 0).OrderBy(r => int.Parse(r["msg"].ToString())).Select(r => double.Parse(r["occupancy"].ToString())).ToList(), filteredRows.Where(r => double.Parse(r["occupancy"].ToString()) > 0).OrderBy(r => int.Parse(r["msg"].ToString())).Select(r => int.Parse(r["volume"].ToString())).ToList());

                    Measurement measurement = new Measurement { AssociatedAsset = detector.Uid, MeasurementTime = Clock.Now, Samples = new List<Sample>(), Type = MeasurementType.Raw };

                    // All three samples share the slot time endPeriod and a period of 300.
                    Sample vmsSample = new Sample { SampleTime = endPeriod, Value = volume, Period = 300, Type = new SampleTypeInfo { Type = SampleType.Volume, Unit = SampleUnitType.Count }, Accuracy = 100 };
                    Sample smsSample = new Sample { SampleTime = endPeriod, Value = speed, Period = 300, Type = new SampleTypeInfo { Type = SampleType.LengthMeanSpeed, Unit = SampleUnitType.kmh }, Accuracy = 100 };
                    Sample omsSample = new Sample { SampleTime = endPeriod, Value = occupancy, Period = 300, Type = new SampleTypeInfo { Type = SampleType.OccupancyTimeGap, Unit = SampleUnitType.Percent }, Accuracy = 100 };

                    measurement.Samples.AddRange(new List<Sample> { vmsSample, smsSample, omsSample });

                    measurementsPerDU.Add(measurement);
                }
                else
                {
                    Logger.Warn($"Detector {detector.ExternalId} not found in DB");
                }
            }

            return measurementsPerDU;
        }

        /// <summary>
        /// Zbog odnosa brzina i protoka u dolinama i vrhovima saobraćaja
        /// kada je brzina najveća protok je najmanji i obrnuto.
        /// </summary>
        /// <param name="values"> niz brzina od t-1 do t vremenskog perioda </param>
        /// <param name="weights"> niz protoka od t-1 do t vremenskog perioda </param>
        private double GetWeightedAverageSpeed(List<int> values, List<int> weights)
        {
            // Empty lists, or lists whose weights are all zero, yield 0 rather than dividing by
            // zero. The loop indexes weights by the positions of values, so both lists must be the
            // same length.
            int sumWeights = weights.Sum();

            if (sumWeights == 0)
            {
                return 0;
            }

            int sumValueWeights = 0;
            for (int i = 0; i < values.Count; i++)
            {
                sumValueWeights = sumValueWeights + values[i] * weights[i];
            }

            return (double)sumValueWeights / sumWeights;
        }

        private double GetWeightedAverageOccupancy(List<double> values, List<int> weights)
        {
            // Same zero guard as the speed average; the sum of products is a double and the result
            // is rounded with MidpointRounding.AwayFromZero.
            int sumWeights = weights.Sum();

            if (sumWeights == 0)
            {
                return 0;
            }

            double sumValueWeights = 0;
            for (int i = 0; i < values.Count; i++)
            {
                sumValueWeights = sumValueWeights + (values[i] * weights[i]);
            }

            return Math.Round(sumValueWeights / sumWeights, MidpointRounding.AwayFromZero);
        }
        #endregion GetNotClassifiedMeasurementToSend

        #region RecoverData
        /// <summary>
        /// Recovery callback. It fetches all rows in [endPeriod - RecoveryPeriodInHours, endPeriod]
        /// with one query, checks each queued slot against those rows in memory, publishes the
        /// complete ones and finally purges entries older than the window.
        /// </summary>
        private void RecoverData(object sender)
        {
            try
            {
                var endPeriod = Clock.Now.ToLocalTime().RoundToPeriod(300);
                var lowerBound = endPeriod.AddHours(-config.RecoveryPeriodInHours);
                Logger.Info($"Trying to recover period from {lowerBound:yyyy-MM-dd HH:mm:ss} to {endPeriod:yyyy-MM-dd HH:mm:ss}");

                // The whole queue is read once, including entries outside the window; entries
                // added during this pass are left for the next one.
                var measurementNotFounds = measureNotFoundRepository.GetAll();

                if (!measurementNotFounds.Any())
                {
                    Logger.Info($"No measures to recover");

                    return;
                }

                // This count is for the log only; the loop below visits every entry.
                Logger.Info($"{measurementNotFounds.Where(m => m.TimeStamp >= lowerBound).Count()} measures possibly to recover");

                int totalRecovered = 0;

                // The query has no id filter, and its lower bound is inclusive. If it returns
                // null, the next line throws and the catch below ends the pass.
                var allMeasuresFromDB = mySqlDataLink.ExecuteQuery($"SELECT * FROM rtmsdata WHERE date <= '{endPeriod:yyyy-MM-dd HH:mm:ss}' and date >= '{lowerBound:yyyy-MM-dd HH:mm:ss}'");

                Logger.Info($"{allMeasuresFromDB.Rows.Count} rows in MySQL DB measures found in the period");

                foreach (MeasureNotFoundDb measureNotFound in measurementNotFounds)
                {
                    // Entries whose ExternalId is not in detectorsCache are never published, and
                    // they stay queued until they age out of the window.
                    if (detectorsCache.ContainsKey(measureNotFound.ExternalId))
                    {
                        // The DataTable filter repeats the live window (TimeStamp - 300 s,
                        // TimeStamp] for the entry's unit.
                        var measuresPerVD = allMeasuresFromDB.Select($"id = '{measureNotFound.ExternalId}' and date <= '{measureNotFound.TimeStamp:yyyy-MM-dd HH:mm:ss}' and date > '{measureNotFound.TimeStamp.AddSeconds(-300):yyyy-MM-dd HH:mm:ss}'");
                        var numberOfExpectedMeasures = 5;
                        var numberOfDetectors = detectorsCache[measureNotFound.ExternalId].Count();

                        // Same completeness rule as the live tick: five rows per cached detector.
                        if (measuresPerVD.Count() == (numberOfExpectedMeasures * numberOfDetectors))
                        {
                            Logger.Info($"Measure ({measureNotFound}) found to be recovered");

                            int recovered = 0;
                            bool failed = false;
                            new List<List<Measurement>>()
                            {
                                GetNotClassifiedMeasurementToSend(measureNotFound.TimeStamp, measureNotFound.ExternalId, measuresPerVD),
                                GetClassifiedMeasurementToSend(measureNotFound.TimeStamp, measureNotFound.ExternalId, measuresPerVD)
                            }.ForEachItem(measurementsPerDU =>
                            {
                                if (measurementsPerDU.Any())
                                {
                                    MeasurementCollection packageToSend = new MeasurementCollection(measurementsPerDU);

                                    if (packageToSend.Items.Count > 0)
                                    {
                                        if (!messageBroker.Send(config.OutcomingQueueLive, packageToSend))
                                        {
                                            Logger.Warn($"Cannot send recovered measurement to topic - trying to recover later");
                                            // This return only leaves the current lambda. Another
                                            // batch for the same slot may still be sent, but the
                                            // slot stays queued and both are sent on a later pass.
                                            failed = true;
                                            return;
                                        }

                                        Logger.Info($"Measure ({measureNotFound}) recovered");

                                        totalRecovered++;
                                        recovered++;
                                    }
                                }
                            });
                            // The entry is removed only when at least one batch was sent and none
                            // failed. Slots that are still incomplete stay queued until they age
                            // out of the window.
                            if (recovered > 0 && !failed)
                            {
                                measureNotFoundRepository.Delete(measureNotFound);
                            }
                        }
                    }
                }

                Logger.Info($"Total measures recovered: {totalRecovered}");

                // delete all measures that are too old
                measureNotFoundRepository.Delete(measurementNotFounds.Where(m => m.TimeStamp < lowerBound));
            }
            catch (Exception e)
            {
                // Any failure ends the pass; entries not yet deleted stay queued for the next run
                // of the timer.
                Logger.Warn(e);
            }
        }
        #endregion RecoverData

        #region Last Run in Db
        /// <summary>
        /// Returns MinValue when no entry exists; a stored value in another format makes ParseExact
        /// throw, and that exception reaches the caller's catch.
        /// </summary>
        private DateTime GetLastRun()
        {
            // Read last run from persitent storage
            var configDBObject = configRepository.Get("LastRun");

            if (configDBObject != null)
            {
                return DateTime.ParseExact(configDBObject.Value, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Adds the entry on the first run and updates it afterwards, blocking on the update Task.
        /// It returns the value read back, so 10:15:00 is stored as "…-1015" and comes back as
        /// 10:15.
        /// </summary>
        private DateTime SetLastRun(DateTime timeToSet)
        {
            // Save last run
            if (configRepository.Get("LastRun") == null)
            {
                configRepository.Add(new ConfigDB { Key = "LastRun", Value = timeToSet.ToString("yyyyMMdd-HHmm") });
            }
            else
            {
                configRepository.Update(new ConfigDB { Key = "LastRun", Value = timeToSet.ToString("yyyyMMdd-HHmm") }).Wait();
            }

            // Get saved lastrun
            return DateTime.ParseExact(configRepository.Get("LastRun").Value, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        }
        #endregion Last Run in Db

        /// <summary>
        /// The base class is disposed first; the broker handler is detached and the broker disposed
        /// only on the disposing path.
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
