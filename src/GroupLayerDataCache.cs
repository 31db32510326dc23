using System;
using System.Linq;

using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

using System.ComponentModel;

namespace Rendario.Applications.Perseus.Common.Manager
{
    /// <summary>
    /// Caches settings only for group layers; any other layer kind gets null.
    /// </summary>
    public class GroupLayerDataCache<T> : LayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        /// <summary>
        /// Class constructor.
        /// </summary>
        public GroupLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory) : base(pluginGuid, serviceFactory)
        {
        }

        /// <summary>
        /// Gets or creates the parameters for the given layer.
        /// </summary>
        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            // check if it is an item
            lock (cache)
            {
                ILayerGroup layerGroup = layer as ILayerGroup;
                // Non-group layers return null even when creation was asked for.
                if (layerGroup == null) return null;

                // check if we have it in the cache
                if (!cache.Keys.Contains(layerGroup))
                {
                    // load the parameters
                    var parameters = configProvider.GetLayerData<T>(pluginGuid, layerGroup);

                    // no parameters stored in the config
                    if (parameters == null)
                    {
                        // A new default object is queued at once so it is stored on the next save
                        // even if no property ever changes.
                        if (createIfNotExist)
                        {
                            parameters = new T();
                            lock (saveQueue)
                            {
                                // The key check avoids a duplicate-key exception if the group is
                                // already queued.
                                if (!saveQueue.Keys.Contains(layerGroup)) saveQueue.Add(layerGroup, parameters);
                            }
                        }
                        else
                        {
                            // Nothing is cached on a miss without creation, so the next call asks
                            // the configuration again.
                            return null;
                        }
                    }

                    // add it to the cache
                    cache.Add(layerGroup, parameters);
                    // Hooked only after being cached, because the change handler looks the layer
                    // up in the cache.
                    parameters.PropertyChanged += acqParams_PropertyChanged;
                }

                return cache[layerGroup];
            }
        }
    }
}
