using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AutoMate.Plugins.Advanced.Activities.MachineLearning;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.MachineLearning;
using AutoMate.Plugins.Advanced.Core;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Plugins.Advanced.MLCore;
using AutoMate.Plugins.Runtime;
using Resources = AutoMate.Resources.Plugins.Advanced;
using System.Web.Script.Serialization;


namespace AutoMate.Plugins.Advanced.Runtime.Activities.MachineLearning
{
	[ActivityRuntime(Executes = typeof (RunModelActivity))]
	public class RunModelRuntime : ActivityRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
		{
			var binder = args.Binder as RunModelBinder;
			Progress = 10;

			//get the model session from the current activity thread
			IMachineLearningClient mlClient = (IMachineLearningClient)GetSession(binder.SessionName);

			try
			{
				//construct
				object modelInput = Activator.CreateInstance(mlClient.InputType);
				string modelInputValue = string.Empty;
				foreach (ModelInputProperty prop in binder.Inputs)
				{
					PropertyInfo propertyInfo = mlClient.InputType.GetProperty(prop.Name);
					// Every binder input must name a property of the loaded model's input type;
					// one unknown name stops the whole step before prediction.
					if (propertyInfo == null)
					{
						throw new ArgumentException(String.Format(AutoMate.Resources.Plugins.Advanced.R.ErrorLoadedModelInputsMismatch, prop.Name));
					}
					modelInputValue = ExpandAutoMateString(prop.Value);
					// Empty expanded values are skipped, so the property keeps the default given
					// by the parameterless constructor.
					if (String.IsNullOrEmpty(modelInputValue))
					{ //if the value is null dont set the value to ModelInputProperty, thereby it will be feed as null
						continue;
					}
					// Inputs arrive as text; ChangeType converts them to the property's declared
					// type and throws if the text does not parse, e.g. "abc" into a float
					// property.
					propertyInfo.SetValue(modelInput, Convert.ChangeType(modelInputValue, propertyInfo.PropertyType));
				}
				Progress = 30;

				// Make a single prediction on the input data
				var modelOutput = mlClient.Predict(modelInput);
				Progress = 70;

				// The output is round-tripped through JSON so nested objects and arrays become
				// dictionaries and lists that can be indexed by property name below.
				var jss = new JavaScriptSerializer();
				var str = jss.Serialize(modelOutput);
				var obj = jss.Deserialize<object>(str);
				var outputDictionary = jss.Deserialize<Dictionary<string, object>>(str);

				var keyList = new Dictionary<string, string>();
				var arrayMembers = DisplayDictionary(outputDictionary, keyList, binder.ResultStructure);
				// Result members are declared from the output type before they are filled, so the
				// structure exists even for fields with no value.
				DeclareMembers(binder.ResultStructure, mlClient.OutputType, 0, 0, 0, arrayMembers, true);

				// Fill the result structure from the prediction output
				GetObjectPropertiesFromCustomType(binder.ResultStructure, mlClient.OutputType, obj);

				if (!String.IsNullOrEmpty(binder.ResultVariable)) { UpdateVariable(binder.ResultVariable, str); }
				Progress = 90;
			}
			catch (Exception) { throw; }
		}

		/// <summary>
		/// Get the object properties from the token (typeTag Type) and the serialized data (dictionary object)
		/// </summary>
		private void GetObjectPropertiesFromCustomType(string structureName, System.Type typeTag, dynamic dictionary)
		{
			// Only class types with properties are walked; value types, strings, object and
			// collections end the recursion here.
			if (typeTag == null || typeTag.IsValueType || typeTag == typeof(string) || typeTag == typeof(object) || typeof(IEnumerable).IsAssignableFrom(typeTag)) { return; }
			foreach (var info in typeTag.GetProperties())
			{
				if (IsPrimitive(info.PropertyType))
				{
					string fieldName = info.Name;
					// Names with a space or quote are bracketed to form a valid member path, e.g.
					// "Score A" becomes "Result.[Score A]".
					if ((fieldName.Contains(" ") || fieldName.Contains("'")) && !fieldName.StartsWith("[") && !fieldName.EndsWith("]"))
					{
						fieldName = "[" + fieldName + "]";
					}
					string fullStruct = structureName + "." + fieldName;
					string objectKey = info.Name.Replace(structureName + ".", string.Empty);

					string returnValue = string.Empty;
					// A key absent from the serialized output leaves the field as an empty string
					// instead of failing the step.
					try
					{
						returnValue = Convert.ToString(dictionary[objectKey]);
					}
					catch
					{
					}
					UpdateVariable(fullStruct, returnValue, false, !string.IsNullOrEmpty(returnValue), false);
				}
				else if (Actions.Utilities.IsArrayType(info.PropertyType.Name))
				{
					string fullStruct = structureName + "." + info.Name;
					string objectKey = info.Name.Replace(structureName + ".", string.Empty);
					int index = 0;
					// Array elements are written as indexed members, e.g. "Result.Scores(0)",
					// "Result.Scores(1)".
					foreach (var p in dictionary[objectKey])
					{
						UpdateVariable(string.Format("{0}({1})", fullStruct, index), Convert.ToString(p));
						index++;
					}
				}
				else
				{
					//For an array, the type will be passed in the format myObject[]
					//this type will be used to retrieve the session to get the derivedtype
					var type = info.PropertyType.Name;
					bool isArray = type.Contains("[");
					// "Item[]" is trimmed to "Item" so the element type's session can be found.
					if (isArray) type = info.PropertyType.Name.Substring(0, info.PropertyType.Name.IndexOf('['));
					AutoMateType session = GetSession(type) as AutoMateType;
					// Without a registered derived type the property is left unfilled.
					if (session?.DerivedType != null)
					{
						//handle the dictionary properties and go deeper
						var newDictionary = dictionary[info.Name];
						if (isArray == false)
						{
							//Run recursively for (a) property in that type
							GetObjectPropertiesFromCustomType(structureName + "." + info.Name, session.DerivedType, newDictionary);
							//Update Session to contain struct types for supporting Data Monitor and Data Model
							JsonType jsonType = new JsonType() { DerivedType = session.DerivedType, ObjectName = structureName + "." + info.Name };
							// Registering the nested path as a session lets later lookups treat it
							// as a structure.
							AddSession(structureName + "." + info.Name, jsonType, true);
						}
						else
						{
							//Iterate the items in the array
							var index = 0;
							foreach (var p in newDictionary)
							{
								var arrayType = string.Format("{0}.{1}({2})", structureName, info.Name, index);
								//Run recursively for (a) property in that type
								GetObjectPropertiesFromCustomType(arrayType, session.DerivedType, p);
								//Update Session to contain struct types for supporting Data Monitor and Data Model
								JsonType jsonType = new JsonType() { DerivedType = session.DerivedType, ObjectName = arrayType };
								AddSession(arrayType, jsonType, true);
								index = index + 1;
							}
						}
					}
				}
			}
		}
	}
}
