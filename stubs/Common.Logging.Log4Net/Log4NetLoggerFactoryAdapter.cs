// Stand-in for the Common.Logging adapter for log4net, which the package registry does not serve.
// It hands Common.Logging's calls (level, message, exception) to log4net loggers of the same name.
using System;
using Common.Logging.Factory;
using log4net.Config;
using NameValueCollection = Common.Logging.Configuration.NameValueCollection;

namespace Common.Logging.Log4Net
{
    /// <summary>
    /// Named as factoryAdapter in the common/logging section of App.config. With the argument
    /// configType INLINE, log4net reads its own section of the same configuration file.
    /// </summary>
    public class Log4NetLoggerFactoryAdapter : AbstractCachingLoggerFactoryAdapter
    {
        public Log4NetLoggerFactoryAdapter(NameValueCollection properties)
        {
            string configType = properties == null ? null : properties["configType"];
            if ("INLINE".Equals(configType, StringComparison.OrdinalIgnoreCase))
            {
                XmlConfigurator.Configure();
            }
        }

        protected override ILog CreateLogger(string name)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(typeof(Log4NetLoggerFactoryAdapter).Assembly, name));
        }

        private class Log4NetLogger : AbstractLogger
        {
            private readonly log4net.ILog log;

            public Log4NetLogger(log4net.ILog log)
            {
                this.log = log;
            }

            public override bool IsTraceEnabled { get { return log.IsDebugEnabled; } }
            public override bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
            public override bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
            public override bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
            public override bool IsErrorEnabled { get { return log.IsErrorEnabled; } }
            public override bool IsFatalEnabled { get { return log.IsFatalEnabled; } }

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                switch (level)
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                        log.Debug(message, exception);
                        break;
                    case LogLevel.Info:
                        log.Info(message, exception);
                        break;
                    case LogLevel.Warn:
                        log.Warn(message, exception);
                        break;
                    case LogLevel.Error:
                        log.Error(message, exception);
                        break;
                    default:
                        log.Fatal(message, exception);
                        break;
                }
            }
        }
    }
}
