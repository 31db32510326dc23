using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Common.Manager
{
    /// <summary>
    /// A holder definition that remembers the XML file it came from, so saving can copy that file
    /// into the project.
    /// </summary>
    public interface IPluginHolderDefinition :IHolderDefinition
    {

        /// <summary>
        /// OriginalDefinitionXmlFilePath - contains the file that corresponds to this PluginHolderDefinition.
        /// </summary>
        string OriginalDefinitionXmlFilePath { get; set; }
    }
}
