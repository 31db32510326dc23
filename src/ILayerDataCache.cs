/*
 * Contract for per-layer parameter objects: one call creates a default when none exists, the other
 * only looks up.
 */
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Common.Manager
{
	public interface ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
	{
		T GetOrCreateParameters(ILayer layer);
		T GetParameters(ILayer layer);
	}
}
