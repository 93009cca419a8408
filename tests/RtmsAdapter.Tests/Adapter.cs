using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tests
{
    /// <summary>
    /// The adapter's host as the program builds it, started, with empty RTMS tables, a new SQLite
    /// file and the broker swapped for a recording one.
    /// </summary>
    public sealed class Adapter : IDisposable
    {
        public readonly RecordingBroker Broker = new RecordingBroker();
        public readonly IHost Host;

        public Adapter(params (string Key, string Value)[] settings) : this(null, settings)
        {
        }

        public Adapter(Action<IServiceCollection> replace, params (string Key, string Value)[] settings)
        {
            File.Delete("rtms.db");
            Host = ServiceProgram.CreateHostBuilder(DependencyFactory.Instance)
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(settings.ToDictionary(s => s.Key, s => s.Value)))
                .ConfigureServices(services => services.AddSingleton<IMessageBroker>(Broker))
                .ConfigureServices(services => replace?.Invoke(services))
                .Build();
            Sql("DELETE FROM rtms_live_view");
            Sql("DELETE FROM rtmsdata");
            Host.StartAsync().Wait();
        }

        public T Get<T>() => Host.Services.GetRequiredService<T>();

        public T Task<T>() where T : TaskBase => Host.Services.GetServices<IHostedService>().OfType<T>().Single();

        public void Sql(string sql) => Assert.NotNull(new MySqlDataLink(Get<IMySqlClientConfig>()).ExecuteQuery(sql));

        /// <summary>
        /// Five rows ending at the period end, in lane (zone + 1), each with its volume as class 0.
        /// </summary>
        public void Rows(int unit, int zone, DateTime end, params (int Volume, int Speed, double Occupancy)[] rows)
        {
            for (int i = 0; i < rows.Length; i++)
                Sql($"INSERT INTO rtmsdata (id,date,msg,zone,volume,speed,occupancy,volume0) VALUES ({unit},'{end.AddMinutes(i - 4):yyyy-MM-dd HH:mm:ss}',{i + 1},{zone},{rows[i].Volume},{rows[i].Speed},{rows[i].Occupancy},{rows[i].Volume})");
        }

        /// <summary>
        /// Runs a task's timer callback once, as its timer would.
        /// </summary>
        public static void Tick(TaskBase task, string callback = "OnTimerElapsed") =>
            task.GetType().GetMethod(callback, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { null });

        /// <summary>
        /// A task's own repository, with the rows it still holds in its buffer.
        /// </summary>
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// The end of the current 5-minute period, as the measurement task reckons it, waiting out
        /// the last seconds of a period.
        /// </summary>
        public static DateTime CurrentPeriod()
        {
            while (DateTime.Now.Ticks % TimeSpan.FromMinutes(5).Ticks > TimeSpan.FromSeconds(290).Ticks)
                Thread.Sleep(500);
            return Clock.Now.ToLocalTime().RoundToPeriod(300);
        }

        /// <summary>
        /// An aligned unit as the server answers it: Uid "uid-{id}", detectors "uid-{id}-{lane}",
        /// classifications "class-{id}-{n}".
        /// </summary>
        public static Asset Unit(int id, int lanes) => new Asset
        {
            Uid = $"uid-{id}",
            Id = id,
            ExternalId = id.ToString(),
            MeasurementClassifications = Enumerable.Range(0, 6).Select(n => $"class-{id}-{n}").ToList(),
            Children = Enumerable.Range(1, lanes).Select(lane => new Asset { Uid = $"uid-{id}-{lane}", ExternalId = $"{id}-{lane}" }).ToList()
        };

        public void Dispose()
        {
            Host.StopAsync().Wait();
            Host.Dispose();
        }
    }

    public class RecordingBroker : IMessageBroker
    {
        private readonly List<(string Queue, object Message)> sent = new List<(string, object)>();

        public string Name { get; set; }

        public event EventHandler<MessageEventArgs> MessageReceived;

        public void Connect()
        {
        }

        public void Subscribe(string queue)
        {
        }

        public bool Send(string queue, object message)
        {
            lock (sent)
                sent.Add((queue, message));
            return true;
        }

        public List<T> Sent<T>(string queue)
        {
            lock (sent)
                return sent.Where(s => s.Queue == queue).Select(s => (T)s.Message).ToList();
        }

        public void Receive(string message) => MessageReceived?.Invoke(this, new MessageEventArgs(null, message));

        public void Dispose()
        {
        }
    }
}
