/*
 * Resolves holder definitions from two sources. One is a built-in XML file named by holder GUID
 * under holderDefinitionFolderPath, parsed by the subclass; the other is a project copy stored as
 * a DataContract-serialized .dat file. GetHolderDefinition compares their DefinitionVersion and
 * rewrites the project copy when the built-in one is newer. Saving copies each fiducial's plugin
 * reference and guidance images into a per-fiducial project folder and repoints their paths.
 * Loading a project copy repoints them to the same folders.
 */
using RENDARIO.Applications.Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Common.Manager
{
	public abstract class PluginHolderProvider<T> where T : IPluginHolderDefinition
	{
		protected string holderDefinitionFolderPath;
		protected IPluginDescriptor pluginDescriptor;

		protected abstract IHolderDefinition LoadHolderDefinition(string holderDefinitionPath);

		public Guid PluginGuid
		{
			get { return pluginDescriptor.PluginGuid; }
		}

		#region Public Members

		/// <summary>
		/// Example: built-in version 3 against stored version 2 rewrites the project copy from the
		/// built-in file and returns the built-in object; stored version 3 or higher is returned as
		/// is. With no built-in file the stored copy, or null, is returned.
		/// </summary>
		public IHolderDefinition GetHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
		{ 

			IHolderDefinition storedDefinition = LoadStoredHolderDefinition(holder, projectHolderDefinitionPath);
			IHolderDefinition builtinDefinition = LoadHolderDefinition(holder);
			if (builtinDefinition != null)
			{
				if ((storedDefinition != null) && (builtinDefinition.DefinitionVersion <= storedDefinition.DefinitionVersion))
					return storedDefinition;  // User may have edited builtin definition from disk
				
				// We have to lose any informationn stored for the plugin as most of the data has to be
				// updated with the built-in defined data.
				SaveHolderDefinition(holder, projectHolderDefinitionPath);
				return builtinDefinition;
			}
			return storedDefinition; // might be null
		}

		public IHolderDefinition GetHolderDefinition(IHolderInfo holder, Stream storedDefinitionStream)
		{ 

			// A null or empty stream yields null rather than an attempt to deserialize.
			if (storedDefinitionStream != null && storedDefinitionStream.Length > 0)
				return LoadHolderDefinition(storedDefinitionStream);

			return null;
		}


		public void SaveHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
		{
			// Reloads the built-in definition from disk, so edits made to a previously returned
			// object are not what gets saved.
			IHolderDefinition builtinDefinition = LoadHolderDefinition(holder);
			SaveHolderDefinition(holder, builtinDefinition, projectHolderDefinitionPath);
		}

		public void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, string projectHolderDefinitionPath)
		{   
			// The project file is <HolderGuid>.dat directly under projectHolderDefinitionPath, and
			// the fiducial folders sit beside it.
			String projectHolderDefinitionFilename = DetermineHolderDefinitionProjectFilename(holder, projectHolderDefinitionPath);
			EnsureDirectoryExists(Path.GetDirectoryName(projectHolderDefinitionFilename));

			//save the images under the fiducial folder.
			foreach (var fidDef in holderDefinition.FiducialDefinitions.Values)
			{
				string fiducialFolder = Path.Combine(projectHolderDefinitionPath, fidDef.FiducialGuid.ToString());
				Directory.CreateDirectory(fiducialFolder);
				
				//save reference images
				var refPluginImageDef = fidDef.ReferenceImage as PluginReferenceImageDefinition;
				if (refPluginImageDef != null) //plugin images will be written to the project.
				{
					// Example: a reference image at defs\a.png becomes
					// <projectHolderDefinitionPath>\<FiducialGuid>\ReferenceImage.png, keeping
					// only the extension; an existing copy there is overwritten.
					string newRefFileName = "ReferenceImage" + Path.GetExtension(refPluginImageDef.FilePath);
					string newFileName = Path.Combine(fiducialFolder, newRefFileName);
					// Copy must come before the FilePath reassignment, which still names the
					// source file here; a definition loaded from this folder is already in place.
					if (Path.GetFullPath(fidDef.ReferenceImage.FilePath) != Path.GetFullPath(newFileName))
						File.Copy(fidDef.ReferenceImage.FilePath, newFileName, true);
					refPluginImageDef.FilePath = newFileName;
				}
				
				//save guidance images
				var guidePluginImageDef = fidDef.GuidanceImage as PluginGuidanceImageDefinition;
				if (guidePluginImageDef != null)
				{
					string newGuideFileName = "GuidanceImage" + Path.GetExtension(guidePluginImageDef.FilePath);
					string newFileName = Path.Combine(fiducialFolder, newGuideFileName);
					// Same rule for guidance images: copy unless source and target resolve to the
					// same full path, then repoint.
					if (Path.GetFullPath(fidDef.GuidanceImage.FilePath) != Path.GetFullPath(newFileName))
						File.Copy(fidDef.GuidanceImage.FilePath, newFileName, true);
					guidePluginImageDef.FilePath = newFileName;
				}
			}
			
			IPluginHolderDefinition pluginHolderDefinition = holderDefinition as IPluginHolderDefinition;
			if (pluginHolderDefinition != null && !string.IsNullOrEmpty(pluginHolderDefinition.OriginalDefinitionXmlFilePath))
			{
				// The original XML keeps its file name and overwrites any earlier copy in the
				// project folder.
				File.Copy(pluginHolderDefinition.OriginalDefinitionXmlFilePath, Path.Combine(projectHolderDefinitionPath, Path.GetFileName(pluginHolderDefinition.OriginalDefinitionXmlFilePath)), true);
			}
			// FileMode.Create truncates an existing .dat, so the file holds only the newly
			// serialized definition.
			using (Stream stream = GetStream(projectHolderDefinitionFilename, FileMode.Create))
			{
				SaveHolderDefinition(holderDefinition, stream);
			}
		}

		public void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, Stream localStoredDefinitionStream)
		{
			SaveHolderDefinition(holderDefinition, localStoredDefinitionStream);
		}

		/// <summary>
		/// Returns null here; subclasses may override it to list definition files.
		/// </summary>
		public virtual IList<string> GetHolderDefinitionFiles()
		{
			return null;
		}

		#endregion

		#region Protected Methods

		protected Stream GetStream(string path, FileMode mode)
		{
			// Only Open on a missing file returns null; in every other case a FileStream is
			// constructed, and the caller must dispose it.
			if (!File.Exists(path) && mode == FileMode.Open)
				return null;

			return new FileStream(path, mode);
		}
		
		protected void EnsureDirectoryExists(string path)
		{
			Directory.CreateDirectory(path);
		}
		
		protected IHolderDefinition LoadHolderDefinition(IHolderInfo holder)
		{
			IHolderDefinition holderDefinition = null;

			// The name is <HolderGuid>.xml; a missing file gives null, which GetHolderDefinition
			// treats as no built-in definition.
			string filename = DetermineHolderDefinitionFilename(holder);
			string holderDefinitionPath = Path.Combine(holderDefinitionFolderPath, filename);
			if (File.Exists(holderDefinitionPath))
			{
				// load the holder definition from the location
				holderDefinition = LoadHolderDefinition(holderDefinitionPath);
			}
            		
			return holderDefinition;
		}

		protected IHolderDefinition LoadStoredHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
		{
			IHolderDefinition holderDefinition = null;

			string projectHolderDefinitionFilename = DetermineHolderDefinitionProjectFilename(holder, projectHolderDefinitionPath);
			using (Stream stream = GetStream(projectHolderDefinitionFilename, FileMode.Open))
			{
				if (stream != null)
					holderDefinition = RENDARIO.Applications.Common.Utils.DataContractSerializer.Deserialize<T>(stream);
			}

			//we need to update the reference and guidance image paths. 
			if(holderDefinition != null && holderDefinition.FiducialDefinitions != null)
			{
				foreach (var curFidDefinition in holderDefinition.FiducialDefinitions.Values)
				{
					string fiducialFolder = Path.Combine(projectHolderDefinitionPath, curFidDefinition.FiducialGuid.ToString());
					
					var refPluginImageDef = curFidDefinition.ReferenceImage as PluginReferenceImageDefinition;
					if (refPluginImageDef != null)
					{
						string fileName = Path.GetFileName(refPluginImageDef.FilePath);
						refPluginImageDef.FilePath = Path.Combine(fiducialFolder, fileName);
					}
					
					var guidePluginImageDef = curFidDefinition.GuidanceImage as PluginGuidanceImageDefinition;
					if (guidePluginImageDef != null)
					{
						string fileName = Path.GetFileName(guidePluginImageDef.FilePath);
						guidePluginImageDef.FilePath = Path.Combine(fiducialFolder, fileName);
					}
				}
			}

			return holderDefinition;
		}
		
		protected IHolderDefinition LoadHolderDefinition(Stream stream)
		{
			return RENDARIO.Applications.Common.Utils.DataContractSerializer.Deserialize<T>(stream);
		}
		
		protected void SaveHolderDefinition(IHolderDefinition holderDefinition, Stream stream)
		{
			RENDARIO.Applications.Common.Utils.DataContractSerializer.Serialize(stream, holderDefinition);
		}
		
		protected string DetermineHolderDefinitionFilename(IHolderInfo holder)
		{
			return String.Format ("{0}.xml",holder.HolderGuid.ToString ());
		}
		
		
		protected string DetermineHolderDefinitionProjectFilename (IHolderInfo holder, string projectHolderDefinitionPath)
		{
			// The project copy uses .dat while the built-in file uses .xml, so for one holder the
			// two names differ only by extension.
			string holderFileName = String.Format ("{0}.dat", holder.HolderGuid.ToString ());
			return Path.Combine (projectHolderDefinitionPath, holderFileName);
		}
		
		
		#endregion
	}
}
