using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DICOMView;

/// <summary>
/// Extracts the archives (zip) into temporary folders.
/// </summary>
internal static class ArchiveExtractor
{
	/// <summary>Raised when we can't extract an archive.</summary>
	public sealed class ExtractException : System.Exception
	{
		/// <summary>Initializes the exception given.</summary>
		public ExtractException(string message) : base(message) { }
	}

	/// <summary>The temporary root folder where the archives are extracted.</summary>
	public static string Root => Path.Combine(Path.GetTempPath(), "DICOM View Archivi");

	/// <summary>True when the file is a zip archive, by its extension or its signature.</summary>
	public static bool IsZip(string path)
	{
		string ext = Path.GetExtension(path).ToLowerInvariant();
		if (ext == ".zip") return true;
		// A file with any other extension is never sniffed; only files without an extension are
		// checked for the zip local header signature.
		if (ext.Length > 0) return false;
		try
		{
			using var stream = File.OpenRead(path);
			Span<byte> head = stackalloc byte[4];
			return stream.Read(head) == 4
				&& head.SequenceEqual([(byte)'P', (byte)'K', (byte)3, (byte)4]);
		}
		catch { return false; }
	}

	/// <summary>Extracts the archive and returns its folder.</summary>
	public static string Extract(string path)
	{
		string name = Path.GetFileName(path);
		// A random folder per extraction stops two archives with the same name from overwriting
		// each other.
		var dest = Path.Combine(Root, System.Guid.NewGuid().ToString("N"), Path.GetFileNameWithoutExtension(path));
		try
		{
			Directory.CreateDirectory(dest);
			using var zip = ZipFile.OpenRead(path);
			// Encrypted entries are rejected before anything is written, so a partly extracted
			// folder is never returned for them.
			if (zip.Entries.Any(e => e.IsEncrypted))
				throw new ExtractException(L.F("Unable to extract {0}: {1}", name,
					L.T("the archive is password protected. Extract it with File Explorer first, then open the folder.")));
			// The trailing separator stops a sibling folder whose name starts with the same text
			// from passing the prefix check.
			string prefix = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
			foreach (var entry in zip.Entries)
			{
				string target = Path.GetFullPath(Path.Combine(dest, entry.FullName));
				// Ignore paths that escape the extraction folder (zip-slip).
				if (!target.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) continue;
				// Resource-fork folders added by macOS archivers hold no images and are skipped.
				if (entry.FullName.StartsWith("__MACOSX", System.StringComparison.Ordinal)) continue;
				// Entries whose names end with a separator are folders and have no data to
				// extract.
				if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
				{
					Directory.CreateDirectory(target);
					continue;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(target)!);
				entry.ExtractToFile(target, overwrite: true);
			}
		}
		catch (ExtractException) { throw; }
		catch (System.Exception)
		{
			// Any other failure, including I/O errors, is reported as a damaged archive;
			// ExtractException is rethrown above so its message is kept.
			throw new ExtractException(L.F("Unable to extract {0}: {1}", name,
				L.T("the archive is damaged or not supported.")));
		}
		return dest;
	}

	/// <summary>Removes all the remaining extracted archives.</summary>
	public static void CleanUp()
	{
		// Everything under the root is deleted, including folders extracted by an earlier run.
		try { if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true); }
		catch { }
	}
}
