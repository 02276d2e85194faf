using System;

namespace AutoMate.Plugins.Advanced.Execute
{
    public class ExecuteFunction : MarshalByRefObject
    {
        public object ExecuteManagedDLLFunction(string dllPath, string methodName, string typeName, object[] args) { throw new NotImplementedException(); }
        public object ExecuteUnmanagedDLLFunction(string dllPath, string methodName, object[] args, System.Type[] argTypes, System.Type returnType, bool unloadDll) { throw new NotImplementedException(); }
    }
}
