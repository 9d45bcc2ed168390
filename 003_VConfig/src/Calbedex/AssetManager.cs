/*
 * Keeps a static index of the files under the asset directory, keyed by lowercase forward-slash
 * relative path, and resolves full or partial names to full filenames, caching the results of the
 * slower suffix search. Scene graphs are loaded through PreLoader objects, which run on the thread
 * pool when the format allows and on the calling thread otherwise. CollectLoadedAssets moves
 * finished loads into loaded_assets and indexes their nodes in sub_assets. 2D geometry loads
 * synchronously into its own cache. Most lookups build the index first while IsInited is false,
 * and FillTreeview mirrors the directory in a WinForms tree.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData;
using VConfigData.Graphics2D;

namespace Calbedex
{
	public class AssetManager
	{
		/// <summary>
		/// Index of known asset files: the key is the lowercase path relative to the asset
		/// directory with forward slashes (from GetFullName), and the value is the full filename as
		/// passed in.
		/// </summary>
		protected static Dictionary<string, string> ht_file_assets = new Dictionary<string, string>();
		/// <summary>
		/// Maps a namespace-prefixed lowercase query to the path GetAssetFileName found for it,
		/// including null for misses; cleared whenever ht_file_assets changes.
		/// </summary>
		protected static Dictionary<string, string> asset_slowlookup_cache = new Dictionary<string, string>();
		/// <summary>
		/// Loaded scene graphs keyed by full file path (a value of ht_file_assets, not the asset
		/// name); a value can be null when the load failed or returned nothing.
		/// </summary>
		protected static Dictionary<string, VConfig.Graphics3D.InstanceBase> loaded_assets = new Dictionary<string, VConfig.Graphics3D.InstanceBase>();
		protected static Dictionary<string, VConfig.Graphics3D.InstanceBase> sub_assets = new Dictionary<string, VConfig.Graphics3D.InstanceBase>();
		protected static Dictionary<string, VConfigData.Graphics2D.Geometry2D> loaded_assets2D = new Dictionary<string, VConfigData.Graphics2D.Geometry2D>();
		/// <summary>
		/// Lowercase and, unless empty, ending in "/" (see SetNameSpace); prefixed to lookup keys
		/// and appended to the tree root directory.
		/// </summary>
		protected static string CurrentNameSpace = "";

		static public string GetShortName(string filename)
		{
			// Splits on backslash only, so "C:\assets\car.x" gives "car.x" while a forward-slash
			// path comes back whole.
			int p = filename.LastIndexOf("\\");
			if (p == -1)
				return filename;
			else
				return filename.Substring(p + 1);
		}

		/// <summary>
		/// Strips the asset directory prefix case-insensitively and turns backslashes into forward
		/// slashes, so with an asset directory of "C:\Assets\" the file "c:\assets\cars\Red.x"
		/// yields "cars/Red.x"; callers lowercase it afterwards.
		/// </summary>
		static public string GetFullName(string filename)
		{
			string assetdir = VConfig.Data.FileHandle.GetAssetDir().ToLower();
			if (filename.StartsWith(assetdir, true, null))
				return filename.Substring(assetdir.Length).Replace('\\', '/');

			// Files outside the asset directory are reported as error 6021 and fall back to the
			// bare file name.
			VConfig.Data.Tools.CallError("Invalid asset filename: " + filename, 6021, ErrorLevel.Error);
			return GetShortName(filename);
		}

		/// <summary>
		/// Drops the index, the cache, all loaded 2D and 3D assets and the in-flight loader table,
		/// and clears IsInited so the next lookup rescans the asset directory.
		/// </summary>
		public static void Clear()
		{
			IsInited = false;
			ht_file_assets = new Dictionary<string, string>();
			asset_slowlookup_cache = new Dictionary<string, string>();
			loaded_assets = new Dictionary<string, VConfig.Graphics3D.InstanceBase>();
			sub_assets = new Dictionary<string, VConfig.Graphics3D.InstanceBase>();
			loaded_assets2D = new Dictionary<string, VConfigData.Graphics2D.Geometry2D>();
			loading_assets = new Dictionary<string, AssetManager.PreLoader>();
		}

		public static void FillTreeview(TreeNodeCollection tnc, string dir, List<string> valid_extensions, bool dirsonly)
		{
			// The tree starts at the current namespace's subdirectory of dir, not at dir itself.
			FillTreeviewNode(tnc, Path.Combine(dir, CurrentNameSpace), valid_extensions, dirsonly);
		}

		private static void FillTreeviewNode(TreeNodeCollection tnc, string dir, List<string> valid_extensions, bool dirsonly)
		{
			string[] sub = Directory.GetDirectories(dir);
			string[] files = Directory.GetFiles(dir);

			// Subdirectories are visited only when a node collection is given, so with tnc null
			// just the files directly in dir get indexed.
			if (tnc != null)
			{
				foreach (string dirname in sub)
				{
					TreeNode node = new TreeNode(GetShortName(dirname), 18, 18);
					tnc.Add(node);
					FillTreeviewNode(node.Nodes, dirname, valid_extensions, dirsonly);
					node.Tag = new AssetDir(dirname);
				}
			}

			if (!dirsonly)
			{
				foreach (string filename in files)
				{
					// Extensions are compared lowercase and without the dot, e.g. "Car.X" checks
					// "x"; a file with no extension checks "", and a null list accepts every file.
					string extension = Path.GetExtension(filename);
					if (extension != "")
						extension = extension.Substring(1).ToLower();
					if (valid_extensions == null || valid_extensions.Contains(extension))
						AddAsset(tnc, filename);
				}
				// Marks the index as built although only this subtree was scanned, so later
				// lookups won't rescan the whole asset directory.
				IsInited = true;
			}
		}

		/// <summary>
		/// Registers the file in the index, then, if a node collection is given, adds a leaf node
		/// tagged with an AssetFile whose image index is 27 for scene-graph formats, 12 for 2D
		/// geometry formats and 28 otherwise.
		/// </summary>
		public static void AddAsset(TreeNodeCollection tnc, string str)
		{
			AddAsset(str);

			if (tnc != null)
			{
				int imageindex = 28;
				string ext = Path.GetExtension(str);
				// Length > 1 skips files with no extension or only a trailing dot, which keep
				// index 28.
				if (ext.Length > 1)
				{
					if (SceneGraphLoader.FormatSupported(Path.GetExtension(str).Substring(1).ToLower()))
						imageindex = 27;
					else if (VConfigData.Graphics2D.Geometry2D.FormatSupported(Path.GetExtension(str).Substring(1).ToLower()))
						imageindex = 12;
				}
				
				TreeNode node = new TreeNode(GetShortName(str), imageindex, imageindex);
				tnc.Add(node);
				node.Tag = new AssetFile(str);
			}
		}

		// Full or partial filename
		public static void AddAsset(string full_filename)
		{
			// A later file with the same key replaces the earlier one.
			ht_file_assets[GetFullName(full_filename).ToLower()] = full_filename;
			// The cache must go because a new file can change a suffix match or turn a cached miss
			// into a hit.
			asset_slowlookup_cache.Clear(); // invalidate
		}

		// Rescans the asset dir and updates the internal asset list
		public static void RefreshAssetList()
		{
			// Both tables are emptied first because UpdateInternalAssetList only adds entries and
			// would otherwise keep deleted files.
			ht_file_assets.Clear();
			asset_slowlookup_cache.Clear();

			UpdateInternalAssetList(VConfig.Data.FileHandle.GetAssetDir());
			// Remove loaded assets which are gone

			List<string> remove_list = new List<string>();
			// A loaded asset survives only if its exact path string is still a value in the
			// rebuilt index; keys are gathered first because a Dictionary can't change while it is
			// enumerated.
			foreach (KeyValuePair<string, VConfig.Graphics3D.InstanceBase> pair in loaded_assets)
				if (!ht_file_assets.ContainsValue(pair.Key))
					remove_list.Add(pair.Key);

			foreach (KeyValuePair<string, VConfigData.Graphics2D.Geometry2D> pair in loaded_assets2D)
				if (!ht_file_assets.ContainsValue(pair.Key))
					remove_list.Add(pair.Key);

			// Dictionary.Remove on a missing key just returns false, so each key can be tried on
			// both tables.
			foreach (string key in remove_list)
			{
				loaded_assets.Remove(key);
				loaded_assets2D.Remove(key);
			}
		}

		/// <summary>
		/// Takes the full file path used as the loaded-asset key, not the asset name; the next
		/// GetAsset or GetAsset2D for it loads the file again.
		/// </summary>
		public static void UnloadAsset(string filename)
		{
			if (loaded_assets.ContainsKey(filename))
				loaded_assets.Remove(filename);
			if (loaded_assets2D.ContainsKey(filename))
				loaded_assets2D.Remove(filename);
		}

		/// <summary>
		/// E.g. "Models" becomes "models/", "models/" stays as is, and "" turns the namespace off.
		/// </summary>
		public static void SetNameSpace(string name)
		{
			CurrentNameSpace = name.ToLower();
			if (CurrentNameSpace != "" && !CurrentNameSpace.EndsWith("/"))
				CurrentNameSpace += "/";
		}

		/// <summary>
		/// Walks depth-first, subdirectories before files, and adds every file whatever its
		/// extension; existing entries are kept or overwritten, never removed.
		/// </summary>
		protected static void UpdateInternalAssetList(string in_dir)
		{
			string[] sub = Directory.GetDirectories(in_dir);
			string[] files = Directory.GetFiles(in_dir);

			foreach (string dirname in sub)
				UpdateInternalAssetList(dirname);

			foreach (string filename in files)
			{
				ht_file_assets[GetFullName(filename).ToLower()] = filename;
			}

			asset_slowlookup_cache.Clear();
			IsInited = true;
		}

		/// <summary>
		/// Flattens a loaded scene graph under "&lt;path&gt;\&lt;node Name&gt;"; nodes sharing a
		/// Name overwrite each other, so the last one visited wins.
		/// </summary>
		private static void LoadSubAssets(InstanceBase ib, string name)
		{
			sub_assets[name + "\\" + ib.Name] = ib;
			foreach (InstanceBase child in ib.Children)
				LoadSubAssets(child, name);
		}

		/// <summary>
		/// Resolves a name in three steps: the exact key CurrentNameSpace + lowercase name, then
		/// the cache, then a scan of all keys. E.g. with namespace "models/", "Car.x" first tries
		/// "models/car.x".
		/// </summary>
		public static string GetAssetFileName(string assetname)
		{
			// An empty name returns null at once and isn't cached.
			if (assetname == "")
				return null;

			assetname = assetname.ToLower();
			string key = CurrentNameSpace + assetname;
			if (ht_file_assets.ContainsKey(key))
				return ht_file_assets[key];

			if (asset_slowlookup_cache.ContainsKey(key))
				return asset_slowlookup_cache[key];
			
			string slowpath = "";
			// Slowsearch
			foreach (KeyValuePair<string, string> pair in ht_file_assets)
			{
				// With a namespace set, only keys inside it are scanned.
				if (CurrentNameSpace != "")
				{
					if (!pair.Key.StartsWith(CurrentNameSpace))
						continue;
				}

				// We start to check if the assetname is equal to 
				// filepath.End
				if (pair.Key.EndsWith(assetname))
				{
					// Uses the first occurrence of the name, so "cars/red.x" matches "red.x"
					// (preceded by '/') and returns at once, while "cars/shred.x" does not.
					int index = pair.Key.IndexOf(assetname);
					// We've found the asset, if there is a / before it
					// or there is nothing before it
					if (index <= 0 || pair.Key[index - 1] == '/')
					{
						asset_slowlookup_cache[key] = pair.Value;
						return pair.Value;
					}
				}

				// Second test on the file name without directory or extension, so "red" finds
				// "cars/red.x". These matches are only remembered while the scan goes on: a
				// full-suffix match found later still wins, otherwise the last one enumerated is
				// used.
				string name = Path.GetFileNameWithoutExtension(pair.Key);
				if (name.EndsWith(assetname))
				{
					int index = name.IndexOf(assetname);
					// The extensionless name holds no '/', so this passes only when it starts with
					// the query, e.g. "red" but not "shred".
					if (index <= 0 || name[index - 1] == '/')
					{
						slowpath = pair.Value;
					}
				}
			}

			if (slowpath != "")
			{
				asset_slowlookup_cache[key] = slowpath;
				return slowpath;
			}

			// Misses are cached as null, so the scan isn't repeated until the index changes.
			asset_slowlookup_cache[key] = null;
			return null;
		}

		/// <summary>
		/// Returns the lowercase relative keys, not full filenames, building the index first if
		/// needed.
		/// </summary>
		public static List<string> GetAssetNames()
		{
			if (!IsInited)
				UpdateInternalAssetList(VConfig.Data.FileHandle.GetAssetDir());
			List<string> retlist = new List<string>();
			foreach(KeyValuePair<string, string> pair in ht_file_assets)
				retlist.Add(pair.Key);
			return retlist;
		}


		/// <summary>
		/// Loads 2D geometry synchronously on the first request per resolved path and caches it; a
		/// cached null is retried on the next call. Name is set to the requested name, so names
		/// resolving to one file share an object named after the first. Any exception is shown in a
		/// message box and yields null.
		/// </summary>
		public static VConfigData.Graphics2D.Geometry2D GetAsset2D(string name)
		{
			try
			{
				if (!IsInited)
					UpdateInternalAssetList(VConfig.Data.FileHandle.GetAssetDir());
				string path = GetAssetFileName(name);
				if (path == null)
					return null;

				if (!loaded_assets2D.ContainsKey(path) || loaded_assets2D[path] == null)
				{
					VConfigData.Graphics2D.Geometry2D geo = VConfigData.Graphics2D.Geometry2D.Load(path);
					if (geo != null)
						geo.Name = name;
				
					loaded_assets2D[path] = geo;
					return geo;
				}

				return loaded_assets2D[path];
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Walks the whole subtree and asks every InstanceNode with geometry for its GPU mesh;
		/// called from Run, which may execute on a thread-pool thread.
		/// </summary>
		private static void InitMeshes(InstanceBase node)
		{
			InstanceNode inode = node as InstanceNode;
			if (inode != null && inode.geometry != null)
				inode.geometry.GetOrCreateGPUMesh();

			foreach (InstanceBase child in node.Children)
				InitMeshes(child);
		}

		/// <summary>
		/// One loader per file path being loaded. GetAsset creates it only under the loading_assets
		/// lock, which keeps the idpool++ IDs unique. Run fills Root or LoaderException, then sets
		/// Done and signals MRE.
		/// </summary>
		private class PreLoader
		{
			private int id = idpool++;
			public int ID { get { return id; } }
			public string Filename = "";
			public InstanceBase Root = null;
			/// <summary>
			/// Manual reset: once set it stays signaled, so any number of waiters, including late
			/// ones, are released.
			/// </summary>
			public ManualResetEvent MRE = new ManualResetEvent(false);
			/// <summary>
			/// volatile so threads polling Done without the lock see the loader thread's write.
			/// </summary>
			public volatile bool Done = false;
			public Exception LoaderException = null;

			public PreLoader(string filename)
			{
				Filename = filename;
			}

			/// <summary>
			/// Matches WaitCallback so it can be queued on the thread pool, and is also called
			/// directly for formats that can't load multithreaded. Exceptions are stored, not
			/// thrown, so Done and MRE are set even when loading fails.
			/// </summary>
			public void Run(object o)
			{
				try
				{
					Root = SceneGraphLoader.Load(Filename, false, null);
					// For gui, we precreate any meshs at this point
					if (Root != null && LoaderOptions.Instance.GenerateMeshes)
						InitMeshes(Root);
				}
				catch (Exception ex)
				{
					LoaderException = ex;
				}

				Done = true;
				MRE.Set();
			}

			private static int idpool = 1;
		}

		/// <summary>
		/// In-flight loaders keyed by full file path; reads and writes of its entries lock it, and
		/// entries leave only through CollectLoadedAssets once Done.
		/// </summary>
		private static Dictionary<string, PreLoader> loading_assets = new Dictionary<string, PreLoader>();

		/// <summary>
		/// False until a scan has built the index; most lookups call UpdateInternalAssetList first
		/// while it is false.
		/// </summary>
		protected static bool IsInited = false;

		/// <summary>
		/// Thrown by non-blocking GetAsset while a load is running; IDs holds the loader ID to pass
		/// to WaitLoading or IsLoading.
		/// </summary>
		public class AssetsNotReadyException : Exception
		{
			public List<int> IDs = new List<int>();
			public AssetsNotReadyException(int id)
			{
				IDs.Add(id);
			}
		}

		/// <summary>
		/// Moves every finished loader, not only the one the caller asked for, into loaded_assets
		/// and indexes its nodes. A failed load is reported as error 1252 and stored under its path
		/// even with a null Root, so GetAsset then returns null for it instead of loading again.
		/// Keys are removed after the loop since the dictionary can't change while enumerated.
		/// </summary>
		private static void CollectLoadedAssets()
		{
			List<string> remove_list = new List<string>();
			lock (loading_assets)
			{
				foreach (PreLoader pload in loading_assets.Values)
				{
					if (pload.Done)
					{
						if (pload.LoaderException != null)
							VConfig.Data.Tools.CallError(pload.LoaderException.Message, 1252, ErrorLevel.Error);
						loaded_assets[pload.Filename] = pload.Root;
						
						if (pload.Root != null)
							LoadSubAssets(pload.Root, pload.Filename);
						remove_list.Add(pload.Filename);
					}
				}

				foreach (string key in remove_list)
					loading_assets.Remove(key);
			}
		}


		// true if this particular asset is still being loaded
		public bool IsLoading(int id)
		{
			// True from registration until CollectLoadedAssets removes the loader, which can be
			// later than the moment Done is set.
			lock (loading_assets)
			{
				foreach (PreLoader pload in loading_assets.Values)
					if (id == pload.ID)
						return true;
			}
			return false;
		}

		/// <summary>
		/// Looks each ID up under the lock but waits outside it, so other threads can start or
		/// collect loads meanwhile; IDs no longer in the table are skipped. Results aren't
		/// collected here; the next GetAsset for the path does that.
		/// </summary>
		public static void WaitLoading(List<int> ids)
		{
			foreach (int id in ids)
			{
				PreLoader pl = null;
				lock (loading_assets)
				{
					foreach (PreLoader pload in loading_assets.Values)
					{
						if (id == pload.ID)
							pl = pload;
					}
				}
				if (pl != null && !pl.Done)
					pl.MRE.WaitOne();
			}
		}

		public static InstanceBase GetAsset(string name)
		{
			return GetAsset(name, true);
		}

		/// <summary>
		/// Returns the cached scene graph for the resolved path, or starts or joins a loader for
		/// it. Blocking calls wait for the load; non-blocking calls throw AssetsNotReadyException
		/// while it is still running. Returns null when the name doesn't resolve or no entry
		/// results.
		/// </summary>
		public static InstanceBase GetAsset(string name, bool blocking)
		{
			// Hack for lazy program
			if (!IsInited)
				UpdateInternalAssetList(VConfig.Data.FileHandle.GetAssetDir());

			string path = GetAssetFileName(name);
			if (path == null)
				return null;

			if (!loaded_assets.ContainsKey(path))
			{
				// If the preloader has not been started
				// start it.
				PreLoader pload = null;
				bool single_thread = false;
				lock (loading_assets)
				{
					// Reusing an in-flight loader makes concurrent requests for one file share a
					// single load.
					if (loading_assets.ContainsKey(path))
						pload = loading_assets[path];
					else
					{
						pload = new PreLoader(path);
						loading_assets.Add(path, pload);
						// A format that can't load on another thread is run on the calling thread
						// after the lock is released, so the lock isn't held during the load.
						if (SceneGraphLoader.CanLoadMultiThreaded(path))
						{
							ThreadPool.QueueUserWorkItem(new WaitCallback(pload.Run));
						}
						else
							single_thread = true;
					}
				}
				// After an inline run Done is already true, so even a non-blocking call gets the
				// result.
				if (single_thread)
					pload.Run(null);
				// Blocking call?
				if (blocking)
					pload.MRE.WaitOne();
				else if (!pload.Done)
				{
					throw new AssetsNotReadyException(pload.ID);
				}

				// Moves this result, and any other finished loads, into loaded_assets.
				CollectLoadedAssets();

				if (!loaded_assets.ContainsKey(path))
					return null;
			}

			return loaded_assets[path];
		}

		/// <summary>
		/// Starts loads without waiting; the not-ready exception is the expected outcome for loads
		/// still running and is discarded, while other exceptions propagate. Formats that can't
		/// load multithreaded still load synchronously here.
		/// </summary>
		public static void PreloadAssets(string[] names)
		{
			foreach (string name in names)
			{
				try
				{
					GetAsset(name, false);
				}
				catch (AssetManager.AssetsNotReadyException)
				{
				}
			}
		}

		/// <summary>
		/// Loads the whole asset (blocking) so its nodes are in sub_assets, then returns the node
		/// named sub_name from that file, or null if there is none.
		/// </summary>
		public static InstanceBase GetAsset(string name, string sub_name)
		{
			// Hack for lazy program
			if (!IsInited)
				UpdateInternalAssetList(VConfig.Data.FileHandle.GetAssetDir());

			InstanceBase root = GetAsset(name, true);
			InstanceBase sub_root;
			sub_assets.TryGetValue(GetAssetFileName(name) + "\\" + sub_name, out sub_root);
			return sub_root;
		}

		/// <summary>
		/// Asks the scene-graph loader for files referenced by a supported format, e.g. "Car.X"
		/// checks "x"; unsupported formats or a null answer give an empty list, so the result is
		/// never null.
		/// </summary>
		public static List<string> GetAssetDependencies(string in_filename)
		{
			string ext = Path.GetExtension(in_filename).ToLower().TrimStart(new char[] { '.' });
			if (SceneGraphLoader.FormatSupported(ext))
			{
				List<string> refs = SceneGraphLoader.GetReferencedFiles(in_filename);
				if (refs != null)
					return refs;
			}
			return new List<string>();
		}
	}
}
