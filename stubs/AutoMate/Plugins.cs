// Stand-in for the host's plugin SDK: the exceptions and enums that every plugin shares.
using System;

namespace AutoMate.Plugins
{
    /// <summary>An error raised by the host or a plugin; a task that meets one ends with it.</summary>
    public class AutoMateException : Exception
    {
        public AutoMateException(string message) : base(message) { }
    }

    /// <summary>An error of a step, with the plugin's error code.</summary>
    public class ActivityException : AutoMateException
    {
        public ActivityException(Enum errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ActivityException(Enum errorCode, string format, params object[] args) : this(errorCode, string.Format(format, args)) { }

        public Enum ErrorCode { get; }
    }

    public enum LogType
    {
        InfoMessage,
        WarningMessage,
        ErrorMessage,
        CriticalMessage,
        Error
    }

    /// <summary>How a Stop Task step ends the task; the plugin's AutomateStopMode casts to it.</summary>
    public enum StopMode
    {
        CurrentTask,
        AllTaskInstance,
        CurrentTaskAsError
    }
}
