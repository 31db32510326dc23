using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Stubs;
using Xunit;

namespace Tests
{
    public class LayerDataCacheTests
    {
        private static readonly Guid plugin = ExamplePlugin.Guid;
        private readonly StandInHost host = new StandInHost();
        /// <summary>
        /// Built in the constructor because a field initializer cannot refer to the instance field
        /// host.
        /// </summary>
        private readonly LockableCache cache;

        public LayerDataCacheTests()
        {
            cache = new LockableCache(host);
        }

        /// <summary>
        /// Holds the cache's lock, as the kind-of-layer subclasses do while they use the cache.
        /// </summary>
        private class LockableCache : LayerDataCache<ExampleLayerSettings>
        {
            /// <summary>
            /// plugin is static, so it can be passed to the base constructor.
            /// </summary>
            public LockableCache(StandInHost host) : base(plugin, host)
            {
            }

            /// <summary>
            /// While the action runs, anything locking the same object waits, which holds off the
            /// cache's timers.
            /// </summary>
            public void WhileLocked(Action action)
            {
                lock (cache) action();
            }
        }

        private ExampleLayerSettings Stored(Layer layer)
        {
            return host.Store.GetLayerData<ExampleLayerSettings>(plugin, layer);
        }

        [Fact]
        public void GetsOrCreatesSettingsOfItsLayerKinds()
        {
            Layer layer = host.AddLayer(new Layer());
            // A layer with no stored data and no created settings yields null until
            // GetOrCreateParameters is called.
            Assert.Null(cache.GetParameters(layer));
            ExampleLayerSettings created = cache.GetOrCreateParameters(layer);
            Assert.Same(created, cache.GetParameters(layer));
            // Created settings reach the host store only when the project is saved.
            host.SaveProject();
            Assert.NotNull(Stored(layer));

            Layer storedLayer = host.AddLayer(new Layer());
            // Data put straight into the store is found by GetParameters.
            host.Store.StoreLayerData(plugin, storedLayer, new ExampleLayerSettings { Exposure = 3 });
            Assert.Equal(3, cache.GetParameters(storedLayer).Exposure);

            // Each kind cache creates settings only for its own layer kind. A plain Layer gets
            // null.
            AssertServesOnly(new TileLayerDataCache<ExampleLayerSettings>(plugin, host), new TileLayer());
            AssertServesOnly(new AnnotationLayerDataCache<ExampleLayerSettings>(plugin, host), new AnnotationLayer());
            AssertServesOnly(new GroupLayerDataCache<ExampleLayerSettings>(plugin, host), new LayerGroup());
        }

        private static void AssertServesOnly(ILayerDataCache<ExampleLayerSettings> kindCache, ILayer ownKind)
        {
            Assert.NotNull(kindCache.GetOrCreateParameters(ownKind));
            Assert.Null(kindCache.GetOrCreateParameters(new Layer()));
        }

        [Fact]
        public void SavesChangesWhenHostSavesOrLeavesProject()
        {
            Layer layer = host.AddLayer(new Layer());
            ExampleLayerSettings settings = cache.GetOrCreateParameters(layer);

            settings.Exposure = 7;
            // Saving writes edits through but keeps the same cached instance.
            host.SaveProject();
            Assert.Equal(7, Stored(layer).Exposure);
            Assert.Same(settings, cache.GetParameters(layer));

            settings.Exposure = 8;
            // Changing project saves the pending edit (8) and drops cached instances, so the next
            // read is a fresh object.
            host.ChangeProject();
            ExampleLayerSettings reread = cache.GetParameters(layer);
            Assert.NotSame(settings, reread);
            Assert.Equal(8, reread.Exposure);

            reread.Exposure = 9;
            // Closing likewise saves the pending edit (9) and drops the cache.
            host.Close();
            Assert.Equal(9, Stored(layer).Exposure);
            Assert.NotSame(reread, cache.GetParameters(layer));
        }

        [Fact]
        public void ForgetsLayerRemovedByHost()
        {
            Layer layer = host.AddLayer(new Layer());
            ExampleLayerSettings settings = cache.GetOrCreateParameters(layer);
            host.SaveProject();
            settings.Exposure = 5;

            // Removing the layer deletes its stored data and cache entry. The unsaved edit (5) is
            // not written back by a later save.
            host.RemoveLayer(layer);

            Assert.Null(Stored(layer));
            Assert.Null(cache.GetParameters(layer));
            host.SaveProject();
            Assert.Null(Stored(layer));
        }

        [Fact]
        public void TimersSaveChangesAndDropLayersGoneFromWorkspace()
        {
            Layer kept = host.AddLayer(new Layer());
            // Never added to the host, so it counts as gone from the workspace.
            Layer gone = new Layer();
            ExampleLayerSettings keptSettings = cache.GetOrCreateParameters(kept);
            ExampleLayerSettings goneSettings = cache.GetOrCreateParameters(gone);

            keptSettings.Exposure = 4;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Null(Stored(kept));
            // Holding the lock for six seconds keeps the timers out. Meanwhile the gone layer's
            // settings stay cached.
            cache.WhileLocked(() =>
            {
                Thread.Sleep(6000);
                Assert.Same(goneSettings, cache.GetParameters(gone));
            });
            // Polls until the timers have both saved kept and dropped gone, giving up after 15
            // seconds.
            while ((Stored(kept) == null || cache.GetParameters(gone) == goneSettings) && watch.Elapsed.TotalSeconds < 15)
                Thread.Sleep(100);

            // The upper bound fails the test if polling gave up.
            Assert.InRange(watch.Elapsed.TotalSeconds, 4.5, 15);
            Assert.Equal(4, Stored(kept).Exposure);
            Assert.Same(keptSettings, cache.GetParameters(kept));
            Assert.NotSame(goneSettings, cache.GetParameters(gone));
        }

        [Fact]
        public async Task CreatingAndEditingSettingsAtOnceDoNotDeadlock()
        {
            ExampleLayerSettings edited = cache.GetOrCreateParameters(host.AddLayer(new Layer()));
            Stopwatch watch = Stopwatch.StartNew();
            // Creation is capped at 20000 layers or three seconds. Editing runs alongside until
            // creation ends, so the two overlap.
            Task creating = Task.Run(() =>
            {
                for (int i = 0; i < 20000 && watch.Elapsed.TotalSeconds < 3; i++)
                    cache.GetOrCreateParameters(new Layer());
            });
            Task editing = Task.Run(() =>
            {
                while (!creating.IsCompleted)
                    edited.Exposure++;
            });

            Task both = Task.WhenAll(creating, editing);
            // WhenAny returns both only if both finish within 20 seconds. Otherwise they are taken
            // to be deadlocked.
            Assert.Same(both, await Task.WhenAny(both, Task.Delay(TimeSpan.FromSeconds(20))));
        }
    }
}
