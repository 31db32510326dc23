/*
 * Keeps one change-tracked parameter object of type T per layer, loads it from the configuration
 * provider on first request and writes changes back in batches. A changed object is put in a save
 * queue keyed by its layer. A one-shot save timer, restarted on each change, flushes the whole
 * queue five seconds after the last change. A second timer, restarted alongside it, drops cache
 * entries for layers the layer manager no longer holds. The cache and the save queue are each
 * guarded by a monitor on the collection itself.
 */
using System;
using System.ComponentModel;
using System.Linq; 
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using System.Threading; 
using System.Collections.Generic;
using System.Timers;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Common.Manager
{
	public partial class LayerDataCache<T> : ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
	{
		protected IServiceFactory serviceFactory;

		private System.Timers.Timer saveTimer;
		private System.Timers.Timer invalidateCache; 
		/// <summary>
		/// Class constructor.
		/// </summary>
		public LayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory)
		{
			this.pluginGuid = pluginGuid;
			this.serviceFactory = serviceFactory;

			// get the services
			configProvider = serviceFactory.GetService<IConfigurationProvider>();

			var layerService = serviceFactory.GetService<ILayersManagerService>();
			layerService.LayerRemoved += new EventHandler<LayerEventArgs>(layerService_LayerRemoved);

			var applicationService = serviceFactory.GetService<IApplicationService>();
			applicationService.CurrentProjectChanging += new EventHandler(SaveAllEvent);
			applicationService.Closing += new EventHandler(SaveAllEvent);
			applicationService.CurrentProjectWillBeSaved += new EventHandler(SaveAllNoCleanEvent);

			saveTimer = new System.Timers.Timer(5000);
			saveTimer.Elapsed += saveTimer_Elapsed;
			// AutoReset false makes it fire once per Start; since every property change restarts
			// it, a burst of edits produces a single save five seconds after the last edit.
			saveTimer.AutoReset = false;


			invalidateCache = new System.Timers.Timer(5000);
			invalidateCache.Elapsed += new ElapsedEventHandler((sender, args) =>
			{
				// Disabling itself makes each restart yield exactly one sweep.
				invalidateCache.Enabled = false;
				ILayerManager layerMan = serviceFactory.GetService<IAppCore>().ExperimentWorkspace.LayerManager;
				if (layerMan == null) return; 
                
                //invalidate layers that are removed.

				lock (cache)
				{
					// Keys are copied first because removing from the collection while enumerating
					// its live key view would throw.
					var keys = cache.Keys.ToList();
					foreach (ILayer layer in keys)
					{
						if (!layerMan.Layers.Contains(layer))
						{
							cache.Remove(layer);
						}
                    
					}
				}
			});
		}

		void saveTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(saveQueue, ref lockTaken);
				foreach (ILayer layer in saveQueue.Keys)
				{
					// Each entry is written with its layer cast to ILayerPluginInfo. The queue is
					// cleared only after every store succeeds, so if one throws, the whole queue
					// stays queued, including entries already written.
					configProvider.StoreLayerData(pluginGuid, layer as ILayerPluginInfo, saveQueue[layer]);
				}

				saveQueue.Clear();
			}
			catch(Exception ex)
			{
				LOG.Write(ex, "Save timer elapsed failed",Log.SourceId.AppCore);
			}
			finally
			{
				if (lockTaken) Monitor.Exit(saveQueue);
			}
		}

		protected void acqParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			bool saveQueueLockTaken = false;
			bool cacheLockTaken = false;
			try
			{
				// Locks are taken as cache then saveQueue, the order GetParameters takes them
				// in, so the two cannot wait for each other.
				Monitor.Enter(cache, ref cacheLockTaken);
				// The layer is found by reference equality of stored value and sender in a linear
				// scan. An object whose entry was dropped by invalidation yields a null key, so
				// nothing is queued, but both timers are still restarted.
				ILayer layer = cache.FirstOrDefault(x => x.Value == sender).Key;

				if (layer != null)
				{
					Monitor.Enter(saveQueue, ref saveQueueLockTaken);
					// The queue holds the same object as the cache, so later edits to it are
					// picked up by the flush.
					if (!saveQueue.Keys.Contains(layer))
						saveQueue.Add(layer, cache[layer]);
					else saveQueue[layer] = cache[layer];
				}

				saveTimer.Stop();
				saveTimer.Start();
				invalidateCache.Stop();
				invalidateCache.Start();
			}
			catch(Exception)
			{ 
				
			}
			finally
			{
				if (cacheLockTaken) Monitor.Exit(cache);
				if (saveQueueLockTaken) Monitor.Exit(saveQueue);
			}
		}
		#region Private Methods
		protected virtual T GetParameters(ILayer layer, bool createIfNotExist)
		{
			lock (cache)
			{
				if (layer == null)
				{
					return null;
				}

				if (!cache.Keys.Contains(layer))
				{
					// Only a cache miss reaches the configuration provider; a loaded object is
					// cached but not queued.
					T param = configProvider.GetLayerData<T>(pluginGuid, layer);

					if (param == null)
					{
						if (createIfNotExist)
						{
							// The new default is queued so the next flush writes it even if none
							// of its properties changes; an entry already queued for this layer is
							// kept.
							param = new T();
							bool lockTaken = false;
							try
							{
								Monitor.Enter(saveQueue, ref lockTaken);
								if (!saveQueue.Keys.Contains(layer))
								{
									saveQueue.Add(layer, param);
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

					cache.Add(layer, param);
					// Subscribing only on insertion gives one handler per cached object; after
					// invalidation drops an entry, the next call caches and subscribes a fresh
					// object.
					param.PropertyChanged += acqParams_PropertyChanged;							
				}

				 return cache[layer];				
			}
		}
		#endregion

		#region ILayerDataCache<T> Members

		/// <summary>
		/// Same lookup as GetParameters, but a layer with no stored data gets a new default
		/// instance instead of null.
		/// </summary>
		public T GetOrCreateParameters(ILayer layer)
		{
			return GetParameters(layer, true);
		}

		public T GetParameters(ILayer layer)
		{
			return GetParameters(layer, false);
		}

		#endregion
	}
}
