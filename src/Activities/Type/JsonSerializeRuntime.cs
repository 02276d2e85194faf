/*
 * Builds a JSON string from a record structure held in the step's session variables and writes it
 * to an output variable. ExecuteStep resolves the record type, either from the type recorded for
 * the structure or from a named type after pulling the action's "amtype" sessions into the step
 * session. It then creates one instance, or one per element when the structure is an array.
 * UpdateObjectFromStructure fills each instance from variables named "structure.Property" or
 * "structure(i).Property", recursing into nested records and record arrays and calling GetArray
 * for arrays of simple values. The result is serialized, optionally indented by FormatJsonString,
 * and stored.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;
    using System.Web.Script.Serialization;
    using Actions = AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Activities.Type;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Advanced.Core;
    using AutoMate.Plugins.Runtime;
    using R = AutoMate.Resources.Plugins.Advanced.R;

    /// <summary>
    /// Runtime for JSON Serialize activity
    /// </summary>
    [ActivityRuntime(Executes = typeof(JsonSerializeActivity))]
    public class JsonSerializeRuntime : ActivityRuntime
    {
        /// <summary>
        /// Executes the step.
        /// </summary>
        /// <param name="args">The <see cref="AutoMate.Plugins.Runtime.ExecuteArgs"/> instance containing the event data.</param>
        protected override void ExecuteStep(AutoMate.Plugins.Runtime.ExecuteArgs args)
        {
            // The binder supplies the resolved inputs: JsonString names the variable that receives
            // the text, RResultStructure names the source structure, and the type name, length
            // limit and formatting flag steer the steps below.
            JsonSerializeBinder binder = args.Binder as JsonSerializeBinder;
            string jsonString = binder.JsonString;
            string resultStructure = binder.RResultStructure;
            // MaxJsonLength caps the serialized text; longer output makes Serialize throw
            // InvalidOperationException, which the general catch turns into an activity error.
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = binder.RMaxLength };
            Log(R.ActivityRunningTypeSerializeJson, resultStructure);
            try
            {
                string typeName;
                AutoMateType jsonType;
                // With no type name, the type comes from the structure itself: its session entry
                // is read as a JsonType, and the name of its DerivedType becomes the session key
                // for the type definition.
                if (string.IsNullOrEmpty(binder.TypeName))
                {
                    if (ContainsSession(resultStructure))
                    {
                        JsonType type = GetSession(resultStructure) as JsonType;
                        typeName = type.DerivedType.ToString();
                    }
                    else
                        throw new AutoMate.Plugins.ActivityException(Actions.AdvancedErrors.ObjectNotExistFailed, string.Format(R.ObjNotExist, resultStructure));
                }
                else
                {
                    // A named type may be defined elsewhere in the action, so every "amtype"
                    // session is made visible here before the lookup below; keys already in the
                    // step session keep their existing entries.
                    typeName = binder.RTypeName;
                    // Add all amtypes to the actionsession
                    Dictionary<string, IDisposable> jsonTypes = GetSessionsOfAction("amtype");
                    foreach (KeyValuePair<string, IDisposable> item in jsonTypes)
                    {
                        if (!ContainsSession(item.Key))
                            AddSession(item.Key, item.Value, false);
                    }
                }
                // Both branches end with a session key; a missing key is reported as an undefined
                // type before any cast is attempted.
                if (!ContainsSession(typeName))
                    throw new AutoMate.Plugins.ActivityException(Actions.AdvancedErrors.ObjectNotExistFailed, string.Format(R.ErrorTypeNotDefine_f, typeName));
                jsonType = GetSession(typeName) as AutoMateType;
                // If the entry isn't an AutoMateType or has no generated CLR type, nothing is
                // serialized and the output variable is left untouched.
                if (jsonType != null && jsonType.DerivedType != null)
                {
                    // The upper bound of dimension 0 tells a single record from a record array: a
                    // bound of 3 reads "rec(0)" through "rec(2)" and emits a JSON array of three
                    // objects, while 0 emits one object read from "rec". Unlike nested record
                    // arrays, a top-level bound of 0 is not raised to one.
                    int upperBound = GetArrayUpperBound(resultStructure, 0);
                    string serializedText;
                    if (upperBound == 0)
                    {
                        // Not an array
                        object newObject = Activator.CreateInstance(jsonType.DerivedType);
                        object newObj = UpdateObjectFromStructure(newObject, resultStructure);
                        serializedText = serializer.Serialize(newObj);
                    }
                    else
                    {
                        // Is Array
                        ArrayList aObj = new ArrayList();
                        for (int i = 0; i < upperBound; i++)
                        {
                            object newObject = Activator.CreateInstance(jsonType.DerivedType);
                            object newObj = UpdateObjectFromStructure(newObject, string.Format("{0}({1})", resultStructure, i));
                            aObj.Add(newObj);
                        }
                        serializedText = serializer.Serialize(aObj);
                    }
                    // Formatting runs before the key rename, and the rename still matches because
                    // FormatJsonString puts its tab after the colon, leaving "type__": contiguous.
                    if (binder.FormattedText)
                        serializedText = FormatJsonString(serializedText);
                    // JavaScriptSerializer writes a property literally named "__type" as its own
                    // type-hint key, so the data type uses "type__" and the key is swapped back
                    // only after serializing and formatting, leaving values and other names alone.
                    serializedText = serializedText.Replace("\"type__\":", "\"__type\":");
                    UpdateVariable(jsonString, serializedText, false);
                }
            }
            catch (AutoMate.Plugins.AutoMateException) { throw; }
            catch (Exception ex)
            {
                // Any non-AutoMate exception, such as a failed constructor, value conversion or
                // length check, is rewrapped with its message under the DeserializeJsonFailed
                // code.
                throw new AutoMate.Plugins.ActivityException(Actions.AdvancedErrors.DeserializeJsonFailed, string.Format(R.ErrorJsonFailed_f, ex.Message));
            }
        }
        /// <summary>
        /// Formats a JSON string
        /// </summary>
        /// <param name="jsonString">JSON string</param>
        /// <returns>JSON string with tabs</returns>
        static string FormatJsonString(string jsonString)
        {
            // Indents compact JSON in one pass: escaping marks the character after a backslash,
            // quoting tracks whether the scan is inside a string literal, and numTabs holds the
            // current nesting depth.
            StringBuilder sb = new StringBuilder();
            bool escaping = false;
            bool quoting = false;
            int numTabs = 0;
            // For example {"a":1,"b":[2]} becomes six lines: {, then tab "a": tab 1 comma, then
            // tab "b": tab [, then two tabs 2, then tab ], then }.
            foreach (char c in jsonString)
            {
                // Checked first so that an escaped quote inside a string is copied without
                // toggling quoting.
                if (escaping)
                {
                    escaping = false;
                    sb.Append(c);
                }
                else if (c == '\\')
                {
                    escaping = true;
                    sb.Append(c);
                }
                else if (c == '\"')
                {
                    quoting = !quoting;
                    sb.Append(c);
                }
                else if (quoting)
                {
                    // Inside a string literal, commas, brackets and colons are copied unchanged,
                    // so values are never split across lines.
                    sb.Append(c);
                }
                else if (c == ',')
                {
                    sb.Append(c);
                    sb.Append("\r\n");
                    sb.Append('\t', numTabs);
                }
                else if (c == '[' || c == '{')
                {
                    // Opening a container starts a new line one level deeper. The closing branch
                    // steps back out before writing its bracket, so an empty {} becomes {, a line
                    // holding one tab, and }.
                    sb.Append(c);
                    sb.Append("\r\n");
                    sb.Append('\t', ++numTabs);
                }
                else if (c == ']' || c == '}')
                {
                    sb.Append("\r\n");
                    sb.Append('\t', --numTabs);
                    sb.Append(c);
                }
                else if (c == ':')
                {
                    // A tab after each colon separates a key from its value.
                    sb.Append(c);
                    sb.Append('\t');
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Updates the object from structure.
        /// </summary>
        /// <param name="returnObject">The return object.</param>
        /// <param name="structureName">Name of the structure.</param>
        /// <returns></returns>
        private object UpdateObjectFromStructure(object returnObject, string structureName)
        {
            // Anything that isn't a plain record (null, value types, strings, object itself and
            // collections) yields null rather than the argument, and callers store that null.
            Type objectType = returnObject?.GetType();
            if (objectType == null || objectType.IsValueType || objectType == typeof(string) || objectType == typeof(object) || typeof(IEnumerable).IsAssignableFrom(objectType))
                return (null);
            // Properties without a setter, such as computed ones, are left as they are.
            PropertyInfo[] properties = Array.FindAll(objectType.GetProperties(), p => p.CanWrite);
            foreach (PropertyInfo property in properties)
            {
                // Each member's value lives in a variable named by its path, such as "rec.Name" at
                // the top level or "rec(2).Name" for element 2 of a record array.
                string variablePath = structureName + "." + property.Name;
                // IsPrimitive decides which properties are read as single values; the rest are
                // treated as arrays or nested records.
                if (IsPrimitive(property.PropertyType))
                {
                    // A null value leaves the property at its constructed default.
                    object newValue = GetVariableValueObject(variablePath);
                    if (newValue != null)
                    {
                        // A value already of the property's type is stored directly. Otherwise its
                        // string form is used: enums are parsed ignoring case, and other types are
                        // built by Actions.Utilities.CreateObject from the type name. An empty
                        // string keeps the default.
                        if (property.PropertyType == newValue.GetType())
                            property.SetValue(returnObject, newValue);
                        else
                        {
                            string newValueString = ConvertResultObjectToString(newValue);
                            if (!string.IsNullOrEmpty(newValueString))
                            {
                                property.SetValue(returnObject, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, newValueString, true) :
                                    Actions.Utilities.CreateObject(property.PropertyType.Name, newValueString));
                            }
                        }
                    }
                }
                else if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
                {
                    // Array
                    if (property.PropertyType.IsArray)
                    {
                        // Only array-typed collections are filled here; any other enumerable
                        // property keeps whatever its constructor set.
                        if (IsPrimitive(property.PropertyType.GetElementType()))
                        {
                            // GetArray returns null when the variable doesn't exist, and the
                            // property then keeps its default.
                            Array aObj = GetArray(property.PropertyType, variablePath);
                            if (aObj != null)
                                property.SetValue(returnObject, aObj);
                        }
                        else
                        {
                            if (property.PropertyType.GetArrayRank() == 1)
                            {
                                int upperBound = GetArrayUpperBound(variablePath, 0);
                                // A bound of 0 still produces one element, so a record array is
                                // never empty and element 0 is read from "path(0)"; for elements
                                // of the object's own type, as in a tree, only where that
                                // structure holds a member, so the tree ends.
                                if (upperBound == 0 && (property.PropertyType.GetElementType() != objectType || Array.Exists(properties, p => VariableExists(string.Format("{0}(0).{1}", variablePath, p.Name)))))
                                    upperBound++;
                                // Each element is a fresh instance filled from "path(i)" at any
                                // depth, so a bound of 2 on "rec.Items" reads
                                // "rec.Items(0).Member" and "rec.Items(1).Member".
                                Type elementType = property.PropertyType.GetElementType();
                                Array a = Array.CreateInstance(elementType, upperBound);
                                for (int i = 0; i < upperBound; i++)
                                {
                                    object aObj = Activator.CreateInstance(elementType);
                                    aObj = UpdateObjectFromStructure(aObj, string.Format("{0}({1})", variablePath, i));
                                    a.SetValue(aObj, i);
                                }
                                // The array replaces the property value even when it has no
                                // elements, as happens when a self-typed tree ends.
                                property.SetValue(returnObject, a);
                            }
                        }
                    }
                }
                else
                {
                    // A nested record type needs a public parameterless constructor; without one,
                    // Activator throws and the step fails through the general catch. A record of
                    // the object's own type, as in a linked node, is read only where its structure
                    // holds a member, so the chain ends with null.
                    if (property.PropertyType == objectType && !Array.Exists(properties, p => VariableExists(variablePath + "." + p.Name)))
                        continue;
                    // The nested record's members are read one level deeper, from
                    // "path.Property.Member".
                    object newObj = Activator.CreateInstance(property.PropertyType);
                    newObj = UpdateObjectFromStructure(newObj, variablePath);
                    property.SetValue(returnObject, newObj);
                }
            }
            // The instance passed in is returned with its members set.
            return (returnObject);
        }
        /// <summary>
        /// Gets the array.
        /// </summary>
        /// <param name="arrayType">Type of the array.</param>
        /// <param name="variablePath">Name of the variable.</param>
        /// <returns></returns>
        Array GetArray(Type arrayType, string variablePath)
        {
            // Builds an array of simple values with one, two or three dimensions from variables
            // indexed as "path(i)", "path(i,j)" or "path(i,j,k)"; null means the variable doesn't
            // exist.
            Array retVal = null;
            if (VariableExists(variablePath))
            {
                Type elementType = arrayType.GetElementType();
                // A dimension count of 0 is treated as one dimension, so a variable without array
                // shape goes through the one-dimensional branch.
                int arrayDim = GetArrayDimensions(variablePath);
                if (arrayDim == 0)
                    arrayDim++;
                // The variable's shape must match the property's declared rank; for instance, a
                // two-dimensional variable feeding an int[] property fails with the
                // inputs-mismatch message.
                if (arrayDim != arrayType.GetArrayRank())
                    throw new AutoMate.Plugins.ActivityException(Actions.AdvancedErrors.DeserializeJsonFailed, string.Format(R.ErrorLoadedModelInputsMismatch, variablePath));
                if (arrayDim == 1)
                {
                    int upperBound = GetArrayUpperBound(variablePath, 0);
                    // As with record arrays, a bound of 0 still yields one element, read from
                    // "path(0)".
                    if (upperBound == 0)
                        upperBound++;
                    retVal = Array.CreateInstance(elementType, upperBound);
                    for (int i = 0; i < upperBound; i++)
                    {
                        string varValue = GetVariableValueString(string.Format("{0}({1})", variablePath, i));
                        // Blank or whitespace-only entries are skipped, leaving the element at its
                        // default (0, false or null).
                        if (!string.IsNullOrWhiteSpace(varValue))
                        {
                            // Strings are stored as read; other element types are converted by
                            // type name through Actions.Utilities.CreateObject.
                            if (elementType == typeof(string))
                                retVal.SetValue(varValue, i);
                            else
                                retVal.SetValue(Actions.Utilities.CreateObject(elementType.Name, varValue), i);
                        }
                    }
                }
                else if (arrayDim == 2)
                {
                    // Two- and three-dimensional bounds are used as returned, without the raise to
                    // one, so a bound of 0 makes an empty dimension; bounds of 2 and 3 read
                    // "path(0,0)" through "path(1,2)".
                    int upperBound1 = GetArrayUpperBound(variablePath, 0);
                    int upperBound2 = GetArrayUpperBound(variablePath, 1);
                    retVal = Array.CreateInstance(elementType, upperBound1, upperBound2);
                    for (int i = 0; i < upperBound1; i++)
                    {
                        for (int j = 0; j < upperBound2; j++)
                        {
                            string varValue = GetVariableValueString(string.Format("{0}({1},{2})", variablePath, i, j));
                            if (!string.IsNullOrWhiteSpace(varValue))
                            {
                                if (elementType == typeof(string))
                                    retVal.SetValue(varValue, i, j);
                                else
                                    retVal.SetValue(Actions.Utilities.CreateObject(elementType.Name, varValue), i, j);
                            }
                        }
                    }
                }
                else if (arrayDim == 3)
                {
                    // Same pattern with a third index, for example "path(1,0,2)" for element
                    // [1,0,2].
                    int upperBound1 = GetArrayUpperBound(variablePath, 0);
                    int upperBound2 = GetArrayUpperBound(variablePath, 1);
                    int upperBound3 = GetArrayUpperBound(variablePath, 2);
                    retVal = Array.CreateInstance(elementType, upperBound1, upperBound2, upperBound3);
                    for (int i = 0; i < upperBound1; i++)
                    {
                        for (int j = 0; j < upperBound2; j++)
                        {
                            for (int k = 0; k < upperBound3; k++)
                            {
                                string varValue = GetVariableValueString(string.Format("{0}({1},{2},{3})", variablePath, i, j, k));
                                if (!string.IsNullOrWhiteSpace(varValue))
                                {
                                    if (elementType == typeof(string))
                                        retVal.SetValue(varValue, i, j, k);
                                    else
                                        retVal.SetValue(Actions.Utilities.CreateObject(elementType.Name, varValue), i, j, k);
                                }
                            }
                        }
                    }
                }
            }
            return (retVal);
        }
    }
}
