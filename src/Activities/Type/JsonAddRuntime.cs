/*
 * Adds one field to a JSON document that is held as a named session, then logs and reports
 * progress. The binder names the target session, the path, the field name, the value and its
 * declared JSON type. The value text is converted according to that type: parsed as an array or
 * object, read as a boolean or number, copied from another session's document, or passed on as raw
 * text. Any value that does not fit its declared type is reported as an ArgumentException carrying
 * the value and the type name.
 */
using System;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Advanced.Activities.Type;
using AutoMate.Plugins.Advanced.Binders.Type;
using AutoMate.Constructs.v11.Json;
using Newtonsoft.Json.Linq;
using AutoMate.Plugins.Advanced.Actions;

using R = AutoMate.Resources.Plugins.Advanced.R;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    [ActivityRuntime(Executes = typeof(JsonAddActivity))]
    public class JsonAddRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonAddBinder;

            // A binder of any other type makes the `as` cast yield null, which leads to the
            // binder-mismatch ArgumentException at the end.
            if (binder != null)
            {                
                // This is a direct cast, so a session object that is not an IJsonClient throws
                // InvalidCastException instead of giving null.
                IJsonClient jsonDoc = (IJsonClient)GetSession(binder.RJsonObject);
                
                Progress = 45;
              
                // These start empty so that any part that does not apply simply drops out of the
                // formatted log message.
                string valueTypeInfo = string.Empty;
                string valueInfo = string.Empty;
                string positionInfo = string.Empty;
                                
                if (binder.IsNull)
                    valueInfo = R.ActivitySDJsonAddFieldWithNull;
                else
                {
                    if (string.IsNullOrEmpty(binder.NewValue))
                        valueInfo = R.ActivitySDJsonAddFieldWithEmptyValue;
                    else
                        valueInfo = string.Format(R.ActivitySDJsonAddFieldNotNull, binder.NewValue);

                    // The numeric and objectName texts are used as they are, while objectString
                    // and every other type get a trailing space; for example, boolean becomes
                    // "boolean ".
                    if (binder.Type == JsonTypes.numeric)
                        valueTypeInfo = R.ActivitySDJsonAddFieldNumeric;
                    else if (binder.Type == JsonTypes.objectName)
                        valueTypeInfo = R.ActivitySDJsonAddFieldObjectName;
                    else if (binder.Type == JsonTypes.objectString)
                        valueTypeInfo = R.ActivitySDJsonAddFieldObjectString + " ";
                    else
                        valueTypeInfo = binder.Type.ToString().ToLower() + " ";
                }
                               
                // The position text is added only when a path is given.
                if (!string.IsNullOrEmpty(binder.Path))
                    positionInfo = string.Format(R.ActivitySDJsonAddFieldWithJsonPath, binder.Path);

                Log(R.ActivitySDJsonAddFieldRunning, valueTypeInfo, binder.NewField, valueInfo, positionInfo, binder.JsonObject);

                // IsNull takes precedence over Type, so null is stored whatever type was chosen.
                if (binder.IsNull)
                    jsonDoc.AddField(binder.Path, binder.NewField, null);
                else
                {                    
                    switch (binder.Type)
                    {
                        case JsonTypes.array:
                            // Blank input becomes an empty array; note that this overwrites
                            // NewValue on the binder itself.
                            if (string.IsNullOrWhiteSpace(binder.NewValue))
                            {
                                binder.NewValue = "[]";
                            }

                            // Parse errors are turned into the activity's own ArgumentException,
                            // so the user sees the value and type instead of the parser's message.
                            try
                            {
                                JArray jsonArray = JArray.Parse(binder.NewValue);
                                jsonDoc.AddField(binder.Path, binder.NewField, jsonArray);
                            }
                            catch (Newtonsoft.Json.JsonReaderException)
                            {
                                throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.NewValue, binder.Type.ToString()));
                            }
                            break;
                        case JsonTypes.boolean:
                            bool boolResult;
                            // bool.TryParse accepts "true" or "false" in any letter case, so
                            // "True" stores true, while "1" or "yes" throws.
                            if (bool.TryParse(binder.NewValue.ToString(), out boolResult))
                            {
                                jsonDoc.AddField(binder.Path, binder.NewField, boolResult);
                            }
                            else
                            {
                                throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.NewValue, binder.Type.ToString()));
                            }
                            break;
                        case JsonTypes.numeric:
                            float singleResult;
                            int intResult;

                            // Int is tried first, so whole numbers are stored exactly; other
                            // numbers are stored as float.
                            if (int.TryParse(binder.NewValue, out intResult))
                            {
                                jsonDoc.AddField(binder.Path, binder.NewField, intResult);
                            }
                            else if (float.TryParse(binder.NewValue, out singleResult))
                            {
                                // This branch is reached by values such as "1.5", or "3000000000",
                                // which overflows Int32; float parsing follows the current
                                // culture's decimal separator.
                                jsonDoc.AddField(binder.Path, binder.NewField, singleResult);
                            }
                            else
                            {
                                throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.NewValue, binder.Type.ToString()));
                            }
                            break;
                        case JsonTypes.objectName:
                            if (string.IsNullOrWhiteSpace(binder.NewValue))
                            {
                                throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.NewValue, binder.Type.ToString()));
                            }

                            // NewValue names another session here, and its token is deep-cloned so
                            // that later changes to either document do not show up in the other.
                            var jsonDoc2 = (IJsonClient)GetSession(binder.NewValue);
                             jsonDoc.AddField(binder.Path, binder.NewField, jsonDoc2.ClientJToken.DeepClone());
                            break;
                        case JsonTypes.objectString:
                            if (string.IsNullOrWhiteSpace(binder.NewValue))
                            {
                                // Blank input becomes an empty object, which mirrors the array
                                // case.
                                binder.NewValue = "{}";
                            }

                            try
                            {
                                JObject jsonObject = JObject.Parse(binder.NewValue);
                                jsonDoc.AddField(binder.Path, binder.NewField, jsonObject);
                            }
                            catch (Newtonsoft.Json.JsonReaderException)
                            {
                                throw new ArgumentException(string.Format(R.ErrorJsonInvalidTypeValue, binder.NewValue, binder.Type.ToString()));
                            }
                            break;
                        default:
                            // Any other type, such as string, stores the raw NewValue text.
                            jsonDoc.AddField(binder.Path, binder.NewField, binder.NewValue);
                            break;
                    }
                }

                // Progress reaches 90 only after the field has been added; if an exception is
                // thrown, progress stays at 45.
                Progress = 90;
            }
            else
                throw new ArgumentException(string.Format(R.ErrorActivityBinderMismatch, args.Binder.GetType()));

        }

    }
}
