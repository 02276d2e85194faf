/*
 * Runs the JSON-deserialize activity. It parses a JSON string with JavaScriptSerializer, gets a
 * runtime .NET type that describes the data's shape, and writes each value into workflow variables
 * named after the result structure. When no type name is bound, GetAllTypes walks the parsed
 * dictionaries and collects a property list for each nested object. GetOrderedList then sorts
 * those lists so that referenced types come first, and BuildCustomType emits each one with
 * Reflection.Emit and stores it in the session. ExecuteStep then declares the members and calls
 * GetObjectPropertiesFromCustomType, which recurses through the type's properties and reads the
 * matching values out of the parsed data. The session is the shared state: a type must be
 * registered there before any type that references it is built, and each nested object or
 * object-array element that is filled is also registered there as a JsonType.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.IO;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Threading;
    using System.Web.Script.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using AutoMate.Plugins.Advanced.Data;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Advanced.Core;
    using AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Activities.Type;
    using AutoMate.Plugins.Runtime;
    using AutoMate.Resources.Plugins.Advanced;
    using AutoMate.Plugins;

    /// <summary>
    /// Runtime for JsonDeserializeActivity; the attribute ties this class to that activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(JsonDeserializeActivity))]
    public class JsonDeserializeRuntime : ActivityRuntime
    {
        /// <summary>
        /// Reads the binder, parses the JSON, and gets the type from the session, either generated
        /// now or found by name, then fills the variables. Any exception thrown inside the try
        /// leaves as an ActivityException with the JsonDeserializeFailed code.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            JsonDeserializeBinder binder = args.Binder as JsonDeserializeBinder;
            string strJson = binder.JsonString;  
            string resultStructure = binder.RResultStructure;
            // MaxJsonLength caps the input length. The serializer rejects longer input with an
            // exception, which reaches the final catch.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = binder.RMaxLength };
            Log(R.ActivityRunningJsonDeserialize, resultStructure);
            try
            {
                // JavaScriptSerializer treats a "__type" key as a type hint, so it is renamed to
                // pass as an ordinary key. The replacement is plain text, so it also changes
                // matching text inside string values.
                strJson = strJson.Replace("__type", "type__");
                string customTypeName;
                AutoMateType derivedType;
                // DeserializeObject yields a Dictionary<string, object> for a JSON object and an
                // object[] for a JSON array; the FullName checks below test for the array case.
                dynamic dynObj = serializer.DeserializeObject(strJson);
                Dictionary<string, object> dictObjects = null;
                if (string.IsNullOrEmpty(binder.TypeName))
                {
                    // GetRandomFileName returns eight characters, a dot and three more, so the
                    // name has eleven characters once the dot is dropped.
                    customTypeName = Path.GetRandomFileName().Replace(".", string.Empty);                    
                    // For a root array, only the first element that is an object shapes the type;
                    // First throws if no element is an object, and that message comes out through
                    // the final catch. A root object is parsed again with Deserialize, which gives
                    // nested arrays as ArrayList rather than object[].
                    dictObjects = dynObj.GetType().FullName == "System.Object[]" ?
                                    (dynObj as IEnumerable).OfType<Dictionary<string, object>>().First() :
                                    serializer.Deserialize<Dictionary<string, object>>(strJson);
                    GenerateCustomType(dictObjects, customTypeName);
                }
                else
                {
                    customTypeName = binder.TypeName;
                    // With a named type and a root array, dictObjects stays null; only the object
                    // branch below uses it.
                    if (dynObj.GetType().FullName != "System.Object[]")
                    {
                        dictObjects = serializer.Deserialize<Dictionary<string, object>>(strJson);
                    }
                    // Sessions of the "amtype" action are copied in when they are not already
                    // present, so GetSession can find the named type and the types it references,
                    // both here and during the recursive fill.
                    var aSessions = GetSessionsOfAction("amtype");
                    foreach (var autoMateTypeSession in aSessions.Where(s => !ContainsSession(s.Key)))
                    {
                        AddSession(autoMateTypeSession.Key, autoMateTypeSession.Value, false);
                    }
                }

                // derivedType is null when no session has this name or the session is not an
                // AutoMateType. In that case no members are declared or filled, but the result
                // structure is still registered at the end with a null DerivedType.
                derivedType = GetSession(customTypeName) as AutoMateType;

                if (derivedType?.DerivedType != null)
                {
                    var keyValuePairs = new Dictionary<string, string>();
                    // In the array case each element is flattened under its own indexed prefix.
                    // For example, result "R" with three elements gives keys starting "R(0)",
                    // "R(1)" and "R(2)".
                    if (dynObj.GetType().FullName == "System.Object[]")
                    {
                        int index = 0;
                        foreach (dynamic n in dynObj)
                        {
                            Dictionary<string, string> elementArrays = DisplayDictionary(n, new Dictionary<string, string>(), $"{resultStructure}({index})");
                            // The merge groups by key and keeps the first value, so a key that an
                            // earlier element already produced is never overwritten.
                            keyValuePairs = keyValuePairs.Concat(elementArrays).GroupBy(d => d.Key).ToDictionary(d => d.Key, d => d.First().Value);
                            index++;
                        }
                        // index now holds the element count. It is passed to DeclareMembers with
                        // the merged pairs before any value is written, then reset to zero for the
                        // fill loop.
                        DeclareMembers(resultStructure, derivedType.DerivedType, index, 0, 0, keyValuePairs, true);
                        index = 0;
                        foreach (object n in dynObj)
                        {
                            string selObjName = $"{resultStructure}({index})";
                            // Each element is filled against the same derived type and registered
                            // as its own JsonType under its indexed name.
                            GetObjectPropertiesFromCustomType(selObjName, derivedType.DerivedType, n);
                            JsonType type = new JsonType { DerivedType = derivedType.DerivedType, ObjectName = selObjName };
                            AddSession(selObjName, type, true);
                            index++;
                        }
                    }
                    else
                    {
                        // For a root object, the members are declared from its flattened pairs and
                        // then filled from dynObj, which holds the same data as dictObjects.
                        keyValuePairs = DisplayDictionary(dictObjects, new Dictionary<string, string>(), resultStructure);
                        DeclareMembers(resultStructure, derivedType.DerivedType, 0, 0, 0, keyValuePairs, true);
                        GetObjectPropertiesFromCustomType(resultStructure, derivedType.DerivedType, dynObj);
                    }
                }
                // The result structure itself is registered last, after any element sessions.
                var instanceType = new JsonType { DerivedType = derivedType?.DerivedType, ObjectName = resultStructure };
                AddSession(resultStructure, instanceType, true);
            }
            catch (AutoMateException ex)
            {
                // AutoMateException messages that mention a session are passed on as they are; any
                // other becomes a generic decode error.
                if (ex.Message.Contains("Session"))
                    throw new ActivityException(AdvancedErrors.JsonDeserializeFailed, string.Format(R.ErrorJsonFailed_f, ex.Message));
                throw new ActivityException(AdvancedErrors.JsonDeserializeFailed, 
                    string.Format(R.ErrorJsonFailed_f, "Cannot decode Json string."));
            }
            catch (Exception ex)
            {
                // JavaScriptSerializer produces these messages for malformed JSON text.
                if (ex.Message.Contains("Invalid object passed in") || ex.Message.Contains("Invalid array passed in"))
                {
                    throw new ActivityException(AdvancedErrors.JsonDeserializeFailed, string.Format(R.ErrorJsonFailed_f, R.Invalidjsonstring));
                }
                // A KeyNotFoundException from a dictionary lookup, or a RuntimeBinderException
                // from dynamic access on null, arises when the JSON lacks a field the type expects
                // or holds null where an object is expected. Both are reported as an invalid JSON
                // string.
                if (ex.Message.Contains("The given key was not present in the dictionary.") ||
                    ex.Message.Contains("Cannot perform runtime binding on a null reference"))
                {
                    throw new ActivityException(AdvancedErrors.JsonDeserializeFailed, string.Format(R.ErrorJsonFailed_f, R.Invalidjsonstring));
                }

                // Any other failure keeps its own message.
                throw new ActivityException(AdvancedErrors.JsonDeserializeFailed, string.Format(R.ErrorJsonFailed_f, ex.Message));
            }
        }

        /// <summary>
        /// Walks the public properties of a generated type and copies values from the parsed data,
        /// read through dynamic indexing, into variables named structureName.Property. It recurses
        /// into nested generated types and registers each nested object as a JsonType session.
        /// </summary>
        private void GetObjectPropertiesFromCustomType(string structureName, Type typeTag, dynamic dictionary)
        {
            // Scalars, strings, object and collection types have no properties to walk, so
            // recursion stops there; a null type also stops it.
            if (typeTag == null || typeTag.IsValueType || typeTag == typeof(string) || typeTag == typeof(object)
                || typeof(IEnumerable).IsAssignableFrom(typeTag))
                return;

            // GetProperties returns only public properties; the accessor flags set in
            // BuildCustomType make the emitted properties public.
            var properties = typeTag.GetProperties();

            foreach (PropertyInfo prop in properties)
            {
                if (IsPrimitive(prop.PropertyType))
                {
                    string propName = prop.Name;
                    // A name with a space or apostrophe is wrapped in brackets in the variable
                    // name. For example, structure "R" and property "first name" give "R.[first
                    // name]"; the JSON lookup below still uses the unbracketed name.
                    if ((propName.Contains(" ") || propName.Contains("'")) && !propName.StartsWith("[") && !propName.EndsWith("]"))
                    {
                        propName = "[" + propName + "]";
                    }
                    string variableName = structureName + "." + propName;
                    // The Replace only changes names that contain "structureName."; otherwise the
                    // key is the property name itself.
                    string objectKey = prop.Name.Replace(structureName + ".", string.Empty);
                    var objValue = string.Empty;
                    try
                    {
                        // A missing key or a value that cannot be indexed leaves the value empty
                        // instead of failing. The flag passed to UpdateVariable is then false.
                        objValue = Convert.ToString(dictionary[objectKey]);
                    }
                    catch { }
                    UpdateVariable(variableName, objValue, false, !string.IsNullOrEmpty(objValue), false);
                }
                else if (Utilities.IsArrayType(prop.PropertyType.Name))
                {
                    // Each element of a scalar array gets its own variable, such as "R.tags(0)"
                    // and "R.tags(1)". Unlike the scalar case, a missing key here throws up to
                    // ExecuteStep.
                    string variableName = structureName + "." + prop.Name;
                    string objectKey = prop.Name.Replace(structureName + ".", string.Empty);

                    int index = 0;
                    foreach (dynamic p in dictionary[objectKey])
                    {
                        string scopedParam = string.Format("{0}({1})", variableName, index);

                        UpdateVariable(scopedParam, Convert.ToString(p));
                        index++;
                    }

                }
                else
                {
                    // Any other property is a generated type or an array of one. Everything from
                    // "[" on is cut, so "abc[]" is looked up as "abc", the session name the type
                    // was built under.
                    string propertyTypeName = prop.PropertyType.Name;
                    bool isArrayType = propertyTypeName.Contains("[");
                    if (isArrayType)
                        propertyTypeName = prop.PropertyType.Name.Substring(0, prop.PropertyType.Name.IndexOf('['));
                    var derivedType = GetSession(propertyTypeName) as AutoMateType;
                    if (derivedType?.DerivedType != null)
                    {
                        // This lookup uses prop.Name directly and has no guard, so a missing key
                        // throws.
                        dynamic val = dictionary[prop.Name];
                        if (!isArrayType)
                        {
                            // A single nested object is filled under the dotted path, then
                            // registered under that same path.
                            GetObjectPropertiesFromCustomType(structureName + "." + prop.Name, derivedType.DerivedType, val);
                            var type = new JsonType { DerivedType = derivedType.DerivedType, ObjectName = structureName + "." + prop.Name };
                            AddSession(structureName + "." + prop.Name, type, true);
                        }
                        else
                        {
                            int index = 0;
                            // Each element of an object array is filled and registered under an
                            // indexed path, such as "R.items(1)".
                            foreach (dynamic p in val)
                            {
                                string objKeyName = $"{structureName}.{prop.Name}({index})";
                                GetObjectPropertiesFromCustomType(objKeyName, derivedType.DerivedType, p);
                                var type = new JsonType { DerivedType = derivedType.DerivedType, ObjectName = objKeyName };
                                AddSession(objKeyName, type, true);
                                index++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Emits a public class with one private backing field and one get/set property per entry
        /// in a new dynamic assembly, and returns the created Type. Referenced custom types must
        /// already be in the session as AutoMateType entries, which is why GenerateCustomType
        /// builds types in dependency order.
        /// </summary>
        private Type BuildCustomType(string typeName, List<Property> propertyList)
        {
            // The GUID name gives every call its own assembly and module, so a type name reused
            // across builds does not clash inside one module.
            AssemblyName assemblyName = new AssemblyName()
            {
                Name = Guid.NewGuid().ToString(),
            };
            AssemblyBuilder assemblyBuilder =
                            Thread.GetDomain().DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);

            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("TempModule", "TempModule.dll");
            TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, TypeAttributes.Public);

            foreach (Property property in propertyList)
            {
                Type propertyType = null;
                // An empty Type string leaves the property type null.
                if (string.IsNullOrEmpty(property.Type))
                    propertyType = null;
                else if (Utilities.IsPrimitiveType(property.Type))
                    propertyType = Utilities.CreateType(property.Type);
                else if (Utilities.IsArrayType(property.Type))
                    propertyType = Utilities.CreateArrayType(property.Type);
                else
                {
                    // Any other Type string names a session type; a "[" suffix marks an array of
                    // it.
                    string objTypeName = property.Type;
                    int index = property.Type.IndexOf('[');
                    if (index != -1)
                        objTypeName = property.Type.Substring(0, index);
                    if (ContainsSession(objTypeName))
                    {
                        var type = GetSession(objTypeName) as AutoMateType;
                        if (type?.DerivedType != null)
                        {
                            if (index == -1)
                                propertyType = type.DerivedType;
                            else
                            {
                                // Assembly.GetType accepts the "Name[]" form and returns the array
                                // type of the type defined in that assembly.
                                propertyType = type.DerivedType.Assembly.GetType(type.DerivedType?.ToString() + "[]");
                            }
                        }
                    }
                    else
                    {
                        // A referenced type with no session is reported as not defined, and the
                        // message names the type being built.
                        throw new ActivityException(AdvancedErrors.JsonDeserializePropertyNotMatched,
                        string.Format(R.ErrorTypeNotDefine_f, typeName));
                    }
                }

                // The backing field is the property name with a leading underscore; for example,
                // property "id" is stored in "_id".
                FieldBuilder field = typeBuilder.DefineField("_" + property.Name, propertyType, FieldAttributes.Private);
                PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(property.Name, PropertyAttributes.None, propertyType, new Type[] { propertyType });
                // MethodAttributes access values are not independent flags: Family is 4 and
                // FamANDAssem is 2, so OR-ing them gives 6, the value of Public. The accessors,
                // and so the properties, are public.
                MethodAttributes getSetAttr = MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig;

                MethodBuilder getAccessor = typeBuilder.DefineMethod("get_" + property.Name, getSetAttr, propertyType, Type.EmptyTypes);
                ILGenerator getIl = getAccessor.GetILGenerator();

                // The getter loads this, reads the field and returns it.
                getIl.Emit(OpCodes.Ldarg_0);
                getIl.Emit(OpCodes.Ldfld, field);
                getIl.Emit(OpCodes.Ret);

                MethodBuilder setAccessor = typeBuilder.DefineMethod("set_" + property.Name, getSetAttr, null, new Type[] { propertyType });

                ILGenerator setIl = setAccessor.GetILGenerator();

                // The setter loads this and the incoming value, then stores the value into the
                // field.
                setIl.Emit(OpCodes.Ldarg_0);
                setIl.Emit(OpCodes.Ldarg_1);
                setIl.Emit(OpCodes.Stfld, field);
                setIl.Emit(OpCodes.Ret);

                propertyBuilder.SetGetMethod(getAccessor);
                propertyBuilder.SetSetMethod(setAccessor);
            }
            // Progress is set to 60 on every call, before the type is created.
            Progress = 60;
            return (typeBuilder.CreateType());
        }

        /// <summary>
        /// Builds the whole type tree for a parsed root object and registers the result in the
        /// session: nested types under random names and the root under customTypeName. Failures
        /// other than AutoMateException are wrapped as JsonDeserializeFailed.
        /// </summary>
        private void GenerateCustomType(Dictionary<string, object> dictObjects, string customTypeName)
        {
            try
            {
                // Each list is keyed by the JSON property name that held the object; the root's
                // list is keyed by customTypeName.
                var hashTypesProperties = GetAllTypes(dictObjects, new Dictionary<string, List<Property>>(), customTypeName);
                foreach (var pair in hashTypesProperties)
                {
                    List<Property> properties = pair.Value;
                    // GetAllTypes adds one entry per array element, and two for an array with one
                    // element or none, so a repeated name means an array. The repeats collapse
                    // into one property typed as the first entry's type plus "[]"; for example,
                    // two entries of type T become one "T[]".
                    var duplicates = properties.GroupBy(p => p.Name).Where(p => p.Count() > 1).Select(p => new { Name = p.Key, Count = p.Count() }).ToList();
                    foreach (var dupItem in duplicates)
                    {
                        Property firstProperty = properties.Find(x => x.Name == dupItem.Name);
                        Property arrayProperty = new Property() { Name = dupItem.Name, Type = firstProperty.Type + "[]" };
                        properties.RemoveAll(x => x.Name == dupItem.Name);
                        properties.Add(arrayProperty);
                    }
                }
                // The root is taken out so only nested types are sorted and renamed. It is built
                // last, under its own name, because it may reference any of the others.
                var rootClassProp = hashTypesProperties[customTypeName];
                hashTypesProperties.Remove(customTypeName);
                var orderedTypes = GetOrderedList(hashTypesProperties);
                Dictionary<string, string> typesRandomNames = new Dictionary<string, string>();
                // Each nested key gets one random name. FillRandomTypeNames then rewrites property
                // types to those names and keeps any "[]".
                foreach (var pair in orderedTypes)
                {
                    if (!typesRandomNames.ContainsKey(pair.Key))
                        typesRandomNames.Add(pair.Key, Path.GetRandomFileName().Replace(".", string.Empty));
                }
                foreach (var pair in orderedTypes)
                {
                    FillRandomTypeNames(pair.Value, typesRandomNames);
                }
                // Types are built in dependency order so BuildCustomType finds every referenced
                // type in the session. A key that already names a session is skipped.
                foreach (var pair in orderedTypes)
                {
                    if(!ContainsSession(pair.Key))
                    {
                        string typeName = pair.Key;
                        if (typesRandomNames.ContainsKey(typeName))
                            typeName = typesRandomNames[typeName];
                        AutoMateType type = new AutoMateType();
                        type.DerivedType = BuildCustomType(typeName, pair.Value);
                        AddSession(typeName, type, false);
                    }
                }
                // The root's property types are rewritten the same way before the root is built.
                FillRandomTypeNames(rootClassProp, typesRandomNames);
                AutoMateType derivedType = new AutoMateType() { DerivedType = BuildCustomType(customTypeName, rootClassProp) };
                AddSession(customTypeName, derivedType, false);

            }
            catch (AutoMateException ame)
            {
                throw ame;
            }
            catch (Exception ex)
            {
                throw new ActivityException(AdvancedErrors.JsonDeserializeFailed,
                   string.Format(R.ErrorJsonFailed_f, ex.Message));
            }

        }

        /// <summary>
        /// Recursively collects a list of Property entries for each JSON object and stores it in
        /// customTypes under the property name that held the object, or under customTypeName for
        /// the top call. A nested object adds an entry typed by its own key, a scalar adds its
        /// detected type, and an array adds one entry per element.
        /// </summary>
        private Dictionary<string, List<Property>> GetAllTypes(Dictionary<string, object> dictObjects, Dictionary<string, List<Property>> customTypes, string customTypeName)
        {
            List<Property> typeProperties = new List<Property>();
            foreach (var pair in dictObjects)
            {
                string propName = pair.Key;
                // A JSON object arrives as a Dictionary<string, object>; its key serves as both
                // the property name and the nested type name.
                Dictionary<string, object> expProp = (pair.Value) as Dictionary<string, object>;
                if (expProp != null)
                {
                    GetAllTypes(expProp, customTypes, propName);
                    typeProperties.Add(new Property() { Name = propName, Type = propName });
                }
                else
                {
                    // Arrays parsed through Deserialize arrive as ArrayList, while those taken
                    // from DeserializeObject's root array arrive as object[], so both forms are
                    // handled.
                    ArrayList ar = (pair.Value as ArrayList);
                    if (ar != null)
                    {
                        // A one-element array would otherwise give a single entry and look scalar.
                        // The second pass adds a duplicate, which GenerateCustomType collapses
                        // into an array.
                        var times = ar.Count == 1 ? 2 : 1;  //repeat one more time if the list objects count is one.
                        while (times-- > 0)
                        {
                            foreach (var item in ar)
                            {
                                Dictionary<string, object> arrayItem = item as Dictionary<string, object>;
                                if (arrayItem != null)
                                {
                                    GetAllTypes(arrayItem, customTypes, propName);
                                    typeProperties.Add(new Property() { Name = propName, Type = propName });
                                }
                                else
                                {
                                    var propType = Utilities.GetTypeOfObject(item);
                                    // An item that is neither a string nor of a detected type adds
                                    // nothing.
                                    if (item is string || propType != null)
                                    {
                                        typeProperties.Add(new Property() { Name = propName, Type = propType });
                                    }
                                }
                            }
                        }

                        // An empty array has no element to type. An empty type is registered under
                        // the key, and two entries make the property an array of that type.
                        if (ar.Count == 0)
                        {
                            if (!customTypes.ContainsKey(propName))
                                customTypes.Add(propName, new List<Property>());
                            typeProperties.Add(new Property() { Name = propName, Type = propName });
                            typeProperties.Add(new Property() { Name = propName, Type = propName });
                        }
                    }
                    else
                    {
                        // In the object[] form each element adds one entry, and an empty array
                        // adds no property at all.
                        Object[] arrObject = (pair.Value as Object[]);
                        if (arrObject != null)
                        {
                            string itemType = null;
                            foreach (var item in arrObject)
                            {
                                Dictionary<string, object> arrayItem = item as Dictionary<string, object>;
                                if (arrayItem != null)
                                {
                                    GetAllTypes(arrayItem, customTypes, propName);
                                    typeProperties.Add(new Property() { Name = propName, Type = propName });
                                }
                                else
                                {
                                    itemType = Utilities.GetTypeOfObject(item);
                                    if (item is string || itemType != null)
                                    {
                                        typeProperties.Add(new Property() { Name = propName, Type = itemType });
                                    }
                                }
                            }
                            // A single element is duplicated so it collapses into an array.
                            // itemType stays null when that element was an object, so the key name
                            // is used as the type.
                            if (arrObject.Length == 1)
                                typeProperties.Add(new Property() { Name = propName, Type = itemType ?? propName });
                        }
                        else
                        {
                            // A scalar is typed by its detected type, or as "String" when none is
                            // detected.
                            typeProperties.Add(new Property() { Name = propName, Type = (Utilities.GetTypeOfObject(pair.Value) ?? "String") });
                        }
                    }
                }
            }

            // The same key can recur when several objects or array elements sit under one property
            // name. The longer list wins and ties go to the latest; for example, lists of 2 then 3
            // keep the 3, and a later list of 1 still leaves the 3.
            if (!customTypes.ContainsKey(customTypeName))
            {
                customTypes.Add(customTypeName, typeProperties);
            }
            else if (typeProperties.Count >= customTypes[customTypeName].Count)
            {
                customTypes.Remove(customTypeName);
                customTypes.Add(customTypeName, typeProperties);
            }
            return customTypes;
        }

        /// <summary>
        /// Returns the same entries reordered so that each type follows the types its properties
        /// reference.
        /// </summary>
        private Dictionary<string, List<Property>> GetOrderedList(Dictionary<string, List<Property>> objectsDictionary)
        {
            Dictionary<string, List<Property>> orderedObjects = new Dictionary<string, List<Property>>();

            // Edges point only to types in this dictionary; primitive types and the removed root
            // add no edge, and duplicate edges are not added.
            Dictionary<string, List<string>> dependencyGraph = new Dictionary<string, List<string>>();
            foreach (KeyValuePair<string, List<Property>> pair in objectsDictionary)
            {
                if (!dependencyGraph.ContainsKey(pair.Key))
                    dependencyGraph.Add(pair.Key, new List<string>());
                foreach (var property in pair.Value)
                {
                    // Removing "[]" makes an array of a type count as a dependency on that type.
                    string type = property.Type.Replace("[]", string.Empty);
                    if (objectsDictionary.ContainsKey(type))
                    {
                        if (!dependencyGraph[pair.Key].Contains(type))
                            dependencyGraph[pair.Key].Add(type);
                    }
                }
            }
            // Example: A references B, and the keys are [A, B]. The pass checks B first, finds it
            // free, emits it and removes it from A's list; A is then free and is emitted too,
            // giving B, A.
            var arrKeys = dependencyGraph.Keys.ToList();

            List<string> orderedList = new List<string>();
            while (arrKeys.Count > 0)
            {
                // This is Kahn-style ordering: each pass emits the keys that have no remaining
                // dependencies and removes them from the lists of the other keys. Keys are scanned
                // from last to first, and arrKeys is a snapshot, so a key freed in this pass can
                // still be emitted later in the same pass. If the keys depend on each other in a
                // cycle, no count ever reaches zero and the step fails.
                for (int index = arrKeys.Count; index > 0; index--)
                {
                    if (dependencyGraph[arrKeys[index - 1]].Count == 0)
                    {
                        orderedList.Add(arrKeys[index - 1]);
                        dependencyGraph.Remove(arrKeys[index - 1]);
                        foreach (var key in dependencyGraph.Keys)
                        {
                            if (dependencyGraph[key].Contains(arrKeys[index - 1]))
                            {
                                dependencyGraph[key].Remove(arrKeys[index - 1]);
                            }
                        }
                    }
                }
                // A pass that removes no key means the remaining keys form a cycle. For example,
                // an object holding a key of its own name depends on itself.
                if (dependencyGraph.Count == arrKeys.Count)
                    throw new ActivityException(AdvancedErrors.JsonDeserializePropertyNotMatched, string.Format(R.ErrorTypeNotDefine_f, arrKeys[0]));
                arrKeys = dependencyGraph.Keys.ToList();
            }

            // The result is filled in emission order, and GenerateCustomType enumerates it in that
            // order.
            foreach (var key in orderedList)
            {
                orderedObjects.Add(key, objectsDictionary[key]);
            }
            return orderedObjects;
        }

        /// <summary>
        /// Rewrites property types in place on the shared Property objects, swapping each JSON key
        /// for its random name.
        /// </summary>
        private void FillRandomTypeNames(List<Property> properties, Dictionary<string, string> typesRandomNames)
        {
            foreach (Property property in properties)
            {
                // Primitive types are left alone. A non-primitive name with no mapping, such as
                // the root's, keeps its name, and "[]" is restored after the lookup.
                if (!Utilities.IsPrimitiveType(property.Type))
                {
                    string typeName = property.Type;
                    bool arrayType = false;
                    if (typeName.Contains("[]"))
                    {
                        typeName = typeName.Replace("[]", string.Empty);
                        arrayType = true;
                    }
                    if (typesRandomNames.ContainsKey(typeName))
                        typeName = typesRandomNames[typeName];
                    if (arrayType)
                        typeName += "[]";
                    property.Type = typeName;
                }
            }

        }

    }
}
