using GSF;
using GSF.ServiceProcess;
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Config;

namespace EMCBDataHandler.Logging
{
    /// <summary>
    /// Routes log4net output both to the service console and to a date-rolled file.
    /// </summary>
    public class DebugLog
    {
        /// <summary>
        /// Configures the debug log to direct output to the service helper
        /// and to a rolling log file.
        /// </summary>
        /// <param name="serviceHelper">The service helper object.</param>
        public void Configure(ServiceHelper serviceHelper)
        {
            // Configure appenders
            ServiceHelperAppender serviceHelperAppender = new(serviceHelper);

            // Files roll by date and keep at most 10 backups. PreserveLogFileNameExtension places
            // the date before ".log".
            RollingFileAppender rollingFileAppender = new()
            {
                StaticLogFileName = false,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                MaxSizeRollBackups = 10,
                PreserveLogFileNameExtension = true,
                MaximumFileSize = "1MB",
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };

            // The relative path resolves against the current directory, which ServiceStarted sets
            // to the install folder before this runs.
            try
            {
                // Ensure that the log directory can be created.
                string logDirectory = Path.GetDirectoryName("Debug\\EMCBDataHandler.log");

                // The log file path is set only after the directory exists, so the appender never
                // points into a folder that cannot be created.
                if (logDirectory is not null)
                {
                    if (!Directory.Exists(logDirectory))
                        Directory.CreateDirectory(logDirectory);

                    rollingFileAppender.File = "Debug\\EMCBDataHandler.log";
                }
            }
            catch (Exception ex)
            {
                // The log directory could not be created, so the log file will be created next to the executable instead.
                string fileName = Path.GetFileName("Debug\\EMCBDataHandler.log");
                // The fallback is a bare file name, so it lands in the working directory.
                rollingFileAppender.File = fileName;

                // Log the error that occurred while attempting to use the log directory.
                serviceHelper.ErrorLogger.Log(ex);
            }

            // ActivateOptions must run after File is set, or the appender opens no file.
            rollingFileAppender.ActivateOptions();

            // Enable logging.
            BasicConfigurator.Configure(serviceHelperAppender, rollingFileAppender);
        }
    }
}
