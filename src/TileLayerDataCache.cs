/*
 * Restricts the shared per-layer parameter cache to tile layers: any other layer, or null, yields
 * null and leaves the cache untouched. For tile layers it follows the base class steps: cached
 * object, else data from the configuration provider, else a new default queued for saving when
 * creation is allowed.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using System.Linq;
using System.Threading; 

namespace Rendario.Applications.Perseus.Common.Manager
{
	public class TileLayerDataCache<T> : LayerDataCache<T>, ITileLayerDataCache<T> where T : class, INotifyPropertyChanged, new()
	{
		public TileLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory)
			: base(pluginGuid, serviceFactory)
		{

		}

		#region Private Methods
		protected override T GetParameters(ILayer layer, bool createIfNotExist)
		{
			lock (cache)
			{
				// Returning before the lookup keeps non-tile layers out of the cache, so they get
				// no change handler or save queue entry.
				var tileLayer = layer as ITileLayer;

				if (tileLayer == null)
				{
					return default(T);
				}

				if (!cache.Keys.Contains(tileLayer))
				{
					T param = configProvider.GetLayerData<T>(pluginGuid, tileLayer);

					if (param == null)
					{
						if (createIfNotExist)
						{
							param = new T();
							bool lockTaken = false;
							try
							{
								Monitor.Enter(saveQueue, ref lockTaken);
								if (!saveQueue.Keys.Contains(tileLayer))
								{
									saveQueue.Add(tileLayer, param);
								}
							}
							finally
							{
								if (lockTaken) Monitor.Exit(saveQueue);
							}
						}
						else
						{
							return null; 
						}
					}

					cache.Add(tileLayer, param);
					param.PropertyChanged += acqParams_PropertyChanged;							
				}

				 return cache[tileLayer];				
			}
		}
		#endregion
	}
}
