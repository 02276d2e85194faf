/*
 * Holds the settings of the Type group's steps: defining, deriving and creating types and objects,
 * and the JSON steps. The abstract bases share settings: JsonPathBinder gives a JsonObject and a
 * JsonPath, JsonResultBinder adds a ResultVariable, JsonStructureBinder carries the text, result
 * structure, maximum length and type name, and DerivedBinder takes every setting of WsdlBinder.
 * Each R property runs its raw text through the Binder's RFilter or RFilterInt, so numbers such as
 * Rows stay text until read.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Plugins.Advanced.Binders.WebService;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.Type
{
    public class CreateObjectBinder : Binder
    {
        public string TypeName { get; set; }
        public string RTypeName => RFilter(TypeName, nameof(TypeName));
        public string ResultStructure { get; set; }
        public string RResultStructure => RFilter(ResultStructure, nameof(ResultStructure));
        public bool IsArray { get; set; }
        public string Rows { get; set; }
        public int RRows => RFilterInt(Rows, nameof(Rows));
        public string Columns { get; set; }
        public int RColumns => RFilterInt(Columns, nameof(Columns));
        public string Depth { get; set; }
        public int RDepth => RFilterInt(Depth, nameof(Depth));
        public List<Property> PropertyList { get; set; } = new List<Property>();
    }

    public class DefineBinder : Binder
    {
        public string CustomType { get; set; }
        public string RCustomType => RFilter(CustomType, nameof(CustomType));
        public List<Property> PropertyList { get; set; } = new List<Property>();
    }

    public enum DerivedMode
    {
        Wsdl,
        Dll
    }

    /// <summary>
    /// Besides Define and DllPath it takes every WSDL setting of WsdlBinder, credentials and client
    /// certificate included.
    /// </summary>
    public class DerivedBinder : WsdlBinder
    {
        public DerivedMode Define { get; set; }
        public string DllPath { get; set; }
        public string RDllPath => RFilter(DllPath, nameof(DllPath));
    }

    public class JsonAddBinder : Binder
    {
        public string JsonObject { get; set; }
        public string RJsonObject => RFilter(JsonObject, nameof(JsonObject));
        public string Path { get; set; }
        public string NewField { get; set; }
        public string NewValue { get; set; }
        public bool IsNull { get; set; }
        /// <summary>
        /// Named in full because this namespace declares its own JsonTypes with other members; a
        /// bare JsonTypes here would mean the local enum.
        /// </summary>
        public AutoMate.Plugins.Advanced.JsonTypes Type { get; set; }
    }

    /// <summary>
    /// Json Add To's JsonTypes property takes this enum, while Json Add takes the one in
    /// AutoMate.Plugins.Advanced.
    /// </summary>
    public enum JsonTypes
    {
        Array,
        Boolean,
        Number,
        Object,
        String,
        Text
    }

    /// <summary>
    /// With it RJsonIndexToAdd reads the IndexToAdd text, whatever the mode.
    /// </summary>
    public enum JsonWhereToAdd
    {
        AtTop,
        AtBottom,
        AtIndex
    }

    /// <summary>The settings of the steps that work on a part of a JSON document held in a session.</summary>
    public abstract class JsonPathBinder : Binder
    {
        public string JsonObject { get; set; }
        public string RJsonObject => RFilter(JsonObject, nameof(JsonObject));
        public string JsonPath { get; set; }
    }

    public class JsonAddToBinder : JsonPathBinder
    {
        public JsonWhereToAdd JsonWhereToAdd { get; set; }
        public string IndexToAdd { get; set; }
        public int RJsonIndexToAdd => RFilterInt(IndexToAdd, nameof(IndexToAdd));
        public bool IsNull { get; set; }
        public string ValueToAdd { get; set; }
        public JsonTypes JsonTypes { get; set; }
    }

    /// <summary>
    /// Unlike the other JSON binders, its JsonObject has no R form.
    /// </summary>
    public class JsonCreateBinder : Binder
    {
        public string JsonObject { get; set; }
        public string JsonString { get; set; }
    }

    /// <summary>
    /// Not a JsonPathBinder: its path is in Path, not JsonPath as in Json Delete From.
    /// </summary>
    public class JsonDeleteBinder : Binder
    {
        public string JsonObject { get; set; }
        public string RJsonObject => RFilter(JsonObject, nameof(JsonObject));
        public string Path { get; set; }
    }

    public enum JsonDeleteBy
    {
        Index,
        All
    }

    public class JsonDeleteFromBinder : JsonPathBinder
    {
        public JsonDeleteBy JsonDeleteBy { get; set; }
        public string IndexToDelete { get; set; }
        public int RJsonIndexToDelete => RFilterInt(IndexToDelete, nameof(IndexToDelete));
    }

    /// <summary>The settings of the steps that turn JSON text into a structure and back.</summary>
    public abstract class JsonStructureBinder : Binder
    {
        /// <summary>The JSON text (Deserialize), or the variable that gets it (Serialize).</summary>
        public string JsonString { get; set; }
        public string ResultStructure { get; set; }
        public string RResultStructure => RFilter(ResultStructure, nameof(ResultStructure));
        /// <summary>
        /// The default is text like the other number settings and becomes an int only through
        /// RMaxLength.
        /// </summary>
        public string MaxLength { get; set; } = "2097152";
        public int RMaxLength => RFilterInt(MaxLength, nameof(MaxLength));
        public string TypeName { get; set; }
    }

    /// <summary>
    /// Adds nothing to its base, so unlike Json Serialize it has no RTypeName.
    /// </summary>
    public class JsonDeserializeBinder : JsonStructureBinder { }

    /// <summary>The settings of the steps that read a JSON document into a variable.</summary>
    public abstract class JsonResultBinder : JsonPathBinder
    {
        public string ResultVariable { get; set; }
        public string RResultVariable => RFilter(ResultVariable, nameof(ResultVariable));
    }

    public class JsonGetBinder : JsonResultBinder
    {
        /// <summary>
        /// Dataset has no R form.
        /// </summary>
        public string Dataset { get; set; }
    }

    /// <summary>
    /// Adds nothing to JsonResultBinder.
    /// </summary>
    public class JsonGetSizeBinder : JsonResultBinder { }

    public class JsonSerializeBinder : JsonStructureBinder
    {
        public string RTypeName => RFilter(TypeName, nameof(TypeName));
        public bool FormattedText { get; set; }
    }

    /// <summary>
    /// Not a JsonPathBinder: every NewValue carries its own Path, so one step can write several
    /// values.
    /// </summary>
    public class JsonSetValuesBinder : Binder
    {
        public string JsonObject { get; set; }
        public string RJsonObject => RFilter(JsonObject, nameof(JsonObject));
        public List<NewValue> PropertyList { get; set; } = new List<NewValue>();
    }

    public class JsonToTextBinder : JsonResultBinder { }
}
