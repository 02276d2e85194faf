/*
 * Defines a new custom type at run time and stores it in the session under the name the user gave.
 * BuildCustomType emits a public class into a fresh dynamic assembly, with one private backing
 * field and one get/set property for each binder property. Property types come from primitive
 * names, array names, or custom types already stored in the session, optionally with a bracket
 * suffix. ExecuteStep wraps the built type in an AutoMateType and adds it with AddSession, setting
 * Progress to 30, 60 and 90 along the way.
 */
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.Type;
using AutoMate.Plugins.Advanced.Core;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Runtime;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.DefineActivity))]
    public class DefineRuntime : ActivityRuntime
    {

        /// <summary>
        /// Defining a type name that already exists is expected to show up as ArgumentException and
        /// is reported as TypeAlreadyExist; any other failure is reported as CreatingTypeFailed.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {

            DefineBinder binder = args.Binder as DefineBinder;
            string resultTypeName = binder.RCustomType;

            Log(R.ActivityRunningTypeDefine, resultTypeName);
            Progress = (30);

            try
            {
                AutoMateType st = new AutoMateType();
                // The type is fully built before AddSession runs, so a failure while building
                // leaves the session unchanged.
                st.DerivedType = BuildCustomType(args.Parameters, resultTypeName, binder);
                AddSession(resultTypeName, st, false);
            }
            catch (AutoMateException e)
            {
                // This type of exceptions are from business model, not Runtime. 
                // This type of exceptions are bubble extremely, because it should be handled 
                // by Runtime in a function whole(maybe across functions).
                throw e;
            }
            catch (ArgumentException) when (ContainsSession(resultTypeName))
            {
                // Because of the when filter, an ArgumentException counts as a duplicate only when
                // the name is already in the session; otherwise it falls through to the general
                // handler below.
                throw new ActivityException(AdvancedErrors.TypeAlreadyExist,
                            string.Format(R.ErrorTypeAlreadyExist_f, resultTypeName));
            }
            catch (Exception ex)
            {
                throw new ActivityException(AdvancedErrors.CreatingTypeFailed, string.Format(R.ErrorTypeFailed_f, ex.Message));
            }

            Progress = (90);
        }

        private System.Type BuildCustomType(AmlParam p, string typeName, DefineBinder binder)
        {
            System.Type retType = null;

            AssemblyName assemblyName = new AssemblyName();
            // A new GUID as the assembly name gives each call its own dynamic assembly, so
            // repeated definitions do not share a module or collide on a type name inside it.
            assemblyName.Name = Guid.NewGuid().ToString();
            AssemblyBuilder assemblyBuilder = Thread.GetDomain().DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("TempModule", "TempModule.dll");
            // The type name is used as given, and properties are added to this builder one by one
            // in PropertyList order.
            TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, TypeAttributes.Public);

            foreach (Property property in binder.PropertyList)
            {
                // Type and name both go through ExpandAutoMateString, so either may hold %...%
                // expressions that are expanded first.
                string propertyType = ExpandAutoMateString(property.Type);
                string propertyName = ExpandAutoMateString(property.Name);

                System.Type propertyMemberType = null;

                if (AutoMate.Plugins.Advanced.Actions.Utilities.IsPrimitiveType(propertyType))
                {
                    propertyMemberType = AutoMate.Plugins.Advanced.Actions.Utilities.CreateType(propertyType);
                }
                else if (AutoMate.Plugins.Advanced.Actions.Utilities.IsArrayType(propertyType))
                {
                    propertyMemberType = AutoMate.Plugins.Advanced.Actions.Utilities.CreateArrayType(propertyType);
                }
                else
                {
                    // For a custom type, everything from the first '[' onward is cut off to get
                    // the session key. For example, "Order[]" gives index 5 and the key "Order".
                    string propertyTypeBuffer = propertyType;
                    int index = propertyType.IndexOf('[');
                    if (index != -1)
                        propertyTypeBuffer = propertyType.Substring(0, index);

                    if (ContainsSession(propertyTypeBuffer))
                    {
                        AutoMateType type = GetSession(propertyTypeBuffer) as AutoMateType;
                        if (type != null && type.DerivedType != null)
                        {
                            // With no bracket the stored type is used. With a bracket, the name of
                            // its one-dimensional array type, such as "Order[]", is looked up in
                            // the assembly that holds the element type.
                            if (index == -1)
                                propertyMemberType = type.DerivedType;
                            else
                                propertyMemberType = type.DerivedType.Assembly.GetType(type.DerivedType + "[]");
                        }
                    }
                    if (propertyMemberType == null)
                    {
                        // The property's type is not defined, or its session holds no type.
                        throw new ActivityException(AdvancedErrors.TypeNotDefine,
                            string.Format(R.ErrorTypeNotDefine_f, propertyTypeBuffer));
                    }
                }

                //Create private field
                FieldBuilder fieldBuilder = typeBuilder.DefineField("_" + propertyName, propertyMemberType, FieldAttributes.Private);
                PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(propertyName, PropertyAttributes.None, propertyMemberType, new System.Type[] { propertyMemberType });
                // Family (4) combined with FamANDAssem (2) gives 6, which is the access value of
                // Public, so both accessors are public.
                MethodAttributes getSetAttr = MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig;
                MethodBuilder getAccessor = typeBuilder.DefineMethod("get_" + propertyName, getSetAttr, propertyMemberType, System.Type.EmptyTypes);
                ILGenerator getIl = getAccessor.GetILGenerator();
                // The getter loads this (argument 0), reads the backing field and returns its
                // value.
                getIl.Emit(OpCodes.Ldarg_0);
                getIl.Emit(OpCodes.Ldfld, fieldBuilder);
                getIl.Emit(OpCodes.Ret);
                MethodBuilder setAccessor = typeBuilder.DefineMethod("set_" + propertyName, getSetAttr, null, new System.Type[] { propertyMemberType });
                ILGenerator setIl = setAccessor.GetILGenerator();
                // The setter loads this and the incoming value (argument 1), stores the value in
                // the backing field and returns nothing.
                setIl.Emit(OpCodes.Ldarg_0);
                setIl.Emit(OpCodes.Ldarg_1);
                setIl.Emit(OpCodes.Stfld, fieldBuilder);
                setIl.Emit(OpCodes.Ret);
                propertyBuilder.SetGetMethod(getAccessor);
                propertyBuilder.SetSetMethod(setAccessor);
            }

            // CreateType finishes the type; after this call the builder can add no more members.
            retType = typeBuilder.CreateType();

            Progress = (60);
            return retType;
        }
    }
}
