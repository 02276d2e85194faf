/*
 * Declares the plugin's COM-visible runtime class, an empty AmRuntime subclass linked to
 * AdvancedPlugin through its attributes and fixed GUID.
 */
using System;
using System.Runtime.InteropServices;
using AutoMate.Plugins.Runtime;
using System.Xml.Serialization;
using AutoMate.Plugins.Advanced.Actions;

namespace AutoMate.Plugins.Advanced.Runtime
{
    [Guid("E65FCC93-E5FB-47A2-B083-47C6669E9C07")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [PluginAttribute(DefinedBy = typeof(AdvancedPlugin))]
    public class AdvancedPluginRuntime : AmRuntime
    {
    }
}
