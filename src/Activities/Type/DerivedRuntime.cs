/*
 * Registers types taken from outside sources in the session, where Define and CreateObject look up
 * types by name. In WSDL mode a DynamicWebServiceProxy is set up with a protocol, the warnings
 * flag, authentication and an optional client certificate. It then builds an assembly from the
 * WSDL, and each type not derived directly from SoapHttpClientProtocol is stored under its full
 * name. In DLL mode the file's bytes are loaded as an assembly and each of its types is stored the
 * same way. A name already in the session stops the loop with TypeAlreadyExist, and exceptions
 * that are not AutoMateException are wrapped as CreatingTypeFailed.
 */
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.Type;
using AutoMate.Plugins.Advanced.Core;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Advanced.WebService;
using AutoMate.Plugins.Runtime;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.DerivedActivity))]
    public class DerivedRuntime : ActivityRuntime
    {

        protected override void ExecuteStep(ExecuteArgs args)
        {

            DerivedBinder binder = args.Binder as DerivedBinder;
            DerivedMode rMode = binder.Define;

            Progress = (30);

            try
            {

                if (rMode == DerivedMode.Wsdl)
                {
                    string rWsdl = binder.RWsdl;
                    Log(R.ActivityRunningTypeDerived, rWsdl);

                    AuthMode authType = binder.AuthType;
                    SoapVersion protocol = binder.Protocol;
                    // The settings below are applied before BuildAssemblyFromWsdl runs; any
                    // SoapVersion other than Soap selects the "Soap12" protocol name.
                    DynamicWebServiceProxy client = new DynamicWebServiceProxy();

                    // Set WSDL
                    client.Wsdl = rWsdl;

                    // Set Web Service protocol
                    if (protocol == SoapVersion.Soap)
                        client.ProtocolName = "Soap";
                    else
                        client.ProtocolName = "Soap12";

                    client.IgnoreWarnings = binder.IgnoreWarnings;

                    // Set WebService Authentication
                    if (authType != AuthMode.None)
                    {
                        // Username, password and domain are passed only when an authentication
                        // mode other than None is chosen.
                        string password = binder.Password;
                        client.SetWebServiceAuthentication(authType, binder.Username, password, binder.Domain);
                    }

                    // Set SSL certificate
                    if (!string.IsNullOrWhiteSpace(binder.Certificate))
                    {
                        // if passphrase is not null do this
                        string certificatePath = binder.Certificate;
                        // The certificate value is used as a file path. A non-blank passphrase is
                        // passed to X509Certificate2 to open it; otherwise the certificate is
                        // loaded without one.
                        if (!string.IsNullOrWhiteSpace(binder.Passphrase))
                        {
                            client.ClientCertificate = new X509Certificate2(certificatePath, binder.Passphrase);
                        }
                        else
                        {
                            client.ClientCertificate = new X509Certificate2(certificatePath);
                        }
                    }

                    Progress = (60);

                    System.Type[] ts = null;

                    try
                    {
                        // GetTypes lists every type of the assembly built from the WSDL, the
                        // generated client classes included.
                        ts = client.BuildAssemblyFromWsdl(rWsdl).GetTypes();
                    }
                    catch (Exception ex1)
                    {
                        // Failures are sorted by their message text. An unparseable URI or a
                        // missing file becomes URLorWSDLNotExist, an HTTP 401 becomes
                        // AccessDenied, and anything else is rethrown to the outer handlers.
                        if (ex1.Message.Contains("Invalid URI: The format of the URI could not be determined") ||
                            ex1.Message.Contains("Could not find file"))
                        {
                            throw new ActivityException(AdvancedErrors.URLorWSDLNotExist, string.Format(R.ErrorURLorWSDLNotExist_f, rWsdl));
                        }
                        else if(ex1.Message.Contains("The request failed with HTTP status 401: Unauthorized"))
                        {
                            throw new ActivityException(AdvancedErrors.AccessDenied, R.ErrorAccessDenied);
                        }
                        else
                        {
                            throw ex1;
                        }
                    }

                    if (ts != null)
                    {
                        // Each type is checked and added in turn, so when a name clash throws
                        // partway through, the types added before it stay in the session.
                        foreach (System.Type t in ts)
                        {
                            // Types deriving directly from SoapHttpClientProtocol are the
                            // generated service clients and are not registered; every other type,
                            // such as the service's data classes, is registered.
                            if (t.BaseType != typeof(SoapHttpClientProtocol))
                            {
                                // It's a temporary solution whether the type exists.
                                // A proper way is to wrap the name space with current activty name 
                                // when serialize and deserialize .xml files.
                                // Currently, do not support same name type exist.
                                if (!ContainsSession(t.FullName))
                                {
                                    AutoMateType inSt = new AutoMateType();
                                    inSt.DerivedType = t;
                                    AddSession(t.FullName, inSt, false);
                                }
                                else
                                    throw new ActivityException(AdvancedErrors.TypeAlreadyExist,
                                                                string.Format(R.ErrorTypeAlreadyExist_f, t.FullName));
                            }
                        }
                    }
                }
                else
                {
                    // Derived from DLL file

                    string dllPath = binder.RDllPath;

                    // A missing file is reported before any reading or logging takes place.
                    if (!File.Exists(dllPath))
                    {
                        throw new ActivityException(AdvancedErrors.FileNotExist, String.Format(R.ErrorFileNotExist_f, dllPath));
                    }

                    Log(R.ActivityRunningTypeDerived, dllPath);

                    Progress = 60;

                    Assembly userAssembly = null;
                    try
                    {
                        // The bytes are read first and then loaded from memory, so the assembly is
                        // not loaded from the path and the file is closed once ReadAllBytes
                        // returns.
                        userAssembly = Assembly.Load(File.ReadAllBytes(dllPath));

                        if (userAssembly != null)
                        {
                            // Unlike WSDL mode, every type of the DLL is registered, with no
                            // base-type filter.
                            System.Type[] ts = userAssembly.GetTypes();

                            if (ts != null)
                            {
                                foreach (System.Type t in ts)
                                {
                                    // It's a temporary solution whether the type exists.
                                    // A proper way is to wrap the name space with current activty name 
                                    // when serialize and deserialize .xml files.
                                    //Currently, do not support same name type exist.
                                    if (!ContainsSession(t.FullName))
                                    {
                                        AutoMateType inSt = new AutoMateType();
                                        inSt.DerivedType = t;
                                        AddSession(t.FullName, inSt, false);
                                    }
                                    else
                                        throw new ActivityException(AdvancedErrors.TypeAlreadyExist,
                                                                    string.Format(R.ErrorTypeAlreadyExist_f, t.FullName));
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The bare throw passes any load or registration failure on unchanged. For
                        // example, a file that is not a .NET assembly then surfaces from the outer
                        // handler as CreatingTypeFailed.
                        throw;
                    }
                    finally
                    {
                        userAssembly = null;
                    }
                }
            }
            catch (AutoMateException e)
            {
                // This type of exceptions are from business model, not Runtime. 
                // This type of exceptions are bubble extremely, because it should be handled 
                // by Runtime in a function whole(maybe across functions).
                throw e;
            }
            catch (Exception ex)
            {
                // Only the message of the caught exception survives, formatted into
                // R.ErrorTypeFailed_f.
                throw new ActivityException(AdvancedErrors.CreatingTypeFailed, string.Format(R.ErrorTypeFailed_f, ex.Message));
            }

            // Progress reaches 90 only when no exception left the try block.
            Progress = (90);
        }
    }
}
