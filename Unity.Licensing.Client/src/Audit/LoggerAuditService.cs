/*
 * Prepares the log folder that the logging configuration writes to, and publishes it to log4net as
 * the LogDirectory property.
 */
using System.IO;
using log4net;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Audit
{
    public static class LoggerAuditService
    {
        public static void ConfigureLogging()
        {
            var logDirectory = Path.Combine(UnityPaths.UnityUserDirectory, "logs");
            Directory.CreateDirectory(logDirectory);
            GlobalContext.Properties["LogDirectory"] = logDirectory;
        }
    }
}
