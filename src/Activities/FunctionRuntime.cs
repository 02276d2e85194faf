using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace AutoMate.Plugins.Advanced.Runtime.Activities
{
    public abstract class FunctionRuntime : ActivityRuntime
    {
        /// <summary>
        /// Tries the exact type name first, then falls back to matching the short or full name of
        /// any type in the assembly. Returns null when no type matches; otherwise the type needs a
        /// parameterless constructor.
        /// </summary>
        protected object GetObjectFromAssembly(Assembly asm, string argType)
        {
            System.Type objType = asm.GetType(argType);
            if (objType == null)
            {
                foreach (System.Type t in asm.GetTypes())
                {
                    if (argType.Equals(t.Name) || argType.Equals(t.FullName))
                    {
                        objType = t;
                        break;
                    }
                }
            }
            return objType != null ? Activator.CreateInstance(objType) : null;
        }

        /// <summary>
        /// Create/Update structure adding all leaf elements of the returned object
        /// Arrays are created in a special way, using only the first element of the array
        /// This is required to preserve type information for the base types within type
        /// If we do not use the first element, serialization and deserialization on the
        /// client side fail to determine the appropriate type for the base type variables.
        /// The developer should always populate the first element of the array to preserve this information
        /// </summary>
        /// <param name="structureName"></param>
        /// <param name="returnObject"></param>
        private void UpdateStructureFromObject(string structureName, object returnObject)
        {
            // Null, plain object and collection values are skipped; collections are only written
            // through a parent property.
            System.Type t = returnObject?.GetType();
            if (t == null || t == typeof(object) || typeof(IEnumerable).IsAssignableFrom(t))
                return;

            if (ActivityRuntime.IsPrimitive(t))
                UpdateVariable(structureName, returnObject.ToString(), false);

            // Each property becomes a variable named like structure.Prop; elements of
            // non-primitive collections are named like structure.Prop(0), structure.Prop(1).
            foreach (PropertyInfo pInfo in t.GetProperties())
            {
                var obj = pInfo.GetValue(returnObject, null);
                if (obj == null)
                    continue;
                if (ActivityRuntime.IsPrimitive(pInfo.PropertyType))
                    UpdateVariable(structureName + "." + pInfo.Name, obj.ToString(), false);
                // process arrays and strings first
                else if (typeof(IEnumerable).IsAssignableFrom(pInfo.PropertyType))
                {
                    // Primitive arrays are copied as a whole; arrays of objects are expanded per
                    // element, and only when one-dimensional.
                    if (pInfo.PropertyType.IsArray && obj is Array)
                    {
                        var array = obj as Array;
                        // Only need to populate array's first element since we use that to create array variable
                        if (ActivityRuntime.IsPrimitive(array.GetType().GetElementType()))
                        {
                            CreateArrayFromObject(structureName + "." + pInfo.Name, array, false);
                        }
                        else if (array.Rank == 1)
                        {
                            int upper = array.GetUpperBound(0) + 1;
                            for (int i = 0; i < upper; i++)
                            {
                                var el = array.GetValue(i);
                                if (el != null)
                                    this.UpdateStructureFromObject(string.Format("{0}.{1}({2})", structureName, pInfo.Name, i), el);
                            }
                        }
                    }
                    else
                    {
                        var gType = obj.GetType().GetGenericArguments();
                        // Only generic collections with exactly one element type are handled, and
                        // nested collections or object elements are skipped.
                        if (gType == null || gType.Length != 1 || gType[0] == typeof(object) || typeof(IEnumerable).IsAssignableFrom(gType[0]))
                            continue;
                        if (gType != null && gType.Length == 1 && ActivityRuntime.IsPrimitive(gType[0]))
                        {
                            // The sequence is enumerated once to count and again to copy, so it
                            // must return the same items both times.
                            var count = (obj as IEnumerable).Cast<object>().ToArray().Length;
                            Array ary = Array.CreateInstance(gType[0], count);
                            var i = 0;
                            foreach (var el in obj as IEnumerable)
                            {
                                ary.SetValue(el, i++);
                            }
                            CreateArrayFromObject(structureName + "." + pInfo.Name, ary, false);
                        }
                        else
                        {
                            int i = 0;
                            foreach (var el in obj as IEnumerable)
                            {
                                this.UpdateStructureFromObject(string.Format("{0}.{1}({2})", structureName, pInfo.Name, i++), el);
                            }
                        }
                    }
                }
                else
                {
                    this.UpdateStructureFromObject(structureName + "." + pInfo.Name, obj);
                }
            }
        }

        /// <summary>
        /// Update the target object by inspecting the variable structure/automatevariables
        /// Array UpperBounds are retrieved from the automatevariables and used to create appropriate sized arrays
        /// Base types and strings will unbox automate values and assign to the target object
        /// </summary>
        /// <param name="returnObject"></param>
        /// <param name="structureName"></param>
        /// <param name="asm"></param>
        /// <returns></returns>
        protected object UpdateObjectFromStructure(object returnObject, string structureName, Assembly asm)
        {
            System.Type t = returnObject?.GetType();
            // Only reference types that are not strings or collections are filled in; anything
            // else yields null instead of the object.
            if (t == null || t == typeof(object) || typeof(IEnumerable).IsAssignableFrom(t) || t == typeof(string) || t.IsValueType)
                return null;

            // Properties without a setter, such as computed ones, are left as they are.
            foreach (PropertyInfo pInfo in t.GetProperties().Where(p => p.CanWrite))
            {
                if (ActivityRuntime.IsPrimitive(pInfo.PropertyType))
                {
                    string val = GetVariableValueString(structureName + "." + pInfo.Name);
                    // An empty or missing variable leaves the property at its current value.
                    if (!String.IsNullOrEmpty(val))
                    {
                        if (pInfo.PropertyType == typeof(string))
                            pInfo.SetValue(returnObject, val, null);
                        else if (pInfo.PropertyType.IsEnum)
                            pInfo.SetValue(returnObject, Enum.Parse(pInfo.PropertyType, val, true), null);
                        else
                            pInfo.SetValue(returnObject, Actions.Utilities.CreateObject(pInfo.PropertyType.Name, val), null);
                    }
                }
                else if (typeof(IEnumerable).IsAssignableFrom(pInfo.PropertyType))
                {
                    if (pInfo.PropertyType.IsArray)
                    {
                        if (ActivityRuntime.IsPrimitive(pInfo.PropertyType.GetElementType()))
                        {
                            Array ary = GetArray(pInfo.PropertyType, structureName + "." + pInfo.Name);
                            pInfo.SetValue(returnObject, ary, null);
                        }
                        else if (pInfo.PropertyType.GetArrayRank() == 1)
                        {
                            // Multi-dimensional arrays not supported
                            int upper = this.GetArrayUpperBound(structureName + "." + pInfo.Name, 0);
                            // The element count comes from the variable's upper bound; zero leaves
                            // the property untouched.
                            if (upper > 0)
                            {
                                Array returnArray = Array.CreateInstance(pInfo.PropertyType.GetElementType(), upper);
                                for (int j = 0; j < upper; j++)
                                {
                                    // Each element is created fresh from the assembly and then
                                    // filled from its own indexed path such as structure.Prop(2).
                                    object element = GetObjectFromAssembly(asm, pInfo.PropertyType.GetElementType().FullName);
                                    element = this.UpdateObjectFromStructure(element, string.Format("{0}.{1}({2})", structureName, pInfo.Name, j), asm);
                                    returnArray.SetValue(element, j);
                                }
                                pInfo.SetValue(returnObject, returnArray, null);
                            }
                        }
                    }
                    else
                    {
                        // A property typed as System.Array is read through GetArray's untyped
                        // branch, which drops the leading slot.
                        if (pInfo.PropertyType.Name == "Array")
                        {
                            // Array passed in as object type
                            Array ary = GetArray(pInfo.PropertyType, structureName + "." + pInfo.Name);
                            if (ary != null)
                                pInfo.SetValue(returnObject, ary, null);
                        }
                        else
                        {
                            var gType = pInfo.PropertyType.GetGenericArguments();
                            if (gType != null && gType.Length == 1 && ActivityRuntime.IsPrimitive(gType[0]))
                            {
                                // Only list types that can be constructed and implement IList are
                                // filled; others stay unset.
                                IList list = pInfo.PropertyType.IsAbstract ? null : Activator.CreateInstance(pInfo.PropertyType) as IList;
                                Array ary = GetArray(pInfo.PropertyType, structureName + "." + pInfo.Name);
                                if (list != null && ary != null)
                                {
                                    foreach (var el in ary)
                                        list.Add(el);
                                    pInfo.SetValue(returnObject, list, null);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Nested objects are rebuilt recursively; if the type cannot be found, null is
                    // assigned.
                    object returnChild = GetObjectFromAssembly(asm, pInfo.PropertyType.FullName);
                    returnChild = this.UpdateObjectFromStructure(returnChild, structureName + "." + pInfo.Name, asm);
                    pInfo.SetValue(returnObject, returnChild, null);
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Leaf element of the Serialized object within the variable name is mapped to its upper bounds for array elements
        /// Function will evaluate underlying n-dimensional array from returnObject[n][n][n][n]....
        /// and document upperBounds within array for each dimension, i.e. return.data(15) and return.data(8,14,3,2,4),
        /// so that we can descend single array element avoiding scale and human error.
        /// It is required to do so because the serialized array may come back as a single element, but retain full variable name
        /// in the javascript. In such case, a mismatch between the number of dimensions we have for a leaf array in javascript
        /// vs AutoMate variables can result in index out of bounds exceptions at the lower layers.
        /// </summary>
        /// <param name="resultStructure"></param>
        /// <param name="returnObject"></param>
        /// <param name="arrayProps"></param>
        protected void UpdateDictionaryFromObject(string resultStructure, object returnObject, Dictionary<string, string> arrayProps)
        {
            System.Type t = returnObject?.GetType();
            // Walks the same paths as UpdateStructureFromObject but only records array sizes into
            // arrayProps, keyed by path.
            if (t == null || t == typeof(object) || typeof(IEnumerable).IsAssignableFrom(t) || t == typeof(string) || t.IsValueType)
                return;

            foreach (PropertyInfo pInfo in t.GetProperties())
            {
                if (ActivityRuntime.IsPrimitive(pInfo.PropertyType))
                {
                    continue;
                }
                else if (typeof(IEnumerable).IsAssignableFrom(pInfo.PropertyType))
                {
                    IEnumerable sequence = pInfo.GetValue(returnObject, null) as IEnumerable;
                    if (sequence == null)
                        continue;
                    if (sequence is Array)
                    {
                        var array = sequence as Array;
                        // Only need to populate array's first element since we use that to create array variable
                        if (ActivityRuntime.IsPrimitive(sequence.GetType().GetElementType()))
                            UpdateDictionaryFromArray(array, resultStructure + "." + pInfo.Name, arrayProps);
                        else if (array.Rank == 1)
                        {
                            // Records the size of an array of objects before descending into each
                            // element, so nested arrays get their own keys such as
                            // path.Prop(0).Inner.
                            UpdateDictionaryFromArray(array, resultStructure + "." + pInfo.Name, arrayProps);
                            int upper = array.GetUpperBound(0) + 1;
                            for (int i = 0; i < upper; i++)
                            {
                                var el = array.GetValue(i);
                                if (el != null)
                                    this.UpdateDictionaryFromObject(string.Format("{0}.{1}({2})", resultStructure, pInfo.Name, i), el, arrayProps);
                            }
                        }
                    }
                    else
                    {
                        var gType = sequence.GetType().GetGenericArguments();
                        if (gType == null || gType.Length != 1 || gType[0] == typeof(object) || typeof(IEnumerable).IsAssignableFrom(gType[0]))
                            continue;
                        if (ActivityRuntime.IsPrimitive(gType[0]))
                            UpdateDictionaryFromArray(sequence.Cast<object>().ToArray(), resultStructure + "." + pInfo.Name, arrayProps);
                        else
                        {
                            int i = 0;
                            foreach (var el in sequence)
                                this.UpdateDictionaryFromObject(string.Format("{0}.{1}({2})", resultStructure, pInfo.Name, i++), el, arrayProps);
                        }
                    }
                }
                else
                {
                    var obj = pInfo.GetValue(returnObject, null);
                    if (obj != null)
                        this.UpdateDictionaryFromObject(resultStructure + "." + pInfo.Name, obj, arrayProps);
                }
            }
        }

        /// <summary>
        /// Determine or update upper bounds for array in dictionary
        /// Used to create member arrays with appropriate sizes
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayPath"></param>
        /// <param name="dict"></param>
        public void UpdateDictionaryFromArray(Array array, string arrayPath, Dictionary<string, string> dict)
        {
            // The size is written as text in parentheses, e.g. a 3 by 4 array gives "(3,4)".
            // Arrays of rank above 3 leave it empty and never replace an entry.
            if (array != null)
            {
                // Upperbound is the length of an array
                string newDimString = string.Empty;
                if (array.Rank == 1)
                {
                    newDimString = $"({array.GetUpperBound(0) + 1})";
                }
                else if (array.Rank == 2)
                {
                    newDimString = $"({array.GetUpperBound(0) + 1},{array.GetUpperBound(1) + 1})";
                }
                else if (array.Rank == 3)
                {
                    newDimString = $"({array.GetUpperBound(0) + 1},{array.GetUpperBound(1) + 1},{array.GetUpperBound(2) + 1})";
                }
                string oldDimString;
                dict.TryGetValue(arrayPath, out oldDimString);
                // The entry keeps the larger size in each dimension, so "(10)" replaces "(9)", and
                // equal sizes leave the entry as it is.
                newDimString = LargerSize(newDimString, oldDimString);
                if (newDimString != oldDimString)
                {
                    if (dict.ContainsKey(arrayPath)) dict.Remove(arrayPath);
                    dict.Add(arrayPath, newDimString);
                }
            }
        }

        // The larger of two sizes such as "(9)" and "(10)", as numbers in each dimension. Other
        // text, such as a default value, keeps the one that sorts last.
        internal static string LargerSize(string size, string oldSize)
        {
            if (oldSize == null)
                return size;
            string[] parts = size.Trim('(', ')').Split(','), oldParts = oldSize.Trim('(', ')').Split(',');
            int number;
            if (parts.Length != oldParts.Length || !parts.Concat(oldParts).All(p => int.TryParse(p, out number)))
                return string.Compare(size, oldSize) > 0 ? size : oldSize;
            return "(" + string.Join(",", parts.Zip(oldParts, (p, o) => Math.Max(int.Parse(p), int.Parse(o)))) + ")";
        }

        protected Array GetArray(System.Type arrayType, string arrayPath)
        {
            // A missing variable yields null rather than an empty array.
            if (!VariableExists(arrayPath))
                return null;
            Array ary = (Array)GetVariableValueObject(arrayPath);
            if (arrayType.Name == "Array")
            {
                // Array passed in as untyped object
                // Dimensions stored as first element of array
                ArrayList al = new ArrayList(ary);
                // The first slot of a stored array holds dimension data rather than a value, so it
                // is removed.
                al.RemoveAt(0);
                return al.ToArray();
            }
            else
            {
                System.Type elType = typeof(string);
                if (arrayType.IsArray)
                {
                    // A typed array must have the same rank as the stored variable, or an
                    // ActivityException is thrown.
                    if (ary.Rank != arrayType.GetArrayRank())
                        throw new ActivityException(AdvancedErrors.ArrayDimensionsMismatch,
                            string.Format(AutoMate.Resources.Plugins.Advanced.R.ErrorLoadedModelInputsMismatch, arrayPath));
                    elType = arrayType.GetElementType();
                }
                else
                {
                    var gType = arrayType.GetGenericArguments();
                    if (gType != null && gType.Length == 1 && ActivityRuntime.IsPrimitive(gType[0]))
                        elType = gType[0];
                }
                if (ary.Rank == 1)
                {
                    // Stored variables are indexed from 1, so the upper bound equals the element
                    // count; e.g. bound 5 gives a 5-element result read from slots 1 to 5.
                    int upper = ary.GetUpperBound(0);
                    // Take out the first element from the array since it contains the number of dimensions
                    Array returnArray = Array.CreateInstance(elType, upper);
                    for (int j = 0; j < upper; j++)
                    {
                        // j+1 to account for the fact that we skip the first element in the array
                        object element = ary.GetValue(j + 1);
                        // Null and blank entries leave the default value of the element type.
                        if (element == null || (element is string && string.IsNullOrWhiteSpace((string)element)))
                            continue;
                        else if (elType == element.GetType())
                            returnArray.SetValue(element, j);
                        else
                            returnArray.SetValue(Actions.Utilities.CreateObject(elType.Name, element.ToString()), j);
                    }
                    return returnArray;
                }
                else if (ary.Rank == 2)
                {
                    // Both dimensions skip slot 0, so each value at (x+1, y+1) lands at (x, y).
                    int aryx = ary.GetUpperBound(0);
                    int aryy = ary.GetUpperBound(1);
                    Array returnArray = Array.CreateInstance(elType, aryx, aryy);

                    for (int xx = 0; xx < aryx; xx++)
                    {
                        for (int yy = 0; yy < aryy; yy++)
                        {
                            object element = ary.GetValue(xx + 1, yy + 1);
                            if (element == null || (element is string && string.IsNullOrWhiteSpace((string)element)))
                                continue;
                            else if (elType == element.GetType())
                                returnArray.SetValue(element, xx, yy);
                            else
                                returnArray.SetValue(Actions.Utilities.CreateObject(elType.Name, element.ToString()), xx, yy);
                        }
                    }
                    return returnArray;
                }
                else if (ary.Rank == 3)
                {
                    int aryx = ary.GetUpperBound(0);
                    int aryy = ary.GetUpperBound(1);
                    int aryz = ary.GetUpperBound(2);
                    Array returnArray = Array.CreateInstance(elType, aryx, aryy, aryz);

                    for (int xx = 0; xx < aryx; xx++)
                    {
                        for (int yy = 0; yy < aryy; yy++)
                        {
                            for (int zz = 0; zz < aryz; zz++)
                            {
                                object element = ary.GetValue(xx + 1, yy + 1, zz + 1);
                                if (element == null || (element is string && string.IsNullOrWhiteSpace((string)element)))
                                    continue;
                                else if (elType == element.GetType())
                                    returnArray.SetValue(element, xx, yy, zz);
                                else
                                    returnArray.SetValue(Actions.Utilities.CreateObject(elType.Name, element.ToString()), xx, yy, zz);
                            }
                        }
                    }
                    return returnArray;
                }
            }
            return null;
        }

        /// <summary>
        /// Create or update array in Automate Variables for particular structure,
        /// Creates specific array sizes to match the return object
        /// </summary>
        /// <param name="arrayName"></param>
        /// <param name="arrayObj"></param>
        /// <param name="create"></param>
        private void CreateArrayFromObject(string arrayName, Array arrayObj, bool create)
        {
            if (arrayObj == null)
                return;
            int dims = arrayObj.Rank;
            // Sizes are element counts per dimension; unused dimensions are passed as zero.
            int x = dims >= 1 ? arrayObj.GetUpperBound(0) + 1 : 0;
            int y = dims >= 2 ? arrayObj.GetUpperBound(1) + 1 : 0;
            int z = dims >= 3 ? arrayObj.GetUpperBound(2) + 1 : 0;
            // With create false, the variable must already exist, and if it reads as null nothing
            // is written.
            if (create)
                this.CreateArray(arrayName, string.Empty, x, y, z);
            Array ary = (Array)GetVariableValueObject(arrayName);
            if (ary == null)
                return;
            // Values are shifted by one in each dimension to match the variable's indexing from 1.
            if (dims == 1)
            {
                for (int i = 0; i < x; i++)
                {
                    object data = arrayObj.GetValue(i);
                    if (data != null)
                        ary.SetValue(data, i + 1);
                }
            }
            else if (dims == 2)
            {
                for (int i = 0; i < x; i++)
                {
                    for (int j = 0; j < y; j++)
                    {
                        object data = arrayObj.GetValue(i, j);
                        if (data != null)
                            ary.SetValue(data, i + 1, j + 1);
                    }
                }
            }
            else if (dims == 3)
            {
                for (int i = 0; i < x; i++)
                {
                    for (int j = 0; j < y; j++)
                    {
                        for (int k = 0; k < z; k++)
                        {
                            object data = arrayObj.GetValue(i, j, k);
                            if (data != null)
                                ary.SetValue(data, i + 1, j + 1, k + 1);
                        }
                    }
                }
            }
            this.UpdateVariable(arrayName, ary, false);
        }

        /// <summary>
        /// Helper function to create and populate return structures within AutoMate variables
        /// </summary>
        /// <param name="resultStructure"></param>
        /// <param name="returnObject"></param>
        protected void CreateReturnObject(string resultStructure, object returnObject)
        {
            // Throws when returnObject is null. Primitive results create no structure here.
            System.Type t = returnObject.GetType();
            if (ActivityRuntime.IsPrimitive(t)) return;
            else if (typeof(IEnumerable).IsAssignableFrom(t))
            {
                if (t.IsArray)
                {
                    var elType = t.GetElementType();
                    if (ActivityRuntime.IsPrimitive(elType))
                    {
                        // Arrays already contain width by definition, do not need to create them again,
                        // but we do need to update their values
                        CreateArrayFromObject(resultStructure, returnObject as Array, true);
                    }
                    else
                    {
                        Array ary = returnObject as Array;
                        if (ary != null && ary.Rank == 1)
                        {
                            // For an array of objects, members are declared and filled per element
                            // as resultStructure(i). The size dictionary is shared, so it collects
                            // sizes across all elements.
                            int upper = ary.GetUpperBound(0) + 1;
                            Dictionary<string, string> arrayMembers = new Dictionary<string, string>();
                            for (int i = 0; i < upper; i++)
                            {
                                object element = ary.GetValue(i);
                                if (element != null)
                                {
                                    this.UpdateDictionaryFromObject(resultStructure, element, arrayMembers);
                                    base.DeclareMembers(string.Format("{0}({1})", resultStructure, i), elType, upper, 0, 0, arrayMembers);
                                    this.UpdateStructureFromObject(string.Format("{0}({1})", resultStructure, i), element);
                                }
                            }
                        }
                    }
                }
                else
                {
                    var gType = t.GetGenericArguments();
                    // Only a generic collection of one primitive type becomes an array variable;
                    // other collections produce nothing.
                    if (gType != null && gType.Length == 1 && ActivityRuntime.IsPrimitive(gType[0]))
                    {
                        var count = (returnObject as IEnumerable).Cast<object>().ToArray().Length;
                        Array ary = Array.CreateInstance(gType[0], count);
                        var i = 0;
                        foreach (var el in returnObject as IEnumerable)
                        {
                            ary.SetValue(el, i++);
                        }
                        CreateArrayFromObject(resultStructure, ary, true);
                    }
                }
            }
            else
            {
                // For a single object, array sizes are collected first so that DeclareMembers can
                // size member arrays before values are written.
                Dictionary<string, string> arrayMembers = new Dictionary<string, string>();
                this.UpdateDictionaryFromObject(resultStructure, returnObject, arrayMembers);
                base.DeclareMembers(resultStructure, t, 0, 0, 0, arrayMembers);
                this.UpdateStructureFromObject(resultStructure, returnObject);
            }
        }
    }
}
