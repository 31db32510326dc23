// Stand-in for the host application, which is not rebuilt: it serves the services that the layer
// caches ask for, keeps the workspace's layers and each plug-in's layer data, and lets a caller
// raise the host's project and layer events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Stubs
{
    public class StandInHost : IServiceFactory, ILayersManagerService, IApplicationService, IAppCore, IExperimentWorkspace, ILayerManager
    {
        private readonly List<ILayer> layers = new List<ILayer>();

        public StandInHost()
        {
            Store = new LayerDataStore();
        }

        public LayerDataStore Store { get; private set; }

        public T GetService<T>()
        {
            return (T)(typeof(T) == typeof(IConfigurationProvider) ? Store : (object)this);
        }

        public event EventHandler<LayerEventArgs> LayerRemoved;
        public event EventHandler CurrentProjectChanging;
        public event EventHandler Closing;
        public event EventHandler CurrentProjectWillBeSaved;

        public IExperimentWorkspace ExperimentWorkspace { get { return this; } }

        public ILayerManager LayerManager { get { return this; } }

        public IEnumerable<ILayer> Layers
        {
            get { lock (layers) return layers.ToArray(); }
        }

        public T AddLayer<T>(T layer) where T : ILayer
        {
            lock (layers) layers.Add(layer);
            return layer;
        }

        public void RemoveLayer(ILayer layer)
        {
            lock (layers) layers.Remove(layer);
            LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
        }

        public void ChangeProject()
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        public void SaveProject()
        {
            CurrentProjectWillBeSaved?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Keeps each layer's data per plug-in as XML text, as a project file would, so every read
    /// gives a fresh object.
    /// </summary>
    public class LayerDataStore : IConfigurationProvider
    {
        private readonly Dictionary<Tuple<Guid, ILayerPluginInfo>, string> data = new Dictionary<Tuple<Guid, ILayerPluginInfo>, string>();

        public T GetLayerData<T>(Guid pluginGuid, ILayer layer) where T : class
        {
            string text = GetText(pluginGuid, layer as ILayerPluginInfo);
            return text == null ? null : (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(text));
        }

        public void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layer, object value)
        {
            if (layer == null) throw new ArgumentNullException("layer");
            StringWriter writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            lock (data) data[Tuple.Create(pluginGuid, layer)] = writer.ToString();
        }

        public void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layer)
        {
            lock (data) data.Remove(Tuple.Create(pluginGuid, layer));
        }

        public string GetText(Guid pluginGuid, ILayerPluginInfo layer)
        {
            string text;
            lock (data) return data.TryGetValue(Tuple.Create(pluginGuid, layer), out text) ? text : null;
        }
    }

    public class Layer : ILayer, ILayerPluginInfo
    {
    }

    public class TileLayer : Layer, ITileLayer
    {
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
    }

    public class LayerGroup : Layer, ILayerGroup
    {
    }

    public class HolderInfo : IHolderInfo
    {
        public HolderInfo(Guid holderGuid)
        {
            HolderGuid = holderGuid;
        }

        public Guid HolderGuid { get; private set; }
    }
}
