/*
 * Marker contract with no members, implemented by the tile layer cache.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Common.Manager
{
    public interface ITileLayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
    }
}
