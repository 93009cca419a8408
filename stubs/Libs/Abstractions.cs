// Stand-in for the maker's abstractions library: clock, config section attribute, extensions,
// console logger and timers, with only the members the adapter calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.UtcNow;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    /// <summary>
    /// Names the configuration section a config class is bound from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Rounds down to the start of the period of the given length in seconds.
        /// </summary>
        public static DateTime RoundToPeriod(this DateTime time, int seconds)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.FromSeconds(seconds).Ticks, time.Kind);
        }

        public static void ForEachItem<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug(object message) => Write("DEBUG", message);

        public static void Info(object message) => Write("INFO", message);

        public static void Warn(object message, string source = null) => Write("WARN", source == null ? message : $"{source}: {message}");

        public static void Error(object message, Exception exception = null) => Write("ERROR", exception == null ? message : $"{message} {exception}");

        private static void Write(string level, object message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}");
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        /// <summary>
        /// Seconds between ticks.
        /// </summary>
        public int Interval { get; set; }
    }

    public interface ITimer
    {
        void Start();
    }

    public interface ITimerFactory
    {
        ITimer CreateInstance(TimerCallback callback, int seconds, string name = null);
    }

    /// <summary>
    /// Makes timers that tick every given number of seconds, the first tick one interval after
    /// Start; disposing the factory stops every timer it made.
    /// </summary>
    public class TimerFactory : ITimerFactory, IDisposable
    {
        private readonly List<Timer> timers = new List<Timer>();

        public ITimer CreateInstance(TimerCallback callback, int seconds, string name = null)
        {
            var timer = new Timer(callback);
            lock (timers)
                timers.Add(timer);
            return new IntervalTimer(timer, TimeSpan.FromSeconds(seconds));
        }

        public void Dispose()
        {
            lock (timers)
                timers.ForEach(t => t.Dispose());
        }

        private class IntervalTimer : ITimer
        {
            private readonly Timer timer;
            private readonly TimeSpan interval;

            public IntervalTimer(Timer timer, TimeSpan interval)
            {
                this.timer = timer;
                this.interval = interval;
            }

            public void Start() => timer.Change(interval, interval);
        }
    }
}
