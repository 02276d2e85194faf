// Stand-in for the host's constructs: the data passed between plugins and the host.
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoMate.Constructs.v11
{
    /// <summary>A managed task named in a request to the server, with its password.</summary>
    public class ManagedObjectAccessRequestConstruct
    {
        public string ID { get; set; }
        public string Password { get; set; }
    }
}

namespace AutoMate.Constructs.v11.Json
{
    /// <summary>A JSON document held in a session. Paths are JSONPath; an empty path is the root.</summary>
    public interface IJsonClient
    {
        JToken ClientJToken { get; }
        void AddField(string path, string name, object value);
        void AddToArray(string path, object value, int index, JTokenType type);
        int GetArraySize(string path);
        string GetValues(string path, DataTable table);
        void SetValues(List<KeyValuePair<string, string>> values, int flag);
        void DeleteField(string path);
        void DeleteIndexFromArray(string path, int index);
        void DeleteAllChildrenFromArray(string path);
        string ToText(string path, JsonSerializerSettingsConstruct settings);
    }

    /// <summary>How a document is written as text.</summary>
    public class JsonSerializerSettingsConstruct
    {
        public Formatting Formatting { get; set; } = Formatting.None;
    }
}
