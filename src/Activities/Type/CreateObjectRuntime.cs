using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.Type;
using AutoMate.Plugins.Advanced.Core;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Runtime;
using System;
using System.Collections.Generic;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.CreateObjectActivity))]
    public class CreateObjectRuntime : ActivityRuntime
    {

        /// <summary>
        /// Throws if no type is registered under the name. When the session entry is not an
        /// AutoMateType or has no derived type, it quietly does nothing.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {

            CreateObjectBinder binder = args.Binder as CreateObjectBinder;

            string rTypeName = binder.RTypeName;
            string rResultStructure = binder.RResultStructure;

            Log(R.ActivityRunningTypeCreateObject, rResultStructure, rTypeName);

            try
            {
                if (!ContainsSession(rTypeName))
                    throw new ActivityException(AdvancedErrors.TypeNotDefine,
                                                string.Format(R.ErrorTypeNotDefine_f, rTypeName));

                AutoMateType st = GetSession(rTypeName) as AutoMateType;

                if (st != null && st.DerivedType != null)
                {
                    //Dictionary for saving property's name and default value
                    //which will be created with DeclareMembers method
                    Dictionary<string, string> properties = new Dictionary<string, string>();

                    // Non-greedy, so for "Name(Value)" the match is "(Value)" and the parentheses
                    // are kept in examElement.
                    string pattern = @"\((.*?)\)";
                    // Did not try to combine with DeclareMembers method
                    // since the Property type equals "type +- value list", 
                    // It need those names and values in advance
                    foreach (Property newProperty in binder.PropertyList)
                    {
                        //Convert Master(Track(Name(Value))) into Master.Track.Name
                        string bufferName = string.Empty;
                        // A name with no dots gives one element, so bufferName becomes ".Name"
                        // before the leading dot is trimmed.
                        string[] elements = newProperty.Name.Split('.');
                        foreach (string element in elements)
                        {
                            bufferName += "." + element;
                            //Extract the innermost element and value 
                            //(Name(Value) in example above)
                            string examElement = string.Empty;
                            // If there are several groups, examElement keeps the last match, but
                            // every match is stripped from bufferName.
                            foreach (System.Text.RegularExpressions.Match match
                                     in System.Text.RegularExpressions.Regex.Matches(element, pattern))
                            {
                                examElement = match.Groups[0].Value;

                                //Remove the same part in element and bufferName, 
                                //Assume the remainder part is just name, eg. Name
                                //Note the remainder part might be a sub Structure 
                                //which invokes this method next time
                                bufferName = bufferName.Replace(examElement, string.Empty);
                            }

                            // Elements with no parenthesised part add nothing to properties.
                            if (!string.IsNullOrWhiteSpace(examElement))
                            {
                                string defaultValue = string.Empty;
                                //Trim the preceding '.' then get its name and value
                                bufferName = bufferName.TrimStart('.');
                                // TryGetValue leaves defaultValue null when the key is absent, and
                                // FunctionRuntime.LargerSize then keeps examElement, so a new name
                                // is always added.
                                properties.TryGetValue(bufferName, out defaultValue);
                                //Keep value if it's provided either default value 
                                //or property value
                                string size = FunctionRuntime.LargerSize(examElement, defaultValue);
                                if (size != defaultValue)
                                {
                                    if (properties.ContainsKey(bufferName))
                                        properties.Remove(bufferName);

                                    properties.Add(bufferName, size);
                                }

                            }
                        }
                    }

                    // For non-array types all three sizes stay zero.
                    int rows = 0;
                    int columns = 0;
                    int depth = 0;

                    if (binder.IsArray)
                    {
                        rows = binder.RRows;
                        columns = binder.RColumns;
                        depth = binder.RDepth;
                    }

                    // This must come before the updates below, because they pass false for
                    // declaring and need the members to exist already.
                    DeclareMembers(rResultStructure, st.DerivedType, rows, columns, depth, properties, false);

                    //Since we declared all members here, set the declareMember = false
                    //when updating value, otherwise the member will be declared once again
                    foreach (Property newProperty in binder.PropertyList)
                    {
                        // Names and values are expanded here, but the pass above parsed the raw,
                        // unexpanded names.
                        UpdateVariable(ExpandAutoMateString(newProperty.Name), ExpandAutoMateString(newProperty.Value), false);
                    }
                }
            }
            catch (AutoMateException e)
            {
                // This type of exceptions are from business model, not Runtime. 
                // This type of exceptions are bubble extremely, because it should be handled 
                //by Runtime in a function whole(maybe across functions).
                throw e;
            }
            catch (Exception ex)
            {
                // Any non-AutoMate failure is reported as CreatingTypeFailed, carrying only the
                // inner message.
                throw new ActivityException(AdvancedErrors.CreatingTypeFailed, string.Format(R.ErrorTypeFailed_f, ex.Message));
            }
        }
    }
}
