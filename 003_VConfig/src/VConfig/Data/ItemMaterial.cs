using System;
using System.Drawing;
using System.Xml;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using VConfigData.DXUtils;
using VConfigData.Render;

namespace VConfig.Data
{
	/// <summary>
	/// Material of the model: fixed function colours, transparency, textures and an optional effect (.fx) file
	/// </summary>
	public class ItemMaterial : IFolder
	{
		public static ItemMaterial default_selected = new ItemMaterial(false, "default_selected");
		public static ItemMaterial default_unselected = new ItemMaterial(false, "default_unselected");

		private ItemFolder _ParentFolder;
		[System.ComponentModel.Browsable(false)]
		public ItemFolder ParentFolder
		{
			get { return _ParentFolder; }
			set
			{
				if (value == null && _ParentFolder != null)
					_ParentFolder.Children.Remove(this);
				if (value != null)
					value.MakeChild(this);
				_ParentFolder = value;
			}
		}

		public string Name { get; set; }
		public Guid material_id = Guid.NewGuid();
		public int version = 1; // revision of the material

		// properties, as the editor's property grid shows them
		public Color Ambient { get; set; } = Color.DarkGray;
		public Color Diffuse { get; set; } = Color.Gray;
		public Color Specular { get; set; } = Color.DarkGray;
		public Color Emission { get; set; } = Color.Black;
		public int Power { get; set; } = 16;
		public float TransparencyPercent { get; set; }
		public bool IsTransparent { get; set; }
		public bool IsWireFrame { get; set; }
		public string TextureFilename { get; set; } = "";
		public string TextureFilename2 { get; set; } = "";
		public string fx_filename = "";

		private Texture2D d3d_texture;              // last texture set, kept with its view while it stays the same
		private TextureWrapper d3d_texture_wrapper;
		private bool use_d3d_texture;

		/// <param name="addtomodel">Adds the material to the current model (in the material root folder)</param>
		public ItemMaterial(bool addtomodel) : this(addtomodel, "Material")
		{
		}

		/// <param name="addtomodel">Adds the material to the current model (in the material root folder)</param>
		/// <param name="name">Name of the material (made unique when it is added to the model)</param>
		public ItemMaterial(bool addtomodel, string name)
		{
			Name = name;
			if (addtomodel && DB.model != null)
			{
				DB.model.AddMaterial(this);
				ParentFolder = DB.model.folder_materials;
			}
		}

		public void Dispose()
		{
			ParentFolder = null;
			if (DB.model != null)
				DB.model.RemoveMaterial(this);
		}

		/// <summary>
		/// Folder path of the material below the material root folder, each folder followed by '/'
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public string Path
		{
			get
			{
				string path = "";
				for (ItemFolder f = ParentFolder; f != null && f.ParentFolder != null; f = f.ParentFolder)
					path = f.Name + "/" + path;
				return path;
			}
		}

		/// <summary>
		/// Effect of the material (null when the material has no fx file)
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public FXSignature FXMaterial
		{
			get { return fx_filename == "" ? null : FXManager.GetEffect(FileHandle.GetMaterialDir() + fx_filename); }
		}

		public void MakeNameUniqueInModel()
		{
			if (DB.model == null) return;
			string basename = Name;
			for (int i = 0; ; i++)
			{
				string name = basename + (i == 0 ? "" : i.ToString());
				bool found = false;
				foreach (ItemMaterial m in DB.model.GetMaterials())
				{
					if (m != this && m.Name.ToLower() == name.ToLower()) { found = true; break; }
				}
				if (!found) { Name = name; return; }
			}
		}

		public void SetFromFFMaterial(FFHelpers.Material mat)
		{
			Ambient = mat.Ambient.ToColor();
			Diffuse = mat.Diffuse.ToColor();
			Specular = mat.Specular.ToColor();
			Emission = mat.Emissive.ToColor();
			Power = (int)mat.Power;
		}

		/// <summary>
		/// Sets a texture that is drawn instead of the texture file (null: back to the texture file)
		/// </summary>
		public void SetD3DTexture(Texture2D texture)
		{
			use_d3d_texture = texture != null;
			if (texture != null && texture != d3d_texture)
			{
				// the wrapper that the fixed function state draws with, viewing the texture
				d3d_texture = texture;
				d3d_texture_wrapper = new TextureWrapper();
				typeof(TextureWrapper).GetField("view", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.SetValue(d3d_texture_wrapper, new ShaderResourceView(DB.device, texture));
			}
		}

		private static FXSignature fixed_function_effect;
		/// <summary>
		/// The fixed function shaders (FFShaders.fx) as an effect that render passes can pick techniques of
		/// </summary>
		private static FXSignature FixedFunctionEffect
		{
			get
			{
				if (fixed_function_effect == null)
				{
					using (var s = new System.IO.StreamReader(typeof(FFHelpers).Assembly.GetManifestResourceStream("VConfigData.Graphics3D.DXUtils.FFShaders.fx")))
						fixed_function_effect = new FXSignature(new Effect(DB.device, ShaderBytecode.Compile(s.ReadToEnd(), "fx_5_0", ShaderFlags.None, EffectFlags.None)));
				}
				return fixed_function_effect;
			}
		}

		private FFHelpers.State GetState()
		{
			var state = new FFHelpers.State();
			float alpha = IsTransparent ? 1.0f - TransparencyPercent * 0.01f : 1.0f;
			Color4 diffuse = new Color4(Diffuse);
			diffuse.Alpha = alpha;
			state.Material = new FFHelpers.Material() { Ambient = new Color4(Ambient), Diffuse = diffuse, Specular = new Color4(Specular), Emissive = new Color4(Emission), Power = Power };
			if (IsTransparent)
			{
				state.BlendState = new FFHelpers.BlendState();
				state.ZWrite = false;
			}
			if (IsWireFrame)
				state.FillMode = FFHelpers.FillMode.Wireframe;
			if (use_d3d_texture)
				state.Texture = d3d_texture_wrapper;
			else if (TextureFilename != "")
			{
				string file = TextureFilename.Contains("/") || TextureFilename.Contains("\\") ? TextureFilename : FileHandle.GetMaterialDir() + TextureFilename;
				state.Texture = TextureManager.GetTexture(file);
			}
			return state;
		}

		/// <summary>
		/// Draws a mesh with the material: through the material's effect (or the one the current render pass sets), else the fixed function shaders
		/// </summary>
		/// <param name="mesh">Mesh to draw</param>
		/// <param name="context">Device context to draw in</param>
		/// <param name="indexranges">Pairs of index buffer ranges [low, high) to draw (null: all)</param>
		public void Draw(IDrawableMesh mesh, DeviceContext context, int[] indexranges)
		{
			if (mesh == null) return;
			FXSignature own = FXMaterial;
			FXOverride ov = FXOverride.CurrentOverride;
			// under a render pass a plain material stands for the fixed function effect: the pass picks one of its
			// techniques by name, or replaces it
			FXSignature fx = own ?? (ov != null ? FixedFunctionEffect : null);
			FXSignature.Style style = own != null ? own.GetDefault() : null;
			if (ov != null && !ov.Perform(this, ref fx, ref style))
				return;

			ShaderSignature signature = null;
			FFHelpers.StateBackup backup = null;
			if (fx != null && style != null)
			{
				if (fx == own || fx == fixed_function_effect)
				{
					// the material's effect gets the scene matrices and the material's colours by their semantics
					var setup = new FXOverride(fx, style.Name, new System.Collections.Generic.Dictionary<string, object>(), Pass.FXDecisionType.UseFX, true, false);
					setup.ApplyDefaultParameters(DB.SceneRenderer.World, DB.SceneRenderer.View, DB.SceneRenderer.Projection);
					setup.ApplyFixedFunctionParameters(this);
				}
				if (fx == fixed_function_effect)
				{
					TextureWrapper texture = GetState().Texture;
					fx.Effect.GetVariableByName("Texture").AsResource().SetResource(texture != null ? texture.GetView() : null);
				}
				var match = style.GetMatch(mesh);
				if (match == null) return;
				match.Pass.Apply(context);
				signature = match.Signature;
			}
			else
			{
				signature = GetState().Apply(context, false, out backup);
				if (signature == null) return;
			}
			if (indexranges != null && mesh is GPUMesh)
				((GPUMesh)mesh).Draw(signature, context, indexranges);
			else
				mesh.Draw(signature, context);
		}

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("Material");
			writer.WriteAttributeString("Name", Name);
			writer.WriteAttributeString("material_id", material_id.ToString());
			writer.WriteAttributeString("version", version.ToString());
			if (ParentFolder != null)
			{
				writer.WriteAttributeString("ParentFolderName", ParentFolder.Name);
				writer.WriteAttributeString("ParentFolder", ParentFolder.guid.ToString());
			}
			writer.WriteAttributeString("Ambient", ToolsIO.Color2String(Ambient));
			writer.WriteAttributeString("Diffuse", ToolsIO.Color2String(Diffuse));
			writer.WriteAttributeString("Specular", ToolsIO.Color2String(Specular));
			writer.WriteAttributeString("Emission", ToolsIO.Color2String(Emission));
			writer.WriteAttributeString("Power", Power.ToString());
			writer.WriteAttributeString("TransparencyPercent", TransparencyPercent.ToString(DB.nfi));
			writer.WriteAttributeString("IsTransparent", IsTransparent.ToString());
			writer.WriteAttributeString("IsWireFrame", IsWireFrame.ToString());
			writer.WriteAttributeString("TextureFilename", TextureFilename);
			writer.WriteAttributeString("TextureFilename2", TextureFilename2);
			writer.WriteAttributeString("fx_filename", fx_filename);
			writer.WriteEndElement();
		}

		public void Load(XmlNode node)
		{
			Name = ToolsIO.GetStringValue(node, "Name");
			if (node.Attributes["material_id"] != null)
			{
				material_id = new Guid(node.Attributes["material_id"].Value);
				version = ToolsIO.GetIntValue(node, "version");
			}
			if (node.Attributes["Ambient"] != null) Ambient = ToolsIO.String2Color(node.Attributes["Ambient"].Value);
			if (node.Attributes["Diffuse"] != null) Diffuse = ToolsIO.String2Color(node.Attributes["Diffuse"].Value);
			if (node.Attributes["Specular"] != null) Specular = ToolsIO.String2Color(node.Attributes["Specular"].Value);
			if (node.Attributes["Emission"] != null) Emission = ToolsIO.String2Color(node.Attributes["Emission"].Value);
			Power = ToolsIO.GetIntValue(node, "Power");
			TransparencyPercent = ToolsIO.GetFloatValue(node, "TransparencyPercent");
			IsTransparent = ToolsIO.GetBoolValue(node, "IsTransparent");
			IsWireFrame = ToolsIO.GetBoolValue(node, "IsWireFrame");
			TextureFilename = ToolsIO.GetStringValue(node, "TextureFilename");
			TextureFilename2 = ToolsIO.GetStringValue(node, "TextureFilename2");
			fx_filename = ToolsIO.GetStringValue(node, "fx_filename");
			if (node.Attributes["ParentFolder"] != null && DB.model != null)
			{
				ItemFolder folder = Tools.FindFolder(DB.model.folder_materials, new Guid(node.Attributes["ParentFolder"].Value));
				if (folder != null)
					ParentFolder = folder;
			}
		}
	}
}
