using System;
using System.IO;
using System.IO.Compression;
using Torletia.Install.Wizard.Controls;

namespace Torletia.Install.Wizard
{
	/// <summary>
	/// Unpacks the packages' embedded resources under "Setup Data" and copies them out.
	/// </summary>
	public sealed class ResourceHandler
	{
		/// <summary>
		/// The folder, relative to the working directory, that the resources are unpacked to.
		/// </summary>
		public const string SETUP_DATA = "Setup Data";

		/// <summary>
		/// Asked before a file in the destination is overwritten; true overwrites it.
		/// </summary>
		public delegate bool OverwriteDestinationFileDelegate(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName);

		private ResourceHandler()
		{
		}

		/// <summary>
		/// The folder a resource of this name is unpacked to.
		/// </summary>
		public static string GetSetupResourcePath(string name)
		{
			return Path.GetFullPath(Path.Combine(SETUP_DATA, name));
		}

		/// <summary>
		/// Unpacks a zip stream into the resource's folder.
		/// </summary>
		public static void DeflateSetupResource(Stream stream, string name, IProgressForm progressForm)
		{
			string path = GetSetupResourcePath(name);
			using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
			{
				int count = 0;
				foreach (ZipArchiveEntry entry in zip.Entries)
				{
					string file = Path.Combine(path, entry.FullName);
					if (entry.Name.Length == 0)
					{
						Directory.CreateDirectory(file);
					}
					else
					{
						Directory.CreateDirectory(Path.GetDirectoryName(file));
						entry.ExtractToFile(file, true);
					}
					progressForm.SetProgress(++count * 100 / zip.Entries.Count, null);
				}
			}
		}

		/// <summary>
		/// Copies a folder tree, asking the delegate before a file in the destination is overwritten.
		/// </summary>
		public static void CopyDirectoryContents(DirectoryInfo source, DirectoryInfo destination, OverwriteDestinationFileDelegate overwrite)
		{
			destination.Create();
			foreach (FileInfo file in source.GetFiles())
			{
				string target = Path.Combine(destination.FullName, file.Name);
				if (!File.Exists(target) || overwrite(source, destination, file.Name))
					file.CopyTo(target, true);
			}
			foreach (DirectoryInfo dir in source.GetDirectories())
				CopyDirectoryContents(dir, new DirectoryInfo(Path.Combine(destination.FullName, dir.Name)), overwrite);
		}
	}
}
