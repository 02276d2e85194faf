using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Text;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.WebService;
using AutoMate.Plugins.Advanced.Binders.WebService;
using AutoMate.Plugins.Advanced.WebService;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Data;
using System.Linq;
using R = AutoMate.Resources.Plugins.Advanced.R;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.WebService
{
    /// <summary>
    /// This runtime is used to Execute Web Service method
    /// </summary>
    [ActivityRuntime(Executes = typeof(ExecuteActivity))]
    public class ExecuteRuntime : FunctionRuntime
    {
        /// <summary>
        /// Executes Web Service Execute Runtime.
        /// </summary>
        /// <param name="args">Holds Binder which wrap parameters given for Execute.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // Binder values arrive already resolved; the R prefix is used as it stands. Only
            // argument type and value strings are expanded per argument further down.
            var binder = args.Binder as ExecuteBinder;

            string webServiceURL = binder.RWsdl;
            string typeName = binder.RTypeName;
            string methodName = binder.RMethodName;
            string returnType = binder.ReturnType;
            string resultVariable = binder.ResultVariable;
            string requestVariable = binder.RequestVariable;
            string responseVariable = binder.ResponseVariable;
            string resultStructure = binder.ResultStructure;
            int timeout = binder.RTimeout;
            var ignoreWarnings = binder.IgnoreWarnings;

            Log(R.ActivityRunningWebServiceExecute, methodName, webServiceURL);

            try
            {
                var authType = binder.AuthType;
                var protocol = binder.Protocol;

                // Only Soap and Soap12 are produced here, so any SoapVersion other than Soap is
                // sent as Soap12.
                DynamicWebServiceProxy client = new DynamicWebServiceProxy()
                {
                    Wsdl = webServiceURL,
                    IgnoreWarnings = ignoreWarnings,
                    ProtocolName = protocol == SoapVersion.Soap ? "Soap" : "Soap12"
                };

                // Credentials are resolved only when an auth mode is chosen, so with AuthMode.None
                // no password value is read at all.
                if (authType != AuthMode.None)
                {
                    var password = GetCredentialValue(binder.Password);

                    client.SetWebServiceAuthentication(authType, binder.Username, password, binder.Domain);
                }

                // A passphrase is passed only when one is given, so an unprotected certificate
                // file loads through the one-argument constructor.
                if (!string.IsNullOrWhiteSpace(binder.Certificate))
                {
                    // X509 certificate
                    var certFilePath = binder.Certificate;
                    if (!string.IsNullOrWhiteSpace(binder.Passphrase))
                    {
                        client.ClientCertificate = new X509Certificate2(certFilePath, binder.Passphrase);
                    }
                    else
                    { 
                        client.ClientCertificate = new X509Certificate2(certFilePath);
                    }
                }

                client.TypeName = typeName;
                client.MethodName = methodName;

                // Message capture is switched on only when a request or response variable is set,
                // and it must happen before BuildProxy so the generated proxy includes it.
                if (!string.IsNullOrEmpty(requestVariable) || !string.IsNullOrEmpty(responseVariable))
                {
                    client.EnableMessageAccess = true;
                }

                // BuildProxy must run before CreateProxyInstance, and both before Timeout, Proxy
                // and AddParameter, because those act on the built proxy and its ProxyAssembly.
                client.BuildProxy();
                client.CreateProxyInstance();
                
                // The binder timeout is in seconds and the proxy takes milliseconds, so 30 becomes
                // 30000; zero or negative leaves the proxy default.
                if (timeout > 0) client.Timeout = timeout * 1000;

                WebProxy proxy = null;
                var pType = binder.ProxyType;
                if (pType == ProxyType.ProxyServer)
                {
                    // int.Parse throws on an empty or non-numeric port, and that ends in the
                    // generic ExecuteFailed branch below.
                    proxy = new WebProxy(binder.ProxyServer, int.Parse(binder.ProxyPort));
                    // Proxy credentials are attached only when both user and password are given;
                    // otherwise the proxy is used without credentials.
                    if (!string.IsNullOrWhiteSpace(binder.ProxyUser) && !string.IsNullOrWhiteSpace(binder.ProxyPassword))
                    {
                        var proxyPassword = GetCredentialValue(binder.ProxyPassword);

                        proxy.Credentials = new NetworkCredential(binder.ProxyUser, proxyPassword);
                    }

                    client.Proxy = proxy;
                }

                // Parameters are added in list order, so that order must match the web method
                // signature, or the call reports a parameter count mismatch.
                foreach (Data.Argument arg in binder.ArgumentList)
                {                                        
                    var argType = ExpandAutoMateString(arg.ArgType);
                    var argValue = ExpandAutoMateString(arg.ArgValue);

                    // Primitive types: String, Boolean, Char, Byte, Int16,
                    // UInt16, Int32, UInt32, Int64, UInt64, Single, Double, Decimal
                    if (Actions.Utilities.IsPrimitiveType(argType))
                    {
                        client.AddParameter(Actions.Utilities.CreateObject(argType, argValue));
                    }
                    // File
                    else if (argType.Equals("Byte[]"))
                    {
                        //For primitive types like byte[], .Net serializes it as base64 when placed in body style message.
                        // If one needs base64 string ie. basically bytes[] as input params then we need to put the params
                        // in wrapped style message.
                        if (File.Exists (argValue))
                        {
                            // When the value names an existing file, its bytes are sent; otherwise
                            // the value text itself is sent as UTF-8 bytes.
                            client.AddParameter(File.ReadAllBytes(argValue));
                        }
                        else
                        {
                            object fileObject = Encoding.UTF8.GetBytes(argValue);
                            client.AddParameter(fileObject);
                        }
                    }
                    // Primitive Arrays: from String[] to Decimal[]
                    else if (Actions.Utilities.IsArrayType(argType))
                    {
                      //Note that the variation amongst various array types can be large.
                      // hence, instead of writing code for all these in a brute force manner it has been decided to use functions provided by .net
                      // obtain a Type which can stand for T[], give a string of name of primitive type because of which we can
                      // create an object of that type, then create this array type.

                      // return null, if something fails
                      System.Type arrType = Actions.Utilities.CreateArrayType(argType);
                      Array arrayValue = GetArray(arrType, argValue);
                      // A value that cannot be turned into an array adds no parameter at all,
                      // which shifts the remaining arguments and can cause a count mismatch.
                      if (arrayValue != null) client.AddParameter(arrayValue);
                    }
                    else
                    {
                        // we will create an object, whose type is the given assembly type
                        // then, we will set the object properties using value in our own
                        // structured argument.
                        bool isArrayType = argType.Contains("[");

                        // A type name with no bracket is looked up in the generated proxy
                        // assembly; if it is not found there, the argument is silently skipped.
                        if (!isArrayType)
                        {
                            //Verify if this object type exists in proxy dll
                            object argObject = GetObjectFromAssembly(client.ProxyAssembly, argType);

                            if (argObject != null)
                            {
                                //Complex argument being related to an Enumeration type
                                System.Type argObjectType = argObject.GetType();

                                if (argObjectType.IsEnum)
                                {
                                    // Enum names match without regard to case; an unknown name
                                    // throws and is reported as ExecuteFailed.
                                    argObject = Enum.Parse(argObjectType, argValue, ignoreCase: true);
                                    client.AddParameter(argObject);
                                }
                                else
                                {
                                    object argValueObject = UpdateObjectFromStructure(argObject, argValue, client.ProxyAssembly);
                                    client.AddParameter(argValueObject);
                                }
                            }
                        }
                        else
                        {
                            //For Array of complex objects in the proxy assembly
                            var trimmedType = argType.Substring(0, argType.IndexOf('['));
                            var argObject = GetObjectFromAssembly(client.ProxyAssembly, trimmedType);

                            if (argObject != null)
                            {
                                // For a complex array such as Order[], element k is read from the
                                // variable entry "value(k)", so a bound of 3 reads value(0),
                                // value(1) and value(2).
                                int uBound = GetArrayUpperBound(argValue, 0);

                                System.Type argObjectType = argObject.GetType();
                                Array objArray = Array.CreateInstance(argObjectType, uBound);

                                for (int k = 0; k < uBound; k++)
                                {
                                    //Creating and setting up values for each complex object in the given sub-array
                                    if (!argObjectType.IsEnum)
                                    {
                                        // Each element gets its own new instance so the array
                                        // entries do not share one object.
                                        var argValueObject = GetObjectFromAssembly(client.ProxyAssembly, argObject.GetType().FullName);
                                        argValueObject = UpdateObjectFromStructure(argValueObject, string.Format("{0}({1})", argValue, k), client.ProxyAssembly);
                                        objArray.SetValue(argValueObject, k);
                                    }
                                    else
                                    {
                                        object enumValue = Enum.Parse(argObjectType, GetVariableValueString(string.Format("{0}({1})", argValue, k)), ignoreCase: true);
                                        objArray.SetValue(enumValue, k);
                                    }
                                }

                                client.AddParameter(objArray);
                            }
                        }
                    }
                }

                // Assuming that the initial method calls returns something, we should watch out for NULLs
                var resultObject = client.InvokeCall();

                // A null result or a Void return type skips the result variable and structure, but
                // the request and response below are still stored.
                if (resultObject != null && !returnType.Equals ("Void", StringComparison.InvariantCultureIgnoreCase))
                {
                    var resultObjectString = resultObject.ToString();

                    // ToString on these reference types gives the type name, so comparing names
                    // picks out XML and byte results; XML is stored as its outer markup and bytes
                    // as UTF-8 text.
                    if (resultObjectString.Equals("System.Xml.XmlElement"))
                    {
                        XmlElement resultNode = resultObject as XmlElement;
                        resultObjectString = resultNode.OuterXml;
                    }

                    if (resultObjectString.Equals("System.Byte[]"))
                    {
                        resultObjectString = Encoding.UTF8.GetString((byte[])resultObject);
                    }

                    // The proxy returns this text rather than throwing when the method is missing,
                    // so it is turned into the MethodNotFound error here.
                    if (resultObjectString.Equals("Method not found"))
                    {
                        throw new ActivityException(AdvancedErrors.MethodNotFound, string.Format(R.ErrorMethodNotFound_f, methodName));
                    }

                    if (!string.IsNullOrEmpty(resultVariable))
                    {
                        UpdateVariable(resultVariable, resultObjectString);
                    }

                    if (!string.IsNullOrEmpty(resultStructure))
                    {
                        CreateReturnObject(resultStructure, resultObject);
                    }
                }

                if (!string.IsNullOrEmpty(requestVariable))
                {
                    UpdateVariable(requestVariable, client.SoapRequest);
                }

                if (!string.IsNullOrEmpty(responseVariable))
                {
                    UpdateVariable(responseVariable, client.SoapResponse);
                }
            }
            catch (AutoMateException aex)
            {
                // Activity errors pass through unchanged so they are not rewrapped by the generic
                // handler below.
                throw aex;
            }
            catch (Exception ex)
            {
                // Failures are sorted by message text, so these checks depend on the exact wording
                // of the framework messages.
                if (ex.Message.Contains("Invalid URI: The format of the URI could not be determined") ||
                    ex.Message.Contains("Could not find file"))
                {
                    throw new ActivityException(AdvancedErrors.URLorWSDLNotExist, string.Format(R.ErrorURLorWSDLNotExist_f, webServiceURL));
                }
                else if (ex.Message.Contains("Parameter count mismatch"))
                {
                    throw new ActivityException(AdvancedErrors.ParameterMismatch, R.ErrorParameterMisMatch);
                }
                else if (ex.Message.Contains("The request failed with HTTP status 401: Unauthorized"))
                {
                    throw new ActivityException(AdvancedErrors.WebServiceAccessDenied, R.ErrorAccessDenied);
                }
                else
                {
                    // The inner message is preferred because reflection invocation wraps the real
                    // fault in an outer exception.
                    if (ex.InnerException != null)
                        throw new ActivityException(AdvancedErrors.ExecuteFailed, string.Format(R.ErrorWebServiceFailed_f, ex.InnerException.Message));
                    else
                        throw new ActivityException(AdvancedErrors.ExecuteFailed, string.Format(R.ErrorWebServiceFailed_f, ex.Message));
                }
            }
        }
    }
}
