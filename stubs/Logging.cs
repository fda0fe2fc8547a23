// Stand-in for the Alvotor logging library (Alvotor.Logging), written from the calls in src/.
// It is not that library: it writes each line to standard error.
using System;

namespace Alvotor.Logging
{
    /// <summary>
    /// Severity of a log line, lowest first: a line below a filter's level is dropped.
    /// </summary>
    public enum LogLevel
    {
        Status3,
        INFO,
        WARNING,
        ERROR,
        FAULT
    }

    /// <summary>
    /// Who writes a log line.
    /// </summary>
    public class LogMessageSource
    {
        private readonly string _application;
        private readonly string _component;

        public LogMessageSource(string application, string component)
        {
            _application = application;
            _component = component;
        }

        public override string ToString()
        {
            return _application + "/" + _component;
        }
    }

    /// <summary>
    /// One log line.
    /// </summary>
    public class LogMessage
    {
        public LogMessage(LogMessageSource source, string text, LogLevel level)
        {
            Source = source;
            Text = text;
            Level = level;
            Time = DateTime.Now;
        }

        public LogMessageSource Source { get; private set; }
        public string Text { get; private set; }
        public LogLevel Level { get; private set; }
        public DateTime Time { get; private set; }
    }

    /// <summary>
    /// The process's one logger.
    /// </summary>
    public class Logger
    {
        private static readonly Logger _instance = new Logger();

        public static Logger GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Writes the line, with its time, level and source, to standard error.
        /// </summary>
        public void Log(LogMessage message)
        {
            Console.Error.WriteLine(message.Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message.Level + " " + message.Source + ": " + message.Text);
        }
    }
}
