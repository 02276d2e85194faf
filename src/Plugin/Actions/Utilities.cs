using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoMate.Plugins.Advanced.Actions
{
    /// <summary>
    /// Helpers for the type names that steps take: String, Boolean, Char, Byte, Int16, UInt16, Int32,
    /// UInt32, Int64, UInt64, Single, Double, Decimal, and their arrays such as "Int32[]".
    /// </summary>
    public class Utilities
    {
        private static readonly string[] PrimitiveTypes = { "String", "Boolean", "Char", "Byte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal" };

        private static readonly Regex ArrayName = new Regex(@"^\s*(\w+)\s*\[(,*)\]\s*$");

        public static bool IsPrimitiveType(string typeName)
        {
            return Canonical(typeName) != null;
        }

        public static bool IsArrayType(string typeName)
        {
            Match match = ArrayName.Match(typeName ?? string.Empty);
            return match.Success && IsPrimitiveType(match.Groups[1].Value);
        }

        /// <summary>The type of a primitive type name, or of "Void"; null for any other name.</summary>
        public static System.Type CreateType(string typeName)
        {
            if (string.Equals(typeName?.Trim(), "Void", StringComparison.OrdinalIgnoreCase))
                return typeof(void);
            string name = Canonical(typeName);
            return name == null ? null : System.Type.GetType("System." + name);
        }

        /// <summary>The array type of a name such as "Int32[]" or "String[,]"; null for any other name.</summary>
        public static System.Type CreateArrayType(string typeName)
        {
            Match match = ArrayName.Match(typeName ?? string.Empty);
            System.Type element = match.Success ? CreateType(match.Groups[1].Value) : null;
            if (element == null)
                return null;
            int rank = match.Groups[2].Length + 1;
            return rank == 1 ? element.MakeArrayType() : element.MakeArrayType(rank);
        }

        /// <summary>The value of a System type (a primitive, DateTime, ...) given its name and its text.</summary>
        public static object CreateObject(string typeName, string value)
        {
            System.Type type = CreateType(typeName) ?? System.Type.GetType("System." + typeName.Trim(), true);
            if (type == typeof(char))
                return value[0];
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The type name of a value that JavaScriptSerializer returns; null for objects and lists.</summary>
        public static string GetTypeOfObject(object value)
        {
            string name = value?.GetType().Name;
            return IsPrimitiveType(name) ? name : null;
        }

        private static string Canonical(string typeName)
        {
            return PrimitiveTypes.FirstOrDefault(t => string.Equals(t, typeName?.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
