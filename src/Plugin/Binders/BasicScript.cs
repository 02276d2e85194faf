/*
 * Holds the settings of the Basic Script step: the script text, a file name and its ScriptType.
 */
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Utilities.VBScript;

namespace AutoMate.Plugins.Advanced.Binders.BasicScript
{
    public class ExecuteBinder : Binder
    {
        public string Script { get; set; }
        public string Filename { get; set; }
        public ScriptType ScriptType { get; set; }
    }
}
