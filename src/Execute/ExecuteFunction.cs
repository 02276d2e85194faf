using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace AutoMate.Plugins.Advanced.Execute
{
    /// <summary>
    /// Calls DLL functions inside the AppDomain that it is created in, so that ExecuteFunctionRuntime
    /// can unload the managed DLLs with that domain.
    /// </summary>
    public class ExecuteFunction : MarshalByRefObject
    {
        /// <summary>Loads the DLL and invokes the method, static or on a new instance of the type.</summary>
        public object ExecuteManagedDLLFunction(string dllPath, string methodName, string typeName, object[] args)
        {
            System.Type type = Assembly.LoadFrom(dllPath).GetType(typeName, true);
            MethodInfo method = type.GetMethod(methodName, args.Select(a => a.GetType()).ToArray()) ?? type.GetMethod(methodName);
            if (method == null)
                throw new MissingMethodException(typeName, methodName);
            return method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), args);
        }

        /// <summary>
        /// Calls a native export through a P/Invoke method defined at run time for that library and
        /// entry point. The runtime keeps a native library loaded once it has called into it, so
        /// unloadDll can't release it here.
        /// </summary>
        public object ExecuteUnmanagedDLLFunction(string dllPath, string methodName, object[] args, System.Type[] argTypes, System.Type returnType, bool unloadDll)
        {
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("NativeCall"), AssemblyBuilderAccess.Run);
            TypeBuilder type = assembly.DefineDynamicModule("NativeCall").DefineType("NativeCall", TypeAttributes.Public);
            MethodBuilder method = type.DefinePInvokeMethod(methodName, dllPath, MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.PinvokeImpl,
                CallingConventions.Standard, returnType, argTypes, CallingConvention.Winapi, CharSet.Auto);
            method.SetImplementationFlags(MethodImplAttributes.PreserveSig);
            return type.CreateType().GetMethod(methodName).Invoke(null, args);
        }
    }
}
