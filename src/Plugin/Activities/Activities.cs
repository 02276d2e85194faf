// The plugin's activities: one class per step type, named <Name>Activity in the namespace of its
// group. A task file names a step <Group>.<Name>; the runtime that executes it says so with
// [ActivityRuntime(Executes = ...)].
namespace AutoMate.Plugins.Advanced.Activities.AutoMateActions
{
    /// <summary>
    /// Steps of this group are named AutoMateActions.&lt;Name&gt; in a task file, for example
    /// AutoMateActions.WriteToLog.
    /// </summary>
    public class BackupAutoMateActivity { }
    public class ShutdownAutoMateActivity { }
    public class WriteToLogActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.BasicScript
{
    /// <summary>
    /// Shares its class name with WebService.ExecuteActivity, so only the group tells them apart:
    /// BasicScript.Execute against WebService.Execute.
    /// </summary>
    public class ExecuteActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.DLL
{
    public class ExecuteFunctionActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.MachineLearning
{
    public class CloseModelActivity { }
    public class LoadModelActivity { }
    public class RunModelActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.Security
{
    public class AuthenticateActivity { }
    public class GeneratePasswordActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.TaskActions
{
    public class CallFunctionActivity { }
    public class EnableDisableTaskActivity { }
    public class StartTaskActivity { }
    /// <summary>
    /// TaskActions.StopTask is the name a task file gives this step.
    /// </summary>
    public class StopTaskActivity { }
    public class TriggerTaskActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.Type
{
    /// <summary>
    /// The Type group has the most steps, fourteen, from defining and creating types to the JSON
    /// steps.
    /// </summary>
    public class CreateObjectActivity { }
    public class DefineActivity { }
    public class DerivedActivity { }
    public class JsonAddActivity { }
    public class JsonAddToActivity { }
    public class JsonCreateActivity { }
    public class JsonDeleteActivity { }
    public class JsonDeleteFromActivity { }
    public class JsonDeserializeActivity { }
    public class JsonGetActivity { }
    public class JsonGetSizeActivity { }
    public class JsonSerializeActivity { }
    public class JsonSetValuesActivity { }
    public class JsonToTextActivity { }
}

namespace AutoMate.Plugins.Advanced.Activities.WebService
{
    /// <summary>
    /// A task file reaches this class as WebService.Execute, not as BasicScript.Execute.
    /// </summary>
    public class ExecuteActivity { }
}
