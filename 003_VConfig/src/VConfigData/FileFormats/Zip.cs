/*
 * Uses System.IO.Compression for this program's archive work. OutputZipFile keeps one ZipArchive
 * open for writing, in Create mode for a new file or Update mode for an existing one, until Close
 * disposes it. ZipFiles uses it to pack a directory tree. The other static Zip methods read one
 * entry into a stream or file, list matching entry names, unpack an archive, and gzip strings to
 * and from byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace VConfigData.FileFormats
{
	public class OutputZipFile
	{
		private ZipArchive zipfile;

		public OutputZipFile(string filename, bool forcenewfile)
		{
			// forcenewfile removes an existing archive; otherwise an existing file is opened in
			// Update mode and new entries join the old ones.
			if (forcenewfile && File.Exists(filename)) { File.Delete(filename); }
			if (!File.Exists(filename))
			{
				zipfile = ZipFile.Open(filename, ZipArchiveMode.Create);
			}
			else
			{
				zipfile = ZipFile.Open(filename, ZipArchiveMode.Update);
			}
		}

		/// <summary>
		/// Closes the archive if Close was not called, and ignores any exception.
		/// </summary>
		~OutputZipFile()
		{
			try
			{
				Close();
			}
			catch (Exception)
			{
			}
		}

		public void SetUseZip64AsNecessary()
		{
		}

		public void Close()
		{
			if (zipfile != null)
				zipfile.Dispose();
			zipfile = null;
		}

		/// <summary>
		/// Adding a name that already exists creates a second entry with that name instead of
		/// replacing the first.
		/// </summary>
		public void PutFile(string filename, string entry_name)
		{
			zipfile.CreateEntryFromFile(filename, entry_name, CompressionLevel.Optimal);
		}

		public void PutFile(System.IO.Stream data, string entry_name, bool compressed)
		{
			ZipArchiveEntry entry = zipfile.CreateEntry(entry_name, compressed ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
			using (Stream str = entry.Open())
			{
				data.CopyTo(str);
				str.Flush();
			}
		}
	}


	public class Zip
	{
		private static bool ExtractFile(string zipfile, string entryname, System.IO.Stream streamWriter)
		{
			try
			{
				using (ZipArchive arch = ZipFile.OpenRead(zipfile))
				{
					if (arch == null)
						return false;
					ZipArchiveEntry entry = arch.GetEntry(entryname);
					if (entry == null)
						return false;
					MemoryStream ms = streamWriter as MemoryStream;
					// entry.Length is the uncompressed size. At position 0, a 3,000,000-byte entry
					// sets the capacity to 3,000,000, capped at Int32.MaxValue, so CopyTo does not
					// have to keep regrowing the stream.
					if (ms != null && ms.Position + entry.Length > ms.Capacity)
						ms.Capacity = (int)Math.Min(Int32.MaxValue, ms.Position + entry.Length);
					using (Stream str = entry.Open())
					{
						str.CopyTo(streamWriter);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				// OutOfMemoryException is rethrown. Any other failure, such as a missing archive,
				// yields false and may leave partial data in the stream.
				if (e is OutOfMemoryException)
					throw;
				return false;
			}
		}
		public static MemoryStream ReadFile(string zipfile, string entryname)
		{
			MemoryStream result = new MemoryStream();

			if (ExtractFile(zipfile, entryname, result))
			{
				result.Seek(0, SeekOrigin.Begin);
				return result;
			}
			else
			{
				return null;
			}
		}
		public static bool ExtractFile(string zipfile, string entryname, string outputfilename)
		{
			try
			{
				// The output file is created before extraction, so a missing entry leaves an empty
				// file while false is returned.
				FileStream fs = File.Create(outputfilename);
				bool retval = ExtractFile(zipfile, entryname, fs);
				fs.Close();
				return retval;
			}
			catch (Exception)
			{
			}
			return false;
		}

		public static void ZipFiles(string zipfile, string basepath)
		{
			OutputZipFile zip = new OutputZipFile(zipfile, true);

			try
			{
				basepath = Path.GetFullPath(basepath);
				foreach (string file in Directory.GetFiles(basepath, "*", SearchOption.AllDirectories))
				{
					string filename = Path.GetFullPath(file);
					// Entry names are relative to basepath: with basepath C:\data\, the file
					// C:\data\sub\a.txt becomes sub\a.txt.
					string entry_name = filename.Replace(basepath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, "");
					zip.PutFile(filename, entry_name);
				}
			}
			finally
			{
				zip.Close();
				zip = null;
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
			}
		}
		public static List<string> FindFile(string zipfile, string name)
		{
			List<string> ret = new List<string>();
			using (ZipArchive za = ZipFile.Open(zipfile, ZipArchiveMode.Read))
			{
				foreach (ZipArchiveEntry zaa in za.Entries)
				{
					// Case-sensitive substring match on the full entry path; with no match the
					// list is empty.
					if (zaa.FullName.Contains(name))
						ret.Add(zaa.FullName);
				}
			}
			return ret;
		}

		public static void UnZip(string zipfile, string outputFolder, string password)
		{
			if (String.IsNullOrEmpty(password))
				ZipFile.ExtractToDirectory(zipfile, outputFolder);
			else
				throw new NotImplementedException();
		}

		public static byte[] GetGZCompressedString(string input)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (GZipStream stream = new GZipStream(ms, CompressionMode.Compress, true))
					{
						using (StreamWriter writer = new StreamWriter(stream, Encoding.Default))
						{
							writer.Write(input);
						}
					}
					// ToArray runs after the writer and the GZipStream are disposed, which writes
					// the last compressed block; leaveOpen keeps ms readable.
					return ms.ToArray();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		public static String GetGZDecompressedString(byte[] bytes)
		{
			try
			{
				using (MemoryStream memoryStream = new MemoryStream(bytes))
				{
					using (GZipStream gs = new GZipStream(memoryStream, CompressionMode.Decompress, true))
					{
						// Decodes with Encoding.Default, like the compressor, but a byte order
						// mark in the data takes precedence.
						using (StreamReader reader = new StreamReader(gs, Encoding.Default, true))
						{
							return reader.ReadToEnd();
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}


	} // public class Zip
} // namespace VConfigData.FileFormats
