// Stand-in for SlimDX (managed DirectX), which does not run on Linux: the namespace SlimDX.Windows, which the project names in its usings and takes nothing from.
namespace SlimDX.Windows
{
	// Gives the namespace a type, so that it exists for the assemblies that name it.
	static class NamespaceHolder { }
}
