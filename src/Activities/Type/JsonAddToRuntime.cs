/*
 * Inserts one value into a JSON array held by a named session, after logging a sentence that
 * describes the insert. ExecuteStep first builds three text fragments used only by the log: the
 * value, the position and the array path. It then turns ValueToAdd into a typed value and a JToken
 * type according to JsonTypes, reads the array size, and passes both to the session's AddToArray
 * at an index chosen from JsonWhereToAdd. Any failure in that second phase, including the
 * ArgumentExceptions raised for values that fail to parse, reaches the caller as an
 * ActivityException carrying JsonFail.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using AutoMate.Constructs.v11.Json;
    using AutoMate.Plugins;
    using AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Runtime;
    using Newtonsoft.Json.Linq;
    using System;
    using AutoMate.Resources.Plugins.Advanced;

    /// <summary>
    /// The json add to runtime class.
    /// </summary>
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonAddToActivity))]
    public class JsonAddToRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // A binder of any other type goes to the else branch at the end, which throws
            // ArgumentException naming the binder's type.
            var binder = args.Binder as JsonAddToBinder;
            if (binder != null)
            {
                var jsonHandler = binder.RJsonObject;
                // The value of RJsonObject is the session key, and the cast requires the stored
                // session to implement IJsonClient. That client is the document that AddToArray
                // changes in place.
                var jsonClient = (IJsonClient)this.GetSession(jsonHandler);

                var jsonPath = string.Empty;
                var jsonAdd = string.Empty;
                var where = binder.JsonWhereToAdd.ToString().ToLower();
                // The position fragment is for the log only. For AtIndex with IndexToAdd 2 it
                // reads atindex "2". For the other choices it is a resource prefix, a space and
                // the lowercased enum name, such as attop.
                if (binder.JsonWhereToAdd == JsonWhereToAdd.AtIndex)
                {
                    where = binder.JsonWhereToAdd.ToString().ToLower() + " \"" + binder.IndexToAdd + "\"";
                }
                else
                {
                    where = R.ActivitySDTypeJsonAddToArrayThe
                            + " " 
                            + binder.JsonWhereToAdd.ToString().ToLower();
                }

                // An empty JsonPath leaves jsonPath as the empty string, so the log line carries
                // no path segment.
                if (!string.IsNullOrEmpty(binder.JsonPath))
                {
                    jsonPath = string.Format(R.ActivitySDTypeJsonAddToArraySegmentArrayInside, binder.JsonPath);
                }

                // IsNull overrides both ValueToAdd and JsonTypes, for the log text here and for
                // the inserted value below.
                if (binder.IsNull)
                {
                    jsonAdd = R.ActivitySDTypeJsonAddToArrayNull;
                }
                else
                {
                    // With no value text the log names only the type. String uses its own resource
                    // word instead of the lowercased enum name.
                    if (string.IsNullOrEmpty(binder.ValueToAdd))
                    {
                        var type = binder.JsonTypes.ToString().ToLower();
                        if (binder.JsonTypes == JsonTypes.String)
                        {
                            type = R.ActivitySDJsonAddFieldObjectString;
                        }

                        jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayAnEmptyField, type);
                    }
                    else
                    {
                        // Each type wraps the raw ValueToAdd in its own message format. A type not
                        // matched here leaves jsonAdd empty.
                        if (binder.JsonTypes == JsonTypes.Array)
                        {
                            jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayValueArray, binder.ValueToAdd);
                        }
                        else if (binder.JsonTypes == JsonTypes.Boolean)
                        {
                            jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayBooleanValue, binder.ValueToAdd);
                        }
                        else if (binder.JsonTypes == JsonTypes.Number)
                        {
                            jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayNumericValue, binder.ValueToAdd);
                        }
                        else if (binder.JsonTypes == JsonTypes.Object)
                        {
                            jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayObjectNameValue, binder.ValueToAdd);
                        }
                        else if (binder.JsonTypes == JsonTypes.String)
                        {
                            jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayObjectStringValue, binder.ValueToAdd);
                        }
                        else if (binder.JsonTypes == JsonTypes.Text)
                        {
                            jsonAdd = string.Format(R.ActivitySDTypeJsonAddToArrayTextValue, binder.ValueToAdd);
                        }
                    }
                }

                this.Log(R.ActivitySDTypeJsonAddToArrayRunning, jsonAdd, where, jsonPath, binder.JsonObject);
                // Progress is set to 45 before any parsing, so a failure below leaves it at 45.
                this.Progress = 45;
                try
                {
                    // When IsNull is set these keep null and JTokenType.Null, and AddToArray
                    // receives a JSON null.
                    object objToAdd = null;
                    var jTokenType = JTokenType.Null;
                    var size = 0;

                    if (!binder.IsNull)
                    {
                        objToAdd = new object();
                        switch (binder.JsonTypes)
                        {
                            // ValueToAdd must parse as a JSON array, and empty text inserts an
                            // empty array. A parse failure becomes an ArgumentException with the
                            // value and type name, which the outer catch then wraps.
                            case JsonTypes.Array:
                                // if the string is null the "[]" will be added as a array.
                                try
                                {
                                    if (!string.IsNullOrEmpty(binder.ValueToAdd))
                                    {
                                        objToAdd = JArray.Parse(binder.ValueToAdd);
                                    }
                                    else
                                    {
                                        objToAdd = JArray.Parse("[]");
                                    }

                                    jTokenType = JTokenType.Array;
                                }
                                catch (Exception)
                                {
                                    throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.ValueToAdd, binder.JsonTypes.ToString()));
                                }

                                break;
                            // bool.TryParse accepts true or false in any letter case and fails on
                            // empty or null text. Unlike Array, an empty Boolean value therefore
                            // throws.
                            case JsonTypes.Boolean:
                                bool b;
                                if (bool.TryParse(binder.ValueToAdd, out b))
                                {
                                    objToAdd = b;
                                    jTokenType = JTokenType.Boolean;
                                }
                                else
                                {
                                    throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.ValueToAdd, binder.JsonTypes.ToString()));
                                }

                                break;
                            case JsonTypes.Number:
                                // try to parse to Integer or Float
                                int integer;
                                // int is tried first, so whole numbers are stored exactly as
                                // Integer; the float branch is reached only when int parsing fails.
                                if (int.TryParse(binder.ValueToAdd, out integer))
                                {
                                    objToAdd = integer;
                                    jTokenType = JTokenType.Integer;
                                }
                                else
                                {
                                    // Values that are not whole or that lie outside the int range
                                    // land here. For example, "3.5" or "3000000000" become a float
                                    // with JTokenType.Float, and "abc" fails both parses and
                                    // throws. Both parses use the current culture, so the decimal
                                    // separator follows machine settings.
                                    float number;
                                    if (float.TryParse(binder.ValueToAdd, out number))
                                    {
                                        objToAdd = number;
                                        jTokenType = JTokenType.Float;
                                    }
                                    else
                                    {
                                        throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.ValueToAdd, binder.JsonTypes.ToString()));
                                    }
                                }

                                break;
                            case JsonTypes.Object:

                                // verify if ValueToAdd is empty
                                if (string.IsNullOrWhiteSpace(binder.ValueToAdd))
                                {
                                    throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.ValueToAdd, binder.JsonTypes.ToString()));
                                }

                                // For Object, ValueToAdd is not JSON text but the key of another
                                // session. That session's token is deep-cloned, so later edits to
                                // either document do not appear in the other.
                                IJsonClient objClient = (IJsonClient)this.GetSession(binder.ValueToAdd);
                                objToAdd = objClient.ClientJToken.DeepClone();
                                jTokenType = JTokenType.Object;
                                break;
                            // String also parses ValueToAdd as a JSON object and inserts it with
                            // JTokenType.Object, and empty text becomes {}. Text that is not an
                            // object, such as "abc", throws.
                            case JsonTypes.String:
                                try
                                {
                                    string objString;
                                    if (!string.IsNullOrEmpty(binder.ValueToAdd))
                                    {
                                        objString = binder.ValueToAdd;
                                    }
                                    else
                                    {
                                        objString = "{}";
                                    }

                                    JObject obj = JObject.Parse(objString);
                                    objToAdd = obj;
                                    jTokenType = JTokenType.Object;
                                }
                                catch (Exception)
                                {
                                    throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.ValueToAdd, binder.JsonTypes.ToString()));
                                }

                                break;
                            // Text, and any JsonTypes value not listed above, inserts ValueToAdd
                            // unchanged as a JSON string.
                            default:
                                objToAdd = binder.ValueToAdd;
                                jTokenType = JTokenType.String;
                                break;
                        }
                    }

                    // The size is read before the insert so that AtBottom can pass it as the index
                    // just past the last element. For example, a 3-element array receives the
                    // value at index 3 and grows to 4.
                    size = jsonClient.GetArraySize(binder.JsonPath);

                    if (binder.JsonWhereToAdd == JsonWhereToAdd.AtTop)
                    {
                        jsonClient.AddToArray(binder.JsonPath, objToAdd, 0, jTokenType);
                    }
                    else if (binder.JsonWhereToAdd == JsonWhereToAdd.AtBottom)
                    {
                        jsonClient.AddToArray(binder.JsonPath, objToAdd, size, jTokenType);
                    }
                    else
                    {
                        // AtIndex uses RJsonIndexToAdd, while the log line above showed
                        // IndexToAdd.
                        jsonClient.AddToArray(binder.JsonPath, objToAdd, binder.RJsonIndexToAdd, jTokenType);
                    }

                    this.Progress = 90;
                }
                catch (Exception ex)
                {
                    // Only the inner exception's message is kept. The exception type and stack are
                    // not carried into the ActivityException.
                    throw new ActivityException(AdvancedErrors.JsonFail, string.Format(R.ErrorJsonFailed_f, ex.Message));
                }
            }
            else
            {
                throw new ArgumentException("Activity binder mismatch (" + args.Binder.GetType() + ")");
            }
        }
    }
}
