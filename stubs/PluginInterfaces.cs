// Stand-in for the host application's plug-in interfaces and services: only the members that the
// library and the stand-in host use.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface ILayer
    {
    }

    public interface ITileLayer : ILayer
    {
    }

    public interface IAnnotationLayer : ILayer
    {
    }

    public interface ILayerGroup : ILayer
    {
    }

    public interface IServiceFactory
    {
        T GetService<T>();
    }

    public interface IAppCore
    {
        IExperimentWorkspace ExperimentWorkspace { get; }
    }

    public interface IExperimentWorkspace
    {
        ILayerManager LayerManager { get; }
    }

    public interface ILayerManager
    {
        IEnumerable<ILayer> Layers { get; }
    }

    public interface IHolderInfo
    {
        Guid HolderGuid { get; }
    }

    public interface IHolderDefinition
    {
        string Name { get; }
        Guid HolderGuid { get; }
        DateTime DefinitionTimeStamp { get; }
        Version DefinitionVersion { get; }
        Position HolderOffset { get; }
        IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; }
    }

    public interface IFiducialInfo
    {
        Guid FiducialGuid { get; }
    }

    public interface IFiducialDefition
    {
        Guid FiducialGuid { get; }
        IFiducialReferenceImage ReferenceImage { get; }
        IFiducialGuidanceImage GuidanceImage { get; }
    }

    public interface IFiducialReferenceImage
    {
        string FilePath { get; }
    }

    public interface IFiducialGuidanceImage
    {
        string FilePath { get; }
    }

    public interface IFiducialAcquisitionInfo
    {
    }

    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// Keeps each plug-in's data for each layer.
    /// </summary>
    public interface IConfigurationProvider
    {
        T GetLayerData<T>(Guid pluginGuid, ILayer layer) where T : class;
        void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layer, object data);
        void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layer);
    }

    /// <summary>
    /// A layer that carries plug-in data.
    /// </summary>
    public interface ILayerPluginInfo
    {
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerRemoved;
    }

    public interface IApplicationService
    {
        event EventHandler CurrentProjectChanging;
        event EventHandler Closing;
        event EventHandler CurrentProjectWillBeSaved;
    }
}
