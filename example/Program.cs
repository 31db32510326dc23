using System;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Stubs;

namespace Example
{
    /// <summary>
    /// Plays a plug-in: runs one job, keeps one layer's settings, and gets a holder's definition
    /// for a project. Arguments: [built-in holders folder] [holder GUID] [project folder].
    /// </summary>
    public static class Program
    {
        public static readonly Guid ShippedHolderGuid = new Guid("6d1f6f9e-2b7a-4c43-9d0e-5a3c1b2f7e10");

        public static void Main(string[] args)
        {
            RunJob();
            RunLayerSettings();
            // A malformed GUID in args[1] throws FormatException here, outside the try in
            // RunHolderDefinition, and so ends Main.
            RunHolderDefinition(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "holders"),
                                args.Length > 1 ? new Guid(args[1]) : ShippedHolderGuid,
                                args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "example-project"));
        }

        private static void RunJob()
        {
            ExampleJobEngine engine = new ExampleJobEngine();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            // Handlers are attached before Start so that no event of the run is missed.
            engine.StateChanged += (sender, e) => Console.WriteLine("Job state: {0}", engine.State);
            engine.Completed += (sender, e) =>
            {
                Console.WriteLine("Job completed: {0}, progress {1}", engine.CurrentActivityDescription, engine.Progress);
                completed.Set();
            };
            engine.Start(new ExampleJob { Steps = 3 });
            // Waits with no timeout, so this returns only once Completed has been raised.
            completed.Wait();
        }

        private static void RunLayerSettings()
        {
            StandInHost host = new StandInHost();
            TileLayerDataCache<ExampleLayerSettings> cache = new TileLayerDataCache<ExampleLayerSettings>(ExamplePlugin.Guid, host);
            // AddLayer returns the same TileLayer, which is also the ILayerPluginInfo key the
            // store looks up below.
            TileLayer layer = host.AddLayer(new TileLayer());

            ExampleLayerSettings settings = cache.GetOrCreateParameters(layer);
            settings.Exposure = 12.5;
            host.SaveProject();
            // GetText gives null when nothing was stored for this plug-in and layer, and the line
            // then ends empty.
            Console.WriteLine("Stored layer settings:\n{0}", host.Store.GetText(ExamplePlugin.Guid, layer));
        }

        private static void RunHolderDefinition(string builtInFolder, Guid holderGuid, string projectFolder)
        {
            ExampleHolderProvider provider = new ExampleHolderProvider(builtInFolder, new ExamplePlugin());
            try
            {
                // A null result is reported and ends the method. Any exception, from loading or
                // from the cast and folder listing below, ends in the catch.
                IHolderDefinition definition = provider.GetHolderDefinition(new HolderInfo(holderGuid), projectFolder);
                if (definition == null)
                {
                    Console.WriteLine("No definition of holder {0}", holderGuid);
                    return;
                }

                Console.WriteLine("Holder '{0}' [{1}] version {2}, offset {3}", definition.Name, definition.HolderGuid, definition.DefinitionVersion, definition.HolderOffset);
                foreach (IFiducialDefition fiducial in definition.FiducialDefinitions.Values)
                {
                    // The cast throws InvalidCastException for a fiducial of another type, which
                    // the catch reports. Name is read through the cast because IFiducialDefition
                    // has no Name.
                    Console.WriteLine("  Fiducial '{0}' [{1}]", ((ExampleFiducialDefinition)fiducial).Name, fiducial.FiducialGuid);
                    Console.WriteLine("    reference image: {0}", fiducial.ReferenceImage.FilePath);
                    Console.WriteLine("    guidance image:  {0}", fiducial.GuidanceImage == null ? "none" : fiducial.GuidanceImage.FilePath);
                }
                // Throws DirectoryNotFoundException when the project folder does not exist, and
                // the catch prints its message.
                Console.WriteLine("Project folder {0} holds: {1}", projectFolder, string.Join(", ", Directory.GetFileSystemEntries(projectFolder, "*", SearchOption.AllDirectories)));
            }
            catch (Exception ex)
            {
                // Only the message is printed, without the exception type or stack trace.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
