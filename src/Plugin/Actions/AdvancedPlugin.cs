/*
 * Declares the Advanced plugin's class and the enums its steps share: error codes grouped by area,
 * the stop modes of Stop Task tied to the host's StopMode, and the value types that Json Add
 * takes.
 */
namespace AutoMate.Plugins.Advanced.Actions
{
    /// <summary>Defines the Advanced plugin; its runtime is AdvancedPluginRuntime.</summary>
    public class AdvancedPlugin { }

    /// <summary>
    /// Members carry no explicit values, so they are numbered from 0 in the order written, and
    /// inserting a name shifts the number of every name after it.
    /// </summary>
    public enum AdvancedErrors
    {
        AccessDenied,
        ActionFileNotFound,
        ArrayDimensionsMismatch,
        CreatingTypeFailed,
        DeserializeJsonFailed,
        ExecuteDLLFailed,
        ExecuteFailed,
        FileNotExist,
        JsonDeserializeFailed,
        JsonDeserializePropertyNotMatched,
        JsonFail,
        MethodNotFound,
        ModelFileCompilationFailed,
        ModelFileLoadError,
        ObjectNotExistFailed,
        ParameterMismatch,
        SecurityGeneratePasswordFailed,
        SecurityIncorrectPassword,
        SecurityLogonFailureInvalidUserNameOrPassword,
        SecurityNewPwdNotEntered,
        SecurityUserNameAndPasswordNotEntered,
        SecurityUserNotLoggedOn,
        TypeAlreadyExist,
        TypeNotDefine,
        TypeNotFound,
        URLorWSDLNotExist,
        WebServiceAccessDenied
    }

    public enum AutomateActionErrors
    {
        CannotStartProcess,
        CouldNotBackupAutoMate,
        FunctionRuntimeError,
        TaskFailure,
        TaskFileDoesNotExist,
        UnknownError
    }

    public enum AutomateBasicActionErrors
    {
        ShowDialog
    }

    /// <summary>How Stop Task ends a task; the values line up with the host's StopMode.</summary>
    public enum AutomateStopMode
    {
        /// <summary>
        /// Each member takes the host's StopMode value rather than its position, so a cast between
        /// the two enums gives the same mode even if either is reordered.
        /// </summary>
        CurrentTask = StopMode.CurrentTask,
        AllTaskInstance = StopMode.AllTaskInstance,
        CurrentTaskAsError = StopMode.CurrentTaskAsError
    }
}

namespace AutoMate.Plugins.Advanced
{
    /// <summary>The value types of Json Add.</summary>
    public enum JsonTypes
    {
        /// <summary>
        /// The @ lets the keyword string serve as a member name, so the member's name reads
        /// "string" and Enum.Parse with "string" finds it.
        /// </summary>
        @string,
        numeric,
        boolean,
        array,
        objectName,
        objectString
    }
}
