using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using VConfig.Data;

namespace VConfigData.Render
{
	/// <summary>
	/// Compiles the C# code of the model's render scripts into one assembly and runs it.
	/// The code of a script is the body of a method with the parameter "Pass DefaultPass".
	/// </summary>
	public class CodeRunner
	{
		static Dictionary<RenderScript, MethodInfo> methods = new Dictionary<RenderScript, MethodInfo>();

		public static void CompileModel(Model model)
		{
			methods.Clear();
			var src = new StringBuilder("using System;\nusing System.Collections.Generic;\nusing SlimDX;\nusing VConfig.Data;\nusing VConfigData.DXUtils;\nusing VConfigData.Render;\n");
			for (int i = 0; i < model.render_scripts.Count; i++)
			{
				RenderScript rs = model.render_scripts[i];
				rs.CodeName = "RenderScript" + i;
				src.Append("public static class " + rs.CodeName + " {\npublic static void Run(Pass DefaultPass) {\n" + rs.Code + "\n}\n}\n");
			}
			var options = new CompilerParameters() { GenerateInMemory = true };
			options.ReferencedAssemblies.Add("System.dll");
			options.ReferencedAssemblies.Add("System.Core.dll");
			options.ReferencedAssemblies.Add("System.Drawing.dll");
			options.ReferencedAssemblies.Add(typeof(CodeRunner).Assembly.Location);
			options.ReferencedAssemblies.Add(typeof(SlimDX.Matrix).Assembly.Location);
			CompilerResults results;
			using (var provider = new Microsoft.CSharp.CSharpCodeProvider())
				results = provider.CompileAssemblyFromSource(options, src.ToString());
			foreach (RenderScript rs in model.render_scripts)
			{
				Type t = results.Errors.HasErrors ? null : results.CompiledAssembly.GetType(rs.CodeName);
				rs.Compiled = t != null ? RenderScript.CompileStatus.Compiled : RenderScript.CompileStatus.Failed;
				if (t != null) methods[rs] = t.GetMethod("Run");
			}
			foreach (CompilerError e in results.Errors)
			{
				if (!e.IsWarning)
					Tools.CallError("Render script line " + e.Line + ": " + e.ErrorText, 42, ErrorLevel.Error);
			}
		}

		/// <summary>
		/// Runs a compiled script; returns false when it is not compiled or throws
		/// </summary>
		public static bool Run(RenderScript script, Pass defaultpass)
		{
			MethodInfo m;
			if (!methods.TryGetValue(script, out m)) return false;
			try
			{
				m.Invoke(null, new object[] { defaultpass });
				return true;
			}
			catch (TargetInvocationException e)
			{
				Tools.CallError("Render script " + script.Name + ": " + e.InnerException.Message, 42, ErrorLevel.Exception, e.InnerException);
				return false;
			}
		}
	}
}
