/*
 * Gives the program static Info, Warn and Error methods that all forward to one log4net logger.
 * The static constructor configures that logger before the first call, so callers need no setup
 * step.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;
using System.Reflection;

namespace WsSubDemoNetCore
{
    /// <summary>
    /// 日志,按log4net.config写入 Log 目录
    /// </summary>
    internal static class Log4net
    {
        private static readonly ILog _log;

        static Log4net()
        {
            var repository = LogManager.GetRepository(Assembly.GetExecutingAssembly());
            // The config file is looked up in AppContext.BaseDirectory rather than the working
            // directory, so the program finds it wherever it is started from.
            XmlConfigurator.Configure(repository, new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
            _log = LogManager.GetLogger(repository.Name, "WsSubDemoNetCore");
        }

        public static void Info(object message)
        {
            _log.Info(message);
        }

        public static void InfoFormat(string format, params object[] args)
        {
            _log.InfoFormat(format, args);
        }

        public static void Warn(object message)
        {
            _log.Warn(message);
        }

        public static void WarnFormat(string format, params object[] args)
        {
            _log.WarnFormat(format, args);
        }

        public static void ErrorFormat(string format, params object[] args)
        {
            _log.ErrorFormat(format, args);
        }
    }
}
