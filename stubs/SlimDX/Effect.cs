// Stand-in for SlimDX (managed DirectX), which does not run on Linux: the Direct3D11 effect (.fx) objects; techniques, passes, global variables and their annotations are read from the fx source, and variables keep what is set on them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SlimDX.D3DCompiler;

namespace SlimDX.Direct3D11
{
	public struct EffectDescription
	{
		public int GlobalVariableCount { get; internal set; }
		public int TechniqueCount { get; internal set; }
	}

	public struct EffectTechniqueDescription
	{
		public string Name { get; internal set; }
		public int PassCount { get; internal set; }
	}

	public struct EffectPassDescription
	{
		public string Name { get; internal set; }
		public int AnnotationCount { get; internal set; }
		public ShaderSignature Signature { get; internal set; }
	}

	public struct EffectPassShaderDescription
	{
		public EffectShaderVariable Variable { get; internal set; }
		public int Index { get; internal set; }
	}

	public struct EffectShaderDescription
	{
		public ShaderBytecode Bytecode { get; internal set; }
		public int InputParameterCount { get; internal set; }
	}

	public struct EffectVariableDescription
	{
		public string Name { get; internal set; }
		public string Semantic { get; internal set; }
	}

	public struct EffectTypeDescription
	{
		public ShaderVariableClass Class { get; internal set; }
		public ShaderVariableType Type { get; internal set; }
		public int Columns { get; internal set; }
	}

	public class EffectType
	{
		internal EffectType(EffectTypeDescription d) { Description = d; }
		public EffectTypeDescription Description { get; }
	}

	// What the fx source declares of one variable or annotation, and the value set on it.
	internal class FxVariable
	{
		public string Name, Semantic = "";
		public EffectTypeDescription Type;
		public List<FxVariable> Annotations = new List<FxVariable>();
		public float[] Numbers = new float[16];
		public string Text;
		public Matrix Matrix;
		public ShaderResourceView Resource;
		public List<ShaderParameterDescription> ShaderInputs;
	}

	internal class FxPass
	{
		public string Name, VertexShader;
		public List<FxVariable> Annotations = new List<FxVariable>();
		public FxVariable Shader;
		public ShaderSignature Signature;
	}

	internal class FxTechnique
	{
		public string Name;
		public List<FxPass> Passes = new List<FxPass>();
	}

	public class EffectVariable
	{
		internal readonly FxVariable v;
		internal EffectVariable(FxVariable v) { this.v = v; }
		internal virtual bool Fits { get { return true; } }
		public bool IsValid { get { return v != null && Fits; } }
		public EffectVariableDescription Description
		{
			get { return v == null ? new EffectVariableDescription { Name = "", Semantic = "" } : new EffectVariableDescription { Name = v.Name, Semantic = v.Semantic }; }
		}
		public EffectType GetVariableType() { return new EffectType(v == null ? new EffectTypeDescription() : v.Type); }
		public EffectVariable GetAnnotationByName(string name) { return new EffectVariable(v == null ? null : v.Annotations.FirstOrDefault(a => a.Name == name)); }
		public EffectScalarVariable AsScalar() { return new EffectScalarVariable(v); }
		public EffectVectorVariable AsVector() { return new EffectVectorVariable(v); }
		public EffectMatrixVariable AsMatrix() { return new EffectMatrixVariable(v); }
		public EffectStringVariable AsString() { return new EffectStringVariable(v); }
		public EffectResourceVariable AsResource() { return new EffectResourceVariable(v); }
		public EffectSamplerVariable AsSampler() { return new EffectSamplerVariable(v); }
		public EffectShaderVariable AsShader() { return new EffectShaderVariable(v); }
		internal void Check() { if (!IsValid) throw new Direct3D11Exception("E_FAIL: the effect variable is not valid for this use."); }
	}

	public class EffectScalarVariable : EffectVariable
	{
		internal EffectScalarVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.Type.Class == ShaderVariableClass.Scalar; } }
		public Result Set(float value) { Check(); v.Numbers[0] = value; return new Result(0); }
		public Result Set(int value) { Check(); v.Numbers[0] = value; return new Result(0); }
		public Result Set(bool value) { Check(); v.Numbers[0] = value ? 1 : 0; return new Result(0); }
		public float GetFloat() { Check(); return v.Numbers[0]; }
		public int GetInt() { Check(); return (int)v.Numbers[0]; }
		public bool GetBool() { Check(); return v.Numbers[0] != 0; }
	}

	public class EffectVectorVariable : EffectVariable
	{
		internal EffectVectorVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.Type.Class == ShaderVariableClass.Vector; } }
		Result Put(float x, float y, float z, float w) { Check(); v.Numbers[0] = x; v.Numbers[1] = y; v.Numbers[2] = z; v.Numbers[3] = w; return new Result(0); }
		public Result Set(Vector2 value) { return Put(value.X, value.Y, v == null ? 0 : v.Numbers[2], v == null ? 0 : v.Numbers[3]); }
		public Result Set(Vector3 value) { return Put(value.X, value.Y, value.Z, v == null ? 0 : v.Numbers[3]); }
		public Result Set(Vector4 value) { return Put(value.X, value.Y, value.Z, value.W); }
		public Result Set(Color4 value) { return Put(value.Red, value.Green, value.Blue, value.Alpha); }
		public Vector4 GetVector() { Check(); return new Vector4(v.Numbers[0], v.Numbers[1], v.Numbers[2], v.Numbers[3]); }
	}

	public class EffectMatrixVariable : EffectVariable
	{
		internal EffectMatrixVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.Type.Class == ShaderVariableClass.MatrixRows || v.Type.Class == ShaderVariableClass.MatrixColumns; } }
		public Result SetMatrix(Matrix matrix) { Check(); v.Matrix = matrix; return new Result(0); }
		public Matrix GetMatrix() { Check(); return v.Matrix; }
	}

	public class EffectStringVariable : EffectVariable
	{
		internal EffectStringVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.Type.Type == ShaderVariableType.String; } }
		public string GetString() { Check(); return v.Text; }
	}

	public class EffectResourceVariable : EffectVariable
	{
		internal EffectResourceVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.Type.Class == ShaderVariableClass.Object && v.Type.Type != ShaderVariableType.String && v.Type.Type != ShaderVariableType.Sampler; } }
		public Result SetResource(ShaderResourceView view) { Check(); v.Resource = view; return new Result(0); }
		public ShaderResourceView GetResource() { Check(); return v.Resource; }
	}

	public class EffectSamplerVariable : EffectVariable
	{
		internal EffectSamplerVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.Type.Type == ShaderVariableType.Sampler; } }
		public void SetSamplerState(int index, SamplerState sampler) { Check(); }
	}

	// The vertex shader of a pass: its input parameters are those of the function the pass compiles.
	public class EffectShaderVariable : EffectVariable
	{
		internal EffectShaderVariable(FxVariable v) : base(v) { }
		internal override bool Fits { get { return v.ShaderInputs != null; } }
		public EffectShaderDescription GetShaderDescription(int shaderIndex)
		{
			if (!IsValid || shaderIndex != 0) throw new ArgumentOutOfRangeException("shaderIndex");
			return new EffectShaderDescription { InputParameterCount = v.ShaderInputs.Count };
		}
		public ShaderParameterDescription GetInputParameterDescription(int shaderIndex, int parameterIndex)
		{
			if (!IsValid || shaderIndex != 0 || parameterIndex < 0 || parameterIndex >= v.ShaderInputs.Count)
				throw new Direct3D11Exception("E_INVALIDARG: no input parameter " + parameterIndex);
			return v.ShaderInputs[parameterIndex];
		}
	}

	public class EffectPass
	{
		readonly Effect effect;
		readonly FxPass p;
		internal EffectPass(Effect effect, FxPass p) { this.effect = effect; this.p = p; }
		public bool IsValid { get { return p != null; } }
		public EffectPassDescription Description
		{
			get { return p == null ? new EffectPassDescription() : new EffectPassDescription { Name = p.Name, AnnotationCount = p.Annotations.Count, Signature = p.Signature }; }
		}
		public EffectPassShaderDescription VertexShaderDescription { get { return new EffectPassShaderDescription { Variable = new EffectShaderVariable(p == null ? null : p.Shader) }; } }
		public EffectVariable GetAnnotationByIndex(int index) { return new EffectVariable(p != null && index >= 0 && index < p.Annotations.Count ? p.Annotations[index] : null); }
		public Result Apply(DeviceContext context)
		{
			if (p == null || effect.Disposed) throw new Direct3D11Exception("E_FAIL: the pass is not valid.");
			if (context == null) throw new ArgumentNullException("context");
			return new Result(0);
		}
	}

	public class EffectTechnique
	{
		readonly Effect effect;
		readonly FxTechnique t;
		internal EffectTechnique(Effect effect, FxTechnique t) { this.effect = effect; this.t = t; }
		public bool IsValid { get { return t != null; } }
		public EffectTechniqueDescription Description
		{
			get { return t == null ? new EffectTechniqueDescription() : new EffectTechniqueDescription { Name = t.Name, PassCount = t.Passes.Count }; }
		}
		public EffectPass GetPassByIndex(int index) { return new EffectPass(effect, t != null && index >= 0 && index < t.Passes.Count ? t.Passes[index] : null); }
	}

	public class Effect : ComObject
	{
		readonly List<FxTechnique> techniques;
		readonly List<FxVariable> globals;

		public Effect(Device device, ShaderBytecode data)
		{
			if (data == null) throw new ArgumentNullException("data");
			var parser = new FxParser(data.Source);
			techniques = parser.Techniques;
			globals = parser.Globals;
		}
		public EffectDescription Description { get { return new EffectDescription { GlobalVariableCount = globals.Count, TechniqueCount = techniques.Count }; } }
		public EffectTechnique GetTechniqueByIndex(int index) { return new EffectTechnique(this, index >= 0 && index < techniques.Count ? techniques[index] : null); }
		public EffectTechnique GetTechniqueByName(string name) { return new EffectTechnique(this, techniques.FirstOrDefault(t => t.Name == name)); }
		public EffectVariable GetVariableByIndex(int index) { return new EffectVariable(index >= 0 && index < globals.Count ? globals[index] : null); }
		public EffectVariable GetVariableByName(string name) { return new EffectVariable(globals.FirstOrDefault(g => g.Name == name)); }
	}

	// Reads the declarations of an fx file: techniques with their passes, structs, functions, and the global variables
	// (also those in cbuffers) with type, semantic, annotations and initial value. Function bodies and state blocks are skipped.
	internal class FxParser
	{
		public readonly List<FxTechnique> Techniques = new List<FxTechnique>();
		public readonly List<FxVariable> Globals = new List<FxVariable>();
		readonly Dictionary<string, List<FxVariable>> structs = new Dictionary<string, List<FxVariable>>();
		readonly Dictionary<string, List<string>> functions = new Dictionary<string, List<string>>();
		readonly List<string> toks = new List<string>();
		int i;

		static readonly Regex token = new Regex(@"\G(?:\s+|//[^\n]*|/\*.*?\*/|#[^\n]*|(?<t>""(?:[^""\\]|\\.)*""|[A-Za-z_][A-Za-z0-9_]*|(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?[fFhHuUlL]?|.))", RegexOptions.Singleline);
		static readonly HashSet<string> modifiers = new HashSet<string> { "static", "const", "uniform", "extern", "shared", "volatile", "row_major", "column_major", "precise", "groupshared", "nointerpolation", "inline", "snorm", "unorm", "in", "out", "inout", "linear", "centroid", "noperspective", "sample", "point", "line", "triangle", "lineadj", "triangleadj" };

		public FxParser(string source)
		{
			foreach (Match m in token.Matches(source))
				if (m.Groups["t"].Success) toks.Add(m.Groups["t"].Value);
			while (i < toks.Count)
			{
				int start = i;
				string t = toks[i];
				if (t == "technique" || t == "technique10" || t == "technique11") Technique();
				else if (t == "struct") Struct();
				else if (t == "cbuffer" || t == "tbuffer")
				{
					i += 2;
					while (i < toks.Count && toks[i] != "{") i++;
					i++;
					while (i < toks.Count && toks[i] != "}") { int s = i; Declaration(Globals); if (i == s) i++; }
					i++;
				}
				else if (t == ";" || t == "}") i++;
				else if (t == "[") Skip("[", "]");
				else if (t == "typedef" || t == "fxgroup") SkipStatement();
				else Declaration(Globals);
				if (i == start) i++;
			}
			foreach (FxPass p in Techniques.SelectMany(x => x.Passes))
			{
				List<ShaderParameterDescription> inputs = p.VertexShader == null ? null : Inputs(p.VertexShader);
				p.Shader = new FxVariable { Name = "", ShaderInputs = inputs, Type = new EffectTypeDescription { Class = ShaderVariableClass.Object, Type = ShaderVariableType.VertexShader } };
				if (inputs != null) p.Signature = new ShaderSignature();
			}
		}

		string Tok(int k) { return k < toks.Count ? toks[k] : ""; }

		void Skip(string open, string close)
		{
			int depth = 0;
			do
			{
				if (toks[i] == open) depth++;
				else if (toks[i] == close) depth--;
				i++;
			} while (i < toks.Count && depth > 0);
		}

		void SkipStatement()
		{
			while (i < toks.Count && toks[i] != ";")
			{
				if (toks[i] == "{") Skip("{", "}");
				else i++;
			}
			i++;
		}

		void Technique()
		{
			var t = new FxTechnique { Name = Tok(i + 1) };
			i += 2;
			if (Tok(i) == "<") Annotations(new List<FxVariable>());
			if (Tok(i) != "{") return;
			i++;
			while (i < toks.Count && toks[i] != "}")
			{
				if (toks[i] != "pass") { if (toks[i] == "{") Skip("{", "}"); else i++; continue; }
				var p = new FxPass { Name = Tok(i + 1) };
				i += 2;
				if (Tok(i) == "<") Annotations(p.Annotations);
				int body = i;
				if (Tok(i) == "{") Skip("{", "}");
				for (int k = body; k < i; k++)
				{
					// SetVertexShader( CompileShader( vs_5_0, VS() ) ) or VertexShader = compile vs_4_0 VS();
					if (toks[k] == "SetVertexShader" || toks[k] == "VertexShader")
						for (int j = k + 1; j < i && toks[j] != ";"; j++)
							if ((toks[j] == "CompileShader" && Tok(j + 2).StartsWith("vs")) || (toks[j] == "compile" && Tok(j + 1).StartsWith("vs")))
							{
								p.VertexShader = toks[j] == "compile" ? Tok(j + 2) : Tok(j + 4);
								break;
							}
				}
				t.Passes.Add(p);
			}
			i++;
			Techniques.Add(t);
		}

		void Struct()
		{
			string name = Tok(i + 1);
			i += 2;
			var members = new List<FxVariable>();
			if (Tok(i) == "{")
			{
				i++;
				while (i < toks.Count && toks[i] != "}") { int s = i; Declaration(members); if (i == s) i++; }
				i++;
			}
			structs[name] = members;
			if (Tok(i) == ";") i++;
		}

		void Annotations(List<FxVariable> into)
		{
			i++;
			while (i < toks.Count && toks[i] != ">")
			{
				int s = i;
				Declaration(into);
				if (i == s) i++;
			}
			i++;
		}

		// [modifiers] type[<template>] name[[n]] [: semantic] [: register(..)] [<annotations>] [= value | { state }] {, name ...};  or a function.
		void Declaration(List<FxVariable> into)
		{
			bool isStatic = false, rowMajor = false;
			while (modifiers.Contains(Tok(i))) { isStatic |= toks[i] == "static"; rowMajor |= toks[i] == "row_major"; i++; }
			string type = Tok(i);
			i++;
			if (Tok(i) == "<") Skip("<", ">");
			while (i < toks.Count)
			{
				string name = Tok(i);
				i++;
				if (Tok(i) == "(")
				{
					int s = i;
					Skip("(", ")");
					functions[name] = toks.GetRange(s + 1, i - s - 2);
					if (Tok(i) == ":") i += 2;
					if (Tok(i) == "{") Skip("{", "}");
					else if (Tok(i) == ";") i++;
					return;
				}
				var v = new FxVariable { Name = name, Type = TypeOf(type, rowMajor) };
				if (Tok(i) == "[") Skip("[", "]");
				while (Tok(i) == ":")
				{
					if (Tok(i + 1) == "register" || Tok(i + 1) == "packoffset") { i += 2; Skip("(", ")"); }
					else { v.Semantic = Tok(i + 1); i += 2; }
				}
				if (Tok(i) == "<") Annotations(v.Annotations);
				if (Tok(i) == "=")
				{
					int k = 0, depth = 0;
					float sign = 1;
					for (i++; i < toks.Count; i++)
					{
						string t = toks[i];
						if (depth == 0 && (t == ";" || t == ",")) break;
						if (t.StartsWith("\"")) v.Text = Regex.Unescape(t.Substring(1, t.Length - 2));
						else if (t == "-") sign = -1;
						else if (t == "true" || t == "false") { if (k < 16) v.Numbers[k++] = t == "true" ? 1 : 0; }
						else if (char.IsDigit(t[0]) || t[0] == '.')
						{
							if (k < 16 && float.TryParse(t.TrimEnd('f', 'F', 'h', 'H', 'u', 'U', 'l', 'L'), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) v.Numbers[k++] = sign * f;
							sign = 1;
						}
						else if (t == "{" || t == "(") depth++;
						else if (t == "}" || t == ")") depth--;
					}
				}
				else if (Tok(i) == "{") Skip("{", "}");
				if (v.Type.Class == ShaderVariableClass.MatrixRows || v.Type.Class == ShaderVariableClass.MatrixColumns)
					v.Matrix = new Matrix { M11 = v.Numbers[0], M12 = v.Numbers[1], M13 = v.Numbers[2], M14 = v.Numbers[3], M21 = v.Numbers[4], M22 = v.Numbers[5], M23 = v.Numbers[6], M24 = v.Numbers[7],
						M31 = v.Numbers[8], M32 = v.Numbers[9], M33 = v.Numbers[10], M34 = v.Numbers[11], M41 = v.Numbers[12], M42 = v.Numbers[13], M43 = v.Numbers[14], M44 = v.Numbers[15] };
				if (!isStatic) into.Add(v);
				if (Tok(i) == ",") { i++; continue; }
				if (Tok(i) == ";") i++;
				return;
			}
		}

		static readonly Regex numeric = new Regex(@"^(bool|int|uint|dword|half|float|double|min16float|min10float|min16int|min12int|min16uint)([1-4])?(?:x([1-4]))?$");

		EffectTypeDescription TypeOf(string type, bool rowMajor)
		{
			var d = new EffectTypeDescription { Class = ShaderVariableClass.Object, Columns = 1 };
			if (type == "matrix") type = "float4x4";
			if (type == "vector") type = "float4";
			Match m = numeric.Match(type);
			if (m.Success)
			{
				string b = m.Groups[1].Value;
				d.Type = b == "bool" ? ShaderVariableType.Bool : b == "double" ? ShaderVariableType.Double : b.Contains("uint") || b == "dword" ? ShaderVariableType.UInt : b.Contains("int") ? ShaderVariableType.Int : ShaderVariableType.Float;
				if (m.Groups[3].Success)
				{
					d.Class = rowMajor ? ShaderVariableClass.MatrixRows : ShaderVariableClass.MatrixColumns;
					d.Columns = int.Parse(m.Groups[3].Value);
				}
				else if (m.Groups[2].Success) { d.Class = ShaderVariableClass.Vector; d.Columns = int.Parse(m.Groups[2].Value); }
				else d.Class = ShaderVariableClass.Scalar;
				return d;
			}
			if (structs.ContainsKey(type)) { d.Class = ShaderVariableClass.Struct; return d; }
			string lower = type.ToLowerInvariant();
			if (lower.StartsWith("sampler")) d.Type = ShaderVariableType.Sampler;
			else if (lower == "rasterizerstate") d.Type = ShaderVariableType.Rasterizer;
			else if (lower == "depthstencilstate") d.Type = ShaderVariableType.DepthStencil;
			else if (lower == "blendstate") d.Type = ShaderVariableType.Blend;
			else if (Enum.TryParse(type, true, out ShaderVariableType t)) d.Type = t;
			return d;
		}

		// The input semantics of a vertex shader function: its parameters', or the members' of the structs it takes.
		List<ShaderParameterDescription> Inputs(string function)
		{
			var r = new List<ShaderParameterDescription>();
			if (!functions.TryGetValue(function, out List<string> ps)) return r;
			var param = new List<string>();
			for (int k = 0; k <= ps.Count; k++)
			{
				if (k < ps.Count && ps[k] != ",") { param.Add(ps[k]); continue; }
				if (param.Count > 0 && !param.Contains("out") && !param.Contains("uniform"))
				{
					int c = param.IndexOf(":");
					if (c >= 0 && c + 1 < param.Count) r.Add(Parameter(param[c + 1]));
					else
					{
						string type = param.FirstOrDefault(x => !modifiers.Contains(x));
						if (type != null && structs.TryGetValue(type, out List<FxVariable> members))
							foreach (FxVariable mv in members)
								if (mv.Semantic != "") r.Add(Parameter(mv.Semantic));
					}
				}
				param.Clear();
			}
			return r;
		}

		static ShaderParameterDescription Parameter(string semantic)
		{
			return new ShaderParameterDescription { SemanticName = semantic.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') };
		}
	}
}
