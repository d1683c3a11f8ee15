/*
 * Sets up log4net logging. It first applies an optional XML config file named after the product in
 * the configuration root. It then adds a size-based rolling file appender to the root logger,
 * writing to a Logs subfolder with a file named after the executable, and sets the root level. Any
 * failure is logged and rethrown.
 */
using System.IO;

using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace SaveToJaldaLin.Configuration;

public static class LogFacility
{
    private const string LogFolderName = "Logs";

    public static void Configure(Level logLevel)
    {
        var configurationRootPath = ConfigurationStore.GetConfigurationRootPath();
        var logConfigPath = Path.Combine(configurationRootPath, ConfigurationStore.GetProductName(true) + ".log.config");

        var logFolderPath = Path.Combine(configurationRootPath, LogFolderName);
        var logFilePath = Path.Combine(logFolderPath, ConfigurationStore.GetExecutableNameWithoutExtension() + ".log");

	    var logger = log4net.LogManager.GetLogger(typeof(LogFacility));

        try
        {
            // The XML file is optional; the rolling appender below is added whether or not the
            // file exists.
            if(File.Exists(logConfigPath))
                log4net.Config.XmlConfigurator.Configure(new FileInfo(logConfigPath));

            // The folder must exist before the appender opens its file; CreateDirectory does
            // nothing if it already exists.
            Directory.CreateDirectory(logFolderPath);

            var hierarchy = (Hierarchy) log4net.LogManager.GetRepository();

            var patternLayout = new PatternLayout
            {
                ConversionPattern = "%date [%thread] %-5level - %message%newline"
            };

            patternLayout.ActivateOptions();

            // Keeps the current file plus up to five backups, each rolled at 5 MB, which is about
            // 30 MB at most.
            var roller = new RollingFileAppender
            {
                AppendToFile = true,
                File = logFilePath,
                Layout = patternLayout,

                MaxSizeRollBackups = 5,
                MaximumFileSize = "5MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = false
            };

            roller.ActivateOptions();

            hierarchy.Root.AddAppender(roller);
            hierarchy.Root.Level = logLevel;
            hierarchy.Configured = true;
        }
        catch (Exception ex)
        {
			logger?.Error("An error was encountered while configuring the logging facility.", ex);
	        
            // Rethrown so the caller sees that logging is not configured.
            throw;
        }
    }
}
