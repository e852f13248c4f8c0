// Stand-in for the maker's logging library (Milestone.DotNet.Logging): loggers handing on to log4net.
// Unless something else configured log4net, it logs WARN and above to stderr; ONGUARD_LOG_LEVEL
// (e.g. DEBUG, TRACE, ALL) changes the level. A log call never throws.
using System;
using System.Linq;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Milestone.DotNet.Logging
{
    public interface ILog
    {
        bool IsDebugEnabled { get; }
        bool IsTraceEnabled { get; }
    }

    public static class LogManager
    {
        private static readonly object m_Lock = new object();
        private static bool m_Configured;

        public static ILog GetLogger(Type type)
        {
            lock (m_Lock)
            {
                if (!m_Configured)
                {
                    m_Configured = true;
                    Configure();
                }
            }
            return new Logger(log4net.LogManager.GetLogger(typeof(LogManager).Assembly, type).Logger);
        }

        private static void Configure()
        {
            try
            {
                var repo = log4net.LogManager.GetRepository(typeof(LogManager).Assembly);
                if (repo.Configured)
                {
                    return;
                }
                var appender = new ConsoleAppender { Target = ConsoleAppender.ConsoleError, Layout = new PatternLayout("%date %-5level %logger - %message%newline") };
                appender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(repo, appender);
                Level level = repo.LevelMap[Environment.GetEnvironmentVariable("ONGUARD_LOG_LEVEL") ?? "WARN"];
                ((Hierarchy)repo).Root.Level = level ?? Level.Warn;
            }
            catch
            {
            }
        }
    }

    internal class Logger : ILog
    {
        private readonly log4net.Core.ILogger m_Logger;

        public Logger(log4net.Core.ILogger logger)
        {
            m_Logger = logger;
        }

        public bool IsDebugEnabled => m_Logger.IsEnabledFor(Level.Debug);
        public bool IsTraceEnabled => m_Logger.IsEnabledFor(Level.Trace);

        public void Write(Level level, Exception ex, string format, object[] args)
        {
            try
            {
                if (!m_Logger.IsEnabledFor(level))
                {
                    return;
                }
                string msg = format ?? "";
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        msg = string.Format(msg, args);
                    }
                    catch (FormatException)
                    {
                        msg += " [" + string.Join(", ", args.Select(a => a == null ? "null" : a.ToString())) + "]";
                    }
                }
                m_Logger.Log(typeof(ILogExtensions), level, msg, ex);
            }
            catch
            {
            }
        }
    }

    public static class ILogExtensions
    {
        private static void Write(ILog log, Level level, Exception ex, string format, object[] args)
        {
            (log as Logger)?.Write(level, ex, format, args);
        }

        public static void Trace(this ILog log, string format, params object[] args) => Write(log, Level.Trace, null, format, args);
        public static void Debug(this ILog log, string format, params object[] args) => Write(log, Level.Debug, null, format, args);
        public static void Debug(this ILog log, Exception ex, string format, params object[] args) => Write(log, Level.Debug, ex, format, args);
        public static void Info(this ILog log, string format, params object[] args) => Write(log, Level.Info, null, format, args);
        public static void Warn(this ILog log, string format, params object[] args) => Write(log, Level.Warn, null, format, args);
        public static void Error(this ILog log, string format, params object[] args) => Write(log, Level.Error, null, format, args);
        public static void Error(this ILog log, Exception ex, string format, params object[] args) => Write(log, Level.Error, ex, format, args);
    }
}
