using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using System.Xml.Serialization;

namespace Rendario.Applications.Perseus.Common.Manager
{
    /// <summary>
    /// Keeps one settings object per layer; the save queue holds only those changed or newly
    /// created since the last save, so unchanged layers are never written back.
    /// </summary>
    public partial class LayerDataCache<T> : ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        protected readonly Guid pluginGuid;

        protected readonly IConfigurationProvider configProvider;

        void layerService_LayerRemoved(object sender, LayerEventArgs e)
        {
            if (e.Layer != null)
            {
                // remove its annotation from the cache
                lock (cache)
                {
                    // A removed layer that was never cached has nothing to unhook, but its stored
                    // data is still deleted below.
                    if (cache.Keys.Contains(e.Layer))
                    {
                        // Unhook before removing, or later edits to the old object would queue a
                        // layer that no longer exists.
                        cache[e.Layer].PropertyChanged -= acqParams_PropertyChanged;
                        cache.Remove(e.Layer);
                    }
                }

                // remove it also from the save queue -- it will not have to be saved
                lock (saveQueue)
                {
                    // Dropping it from the queue stops a later SaveAll from writing data back for
                    // a deleted layer.
                    saveQueue.Remove(e.Layer);
                }

                // remove the annotation from the configuration
                if (e.Layer is ILayerPluginInfo) configProvider.DeleteLayerData(pluginGuid, (ILayerPluginInfo)e.Layer);
            }
        }

        /// <summary>
        /// Event callback when the application wants to save the changes immediately but not throw away the cache, which is still needed
        /// </summary>
        private void SaveAllNoCleanEvent(object sender, EventArgs e)
        {
            SaveAll();
        }

        /// <summary>
        /// Event handler when the system changes from the current project. We save all the changes in this case and clean the cache.
        /// </summary>
        void SaveAllEvent(object sender, EventArgs e)
        {
            SaveAll();
            ClearCache();
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        void ClearCache()
        {
            // Only the cache is cleared; the queue was emptied by SaveAll just before, in
            // SaveAllEvent.
            lock (cache)
            {
                foreach (var item in cache.Values)
                    item.PropertyChanged -= acqParams_PropertyChanged;

                cache.Clear();
            }
        }

        protected Dictionary<ILayer, T> cache = new Dictionary<ILayer, T>();
        protected Dictionary<ILayer, T> saveQueue = new Dictionary<ILayer, T>();

        /// <summary>
        /// Forces the object to store all data. 
        /// </summary>
        private void SaveAll()
        {
            lock (saveQueue)
            {
                foreach (KeyValuePair<ILayer, T> pair in saveQueue)
                {
                    // Layers that are not ILayerPluginInfo are dropped from the queue without
                    // being stored.
                    if (pair.Key is ILayerPluginInfo)
                        configProvider.StoreLayerData(pluginGuid, pair.Key as ILayerPluginInfo, pair.Value);
                }

                // Clearing after the loop means the next save writes only objects changed since
                // this one.
                saveQueue.Clear();
            }
        }
    }
}
