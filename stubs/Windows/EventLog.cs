// Stand-in for Microsoft.Extensions.Logging.EventLog, used off Windows only: there is no Windows
// Event Log here, so each entry is written as one line to stderr with its source and level.
using Microsoft.Extensions.Logging.EventLog;

namespace Microsoft.Extensions.Logging.EventLog
{
    public class EventLogSettings
    {
        public string? SourceName { get; set; }
    }

    internal sealed class StderrEventLogProvider(EventLogSettings settings) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new StderrEventLogger(settings.SourceName ?? "Application");

        public void Dispose() { }
    }

    internal sealed class StderrEventLogger(string source) : ILogger
    {
        /// <summary>
        /// Scopes are dropped here, unlike the library's event log logger, which writes active
        /// scopes into entries.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{source} {logLevel}: {formatter(state, exception)}";
            if (exception is not null) line += " | " + exception.ToString().ReplaceLineEndings(" ");
            Console.Error.WriteLine(line);
        }
    }
}

namespace Microsoft.Extensions.Logging
{
    public static class EventLoggerFactoryExtensions
    {
        public static ILoggingBuilder AddEventLog(this ILoggingBuilder builder, EventLogSettings settings)
        {
            builder.AddProvider(new StderrEventLogProvider(settings));
            return builder;
        }
    }
}
