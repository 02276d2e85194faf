// Stand-in for the host's task variables. Names are case-insensitive; structures are flat names
// (S.Prop, S(0).Prop, S.Tags(2)); arrays are .NET arrays with VB bounds, so an array made with
// size 3 has the slots 0 to 3, and name(i[,j[,k]]) reads or writes one element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoMate.Plugins.Runtime
{
    public class Variables
    {
        private static readonly Regex Element = new Regex(@"^(.+?)\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?(?:,\s*(\d+)\s*)?\)$");

        private static readonly Regex RowIndex = new Regex(@"\(\s*\d+\s*\)");

        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // The number of records of each structure declared with rows.
        private readonly Dictionary<string, int> rows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The names of the variables, arrays and members.</summary>
        public IEnumerable<string> Names => values.Keys;

        public bool Exists(string name)
        {
            object value;
            return TryGet(name, out value);
        }

        /// <summary>The value of a variable, member or array element; null when there is none.</summary>
        public object Get(string name)
        {
            object value;
            return TryGet(name, out value) ? value : null;
        }

        public void Set(string name, object value)
        {
            name = name.Trim();
            int[] index = null;
            Array array = values.ContainsKey(name) ? null : ArrayOf(name, out index);
            if (array != null)
                array.SetValue(value, index);
            else
                values[name] = value;
        }

        public void CreateArray(string name, object value, int x, int y, int z)
        {
            int[] lengths = new[] { x, y, z }.Where(n => n > 0).Select(n => n + 1).ToArray();
            Array array = Array.CreateInstance(typeof(object), lengths.Length == 0 ? new[] { 1 } : lengths);
            foreach (int[] index in Indexes(array))
                array.SetValue(value, index);
            values[name.Trim()] = array;
        }

        /// <summary>An array's upper bound in a dimension; for a structure declared with n rows, n; else 0.</summary>
        public int UpperBound(string name, int dimension)
        {
            int count;
            if (Get(name) is Array array)
                return dimension < array.Rank ? array.GetUpperBound(dimension) : 0;
            return rows.TryGetValue(name.Trim(), out count) ? count : 0;
        }

        /// <summary>
        /// Declares name.Prop for each public property of the type: a primitive gets an empty value, an
        /// array or list an array sized from arrayMembers["name.Prop"] ("(3)" or "(3,4)"), or from the
        /// same path without row indexes, else one of size 0, a class its own members. With rows, the
        /// records name(0) to name(rows - 1) are declared instead, unless name is itself one record, S(i).
        /// </summary>
        public void DeclareMembers(string name, System.Type type, int rowCount, Dictionary<string, string> arrayMembers)
        {
            if (rowCount <= 0 || Element.IsMatch(name))
            {
                DeclareRecord(name, type, arrayMembers);
                return;
            }
            rows[name] = rowCount;
            for (int i = 0; i < rowCount; i++)
                DeclareRecord(string.Format("{0}({1})", name, i), type, arrayMembers);
        }

        private void DeclareRecord(string name, System.Type type, Dictionary<string, string> arrayMembers)
        {
            foreach (var property in type.GetProperties())
            {
                string member = name + "." + property.Name;
                System.Type propertyType = property.PropertyType;
                string size;
                if (!ActivityRuntime.IsPrimitive(propertyType) && typeof(IEnumerable).IsAssignableFrom(propertyType))
                {
                    if (arrayMembers == null || !arrayMembers.TryGetValue(member, out size) && !arrayMembers.TryGetValue(RowIndex.Replace(member, string.Empty), out size))
                        size = "(0)";
                    int[] sizes = size.Trim('(', ')', ' ').Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    CreateArray(member, string.Empty, sizes[0], sizes.Length > 1 ? sizes[1] : 0, sizes.Length > 2 ? sizes[2] : 0);
                }
                else if (ActivityRuntime.IsPrimitive(propertyType) || !propertyType.IsClass)
                    values[member] = string.Empty;
                else
                    DeclareRecord(member, propertyType, arrayMembers);
            }
        }

        /// <summary>Every variable as text: arrays element by element, datasets row by row.</summary>
        public IEnumerable<string> Lines()
        {
            foreach (var pair in values)
            {
                if (pair.Value is Array array)
                {
                    foreach (int[] index in Indexes(array))
                        yield return string.Format("{0}({1}) = {2}", pair.Key, string.Join(",", index), ToText(array.GetValue(index)));
                }
                else if (pair.Value is DataSet dataSet)
                {
                    foreach (DataTable table in dataSet.Tables)
                    {
                        for (int i = 0; i < table.Rows.Count; i++)
                        {
                            var cells = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + ToText(table.Rows[i][c]));
                            yield return string.Format("{0}.{1}({2}) = {3}", pair.Key, table.TableName, i, string.Join(", ", cells));
                        }
                    }
                }
                else
                    yield return pair.Key + " = " + ToText(pair.Value);
            }
        }

        /// <summary>A value as text, numbers and dates in the invariant culture.</summary>
        public static string ToText(object value)
        {
            if (value == null || value is DBNull)
                return string.Empty;
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private bool TryGet(string name, out object value)
        {
            name = name.Trim();
            if (values.TryGetValue(name, out value))
                return true;
            int[] index;
            Array array = ArrayOf(name, out index);
            value = array?.GetValue(index);
            return array != null;
        }

        // The array that an element name such as A(2) or A(1,3) points into, if it is in bounds.
        private Array ArrayOf(string name, out int[] index)
        {
            index = null;
            Match match = Element.Match(name);
            object value;
            if (!match.Success || !values.TryGetValue(match.Groups[1].Value.Trim(), out value) || !(value is Array))
                return null;
            Array array = (Array)value;
            index = match.Groups.Cast<Group>().Skip(2).Where(g => g.Success).Select(g => int.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
            if (index.Length != array.Rank)
                return null;
            for (int d = 0; d < index.Length; d++)
            {
                if (index[d] > array.GetUpperBound(d))
                    throw new IndexOutOfRangeException(string.Format("{0} is outside the bounds of the array.", name));
            }
            return array;
        }

        private static IEnumerable<int[]> Indexes(Array array)
        {
            int[] index = new int[array.Rank];
            for (int n = 0; n < array.Length; n++)
            {
                int rest = n;
                for (int d = array.Rank - 1; d >= 0; d--)
                {
                    int length = array.GetLength(d);
                    index[d] = rest % length;
                    rest /= length;
                }
                yield return (int[])index.Clone();
            }
        }
    }
}
