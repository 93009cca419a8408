/*
 * Exercises the adapter's tasks through the Adapter harness: each test seeds live-view or data
 * rows, sets the status map's assets, runs a task once with Tick and then checks the messages the
 * broker recorded, the alarms in IAlarmService and the entries left in the repositories. Config
 * pairs passed to Adapter override settings, and a services callback replaces registrations such
 * as the data link. The tests cover the timers' lifetime, asset alignment, period measurement and
 * recovery, diagnostics, alarm posting over HTTP and the buffering of repository writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data.Models;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tests
{
    public class TaskTests
    {
        [Fact]
        public void ServiceStartsItsTasksAndStopsTheirTimers()
        {
            var adapter = new Adapter(("TaskAssetAlignment:Timer:Interval", "1"));
            // Polls up to 50 times at 100 ms, about five seconds, for the first alignment message.
            for (int i = 0; i < 50 && !adapter.Broker.Sent<object>("asset.alignment").Any(); i++)
                Thread.Sleep(100);
            Assert.NotEmpty(adapter.Broker.Sent<object>("asset.alignment"));

            adapter.Dispose();
            // The 200 ms pause lets a tick already under way finish before counting; no new
            // message in the next 1.5 s shows that Dispose stopped the timers.
            Thread.Sleep(200);
            int sent = adapter.Broker.Sent<object>("asset.alignment").Count;
            Thread.Sleep(1500);
            Assert.Equal(sent, adapter.Broker.Sent<object>("asset.alignment").Count);
        }

        [Fact]
        public void AlignmentSendsUnitsWithTheirLanesAndTheAnswerReplacesTheCache()
        {
            using var adapter = new Adapter();
            adapter.Sql("INSERT INTO rtms_live_view (id,name,State,LanesCnt,Lane1,Lane2) VALUES (7,'North',1,2,'N1','N2')");
            // Unit 8 is in the cache but not in the database, so only unit 7 is sent and only unit
            // 7 remains after the answer.
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(8, 1) };

            Adapter.Tick(adapter.Task<TaskAssetAlignment>());

            var unit = adapter.Broker.Sent<List<Asset>>("asset.alignment").Single().Single();
            Assert.Equal(("7", "North", "RtmsDetectionUnit", "rtms-system"), (unit.ExternalId, unit.Name, unit.Type, unit.ParentUid));
            // One parameter, key "1" with value 2, and one child per lane whose ExternalId is
            // id-lane and whose name comes from the Lane column.
            Assert.Equal(("1", (object)2), (unit.Parameters.Single().Key, unit.Parameters.Single().Value));
            Assert.Equal(new[] { "7-1 N1 RtmsDetector", "7-2 N2 RtmsDetector" }, unit.Children.Select(d => $"{d.ExternalId} {d.Name} {d.Type}"));

            unit.Uid = "uid-7";
            // The broker's answer is the same JSON list with Uid filled in; receiving it replaces
            // the status map's assets, dropping unit 8.
            adapter.Broker.Receive(JsonConvert.SerializeObject(new[] { unit }));
            Assert.Equal("uid-7", adapter.Get<IStatusMap>().Assets.Single().Uid);
        }

        [Fact]
        public void CompletePeriodIsSentWithWeightedAveragesAndIncompleteOneIsQueued()
        {
            using var adapter = new Adapter();
            // Unit 1 has two lanes and unit 2 one; unit 2 gets four rows instead of five, so its
            // period is incomplete.
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(1, 2), Adapter.Unit(2, 1) };
            var end = Adapter.CurrentPeriod();
            // Lane 0 of unit 1: volumes sum to 100, speed is (10*80+30*100+20*90+40*110)/100 = 100
            // and occupancy (10*10+30*20+20*15+40*25)/100 = 20, the row with volume 0 adding
            // nothing.
            adapter.Rows(1, 0, end, (10, 80, 10), (30, 100, 20), (0, 0, 0), (20, 90, 15), (40, 110, 25));
            // Lane 1: volume 25, speed 80, occupancy 22.5/5 = 4.5, sent as 5.
            adapter.Rows(1, 1, end, (5, 60, 4), (5, 70, 4), (5, 80, 5), (5, 90, 5), (5, 100, 4.5));
            adapter.Rows(2, 0, end, (5, 60, 4), (5, 70, 4), (5, 80, 5), (5, 90, 5));
            var task = adapter.Task<TaskMeasurement>();
            // A failed query leaves the task's connection usable.
            Assert.Null(Adapter.Field<IMySqlDataLink>(task, "mySqlDataLink").ExecuteQuery("SELECT * FROM no_such_table"));

            Adapter.Tick(task);

            var sent = adapter.Broker.Sent<MeasurementCollection>("measurements.live");
            // One collection of lane samples and one of classifications, both for unit 1 only.
            Assert.Equal(2, sent.Count);
            // Zero speed and zero occupancy rows carry no weight; occupancy 4.5 rounds up.
            Assert.Equal(new[] { "uid-1-1 100 100 20", "uid-1-2 25 80 5" },
                sent[0].Items.Select(m => $"{m.AssociatedAsset} {string.Join(" ", m.Samples.Select(s => s.Value))}"));
            Assert.All(sent[0].Items.SelectMany(m => m.Samples), s => Assert.Equal(end, s.SampleTime));
            // The second collection holds six class totals for the first item, only class 0 being
            // non-zero at 100.
            Assert.Equal(new[] { "class-1-0 100", "class-1-1 0", "class-1-2 0", "class-1-3 0", "class-1-4 0", "class-1-5 0" },
                sent[1].Items[0].Classifications.Select(c => $"{c.UId} {c.Samples.Single().Value}"));

            var alarms = adapter.Get<IAlarmService>().GetCurrentAlarms();
            Assert.False(alarms["uid-1"][AlarmType.LastMeasurementNotFound]);
            Assert.True(alarms["uid-2"][AlarmType.LastMeasurementNotFound]);
            // The incomplete period of unit 2 is queued once, stamped with end.
            Assert.Equal($"2 {end}", Adapter.Field<IRepository<MeasureNotFoundDb>>(task, "measureNotFoundRepository").GetAll().Select(m => $"{m.DetectionUnitId} {m.TimeStamp}").Single());
        }

        [Fact]
        public void PeriodWhoseRowsCannotBeReadIsQueued()
        {
            // The data link points at a MySQL database the test cannot log into, so reading the
            // period's rows fails.
            using var adapter = new Adapter(services => services.AddTransient<IMySqlDataLink>(_ =>
                new MySqlDataLink(new MySqlClientConfig { Server = "localhost", Username = "rtms", Password = "wrong", DatabaseName = "rivercomm" })));
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(1, 1) };
            var task = adapter.Task<TaskMeasurement>();

            Adapter.Tick(task);

            // The unreadable period is queued for unit 1 and its LastMeasurementNotFound alarm is
            // raised.
            Assert.Equal(1, Adapter.Field<IRepository<MeasureNotFoundDb>>(task, "measureNotFoundRepository").GetAll().Single().DetectionUnitId);
            Assert.True(adapter.Get<IAlarmService>().GetCurrentAlarms()["uid-1"][AlarmType.LastMeasurementNotFound]);
        }

        [Fact]
        public void SlotsSkippedSinceTheLastRunAreQueued()
        {
            using var adapter = new Adapter();
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(3, 0) };
            var end = Adapter.CurrentPeriod();
            // LastRun, stored as yyyyMMdd-HHmm, is set fifteen minutes before end; GetOrAdd writes
            // it only if the key is absent.
            adapter.Get<IRepository<ConfigDB>>().GetOrAdd(new object[] { "LastRun" }, () => new ConfigDB { Key = "LastRun", Value = end.AddMinutes(-15).ToString("yyyyMMdd-HHmm") });
            var task = adapter.Task<TaskMeasurement>();

            Adapter.Tick(task);

            // The slot of the last run was handled by that run.
            Assert.Equal(new[] { -10, -5 }, Adapter.Field<IRepository<MeasureNotFoundDb>>(task, "measureNotFoundRepository").GetAll().Select(m => (int)(m.TimeStamp - end).TotalMinutes).OrderBy(m => m));
            // The run records end as the new LastRun, so the next run counts skipped slots from
            // there.
            Assert.Equal(end.ToString("yyyyMMdd-HHmm"), adapter.Get<IRepository<ConfigDB>>().Get("LastRun").Value);
        }

        [Fact]
        public void RecoverySendsCompleteSlotsKeepsIncompleteOnesAndDropsThoseOutsideTheWindow()
        {
            using var adapter = new Adapter();
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(4, 1) };
            var end = Adapter.CurrentPeriod();
            // Five rows for unit 4, lane 0, in the slot at end minus 10 minutes: volume 5 in
            // total, speed 50, occupancy 1.
            adapter.Rows(4, 0, end.AddMinutes(-10), (1, 50, 1), (1, 50, 1), (1, 50, 1), (1, 50, 1), (1, 50, 1));
            var queue = adapter.Get<IRepository<MeasureNotFoundDb>>();
            // Queued slots: end-10 has rows, end-15 has none, and end-25 h lies outside the
            // recovery window.
            foreach (var slot in new[] { end.AddMinutes(-10), end.AddMinutes(-15), end.AddHours(-25) })
                queue.GetOrAdd(new object[] { 4, slot }, () => new MeasureNotFoundDb { DetectionUnitId = 4, TimeStamp = slot, ExternalId = "4" });
            var task = adapter.Task<TaskMeasurement>();
            // The normal run finds no rows for end, queues that slot and sends nothing.
            Adapter.Tick(task);

            Adapter.Tick(task, "RecoverData");
            // The queue is read again through the task's own repository, because adds made on one
            // instance stay hidden from other instances until that instance is read.
            queue = Adapter.Field<IRepository<MeasureNotFoundDb>>(task, "measureNotFoundRepository");

            var sent = adapter.Broker.Sent<MeasurementCollection>("measurements.live");
            Assert.Equal(2, sent.Count);
            Assert.Equal(new[] { 5.0, 50, 1 }, sent[0].Items.Single().Samples.Select(s => s.Value));
            Assert.Equal(end.AddMinutes(-10), sent[0].Items.Single().Samples[0].SampleTime);
            // The end-10 slot was sent and removed and end-25 h dropped, while end-15 and the new
            // end slot stay queued.
            Assert.Equal(new[] { end.AddMinutes(-15), end }, queue.GetAll().Select(m => m.TimeStamp).OrderBy(t => t));
        }

        [Fact]
        public void DiagnosticSendsEachUnitsStateToItAndItsDetectorsAndSetsItsAlarms()
        {
            using var adapter = new Adapter();
            // States 1, 2 and 0 for units 1 to 3; unit 1 has a fixed lastUpdate so LastUpdateTime
            // can be checked.
            adapter.Sql("INSERT INTO rtms_live_view (id,name,State,lastUpdate,LanesCnt) VALUES (1,'On',1,'2026-01-02 03:04:05',2),(2,'Off',2,NOW(),1),(3,'No info',0,NOW(),0)");
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(1, 2), Adapter.Unit(2, 1), Adapter.Unit(3, 0), Adapter.Unit(4, 1) };

            Adapter.Tick(adapter.Task<TaskDiagnostic>());

            // Each unit's state is repeated for each of its detectors; unit 3 has no lanes and
            // gets only its own status.
            var statuses = adapter.Broker.Sent<DiagnosticStatusCollection>("diagnostic.status").Select(c => c.Items.Single()).ToList();
            // Unit 4 is not in the database, so it gets no status.
            Assert.Equal(new[] { "uid-1 1", "uid-1-1 1", "uid-1-2 1", "uid-2 2", "uid-2-1 2", "uid-3 0" },
                statuses.Select(s => $"{s.AssociatedAsset} {s.Parameters.Single().Value}"));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), statuses[0].LastUpdateTime);

            var alarms = adapter.Get<IAlarmService>().GetCurrentAlarms();
            // State 2 raises DetectionUnitDisconnetted and state 0 raises DetectionUnitOff; state
            // 1 raises neither, and unit 4 has no entry.
            Assert.Equal(new[] { "uid-1 False False", "uid-2 True False", "uid-3 False True" },
                alarms.Select(a => $"{a.Key} {a.Value[AlarmType.DetectionUnitDisconnetted]} {a.Value[AlarmType.DetectionUnitOff]}"));
        }

        [Fact]
        public void AlarmChangeIsPostedOnceAndAFailedPostIsTriedAgain()
        {
            // Binding port 0 lets the OS pick a free port, which is released and handed to the
            // HttpListener.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            var posts = new List<string>();
            // The stub server records the path, query and body of every request and answers with
            // status, 500 until the test switches it to 200.
            int status = 500;
            System.Threading.Tasks.Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    posts.Add($"{context.Request.Url.PathAndQuery} {new StreamReader(context.Request.InputStream).ReadToEnd()}");
                    context.Response.StatusCode = status;
                    context.Response.Close();
                }
            });
            // The token a&b must arrive percent-encoded as a%26b in the query.
            using var adapter = new Adapter(("OmniaServerRestClientConfig:OmniaRestEndpoint", $"http://localhost:{port}/api/"), ("OmniaServerRestClientConfig:Token", "a&b"));
            var task = adapter.Task<TaskAlarm>();
            var alarmService = adapter.Get<IAlarmService>();
            alarmService.SetAlarm("uid-9", AlarmType.DetectionUnitOff, false);
            alarmService.SetAlarm("uid-9", AlarmType.DetectionUnitDisconnetted, true);

            // First post gets 500, the second tick retries it and gets 200, the third has no
            // change and posts nothing, and clearing the alarm makes the fourth tick post again:
            // three posts in all.
            Adapter.Tick(task);
            status = 200;
            Adapter.Tick(task);
            Adapter.Tick(task);
            alarmService.SetAlarm("uid-9", AlarmType.DetectionUnitDisconnetted, false);
            Adapter.Tick(task);

            Assert.Equal(3, posts.Count);
            // The retry matches the first post up to its StartTime field; only the text from
            // StartTime on may differ.
            Assert.Equal(posts[0], posts[1].Replace(posts[1].Substring(posts[1].IndexOf("StartTime")), posts[0].Substring(posts[0].IndexOf("StartTime"))));
            var raised = JsonConvert.DeserializeObject<Rest.Model.AlarmCollection>(posts[1].Split(' ', 2)[1]).Alarms.Single();
            var cleared = JsonConvert.DeserializeObject<Rest.Model.AlarmCollection>(posts[2].Split(' ', 2)[1]).Alarms.Single();
            Assert.StartsWith("/api/detectionunits/uid-9/alarms?token=a%26b ", posts[2]);
            // The raised alarm has code 1, a StartTime and no EndTime; the cleared one has an
            // EndTime and no StartTime.
            Assert.Equal(("DetectionUnitDisconnetted", "1", true, false), (raised.Type, raised.Code, raised.StartTime != null, raised.EndTime != null));
            Assert.Equal(("DetectionUnitDisconnetted", false, true), (cleared.Type, cleared.StartTime != null, cleared.EndTime != null));
        }

        [Fact]
        public void RepositoryBuffersAddsUntilARead()
        {
            using var adapter = new Adapter();
            var repository = adapter.Get<IRepository<ConfigDB>>();
            // Add only buffers the row in this repository instance; another instance sees nothing
            // until this one is read.
            repository.Add(new ConfigDB { Key = "Key", Value = "Value" });

            Assert.Empty(adapter.Get<IRepository<ConfigDB>>().GetAll());
            Assert.Equal("Value", repository.Get("Key").Value);
            Assert.Single(adapter.Get<IRepository<ConfigDB>>().GetAll());
            // Clear returns the rows it removed, here the single one.
            Assert.Single(repository.Clear());
            Assert.Empty(repository.GetAll());

            // A row whose key is taken is dropped, and does not hold back the rows after it.
            repository.Add(new ConfigDB { Key = "Key", Value = "First" });
            repository.Add(new ConfigDB { Key = "Key", Value = "Second" });
            Assert.Equal("First", repository.Get("Key").Value);
            repository.Add(new ConfigDB { Key = "Other", Value = "Value" });
            // Key holds First, and Other is still stored, giving two rows.
            Assert.Equal(2, repository.GetAll().Count());
        }
    }
}
