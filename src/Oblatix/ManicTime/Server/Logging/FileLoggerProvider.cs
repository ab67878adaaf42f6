/*
 * Log messages go to whatever writer getWriter returns at the time of each call. When it returns
 * null, the message is dropped.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Writes ASP.NET's and the classes' ILogger output to the application's log file.
/// </summary>
public class FileLoggerProvider(Func<FileLoggerWriter?> getWriter) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, getWriter);

    public void Dispose()
    {
    }

    private class FileLogger(string categoryName, Func<FileLoggerWriter?> getWriter) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so scope data never reaches the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The message becomes "category: text", and an exception's ToString is added on a new
            // line. The level is written in capitals, e.g. "INFORMATION".
            var message = categoryName + ": " + formatter(state, exception);
            getWriter()?.Write(logLevel.ToString().ToUpperInvariant(), exception == null ? message : message + Environment.NewLine + exception);
        }
    }
}
