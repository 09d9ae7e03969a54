/*
 * Builds a separate log4net setup for each instance, with its own repository and a size-rolling
 * file appender that accepts all levels and writes timestamped lines with the thread name. Callers
 * write through the public logger field. Close releases the file and shuts down the repository.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository;
using System;
using System.Configuration;

namespace TDSProxy
{
    class LogHelper
    {

        /// <summary>
        /// ctor
        /// </summary>
        public LogHelper(string FilePath, string instanceName)
        {
            // The 32-digit GUID suffix makes the appender, repository and logger names unique,
            // even when two helpers share an instanceName.
            instanceName += Guid.NewGuid().ToString("N");

            filter.LevelToMatch = Level.All;
            filter.ActivateOptions();

            appender.File = FilePath;
            appender.ImmediateFlush = true;
            appender.AppendToFile = true;
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            // MaxLogSize is given in megabytes, so 10 gives 10 × 1048576 = 10485760 bytes per
            // file. A missing setting throws at ToString.
            appender.MaxFileSize = long.Parse(ConfigurationManager.AppSettings["MaxLogSize"].ToString()) * MB;
            appender.MaxSizeRollBackups = int.Parse(ConfigurationManager.AppSettings["MaxRollCount"].ToString());
            // MinimalLock opens the file only while writing, so other processes can use it between
            // writes.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Name = string.Format("{0}Appender", instanceName);
            appender.AddFilter(filter);
            appender.Layout = layout;
            appender.ActivateOptions();

            var repoName = string.Format("{0}Repository", instanceName);
            repository = log4net.Core.LoggerManager.CreateRepository(repoName);

            var loggerName = string.Format("{0}Logger", instanceName);

            // Attaches the appender to this repository's root only, so other log4net repositories
            // are unaffected.
            BasicConfigurator.Configure(repository, appender);

            logger = LogManager.GetLogger(repoName, loggerName);

        }

        public void Close()
        {
            // The appender is closed before the repository is shut down.
            appender.ClearFilters();
            appender.Close();
            repository.Shutdown();

        }

        public log4net.ILog logger;

        private PatternLayout layout = new PatternLayout("%date{MMM/dd/yyyy HH:mm:ss,fff} [%thread] – %message%newline");
        private LevelMatchFilter filter = new LevelMatchFilter();
        private RollingFileAppender appender = new RollingFileAppender();
        private ILoggerRepository repository;

        private static int MB = 1048576;
    }
}
