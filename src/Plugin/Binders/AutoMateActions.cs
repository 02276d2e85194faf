/*
 * Holds the settings of the AutoMate Actions steps: backup, shutdown and writing to the log.
 */
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.AutoMateActions
{
    public class BackupAutoMateBinder : Binder
    {
        public bool BackupTasks { get; set; }
        public bool IncludeConstant { get; set; }
        public bool Ovewrite { get; set; }
        public string ArchiveFile { get; set; }
        /// <summary>
        /// Computed on every read from ArchiveFile through the Binder's RFilter; it has no setter.
        /// </summary>
        public string RArchiveFile => RFilter(ArchiveFile, nameof(ArchiveFile));
    }

    public class ShutdownAutoMateBinder : Binder
    {
        public bool EndTasks { get; set; }
    }

    /// <summary>
    /// VERBOSE through EMERGENCY take the values 0 to 3 in the order written.
    /// </summary>
    public enum LoggingLevel
    {
        VERBOSE,
        INFORMATIONAL,
        ERROR,
        EMERGENCY
    }

    public class WriteToLogBinder : Binder
    {
        public string Log { get; set; }
        public string RLog => RFilter(Log, nameof(Log));
        public LoggingLevel LoggingLevel { get; set; }
    }
}
