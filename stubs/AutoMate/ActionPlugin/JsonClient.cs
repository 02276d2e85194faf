// Stand-in for the host's JSON document client, over Newtonsoft's JToken.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using AutoMate.Constructs.v11.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoMate.ActionPlugin
{
    public class JsonClient : IJsonClient, IDisposable
    {
        /// <summary>Parses the document; text that isn't JSON throws.</summary>
        public JsonClient(string json)
        {
            ClientJToken = JToken.Parse(json);
        }

        public string ObjectName { get; set; }

        public JToken ClientJToken { get; private set; }

        public void AddField(string path, string name, object value)
        {
            Select<JObject>(path)[name] = Token(value);
        }

        public void AddToArray(string path, object value, int index, JTokenType type)
        {
            Select<JArray>(path).Insert(index, type == JTokenType.Null ? JValue.CreateNull() : Token(value));
        }

        public int GetArraySize(string path)
        {
            return Select<JArray>(path).Count;
        }

        /// <summary>
        /// The value at the path as text: a string without quotes, anything else as JSON. A given
        /// table gets a column per property and a row per object of an array of objects, and
        /// otherwise one row in a column "Value".
        /// </summary>
        public string GetValues(string path, DataTable table)
        {
            JToken token = Select<JToken>(path);
            string text = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            if (table != null)
            {
                if (token is JArray array && array.Count > 0 && array.All(t => t is JObject))
                {
                    foreach (string column in array.Cast<JObject>().SelectMany(o => o.Properties().Select(p => p.Name)).Distinct())
                        table.Columns.Add(column);
                    foreach (JObject item in array.Cast<JObject>())
                    {
                        DataRow row = table.NewRow();
                        foreach (JProperty property in item.Properties())
                            row[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
                        table.Rows.Add(row);
                    }
                }
                else
                {
                    table.Columns.Add("Value");
                    table.Rows.Add(text);
                }
            }
            return text;
        }

        /// <summary>Sets each path to its value: null gives a JSON null, and a number or boolean already there keeps its type.</summary>
        public void SetValues(List<KeyValuePair<string, string>> values, int flag)
        {
            foreach (var pair in values)
            {
                JToken old = Select<JToken>(pair.Key);
                JToken value;
                if (pair.Value == null)
                    value = JValue.CreateNull();
                else if (old.Type == JTokenType.Integer)
                    value = new JValue(long.Parse(pair.Value, CultureInfo.InvariantCulture));
                else if (old.Type == JTokenType.Float)
                    value = new JValue(double.Parse(pair.Value, CultureInfo.InvariantCulture));
                else if (old.Type == JTokenType.Boolean)
                    value = new JValue(bool.Parse(pair.Value));
                else
                    value = new JValue(pair.Value);
                if (old == ClientJToken)
                    ClientJToken = value;
                else
                    old.Replace(value);
            }
        }

        public void DeleteField(string path)
        {
            JToken token = Select<JToken>(path);
            if (token.Parent is JProperty property)
                property.Remove();
            else
                token.Remove();
        }

        public void DeleteIndexFromArray(string path, int index)
        {
            Select<JArray>(path).RemoveAt(index);
        }

        public void DeleteAllChildrenFromArray(string path)
        {
            Select<JArray>(path).RemoveAll();
        }

        public string ToText(string path, JsonSerializerSettingsConstruct settings)
        {
            return Select<JToken>(path).ToString(settings.Formatting);
        }

        public void Dispose()
        {
        }

        private T Select<T>(string path) where T : JToken
        {
            JToken token = string.IsNullOrEmpty(path) ? ClientJToken : ClientJToken.SelectToken(path, true);
            if (!(token is T))
                throw new ArgumentException(string.Format("The path '{0}' does not lead to a JSON {1}.", path, typeof(T) == typeof(JArray) ? "array" : "object"));
            return (T)token;
        }

        private static JToken Token(object value)
        {
            return value as JToken ?? (value == null ? JValue.CreateNull() : new JValue(value));
        }
    }
}
