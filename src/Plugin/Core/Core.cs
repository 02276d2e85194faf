using System;

namespace AutoMate.Plugins.Advanced.Core
{
    /// <summary>A session holding a type that steps defined or derived.</summary>
    public class AutoMateType : IDisposable
    {
        public System.Type DerivedType { get; set; }

        public void Dispose()
        {
        }
    }

    /// <summary>A session telling the type of a structure that a step filled.</summary>
    public class JsonType : IDisposable
    {
        public System.Type DerivedType { get; set; }
        public string ObjectName { get; set; }

        public void Dispose()
        {
        }
    }
}
