/*
 * Wraps a compiled Direct3D 11 effect so callers can pick, for each technique, the pass whose
 * vertex inputs a mesh can supply. The constructor builds one Style per valid technique, and each
 * Style builds one Implementation per valid pass. An Implementation reflects the pass's vertex
 * shader inputs, plus any "requires" annotation, into a sorted, comma-joined semantics string.
 * GetMatch tests those strings against a mesh, longest first. LoadTextures is a separate step,
 * called after construction: it binds texture files or in-memory images named by variable
 * annotations, and keeps the created resources so the finalizer can dispose them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.D3DCompiler;

using VConfig.Data;
using VConfigData.DXUtils;
using VConfig.Graphics3D;

namespace VConfigData.Render
{
	public class FXSignature
	{
		/// <summary>
		/// One usable pass of a technique, with its input signature and the mesh semantics it
		/// declares.
		/// </summary>
		public class Implementation
		{
			public EffectPass Pass => pass;
			public ShaderSignature Signature => signature;
			/// <summary>
			/// Comma-joined, sorted semantic names, empty when the pass reports none; Style orders
			/// and matches on this string.
			/// </summary>
			internal string Semantics;
			private EffectPass pass;
			private ShaderSignature signature;
			~Implementation() { if (signature != null) signature.Dispose();}
			/// <summary>
			/// A non-null semantic is taken as is, so a derived signature can reuse its parent's
			/// result and skip shader reflection.
			/// </summary>
			internal Implementation(EffectPass p,string semantic)
			{
			    pass = p;
				this.signature = p.Description.Signature;

				if (semantic != null)
				{
				    this.Semantics = semantic;
				    return;
				}

				var usedsemantics = new List<string>();
				int sindex = p.VertexShaderDescription.Index;
				var shader = p.VertexShaderDescription.Variable.AsShader();
				// Fallback bound used when GetShaderDescription throws
				// ArgumentOutOfRangeException; the input loop then probes indices up to 100.
				int parametercount = 100;
				try
				{
				    var desc = shader.GetShaderDescription(0);
				    parametercount = desc.InputParameterCount;
				    if (desc.Bytecode != null) desc.Bytecode.Dispose();
				    
				}
				catch (ArgumentOutOfRangeException) { }
				
				try
				{
				    for (int j = 0; j < parametercount; j++)
				    {
				        var ppinfo = shader.GetInputParameterDescription(0, j);
				        // Each distinct non-empty shader input semantic is kept once, so POSITION
				        // read at two indices appears once.
				        if (ppinfo.SemanticName != null && ppinfo.SemanticName != ""
				            && !usedsemantics.Contains(ppinfo.SemanticName)) usedsemantics.Add(ppinfo.SemanticName);
				    }
				}
				catch (Direct3D11Exception)
				{
				    // With a real count a Direct3D11Exception is rethrown; with the fallback it
				    // marks the end of the probe and is swallowed.
				    if (parametercount != 100) throw;
				}

				
				
				var desc2 = p.Description;
                int annocount = desc2.AnnotationCount;
                for (int i = 0; i < annocount; i++)
                {
                    EffectStringVariable anno = p.GetAnnotationByIndex(i).AsString();
                    if (anno == null) continue;
                    // A "requires" annotation (name matched case-insensitively) adds semantics
                    // split on commas, semicolons and spaces; these skip the duplicate check, and
                    // adjacent separators yield empty entries.
                    if (anno.Description.Name.ToLower() == "requires")
                    {
                        foreach (string avalue in anno.GetString().Split(new char[] { ',', ';', ' ' }))
                            usedsemantics.Add(avalue);
                    }
                }

				// Sorting makes the string independent of declaration order: inputs POSITION and
				// NORMAL plus requires "TEXCOORD" give "NORMAL,POSITION,TEXCOORD".
				usedsemantics.Sort();
				var stb = new System.Text.StringBuilder();
				for (int i = 0; i < usedsemantics.Count - 1; i++)
				{
				    stb.Append(usedsemantics[i]);
				    stb.Append(",");
				}
				if (usedsemantics.Count > 0) stb.Append(usedsemantics[usedsemantics.Count - 1]);

				this.Semantics = stb.ToString();
			}
		}

		/// <summary>
		/// A technique seen as a list of pass Implementations, ordered for matching.
		/// </summary>
		public class Style
		{
			public string Name => Technique.Description.Name;
			/// <summary>
			/// With a null mesh it returns the first implementation, which after sorting has the
			/// longest semantics string; otherwise it returns the first one the mesh validates, or
			/// null.
			/// </summary>
			public Implementation GetMatch(IDrawableMesh mesh)
			{
				if (mesh == null)
				{
					foreach (var i in this.Implementations) return i;
					return null;
				}
				

                foreach (var i in this.Implementations)
				    if (mesh.Validate(i.Semantics)) return i;
                return null;
            }

			private List<Implementation> Implementations = new List<Implementation>();
            private EffectTechnique Technique;
			internal Style(EffectTechnique t,Style parent = null)
			{
				this.Technique = t;
				for (int i = 0; i < t.Description.PassCount; i++)
				{
					var p = t.GetPassByIndex(i);
					if (!p.IsValid) continue;

					// The parent style is searched by pass name; a missing name yields null and
					// the semantics are reflected anew.
					string semantic = null;
					if (parent != null)
					{
                    	semantic = parent.Implementations.
							Where(impl => impl.Pass.Description.Name == p.Description.Name)
						    .Select(impl => impl.Semantics).FirstOrDefault();
					}
				
					this.Implementations.Add(new Implementation(p,semantic));
				}

				// The comparer swaps its arguments, so the sort is descending by length:
				// "NORMAL,POSITION,TEXCOORD" (24 chars) is tried before "POSITION" (8).
				this.Implementations.Sort(
					delegate(Implementation b, Implementation a)
					{
						return a.Semantics.Length.CompareTo(b.Semantics.Length);
					}
				);
			}
		}

		public Effect Effect;

        private Style defaultstyle;

		/// <summary>
		/// Styles keyed by technique name; Dictionary.Add throws if two valid techniques share a
		/// name.
		/// </summary>
		private Dictionary<string,Style> styles = new Dictionary<string,Style>();

		/// <summary>
		/// Textures created by LoadTextures, kept so the finalizer can dispose them.
		/// </summary>
		private List<Resource> resources = new List<Resource>();

		public FXSignature(Effect effect, FXSignature parent = null)
		{
		    Effect = effect;

			for (int i = 0; i < effect.Description.TechniqueCount; i++)
			{
				var t = effect.GetTechniqueByIndex(i);
				if (!t.IsValid) continue;
				// A parent signature supplies per-pass semantics for techniques with the same
				// name.
				var parentstyle = parent != null ? parent.GetStyle(t.Description.Name) : null;
				var style = new Style(t, parentstyle);
				// The first valid technique becomes the default style.
				if (defaultstyle == null) defaultstyle = style;
				styles.Add(style.Name,style);
			}
		}

		~FXSignature()
		{
			if (Effect != null) Effect.Dispose();
			foreach (var r in resources) r.Dispose();
		}
		
		public Style GetStyle(string name)
		{
			Style s;
			// An unknown name returns null rather than throwing.
			if (!styles.TryGetValue(name, out s)) return null;
			return s;
		}

        public Style GetDefault()
        {
			return defaultstyle;
        }
		/// <summary>
		/// For each global object-class variable with a "ResourceName" annotation, or "FileName"
		/// when that is absent, loads the named texture and binds a new view to it. Paths are plain
		/// concatenations, so basedir must end with a separator: "fx/" plus "wood.dds" gives
		/// "fx/wood.dds".
		/// </summary>
		public void LoadTextures(string basedir, string basedir2, Dictionary<string, byte[]> memoryfiles = null)
        {
			for (int j = 0; j < Effect.Description.GlobalVariableCount; j++)
			{
				var variable = Effect.GetVariableByIndex(j);
				var vartype = variable.GetVariableType();
				//Don't do any of this crap if it isn't needed
				var semantic = variable.Description.Semantic.ToLower();
				// Only object-class variables, such as textures, can take a resource.
				if (vartype.Description.Class != ShaderVariableClass.Object) continue; 
					
                EffectResourceVariable shadervar = variable.AsResource();
				if (shadervar == null || !shadervar.IsValid) continue;

						
				EffectVariable nameanno = shadervar.GetAnnotationByName("ResourceName");
				if (nameanno == null || !nameanno.IsValid)
				    nameanno = shadervar.GetAnnotationByName("FileName");
				if (nameanno == null || !nameanno.IsValid) continue;
				if (nameanno.AsString() == null) continue;
						
				// Any exception while reading or creating a texture is swallowed, so one bad file
				// leaves that variable unchanged and the loop goes on.
				try
				{
					Resource res = null;
				    string rpath = nameanno.AsString().GetString();

					byte[] memoryfiledata = null;
					// An entry in memoryfiles keyed by the annotation string takes precedence over
					// any file on disk.
					if (memoryfiles != null && memoryfiles.TryGetValue(rpath, out memoryfiledata))
					{
						switch (vartype.Description.Type)
						{
							case ShaderVariableType.Texture1D:
								res = Texture1D.FromMemory(DB.device, memoryfiledata);
								break;
							case ShaderVariableType.Texture2D:
								res = Texture2D.FromMemory(DB.device, memoryfiledata);
								break;
							case ShaderVariableType.Texture3D:
								res = Texture3D.FromMemory(DB.device, memoryfiledata );
								break;
							case ShaderVariableType.TextureCube:
								res = Texture2D.FromMemory(DB.device, memoryfiledata);
								break;
						}
					}
					else
				    {
				        string fpath = basedir + rpath;


				        // The second directory is tried only when the file is missing from the
				        // first.
				        if (!System.IO.File.Exists(fpath) && basedir2 != null) fpath = basedir2 + rpath;
				        if (System.IO.File.Exists(fpath))
				        {
				            switch (vartype.Description.Type)
				            {
				                case ShaderVariableType.Texture1D:
				                    res = Texture1D.FromFile(DB.device, fpath);
				                    break;
				                case ShaderVariableType.Texture2D:
				                    res = Texture2D.FromFile(DB.device, fpath);
				                    break;
				                case ShaderVariableType.Texture3D:
				                    res = Texture3D.FromFile(DB.device, fpath);
				                    break;
				                case ShaderVariableType.TextureCube:
				                    res = Texture2D.FromFile(DB.device, fpath);
				                    break;
				            }

				        }
				    }

				    // Other variable types leave res null, and the variable keeps its current
				    // binding.
				    if (res != null)
				    {
				        resources.Add(res);
				        shadervar.SetResource(new ShaderResourceView(DB.device, res));
				    }
				}
				catch (Exception) {};
			}

		}
	}

}
