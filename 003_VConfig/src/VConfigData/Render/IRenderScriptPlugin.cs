/*
 * Render-script plugin that builds a Target from depth and normal targets, view and projection
 * matrices, and named parameters.
 */
using System.Collections.Generic;
using Render.DXGI;
using SlimDX;
using VConfigData.DXUtils;

using System.Xml.Serialization;
using VConfig.Data.Gui;

namespace VConfigData.Render
{
	public interface IRenderScriptPlugin
	{
		Target GetBuffer(Target depth, Target normals, Matrix view, Matrix projection, Dictionary<string, object> parameters);
	}
} // namespace VConfigData.Render
