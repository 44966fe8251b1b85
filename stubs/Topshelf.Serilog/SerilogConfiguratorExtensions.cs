/*
 * Stand-in for the Topshelf.Serilog library, which is not served: UseSerilog() makes Topshelf write
 * its own log lines through Serilog's Log.Logger, each Topshelf level mapped to Serilog's.
 */
using System;
using Serilog;
using Serilog.Events;
using Topshelf.HostConfigurators;
using Topshelf.Logging;

namespace Topshelf
{
    public static class SerilogConfiguratorExtensions
    {
        public static void UseSerilog(this HostConfigurator configurator)
        {
            HostLogger.UseLogger(new SerilogLogWriterFactory());
        }
    }

    public class SerilogLogWriterFactory : HostLoggerConfigurator, LogWriterFactory
    {
        public LogWriterFactory CreateLogWriterFactory()
        {
            return this;
        }

        public LogWriter Get(string name)
        {
            return new SerilogLogWriter(Log.ForContext(Serilog.Core.Constants.SourceContextPropertyName, name));
        }

        public void Shutdown()
        {
        }
    }

    public class SerilogLogWriter : LogWriter
    {
        private readonly ILogger _logger;

        public SerilogLogWriter(ILogger logger)
        {
            _logger = logger;
        }

        private static LogEventLevel? ToSerilog(LoggingLevel level)
        {
            if (level == LoggingLevel.None) return null;
            if (level == LoggingLevel.Fatal) return LogEventLevel.Fatal;
            if (level == LoggingLevel.Error) return LogEventLevel.Error;
            if (level == LoggingLevel.Warn) return LogEventLevel.Warning;
            if (level == LoggingLevel.Info) return LogEventLevel.Information;
            if (level == LoggingLevel.Debug) return LogEventLevel.Debug;
            return LogEventLevel.Verbose;
        }

        private bool IsEnabled(LoggingLevel level)
        {
            var serilogLevel = ToSerilog(level);
            return serilogLevel.HasValue && _logger.IsEnabled(serilogLevel.Value);
        }

        public void Log(LoggingLevel level, object obj, Exception exception)
        {
            if (IsEnabled(level))
            {
                _logger.Write(ToSerilog(level).Value, exception, "{Message:l}", obj);
            }
        }

        public void Log(LoggingLevel level, object obj) => Log(level, obj, null);
        public void Log(LoggingLevel level, LogWriterOutputProvider messageProvider)
        {
            if (IsEnabled(level)) Log(level, messageProvider(), null);
        }
        public void LogFormat(LoggingLevel level, IFormatProvider formatProvider, string format, params object[] args)
        {
            if (IsEnabled(level)) Log(level, string.Format(formatProvider, format, args), null);
        }
        public void LogFormat(LoggingLevel level, string format, params object[] args) => LogFormat(level, null, format, args);

        public bool IsDebugEnabled => IsEnabled(LoggingLevel.Debug);
        public bool IsInfoEnabled => IsEnabled(LoggingLevel.Info);
        public bool IsWarnEnabled => IsEnabled(LoggingLevel.Warn);
        public bool IsErrorEnabled => IsEnabled(LoggingLevel.Error);
        public bool IsFatalEnabled => IsEnabled(LoggingLevel.Fatal);

        public void Debug(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Debug, messageProvider);
        public void Debug(object obj) => Log(LoggingLevel.Debug, obj, null);
        public void Debug(object obj, Exception exception) => Log(LoggingLevel.Debug, obj, exception);
        public void DebugFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Debug, formatProvider, format, args);
        public void DebugFormat(string format, params object[] args) => LogFormat(LoggingLevel.Debug, format, args);

        public void Info(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Info, messageProvider);
        public void Info(object obj) => Log(LoggingLevel.Info, obj, null);
        public void Info(object obj, Exception exception) => Log(LoggingLevel.Info, obj, exception);
        public void InfoFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Info, formatProvider, format, args);
        public void InfoFormat(string format, params object[] args) => LogFormat(LoggingLevel.Info, format, args);

        public void Warn(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Warn, messageProvider);
        public void Warn(object obj) => Log(LoggingLevel.Warn, obj, null);
        public void Warn(object obj, Exception exception) => Log(LoggingLevel.Warn, obj, exception);
        public void WarnFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Warn, formatProvider, format, args);
        public void WarnFormat(string format, params object[] args) => LogFormat(LoggingLevel.Warn, format, args);

        public void Error(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Error, messageProvider);
        public void Error(object obj) => Log(LoggingLevel.Error, obj, null);
        public void Error(object obj, Exception exception) => Log(LoggingLevel.Error, obj, exception);
        public void ErrorFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Error, formatProvider, format, args);
        public void ErrorFormat(string format, params object[] args) => LogFormat(LoggingLevel.Error, format, args);

        public void Fatal(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Fatal, messageProvider);
        public void Fatal(object obj) => Log(LoggingLevel.Fatal, obj, null);
        public void Fatal(object obj, Exception exception) => Log(LoggingLevel.Fatal, obj, exception);
        public void FatalFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Fatal, formatProvider, format, args);
        public void FatalFormat(string format, params object[] args) => LogFormat(LoggingLevel.Fatal, format, args);
    }
}
