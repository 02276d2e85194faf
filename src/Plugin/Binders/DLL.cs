/*
 * Holds the settings of Execute Function, a call into a DLL function with typed arguments and an
 * optional result variable or structure.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.DLL
{
    public class ExecuteFunctionBinder : Binder
    {
        public string DllPath { get; set; }
        public string RDllPath => RFilter(DllPath, nameof(DllPath));
        /// <summary>The full name of the class of a managed DLL; empty for a native DLL.</summary>
        public string Type { get; set; }
        public string MethodName { get; set; }
        public string RMethodName => RFilter(MethodName, nameof(MethodName));
        /// <summary>
        /// "Void" is the one name besides the primitives that Utilities.CreateType maps to a type,
        /// typeof(void).
        /// </summary>
        public string ReturnType { get; set; } = "Void";
        public string RReturnType => RFilter(ReturnType, nameof(ReturnType));
        public string ResultVariable { get; set; }
        public string ResultStructure { get; set; }
        public bool UnloadDll { get; set; }
        /// <summary>
        /// Starts as an empty list, so a step with no arguments has a list that is not null.
        /// </summary>
        public List<Argument> ArgumentList { get; set; } = new List<Argument>();
    }
}
