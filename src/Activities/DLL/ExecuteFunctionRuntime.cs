using AutoMate.Plugins;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.DLL;
using AutoMate.Plugins.Advanced.Binders.DLL;
using AutoMate.Plugins.Advanced.Execute;
using R = AutoMate.Resources.Plugins.Advanced.R;
using System;
using AutoMate.Plugins.Runtime;
using System.IO;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.DLL
{
    /// <summary>
    /// Runs a function from a DLL. Managed code is run either through a separate AppDomain helper
    /// or by reflection in the current domain; native code always goes through the helper.
    /// </summary>
    [ActivityRuntime(Executes = typeof(ExecuteFunctionActivity))]
    public class ExecuteFunctionRuntime : FunctionRuntime
    {
        #region class members

        /// <summary>
        /// Holds the path of the DLL being loaded so the AssemblyResolve handler can look for
        /// dependencies in the same folder.
        /// </summary>
        private string DllFile { get; set; }

        /// <summary>
        /// The assemblies loaded into the current domain, by their content, so that each is loaded
        /// only once however often it is called.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Assembly> LoadedAssemblies = new ConcurrentDictionary<string, Assembly>();

        #endregion

        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as ExecuteFunctionBinder;

            var dllPath = binder.RDllPath;
            // The file is checked before the AppDomain is created, so a missing file never creates
            // a domain that needs unloading.
            if (!File.Exists(dllPath))
                 throw new ActivityException(AdvancedErrors.ActionFileNotFound, R.ErrorFileNotExist_f, dllPath);

            var type = binder.Type;
            var methodName = binder.RMethodName;
            var returnTypeStr = binder.RReturnType;
            var resultVariable = binder.ResultVariable;
            var resultStructure = binder.ResultStructure;
            var unloadDll = binder.UnloadDll;

            object callResult = null;

            Log(R.ActivityRunningExecuteDllFunctionExecute, methodName, dllPath);

            // A fresh domain with a unique name is created for each call and unloaded in the outer
            // finally, whatever path is taken.
            var appDomain = AppDomain.CreateDomain(Guid.NewGuid().ToString());
            try
            {
                ExecuteFunction executeFunctionInstance =
                    (ExecuteFunction)appDomain.CreateInstanceAndUnwrap("AutoMate.Plugins.Advanced.Execute", "AutoMate.Plugins.Advanced.Execute.ExecuteFunction");

                // A non-empty type name marks a managed assembly; an empty one sends the call to
                // the native path.
                if (!string.IsNullOrEmpty(type))
                {
                    Log(R.InfoManagedDLL);
                    //Check first if arguments are all primitive types, so that we can use executeManagedDLLFunction
                    if (IsPrimitiveReturnAndArgumentTypes(returnTypeStr, args.Parameters))
                    {
                        var argsObjectList = new List<object>();

                        foreach (Data.Argument arg in binder.ArgumentList)
                        {
                            var argType = ExpandAutoMateString(arg.ArgType);
                            var argValue = ExpandAutoMateString(arg.ArgValue);

                            argsObjectList.Add(Actions.Utilities.CreateObject(argType, argValue));
                        }

                        callResult = executeFunctionInstance.ExecuteManagedDLLFunction(dllPath, methodName, type, argsObjectList.ToArray());                        
                    }
                    else
                    {
                        Assembly assembly = null;
                        try
                        {
                            // DllFile must be set before the handler is attached, because
                            // dependency lookups made while loading read it.
                            DllFile = dllPath;

                            // Add the event handler for handling AssemblyResolve event; it is
                            // removed when the step ends.
                            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                            // Loading from bytes does not keep the DLL file open, but the assembly
                            // stays in the current domain, not in the one that gets unloaded, so
                            // the same content is loaded only once.
                            assembly = LoadAssembly(dllPath);

                            if (assembly != null)
                            {
                                var t = assembly.GetType(type);

                                if (t == null)
                                    throw new ActivityException(AdvancedErrors.TypeNotFound, R.ErrorTypeNotFound_f, type);

                                // GetMethod by name alone throws when the method is overloaded,
                                // and that surfaces as ExecuteDLLFailed.
                                MethodInfo method = t.GetMethod(methodName);

                                if (method == null)
                                    throw new ActivityException(AdvancedErrors.MethodNotFound, R.ErrorMethodNotFound_f, methodName);

                                var argsObjectList = new List<object>();
                                foreach (Data.Argument arg in binder.ArgumentList)
                                {
                                    var argType = ExpandAutoMateString(arg.ArgType);
                                    var argValue = ExpandAutoMateString(arg.ArgValue);

                                    // Primitive types: String, Boolean, Char, Byte, Int16,
                                    // UInt16, Int32, UInt32, Int64, UInt64, Single, Double, Decimal
                                    if (Actions.Utilities.IsPrimitiveType(argType))
                                    {
                                        argsObjectList.Add(Actions.Utilities.CreateObject(argType, argValue));
                                    }
                                    // Primitive Arrays: from String[] to Decimal[]
                                    else if (Actions.Utilities.IsArrayType(argType))
                                    {
                                      //Note that the variation amongst various array types can be large.
                                      // hence, instead of writing code for all these in a brute force manner it has been decided to use functions provided by .net
                                      // obtain a Type which can stand for T[], give a string of name of primitive type because of which we can
                                      // create an object of that type, then create this array type.

                                      // return null, if something fails
                                      System.Type arrType = Actions.Utilities.CreateArrayType(argType);
                                      Array arrayValue = GetArray(arrType, argValue);
                                      if (arrayValue != null) argsObjectList.Add(arrayValue);
                                    }
                                    else
                                    {
                                        // we will create an object, whose type is the given assembly type
                                        // then, we will set the object properties using value in our own
                                        // structured argument.
                                        bool isArrayType = argType.Contains("[");
                                       
                                        if (!isArrayType)
                                        {
                                            //Verify if this object type exists in binded dll
                                            object argObject = GetObjectFromAssembly(assembly, argType);

                                            if (argObject != null)
                                            {
                                                var argObjectType = argObject.GetType();

                                                //Complex argument being related to an Enumeration type
                                                if (argObjectType.IsEnum)
                                                {
                                                    // Enum names are parsed without regard to case.
                                                    argsObjectList.Add(Enum.Parse(argObjectType, argValue, ignoreCase: true));
                                                }
                                                //Complex argument being related to an Collection type
                                                //eg. DataTable, Arraylist
                                                else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(argObjectType))
                                                {
                                                    System.Type[] listTypeParams;
                                                    // Check if the return type is an Array 
                                                    if (argObjectType.IsArray)
                                                    {
                                                        System.Type elementType = argObjectType.GetElementType();

                                                        if (elementType != null && ActivityRuntime.IsPrimitive(elementType))
                                                        {
                                                            Array elementArray = GetArray(elementType, argValue);
                                                            if (elementArray != null) argsObjectList.Add(elementArray);
                                                        }
                                                    }
                                                    // we will check if this list is primitive type.
                                                    // if it is primitive type, we decode argValue as a csv and
                                                    // then convert each element to the primitive collection item
                                                    // which the input collection was instantiated with.
                                                    else if ((listTypeParams = argObjectType.GetGenericArguments()) != null &&
                                                        listTypeParams.Length == 1 && ActivityRuntime.IsPrimitive(listTypeParams[0]))
                                                    {
                                                        Array arrayValue = GetArray(listTypeParams[0], argValue);
                                                        if (arrayValue != null) argsObjectList.Add(arrayValue);
                                                    }
                                                }
                                                else
                                                {
                                                    object argValueObject = UpdateObjectFromStructure(argObject, argValue, assembly);
                                                    argsObjectList.Add(argValueObject);
                                                }
                                            }
                                        }                                        
                                        else
                                        {
                                            //For Array of complex objects in the binded assembly
                                            var trimmedType = argType.Substring(0, argType.IndexOf('['));
                                            object argObject = GetObjectFromAssembly(assembly, trimmedType);

                                            if (argObject != null)
                                            {
                                                System.Type argObjectType = argObject.GetType();

                                                if (argObjectType.IsEnum)
                                                {
                                                    var enumSource = GetVariableValueObject(argValue) as Array;
                                                    if (enumSource != null)
                                                    {
                                                        // Workflow arrays are read from index 1, so an upper
                                                        // bound of 3 gives 3 elements, taken from source
                                                        // indexes 1 to 3 and stored at 0 to 2.
                                                        int enumBound = enumSource.GetUpperBound(0);
                                                        Array enumArray = Array.CreateInstance(argObjectType, enumBound);

                                                        for (int k = 1; k <= enumBound; k++)
                                                            enumArray.SetValue(Enum.Parse(argObjectType, enumSource.GetValue(k).ToString()), k - 1);

                                                        argsObjectList.Add(enumArray);
                                                    }
                                                }
                                                else
                                                {
                                                    int uBound = GetArrayUpperBound(argValue, 0);

                                                    Array objArray = Array.CreateInstance(argObjectType, uBound);

                                                    for (int k = 0; k < uBound; k++)
                                                    {
                                                        //Creating and setting up values for each complex object in the given sub-array
                                                        var argValueObject = GetObjectFromAssembly(assembly, argObject.GetType().FullName);
                                                        argValueObject = UpdateObjectFromStructure(argValueObject, string.Format("{0}({1})", argValue, k), assembly);
                                                        objArray.SetValue(argValueObject, k);
                                                    }

                                                    argsObjectList.Add(objArray);
                                                }
                                            }
                                        }
                                    }
                                }

                                // A public parameterless constructor is required, even for a
                                // static method.
                                var typeObj = Activator.CreateInstance(t);

                                callResult = method.Invoke(typeObj, argsObjectList.ToArray());
                            }
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            assembly = null;
                        }
                    }                                        
                }
                else
                {
                    Log(R.InfoUnmanagedDLL);
                    //Prepare arguments list
                    var argsObjectList = new List<object>();
                    var argsTypeList = new List<System.Type>();
                    foreach (Data.Argument arg in binder.ArgumentList)
                    {
                        var argType = ExpandAutoMateString(arg.ArgType);
                        var argValue = ExpandAutoMateString(arg.ArgValue);
                        argsObjectList.Add(Actions.Utilities.CreateObject(argType, argValue));
                        argsTypeList.Add(Actions.Utilities.CreateType(argType));
                    }

                    // Call executable dll functions outside of main AppDomain
                    // to enable proper function unload from memory and
                    // be able to remove (delete, move)dll file if needed right after plugin starts.
                    callResult = executeFunctionInstance.ExecuteUnmanagedDLLFunction(dllPath, methodName, argsObjectList.ToArray(), argsTypeList.ToArray(), Actions.Utilities.CreateType(returnTypeStr), unloadDll);
                }

                // The result is returned by value across the domain boundary or from reflection,
                // and Void or null results leave the variables untouched.
                if (callResult != null && !returnTypeStr.Equals("Void", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(resultVariable))
                    {
                        UpdateVariable(resultVariable, callResult.ToString());
                    }

                    if (!string.IsNullOrEmpty(resultStructure))
                    {
                        CreateReturnObject(resultStructure, callResult);
                    }
                }
            }
            catch (AutoMateException aex)
            {
                // Activity errors go through unchanged; other failures are reported with the inner
                // message when there is one, which unwraps reflection invocation faults.
                throw aex;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    throw new ActivityException(AdvancedErrors.ExecuteDLLFailed, R.ErrorExecuteDLLFailed_f, e.InnerException.Message);
                }
                else
                {
                    throw new ActivityException(AdvancedErrors.ExecuteDLLFailed, R.ErrorExecuteDLLFailed_f, e.Message);
                }
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                AppDomain.Unload(appDomain);
            }
        }

        /// <summary>
        /// Checks if the return type and arguments type are all primitive types.
        /// This is necessary to determine if we will use ExecuteFunction.ExecuteManagedDLLFunction or not.
        /// </summary>
        /// <param name="returnType"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        private bool IsPrimitiveReturnAndArgumentTypes(string returnType, AmlParam p)
        {
            // A return type of Void counts as primitive for this check.
            if (!Actions.Utilities.IsPrimitiveType(returnType) && !returnType.Equals ("Void", StringComparison.InvariantCultureIgnoreCase))
                return false;

            // Arguments are read from the raw parameters here, but from binder.ArgumentList during
            // execution; both must list the same entries.
            var args = p.GetObjects<Data.Argument>();

            foreach (Data.Argument arg in args)
            {
                var argType = ExpandAutoMateString(arg.ArgType);

                if (!Actions.Utilities.IsPrimitiveType(argType))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Handler for AssemblyResolve event. Use to load assembly saved with Dll.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            //First check in the original Dll
            if (args != null && !string.IsNullOrEmpty(args.Name))
            {
                var path = System.IO.Path.GetDirectoryName(DllFile);

                // Only the simple name before the first comma is used, so version and culture are
                // ignored when matching.
                var nameParts = args.Name.Split(',');

                if (nameParts != null && nameParts.Length > 0)
                {
                    var assemblyFile = $"{path}{System.IO.Path.DirectorySeparatorChar}{nameParts[0]}.dll";

                    // Only dependencies sitting next to the loaded DLL are resolved; returning
                    // null lets the normal lookup continue.
                    if (File.Exists(assemblyFile))
                        return LoadAssembly(assemblyFile);
                }                                
            }

            return null;
        }

        /// <summary>
        /// Loads a DLL from its bytes, or returns the assembly already loaded with the same bytes.
        /// </summary>
        private static Assembly LoadAssembly(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (var sha = SHA256.Create())
                return LoadedAssemblies.GetOrAdd(Convert.ToBase64String(sha.ComputeHash(bytes)), key => Assembly.Load(bytes));
        }
    }
}
