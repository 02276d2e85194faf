namespace AutoMate.Plugins.Advanced.Data
{
    /// <summary>An argument of a DLL function or a web method: its type name and its value.</summary>
    public class Argument
    {
        public string ArgType { get; set; }
        public string ArgValue { get; set; }
    }

    /// <summary>A property of a type (Define) or of a structure (Create Object).</summary>
    public class Property
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A value that Json Set Values writes at a path.</summary>
    public class NewValue
    {
        public string Path { get; set; }
        public string Value { get; set; }
        public bool IsNull { get; set; }
    }

    /// <summary>An input of a machine-learning model, by name.</summary>
    public class ModelInputProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
