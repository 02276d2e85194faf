/*
 * Holds the settings of Load Model and Run Model, which both name a session by SessionName.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.MachineLearning
{
    public class LoadModelBinder : Binder
    {
        /// <summary>The folder holding MLModel.zip, ModelInput.cs and ModelOutput.cs.</summary>
        public string ModelLocation { get; set; }
        public string SessionName { get; set; }
    }

    public class RunModelBinder : Binder
    {
        public string SessionName { get; set; }
        /// <summary>
        /// Inputs are given by name, one ModelInputProperty per input, and the list starts empty
        /// rather than null.
        /// </summary>
        public List<ModelInputProperty> Inputs { get; set; } = new List<ModelInputProperty>();
        public string ResultStructure { get; set; }
        public string ResultVariable { get; set; }
    }
}
