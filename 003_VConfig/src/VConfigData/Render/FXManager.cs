using System;
using System.Collections.Generic;
using System.IO;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using VConfig.Data;
using VConfigData.DXUtils;

namespace VConfigData.Render
{
	/// <summary>
	/// Effect (.fx) files compiled once and shared by materials and render passes
	/// </summary>
	public class FXManager
	{
		static Dictionary<string, FXSignature> effects = new Dictionary<string, FXSignature>();

		/// <summary>
		/// Gets the compiled effect of a file (null if the file does not exist or does not compile)
		/// </summary>
		public static FXSignature GetEffect(string fxfile)
		{
			string key = Path.GetFullPath(fxfile).ToLower();
			FXSignature fx;
			if (effects.TryGetValue(key, out fx)) return fx;
			if (File.Exists(fxfile))
			{
				try
				{
					var bytecode = ShaderBytecode.Compile(File.ReadAllText(fxfile), "fx_5_0", ShaderFlags.None, EffectFlags.None);
					fx = new FXSignature(new Effect(DB.device, bytecode));
					fx.LoadTextures(Path.GetDirectoryName(Path.GetFullPath(fxfile)) + Path.DirectorySeparatorChar, FileHandle.GetMaterialDir());
				}
				catch (Exception e)
				{
					Tools.CallError("Effect " + fxfile + " does not compile: " + e.Message, 42, ErrorLevel.Exception, e);
					fx = null;
				}
			}
			effects[key] = fx;
			return fx;
		}

		public static void ClearAll()
		{
			effects.Clear();
		}

		/// <summary>
		/// Files of the textures that an effect names in the ResourceName or FileName annotation of its variables
		/// </summary>
		public static string[] GetTextureFiles(string fxfile)
		{
			var files = new List<string>();
			FXSignature fx = GetEffect(fxfile);
			if (fx == null) return files.ToArray();
			string dir = Path.GetDirectoryName(Path.GetFullPath(fxfile)) + Path.DirectorySeparatorChar;
			for (int i = 0; i < fx.Effect.Description.GlobalVariableCount; i++)
			{
				EffectVariable v = fx.Effect.GetVariableByIndex(i);
				if (v.GetVariableType().Description.Class != ShaderVariableClass.Object) continue;
				EffectVariable anno = v.GetAnnotationByName("ResourceName");
				if (anno == null || !anno.IsValid) anno = v.GetAnnotationByName("FileName");
				if (anno == null || !anno.IsValid) continue;
				string file = dir + anno.AsString().GetString();
				if (File.Exists(file) && !files.Contains(file)) files.Add(file);
			}
			return files.ToArray();
		}
	}

	/// <summary>
	/// A texture file handed to effects as a render pass parameter
	/// </summary>
	public class Texture
	{
		private TextureWrapper wrapper;
		public Texture(string filename)
		{
			wrapper = TextureWrapper.Load(filename);
		}
		public SlimDX.Direct3D11.ShaderResourceView ResourceView
		{
			get { return wrapper != null ? wrapper.GetView() : null; }
		}
	}
}
