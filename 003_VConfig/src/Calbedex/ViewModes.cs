/*
 * ViewMode, visible only inside this assembly, chooses perspective or orthographic projection.
 * MoveMode lists four navigation styles: bird perspective, walk, fly and free view.
 */
using Calbedex.Analysis.Simulation;
using Calbedex.Analysis.Simulation.KDTree;
using Calbedex.Integration.Model;
using Calbedex.Integration.Viewer;
using Calbedex.Integration.Viewer.Simulator;
using Polygons;
using Render.DXGI;
using Render.General;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Calbedex
{
	internal enum ViewMode
	{
		Perspective,
		Ortho
	}
} // namespace Calbedex


namespace Calbedex
{
	public enum MoveMode
	{
		BirdPerspective,
		WalkMode,
		FlyMode,
		FreeViewMode
	}

} // namespace Calbedex
