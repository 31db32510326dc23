/*
 * Defines the example plug-in's parts for the host library. ExampleJobEngine runs an ExampleJob in
 * steps. ExampleLayerSettings is a per-layer settings object that reports its changes. The holder
 * and fiducial definitions are read from XML. ExampleHolderProvider turns a definition path into
 * an ExampleHolderDefinition, which reads the holder-level acquisition parameters and passes them
 * to each fiducial it builds; a fiducial without its own parameters node reuses that holder
 * instance. ExamplePlugin.Guid identifies the plug-in and is the key Program uses for its layer
 * data.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Example
{
    /// <summary>
    /// The example plug-in: its descriptor, and the classes it derives from the library.
    /// </summary>
    public class ExamplePlugin : IPluginDescriptor
    {
        /// <summary>
        /// Fixed identity of the plug-in. PluginGuid returns it and Program keys the layer data by
        /// it, so data stored under one value is not found under another.
        /// </summary>
        public static readonly Guid Guid = new Guid("a3c51f0e-7d42-4b8e-9f16-2c0d8b7e5a91");

        public Guid PluginGuid { get { return Guid; } }
    }

    /// <summary>
    /// A job of Steps steps; it asks the host about Warning first, if set, and throws if Fail is set.
    /// </summary>
    public class ExampleJob : IJob
    {
        /// <summary>
        /// Number of loop passes. Zero or less runs no step and leaves StepsDone at 0.
        /// </summary>
        public int Steps { get; set; }
        /// <summary>
        /// When non-null, the host is asked about this message before any step runs.
        /// </summary>
        public string Warning { get; set; }
        public bool Fail { get; set; }
        /// <summary>
        /// Holds the last step reached. It stays 0 when the warning is refused or when Fail stops
        /// the job at step 1.
        /// </summary>
        public int StepsDone { get; set; }
    }

    public class ExampleJobEngine : JobEngineBase
    {
        /// <summary>
        /// Built from the same text on each read, so every call gives an equal value.
        /// </summary>
        public override Guid EngineGuid { get { return new Guid("5b0e2d7c-1f4a-4e39-b6c8-90d3a2e7f415"); } }

        public override bool SupportsStop { get { return false; } }

        /// <summary>
        /// Only an ExampleJob is served, and null fails the is test too. The tests expect Start to
        /// refuse such a job with ArgumentException and stay Idle.
        /// </summary>
        public override bool CanServeJob(IJob job)
        {
            return job is ExampleJob;
        }

        protected override void AcquireCurrentJob()
        {
            // Throws InvalidCastException for any other job type; CanServeJob is the check that
            // admits only ExampleJob.
            ExampleJob job = (ExampleJob)CurrentJob;
            if (job.Warning != null)
            {
                bool canContinue;
                // canContinue decides the rest. The tests expect a warning with no handler to let
                // the job go on, so only a handler answering false stops it.
                OnWarning(job.Warning, out canContinue);
                // Returning here ends the job with no step run. The tests still expect Completed
                // to be raised in this case.
                if (!canContinue) return;
            }

            for (int step = 1; step <= job.Steps; step++)
            {
                // Fires on step 1, before StepsDone moves, so a failing job records 0 steps. With
                // Steps 0 or less the loop never runs and nothing is thrown.
                if (job.Fail) throw new InvalidOperationException("Acquisition failed at step " + step);
                CurrentActivityDescription = "Step " + step;
                // Dividing by Steps + 1 keeps progress below 1: with Steps 3 it goes 0.25, 0.5,
                // 0.75. The tests expect the engine to report 1 once the job ends.
                Progress = (double)step / (job.Steps + 1);
                job.StepsDone = step;
            }
        }
    }

    /// <summary>
    /// The plug-in's settings of one layer.
    /// </summary>
    public class ExampleLayerSettings : INotifyPropertyChanged
    {
        private double exposure;

        public double Exposure
        {
            get { return exposure; }
            set
            {
                exposure = value;
                // Raised on every set, even when the value is unchanged, with the property name
                // given as text.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Exposure"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class ExampleAcquisitionParameters
    {
        public double ExposureTime { get; set; }

        /// <summary>
        /// parametersNode is used directly, so null throws NullReferenceException. ReadDouble gets
        /// the ExposureTime child, which SelectSingleNode gives as null when it is absent.
        /// </summary>
        public static ExampleAcquisitionParameters Read(XmlNode parametersNode)
        {
            return new ExampleAcquisitionParameters { ExposureTime = DefinitionUtils.ReadDouble(parametersNode.SelectSingleNode("ExposureTime"), "Invalid exposure time.") };
        }
    }

    /// <summary>
    /// IsReference makes the serializer write an instance once and refer back to it on repeats, so
    /// one definition referenced twice is read back as one object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ExampleHolderDefinition : PluginHolderDefinition<ExampleAcquisitionParameters>
    {
        public ExampleHolderDefinition(string definitionFilePath) : base(definitionFilePath)
        {
        }

        public ExampleHolderDefinition(IHolderDefinition holderDefinition) : base(holderDefinition)
        {
        }

        /// <summary>
        /// Holder-level parameters have no fallback: a null node reaches Read and throws.
        /// </summary>
        protected override ExampleAcquisitionParameters ReadAcquisitionParameters(XmlNode parametersNode)
        {
            return ExampleAcquisitionParameters.Read(parametersNode);
        }

        /// <summary>
        /// Passes the holder's parameters and folder on unchanged, so each fiducial can fall back
        /// to them.
        /// </summary>
        protected override PluginFiducialDefinition<ExampleAcquisitionParameters> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, ExampleAcquisitionParameters masterFiducialParameters, string holderDefinitionFolderPath)
        {
            return new ExampleFiducialDefinition(fiducialDefinitionNode, masterFiducialParameters, holderDefinitionFolderPath);
        }
    }

    /// <summary>
    /// A fiducial without its own AcquisitionParameters takes the holder's.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ExampleFiducialDefinition : PluginFiducialDefinition<ExampleAcquisitionParameters>
    {
        public ExampleFiducialDefinition(XmlNode definitionNode, ExampleAcquisitionParameters holderFiducialParameters, string holderDefinitionFolderPath)
            : base(definitionNode, holderFiducialParameters, holderDefinitionFolderPath)
        {
        }

        public ExampleFiducialDefinition(IFiducialInfo fiducial, ExampleAcquisitionParameters parameters) : base(fiducial, parameters)
        {
        }

        protected override ExampleAcquisitionParameters ReadAcquisitionParameters(XmlNode parametersNode, ExampleAcquisitionParameters masterParameters)
        {
            // Returns the holder's own instance, not a copy. Every fiducial without a parameters
            // node shares one object with the holder, and a change to it shows in all of them.
            return parametersNode == null ? masterParameters : ExampleAcquisitionParameters.Read(parametersNode);
        }
    }

    public class ExampleHolderProvider : PluginHolderProvider<ExampleHolderDefinition>
    {
        public ExampleHolderProvider(string builtInFolderPath, IPluginDescriptor descriptor)
        {
            // Fills the inherited folder and descriptor fields; nothing here checks either for
            // null.
            holderDefinitionFolderPath = builtInFolderPath;
            pluginDescriptor = descriptor;
        }

        protected override IHolderDefinition LoadHolderDefinition(string holderDefinitionPath)
        {
            // Each call constructs a new ExampleHolderDefinition from the given path.
            return new ExampleHolderDefinition(holderDefinitionPath);
        }
    }
}
