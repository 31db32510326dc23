using System;
using System.IO;
using Example;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs on a copy of the example's built-in holders folder.
    /// </summary>
    public class HolderTests : IDisposable
    {
        /// <summary>
        /// The holder error puts a CRLF line break before the inner error text.
        /// </summary>
        private const string HolderError = "Cannot read definition of holder [6d1f6f9e-2b7a-4c43-9d0e-5a3c1b2f7e10]. Error:\r\n";
        private const string FiducialError = "Cannot read definition of fiducial 'Corner mark' [0b8e4c2a-93f1-4f6d-8a57-2e9c7d4b1a63]. ";
        private static readonly Guid fiducialGuid = new Guid("0b8e4c2a-93f1-4f6d-8a57-2e9c7d4b1a63");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temp folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string builtIn;
        private readonly string project;
        private readonly string xmlPath;
        private readonly HolderInfo holder = new HolderInfo(Program.ShippedHolderGuid);
        private readonly ExampleHolderProvider provider;

        public HolderTests()
        {
            builtIn = Path.Combine(folder, "holders");
            project = Path.Combine(folder, "project");
            Directory.CreateDirectory(builtIn);
            // Only top-level files are copied; subfolders of the holders folder are not.
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "holders")))
                File.Copy(file, Path.Combine(builtIn, Path.GetFileName(file)));
            xmlPath = Path.Combine(builtIn, Program.ShippedHolderGuid + ".xml");
            provider = new ExampleHolderProvider(builtIn, new ExamplePlugin());
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Replaces every match; if oldText is not in the file nothing changes and the test relying
        /// on the edit fails.
        /// </summary>
        private void EditXml(string oldText, string newText)
        {
            File.WriteAllText(xmlPath, File.ReadAllText(xmlPath).Replace(oldText, newText));
        }

        private static ExampleFiducialDefinition Fiducial(IHolderDefinition definition)
        {
            return (ExampleFiducialDefinition)definition.FiducialDefinitions[fiducialGuid];
        }

        [Fact]
        public void ReadsHolderDefinitionFromXml()
        {
            ExampleHolderDefinition definition = new ExampleHolderDefinition(xmlPath);

            Assert.Equal("Example slide holder", definition.Name);
            Assert.Equal(Program.ShippedHolderGuid, definition.HolderGuid);
            Assert.Equal(new DateTime(2026, 12, 13, 9, 30, 0), definition.DefinitionTimeStamp);
            Assert.Equal(new Version(1, 0), definition.DefinitionVersion);
            Assert.Equal(new Length(-2, LengthUnit.Millimeters), definition.HolderOffset.Y);
            Assert.Equal(new Angle(90, Rendario.Types.AngleUnit.Degrees), definition.HolderOffset.Rotation);
            ExampleFiducialDefinition fiducial = Fiducial(definition);
            Assert.Equal("Corner mark", fiducial.Name);
            Assert.True(fiducial.PromptForUser);
            // The angle is compared in radians, to 9 decimal places.
            Assert.Equal(Math.PI / 4, fiducial.RequiredStageAngle.Value.Value, 9);
            Assert.Equal(0.02, ((ExampleAcquisitionParameters)fiducial.FiducialParameters).ExposureTime);
            PluginReferenceImageDefinition reference = (PluginReferenceImageDefinition)fiducial.ReferenceImage;
            Assert.Equal(new Guid("c7d2e9a1-3b5f-4a08-8e6d-1f4b7c9a2e50"), reference.ReferenceImageGuid);
            Assert.Equal(LengthUnit.Meters, reference.PixelSizeWidth.Unit);
            // Pixel size is given in metres: 5e-7 m is 500 nm.
            Assert.Equal(5e-7, reference.PixelSizeWidth.Value, 15);
            Assert.Equal(Path.Combine(builtIn, "corner-reference.png"), reference.FilePath);
            Assert.Equal(0.8, reference.MatchingThreshold);
            Assert.Equal(Math.PI, reference.Rotation.Value, 9);
            Assert.Equal(Path.Combine(builtIn, "corner-guidance.png"), fiducial.GuidanceImage.FilePath);

            // The reference image is moved into a subfolder named after the fiducial GUID; a new
            // read must find it there.
            string subfolderPath = Path.Combine(builtIn, fiducialGuid.ToString(), "corner-reference.png");
            Directory.CreateDirectory(Path.GetDirectoryName(subfolderPath));
            File.Move(reference.FilePath, subfolderPath);
            Assert.Equal(subfolderPath, Fiducial(new ExampleHolderDefinition(xmlPath)).ReferenceImage.FilePath);
        }

        [Theory]
        [InlineData("<DefinitionTimeStamp>2026-12-13 09:30:00</DefinitionTimeStamp>", "", "Timestamp not defined.")]
        [InlineData("2026-12-13 09:30:00", "13.12.2026 09:30", "Incorrect format of timestamp. Use yyyy-MM-dd HH:mm:ss.")]
        [InlineData("ReferenceImage>", "Reference>", FiducialError + "Missing reference image definition")]
        [InlineData("corner-reference.png", "missing.png", FiducialError + "Cannot read definition of reference image [c7d2e9a1-3b5f-4a08-8e6d-1f4b7c9a2e50]. The image file cannot be found.")]
        [InlineData("<Threshold>0.8", "<Threshold>1.5", FiducialError + "Cannot read definition of reference image [c7d2e9a1-3b5f-4a08-8e6d-1f4b7c9a2e50]. Invalid treshold definition. It must be a double value between 0.0 and 1.0.")]
        [InlineData("<FilePath>corner-guidance.png</FilePath>", "", FiducialError + "Cannot read definition of guidance image [e1f0a8b3-6c2d-4d7e-b9a4-5e3c0f1d8b72]. Missing file path.")]
        public void ReadingFaultyDefinitionNamesWhatFailed(string oldText, string newText, string error)
        {
            EditXml(oldText, newText);

            // Assert.Throws requires exactly Exception, not a subclass of it.
            Exception ex = Assert.Throws<Exception>(() => new ExampleHolderDefinition(xmlPath));

            Assert.Equal(HolderError + error, ex.Message);
        }

        private class FiducialInfo : IFiducialInfo
        {
            public Guid FiducialGuid { get; set; }
        }

        [Fact]
        public void CopiesHolderAndFiducialDefinitions()
        {
            ExampleHolderDefinition read = new ExampleHolderDefinition(xmlPath);

            ExampleHolderDefinition copy = new ExampleHolderDefinition((IHolderDefinition)read);

            Assert.Equal(read.Name, copy.Name);
            Assert.Equal(read.HolderGuid, copy.HolderGuid);
            Assert.Equal(read.DefinitionTimeStamp, copy.DefinitionTimeStamp);
            Assert.Equal(read.DefinitionVersion, copy.DefinitionVersion);
            Assert.Equal(read.HolderOffset, copy.HolderOffset);
            // The copy shares the fiducial objects of the source instead of duplicating them.
            Assert.Same(Fiducial(read), Fiducial(copy));
            // A null source gives an empty fiducial dictionary rather than throwing.
            Assert.Empty(new ExampleHolderDefinition((IHolderDefinition)null).FiducialDefinitions);

            ExampleAcquisitionParameters parameters = new ExampleAcquisitionParameters();
            ExampleFiducialDefinition fiducial = new ExampleFiducialDefinition(new FiducialInfo { FiducialGuid = fiducialGuid }, parameters);
            Assert.Equal(fiducialGuid, fiducial.FiducialGuid);
            Assert.Same(parameters, fiducial.FiducialParameters);
        }

        [Fact]
        public void GivesHolderDefinitionForProject()
        {
            string fiducialFolder = Path.Combine(project, fiducialGuid.ToString());

            // The first call finds nothing in the project, reads the built-in definition and
            // writes the .dat, the .xml and both images into the project.
            IHolderDefinition builtInDefinition = provider.GetHolderDefinition(holder, project);

            Assert.Equal(Path.Combine(builtIn, "corner-reference.png"), Fiducial(builtInDefinition).ReferenceImage.FilePath);
            Assert.True(File.Exists(Path.Combine(project, holder.HolderGuid + ".dat")));
            Assert.True(File.Exists(Path.Combine(project, holder.HolderGuid + ".xml")));
            Assert.True(File.Exists(Path.Combine(fiducialFolder, "ReferenceImage.png")));
            Assert.True(File.Exists(Path.Combine(fiducialFolder, "GuidanceImage.png")));

            // The second call reads the project copy, whose image paths point into the project's
            // fiducial folder.
            IHolderDefinition stored = provider.GetHolderDefinition(holder, project);
            ExampleFiducialDefinition storedFiducial = Fiducial(stored);
            Assert.Equal(builtInDefinition.Name, stored.Name);
            Assert.Equal(builtInDefinition.HolderOffset, stored.HolderOffset);
            Assert.Equal(Fiducial(builtInDefinition).RequiredStageAngle, storedFiducial.RequiredStageAngle);
            Assert.Equal(0.02, ((ExampleAcquisitionParameters)storedFiducial.FiducialParameters).ExposureTime);
            Assert.Equal(0.8, ((PluginReferenceImageDefinition)storedFiducial.ReferenceImage).MatchingThreshold);
            Assert.Equal(Path.Combine(fiducialFolder, "ReferenceImage.png"), storedFiducial.ReferenceImage.FilePath);
            Assert.Equal(Path.Combine(fiducialFolder, "GuidanceImage.png"), storedFiducial.GuidanceImage.FilePath);
            provider.SaveHolderDefinition(holder, stored, project);
            Assert.Equal(Path.Combine(fiducialFolder, "GuidanceImage.png"), Fiducial(provider.GetHolderDefinition(holder, project)).GuidanceImage.FilePath);

            // A higher built-in version makes the provider take the built-in definition again,
            // with built-in image paths.
            EditXml("<DefinitionVersion>1.0", "<DefinitionVersion>2.0");
            Assert.Equal(builtIn, Path.GetDirectoryName(Fiducial(provider.GetHolderDefinition(holder, project)).ReferenceImage.FilePath));
            Assert.Equal(new Version(2, 0), provider.GetHolderDefinition(holder, project).DefinitionVersion);

            // With no built-in folder, the project's stored copy is still read; a project without
            // one gives null.
            ExampleHolderProvider projectOnly = new ExampleHolderProvider(Path.Combine(folder, "none"), new ExamplePlugin());
            Assert.Equal(new Version(2, 0), projectOnly.GetHolderDefinition(holder, project).DefinitionVersion);
            Assert.Null(projectOnly.GetHolderDefinition(holder, Path.Combine(folder, "other project")));
        }

        [Fact]
        public void LoadsDefinitionFromStream()
        {
            MemoryStream stream = new MemoryStream();
            provider.SaveHolderDefinition(holder, new ExampleHolderDefinition(xmlPath), stream);
            // The stream must be rewound, or reading starts at its end.
            stream.Position = 0;

            IHolderDefinition loaded = provider.GetHolderDefinition(holder, stream);

            Assert.Equal("Example slide holder", loaded.Name);
            Assert.Equal("Corner mark", Fiducial(loaded).Name);
            // A null stream and an empty stream both give null instead of throwing.
            Assert.Null(provider.GetHolderDefinition(holder, (Stream)null));
            Assert.Null(provider.GetHolderDefinition(holder, new MemoryStream()));
        }

        [Fact]
        public void AcquisitionInfoGivesPixelSizeInBaseUnits()
        {
            // 500 nm is 5e-7 m and 0.25 µm is 2.5e-7 m.
            SizeLength pixelSize = new SizeLength(new Length(500, LengthUnit.Nanometers), new Length(0.25, LengthUnit.Micrometers));

            AcquisitionInfo info = new AcquisitionInfo("image.png", null, new Position(), new FovRectangle(), 640, 480, pixelSize);

            Assert.Equal(LengthUnit.Meters, info.PixelSizeWidth.Unit);
            Assert.Equal(5e-7, info.PixelSizeWidth.Value, 15);
            Assert.Equal(2.5e-7, info.PixelSizeHeight.Value, 15);
        }
    }
}
