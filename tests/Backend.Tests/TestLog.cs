/*
 * Replaces Serilog's global Log.Logger with one that keeps every event, from Verbose up, in a
 * locked list. Tests read that list as a snapshot array. The logger is global, so test
 * parallelization is disabled for the whole assembly, keeping one test's events and hosts apart
 * from another's.
 */
using System.Collections.Generic;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    // Collects what the program logs through Serilog's Log.Logger.
    public class TestLog : ILogEventSink
    {
        private readonly List<LogEvent> _events = new List<LogEvent>();

        public static TestLog Install()
        {
            var log = new TestLog();
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(log).CreateLogger();
            return log;
        }

        public void Emit(LogEvent logEvent)
        {
            lock (_events)
            {
                _events.Add(logEvent);
            }
        }

        public LogEvent[] Events
        {
            get
            {
                lock (_events)
                {
                    return _events.ToArray();
                }
            }
        }
    }
}
