using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Types;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Globalization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.HolderManager;
using System.Runtime.Serialization;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Common.Manager
{
    /// <summary>
    /// Holder definition read from an XML file; parameter type T and how fiducials are parsed are
    /// left to subclasses.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class PluginHolderDefinition<T> : IPluginHolderDefinition where T : class
    {
        #region Serialized properties

        [DataMember]
        public string OriginalDefinitionXmlFilePath { get; set; }

        #endregion

        /// <summary>
        /// Constructor. Creates holder definition from a xml file.
        /// </summary>
        public PluginHolderDefinition(string definitionFilePath)
        {
            OriginalDefinitionXmlFilePath = definitionFilePath;

            // Any read failure is rethrown as one exception naming the holder GUID when it was
            // already read.
            try
            {
                // path of the folder which should include the definition XML file, images as well as the parameters file(s)
                holderDefinitionFolder = Path.GetDirectoryName(definitionFilePath);

                XmlDocument definition = new XmlDocument();
                // With no resolver, external entities and DTDs the file refers to are not fetched.
                definition.XmlResolver = null;
                definition.Load(definitionFilePath);
                XmlNode definitionRoot = definition.DocumentElement;

                // read the name
                Name = DefinitionUtils.ReadName(definitionRoot, false);

                // read the HolderGuid
                HolderGuid = Guid.Empty;
                // Set to Empty first so the error message leaves out the GUID if reading it fails.
                HolderGuid = DefinitionUtils.ReadGuid(definitionRoot, false);

                // read the global parameters
                XmlNode globalFiducialParametersNode = definitionRoot.SelectSingleNode("AcquisitionParameters");

                // Without a global AcquisitionParameters node, fiducials get null as the master
                // parameters.
                if (globalFiducialParametersNode != null) 
                    globalFiducialParameters = ReadAcquisitionParameters(globalFiducialParametersNode);
                else
                    globalFiducialParameters = null;

                // read the fiducial definitions
                FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>();
                // No fiducial nodes gives an empty dictionary, not an error.
                XmlNodeList fiducialDefinitions = definitionRoot.SelectNodes("FiducialDefinitions/Fiducial");

                foreach (XmlNode fiducialDefinition in fiducialDefinitions)
                {
                    var fiducial = ReadFiducialDefinition(fiducialDefinition, globalFiducialParameters, holderDefinitionFolder);
                    // Two fiducials with the same GUID make Add throw, failing the whole
                    // definition.
                    FiducialDefinitions.Add(fiducial.FiducialGuid, fiducial);
                }

                // read the timestamp
                XmlNode timestampNode = definitionRoot.SelectSingleNode("DefinitionTimeStamp");

                if (timestampNode != null)
                {
                    try
                    {
                        // The format is fixed and culture-independent, for example "2020-01-31
                        // 14:05:00".
                        DefinitionTimeStamp = DateTime.ParseExact(timestampNode.InnerText.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // The parse error is replaced by a message stating the expected format.
                        throw new Exception("Incorrect format of timestamp. Use yyyy-MM-dd HH:mm:ss.");
                    }
                }
                else
                    throw new Exception("Timestamp not defined.");

                // read the definition version
                DefinitionVersion = DefinitionUtils.ReadVersion(definitionRoot, "DefinitionVersion", "Definition version missing.", "Incorrect specification of the definition version", true);

                // read the HolderOffset definition
                XmlNode holderoffsetNode = definitionRoot.SelectSingleNode("HolderOffset");
                // A missing HolderOffset node gives the default position with zero lengths and
                // angle.
                HolderOffset = DefinitionUtils.ReadPosition(holderoffsetNode, "Holder offset definition error", false, new Position(new Length(), new Length(), new Length(), new Angle(), null, null)).Value;
            }
            catch (Exception ex)
            {

                StringBuilder msgSb = new StringBuilder("Cannot read definition of holder");
                if (HolderGuid != Guid.Empty)
                    msgSb.Append(string.Format(" [{0}]", HolderGuid.ToString()));

                msgSb.Append(string.Format(". Error:\r\n{0}", ex.Message));

                // The original exception is kept as inner exception here, unlike the fiducial and
                // image readers.
                throw new Exception(msgSb.ToString(), ex);
            }
        }

        /// <summary>
        /// Constructor. Creates holder definition from a diffrent type.
        /// </summary>
        public PluginHolderDefinition(IHolderDefinition holderDefinition)
        {
            // The dictionary always exists, even when the source is null, so callers can enumerate
            // it.
            FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>();
            if (holderDefinition != null)
            {
                this.Name = holderDefinition.Name;
                this.HolderGuid = holderDefinition.HolderGuid;
                this.DefinitionTimeStamp = holderDefinition.DefinitionTimeStamp;
                this.DefinitionVersion = holderDefinition.DefinitionVersion;
                this.HolderOffset = holderDefinition.HolderOffset;
                foreach (IFiducialDefition fd in holderDefinition.FiducialDefinitions.Values)
                {
                    // Fiducial objects are shared with the source definition, not cloned.
                    this.FiducialDefinitions.Add(fd.FiducialGuid, fd);
                }

            }
        }


        /// <summary>
        /// Constructor. Creates empty holder definition (its parameters can be set later)
        /// </summary>
        public PluginHolderDefinition()
        {
            // Every other property stays at its default until set later.
            FiducialDefinitions = new Dictionary<Guid, IFiducialDefition>();
        }

        // Fiducial definitions
        [DataMember]
        public IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; private set; }

        // Holder name
        [DataMember]
        public string Name { get; private set; }

        // Holder GUID
        [DataMember]
        public Guid HolderGuid { get; private set; }

        // Distance from the stage position to the holder center
        [DataMember]
        public Position HolderOffset { get; private set; }

        [DataMember]
        public DateTime DefinitionTimeStamp { get; private set; }

        [DataMember]
        public Version DefinitionVersion { get; private set; }

        /// <summary>
        /// Used to store global camera parameters, passed to fiducials that define none of their own.
        /// </summary>
        [DataMember]
        private T globalFiducialParameters;

        // path of the folder which should include the definition XML file, images as well as the parameters file(s)
        private string holderDefinitionFolder;

        #region protected methods

        /// <summary>
        /// Reads all acquisition parameters.
        /// </summary>
        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode);

        /// <summary>
        /// Reads the definition of one fiducial.
        /// </summary>
        /// <param name="fiducialDefinitionNode">Root node of the definition</param>
        /// <param name="masterFiducialParameters">Master fiducial parameters. If the fiducial definition does not define its own parameters.</param>
        /// <param name="holderDefinitionFolderPath">Path to the holder definition folder</param>
        protected abstract PluginFiducialDefinition<T> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, T masterFiducialParameters, string holderDefinitionFolderPath);
        #endregion

    }


    /// <summary>
    /// One alignment marker of a holder; a reference image is required, a guidance image optional.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class PluginFiducialDefinition<T> : IFiducialDefition where T : class
    {
        /// <summary>
        /// Constructor. Reads definition of this fiducial from fiducial definition node.
        /// </summary>
        /// <param name="definitionNode">Root node of the definition</param>
        /// <param name="holderFiducialParameters">Holder fiducial parameters. If the fiducial definition does not define its own parameters.</param>
        /// <param name="holderDefinitionFolderPath">Path to the holder definition folder</param>
        public PluginFiducialDefinition(XmlNode definitionNode, T holderFiducialParameters, string holderDefinitionFolderPath)
        {
            try
            {

                // Name and GUID are read first so the error message below can include them.
                this.Name = DefinitionUtils.ReadName(definitionNode, false);
                this.FiducialGuid = DefinitionUtils.ReadGuid(definitionNode, "Guid", false);
                this.PromptForUser = DefinitionUtils.ReadBool(definitionNode, "PromptForUser", true, false);
                var requiredAngle = DefinitionUtils.ReadAngle(definitionNode, "RequiredStageAngle", null, "Invalid definition of the required stage angle", true, null);
                // An absent angle leaves the property null, meaning no stage angle is required.
                if (requiredAngle != null) this.RequiredStageAngle = requiredAngle.ToBase();
                else this.RequiredStageAngle = null;

                // read the acquisition parameters
                XmlNode acqParametersNode = definitionNode.SelectSingleNode("AcquisitionParameters");
                // The node may be null here; the subclass decides whether to use the holder
                // parameters then.
                FiducialParameters = ReadAcquisitionParameters(acqParametersNode, holderFiducialParameters);

                // read the reference image definition
                XmlNode referenceImageDefinition = definitionNode.SelectSingleNode(PluginReferenceImageDefinition.FiducialReferenceImageName);

                // Missing reference image fails the fiducial, and so the whole holder definition.
                if (referenceImageDefinition == null)
                    throw new Exception("Missing reference image definition");

                this.ReferenceImage = new PluginReferenceImageDefinition(referenceImageDefinition, this.FiducialGuid, holderDefinitionFolderPath);

                // read the guidance image definition
                XmlNode guidanceImageDefinition = definitionNode.SelectSingleNode(PluginGuidanceImageDefinition.FiducialGuidanceImageName);

                if (guidanceImageDefinition == null)
                    this.GuidanceImage = null;
                else
                    this.GuidanceImage = new PluginGuidanceImageDefinition(guidanceImageDefinition, this.FiducialGuid, holderDefinitionFolderPath);

            }
            catch (Exception ex)
            {

                StringBuilder msgSb = new StringBuilder("Cannot read definition of fiducial");
                if (Name != null)
                    msgSb.Append(string.Format(" \'{0}\'", Name));

                if (FiducialGuid != Guid.Empty)
                    msgSb.Append(string.Format(" [{0}]", FiducialGuid.ToString()));

                msgSb.Append(string.Format(". {0}", ex.Message));

                // Only the message is carried on; the inner exception is not attached.
                throw new Exception(msgSb.ToString());
            }
        }

        /// <summary>
        /// Constructor. Creates a clone of the IFiducialInfo definition.
        /// </summary>
        public PluginFiducialDefinition(IFiducialInfo fiducial, T parameters)
        {
            // Only GUID and parameters are set; name, images and angle stay at their defaults.
            this.FiducialGuid = fiducial.FiducialGuid;
            this.FiducialParameters = parameters;
        }



        [DataMember]
        public string Name { get; protected set; }

        [DataMember]
        public Guid FiducialGuid { get; protected set; }

        [DataMember]
        public IFiducialReferenceImage ReferenceImage { get; private set; }

        [DataMember]
        public IFiducialGuidanceImage GuidanceImage { get; private set; }

        [DataMember]
        public bool PromptForUser { get; private set; }

        [DataMember]
        public object FiducialParameters { get; protected set; }

        [DataMember]
        public Angle? RequiredStageAngle { get; private set; }


        #region protected methods

        /// <summary>
        /// Reads the parameters for the fiducial.
        /// </summary>
        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode, T masterParameters);

        #endregion
    }


    [DataContract(IsReference = true)]
    public class PluginReferenceImageDefinition : IFiducialReferenceImage
    {
        /// <summary>
        /// Name of the reference image definition node.
        /// </summary>
        public const string FiducialReferenceImageName = "ReferenceImage";

        /// <summary>
        /// Constructor. Reads definition of the reference image from the definitionNode.
        /// </summary>
        public PluginReferenceImageDefinition(XmlNode definitionNode, Guid fiducialGuid, string holderDefinitionFolderPath)
        {
            try
            {
                // Read first so the error message can name the image.
                this.ReferenceImageGuid = DefinitionUtils.ReadGuid(definitionNode, false);

                // The pixel width is required and stored in base units.
                this.PixelSizeWidth = DefinitionUtils.ReadLength(definitionNode, "PixelSizeWidth", "Missing pixel size definition.", "Invalid pixel size value.", false, null).ToBase();

                XmlNode filePathNode = definitionNode.SelectSingleNode("FilePath");

                if (filePathNode == null)
                    throw new Exception("Missing file path.");

                string definedFilePath = filePathNode.InnerText.Trim();

                if (string.IsNullOrEmpty(definedFilePath))
                    throw new Exception("Missing file path");

                // The file is looked for first next to the definition file.
                this.FilePath = Path.Combine(holderDefinitionFolderPath, definedFilePath);

                // some files may be put to the GUID named subfolder
                if (!File.Exists(this.FilePath))
                    this.FilePath = Path.Combine(holderDefinitionFolderPath, fiducialGuid.ToString(), definedFilePath);

                // The reference image file must exist at load time.
                if (!File.Exists(this.FilePath))
                    throw new Exception("The image file cannot be found.");

                // read the threshold (optional)
                XmlNode thresholdNode = definitionNode.SelectSingleNode("Threshold");
                this.MatchingThreshold = null;

                if (thresholdNode != null)
                {
                    try
                    {
                        // Optional matching threshold; values outside 0.0 to 1.0 inclusive, and
                        // unparsable text, give the same error.
                        this.MatchingThreshold = DefinitionUtils.ReadDouble(thresholdNode,"");
                        if (this.MatchingThreshold.Value < 0 || this.MatchingThreshold.Value > 1)
                            throw new Exception();
                    }
                    catch
                    {
                        throw new Exception("Invalid treshold definition. It must be a double value between 0.0 and 1.0.");
                    }
                }

                // read the rotation, if defined
                this.Rotation = DefinitionUtils.ReadAngle(definitionNode, "Rotation", "", "Invalid Rotation value", true, new Rendario.Types.Angle(0, Rendario.Types.AngleUnit.Degrees)).ToBase();
            }
            catch (Exception ex)
            {
                StringBuilder msgSb = new StringBuilder("Cannot read definition of reference image");
                if (this.ReferenceImageGuid != Guid.Empty)
                    msgSb.Append(string.Format(" [{0}]", this.ReferenceImageGuid.ToString()));

                msgSb.Append(string.Format(". {0}", ex.Message));

                throw new Exception(msgSb.ToString());
            }
        }

        [DataMember]
        public Guid ReferenceImageGuid { get; private set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public Length PixelSizeWidth { get; private set; }

        [DataMember]
        public double? MatchingThreshold { get; private set; }

        [DataMember]
        public Angle Rotation { get; private set; }
    }

    [DataContract(IsReference = true)]
    public class PluginGuidanceImageDefinition : IFiducialGuidanceImage
    {
        /// <summary>
        /// Name of the guidance image definition node.
        /// </summary>
        public const string FiducialGuidanceImageName = "GuidanceImage";

        /// <summary>
        /// Constructor. Reads definition of the guidance image from the definitionNode.
        /// </summary>
        public PluginGuidanceImageDefinition(XmlNode definitionNode, Guid fiducialGuid, string holderDefinitionFolderPath)
        {
            // Unlike the reference image, the file is neither searched in the GUID subfolder nor
            // checked to exist.
            try
            {
                this.GuidanceImageGuid = DefinitionUtils.ReadGuid(definitionNode, false);

                XmlNode filePathNode = definitionNode.SelectSingleNode("FilePath");

                if (filePathNode == null)
                    throw new Exception("Missing file path.");

                string definedFilePath = filePathNode.InnerText.Trim();

                if (string.IsNullOrEmpty(definedFilePath))
                    throw new Exception("Missing file path");

                this.FilePath = Path.Combine(holderDefinitionFolderPath, definedFilePath);

            }
            catch (Exception ex)
            {
                StringBuilder msgSb = new StringBuilder("Cannot read definition of guidance image");
                if (this.GuidanceImageGuid != Guid.Empty)
                    msgSb.Append(string.Format(" [{0}]", this.GuidanceImageGuid.ToString()));

                msgSb.Append(string.Format(". {0}", ex.Message));

                throw new Exception(msgSb.ToString());
            }
        }

        [DataMember]
        public Guid GuidanceImageGuid { get; private set; }

        [DataMember]
        public string FilePath { get; set; }
    }

    /// <summary>
    /// Plain holder of acquisition results; all values are set only by the constructor.
    /// </summary>
    public class AcquisitionInfo : IFiducialAcquisitionInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AcquisitionInfo(string filePath, object parameters, Position stagePosition,
                                FovRectangle fov, int resolutionPixelWidth, int resolutionPixelHeight,
                                SizeLength pixelSize)
        {
            this.FOV = fov;
            this.PixelSize = pixelSize;
            this.StagePosition = stagePosition;

            this.FilePath = filePath;
            this.AcquisitionParameters = parameters;
            this.ResolutionPixelHeight = resolutionPixelHeight;
            this.ResolutionPixelWidth = resolutionPixelWidth;
        }

        public string FilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Only for serialization purposes!
        /// </summary>
        public object AcquisitionParameters
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Stage position in which the fiducial was acquired.
        /// </summary>
        public Position StagePosition
        {
            get;
            private set;
        }

        /// <summary>
        /// Field of view selection of the aquired image
        /// </summary>
        public FovRectangle FOV
        {
            get;
            private set;
        }

        /// <summary>
        /// The pixel size of the acquired image.
        /// </summary>
        public SizeLength PixelSize
        {
            get;
            private set;
        }

        /// <summary>
        /// The pixel height of the acquired image.
        /// </summary>
        public Length PixelSizeHeight
        {
            get
            {
                // Pixel sizes are returned in base units whatever unit PixelSize holds.
                return PixelSize.Height.ToBase();
            }
        }

        /// <summary>
        /// The pixel width of the acquired image.
        /// </summary>
        public Length PixelSizeWidth
        {
            get
            {
                return PixelSize.Width.ToBase();
            }
        }

        /// <summary>
        /// The resolution of the acquired image height.
        /// </summary>
        public int ResolutionPixelHeight
        {
            get;
            private set;
        }

        /// <summary>
        /// The resolution of the acquired image width.
        /// </summary>
        public int ResolutionPixelWidth
        {
            get;
            private set;
        }
    }
}
