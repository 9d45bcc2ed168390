/*
 * Serializes the variable tree of one ItemClass and its scene's globals to UTF-16 XML, and gathers
 * the class's visible geometry for export. GetSceneAsXML builds the document through WriteItem and
 * WriteVariable, which recurse into complex types. Both Save overloads and XslTransform start from
 * that document. Save can also write a stylesheet beside the output and link it, while
 * XslTransform applies a stylesheet in memory. ExtractSceneGeometry collects node/matrix pairs and
 * can pass them through ClipNodes, which cuts each one against the scene's clipping plane.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Windows.Forms;
using System.Text;
using SlimDX;
using System.Collections.Generic;
using VConfig.Graphics3D;
using VConfig.Graphics3D.GeoTools;

namespace VConfig.Data
{
	public class SceneExtractor
	{
		/// <summary>
		/// Root container whose Variables and scene are read by every export method; the
		/// constructor stores it without checks.
		/// </summary>
		private ItemClass item_class;

		public SceneExtractor( ItemClass item_class )
		{
			this.item_class = item_class;
		}

		// The output code contains the dynamic data we need for the converter.
		public bool Save( string path, string xsl_code, bool show_xml )
		{
			if( !Directory.Exists( FileHandle.GetOutputDir() ) )
				Directory.CreateDirectory( FileHandle.GetOutputDir() );

			// The path is formed by plain concatenation, so the output directory string must
			// already end in a path separator.
			string data_xsl_path = FileHandle.GetOutputDir() + "data.xsl";
			string scene_xml = GetSceneAsXML();

			// Opened before the stylesheet step and written last, in UTF-16 to match the encoding
			// named in the declaration that GetSceneAsXML's writer emits.
			StreamWriter writer = new StreamWriter( path, false, Encoding.Unicode );

			// Add reference to stylesheet
			if( !show_xml )
			{
				try
				{
					StreamWriter data_writer = new StreamWriter( data_xsl_path );
					data_writer.Write( xsl_code );
					data_writer.Close();
					// Puts the xml-stylesheet instruction right after the first "?>", which closes
					// the XML declaration, so a viewer opening the file applies data.xsl. If
					// writing data.xsl throws, this insert is skipped and plain XML is written.
					scene_xml = scene_xml.Insert( scene_xml.IndexOf( "?>" ) + 2, Environment.NewLine + string.Format( "<?xml-stylesheet type=\"text/xsl\" href=\"{0}\"?>", data_xsl_path ) );
				}
				catch ( Exception e )
				{
					MessageBox.Show( e.Message, "exception", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}

			writer.Write( scene_xml );
			writer.Close();
			// Returns true on every path that reaches it; a stylesheet failure is only shown in a
			// message box, and exceptions from the main writer propagate.
			return true;
		}

		public void Save( string path )
		{
			StreamWriter writer = new StreamWriter( path, false, Encoding.Unicode );
			writer.Write( GetSceneAsXML() );
			writer.Close();
		}

		/// <summary>
		/// Writes one Item element named by GUIName and typed by the runtime class name;
		/// ClassInstance items also carry their class's names. Complex-typed children become nested
		/// Item elements, and all others become Variable elements.
		/// </summary>
		private void WriteItem( XmlWriter writer, VarInstance item )
		{
			writer.WriteStartElement( "Item" );
			writer.WriteAttributeString( "Name", item.GUIName );
			writer.WriteAttributeString( "Type", item.GetType().Name );
			if ( item is ClassInstance )
			{
				writer.WriteAttributeString( "ClassName", ((ClassInstance)item).item_class.Name );
				writer.WriteAttributeString( "ClassGUIName", ((ClassInstance)item).item_class.GUIName );
			}

			List <VarInstance> vars = item.Variables;
			foreach ( VarInstance var in vars )
			{
				if ( var is VarInstanceComplexType )
				{
					WriteItem( writer, var );
				}
				else
				{
					WriteVariable( writer, var );
				}
			}

			writer.WriteEndElement();
		}

		private void WriteVariable( XmlWriter writer, VarInstance var )
		{
			writer.WriteStartElement( "Variable" );
			writer.WriteAttributeString( "Name", var.Name );

			if ( var is VarInstanceFloat )
			{
				// "#0.#" keeps at most one decimal and at least one integer digit: 3.14 gives
				// "3.1" and 0.04 gives "0". No format provider is passed, so the current culture
				// picks the decimal separator.
				writer.WriteAttributeString( "Value", ((VarInstanceFloat)var).Value.ToString( "#0.#" ) );
			}
			else
			{
				// Every non-float variable type must expose a public Value property; its ToString
				// result becomes the attribute.
				writer.WriteAttributeString( "Value", var.GetType().GetProperty( "Value" ).GetValue( var, new object[] { } ).ToString() );
			}

			writer.WriteEndElement();
		}

		public string GetSceneAsXML()
		{
			// 25000 is only the initial capacity; the stream grows as the document needs.
			MemoryStream stream = new MemoryStream( 25000 );
			XmlTextWriter writer = new XmlTextWriter( stream, Encoding.Unicode );
			writer.WriteStartDocument();

			// The root element
			writer.WriteStartElement( "Scene" );

			// Write everything!
			List<VarInstance> vars = item_class.Variables;
			foreach ( VarInstance vi in vars )
			{
				WriteItem( writer, vi );
			}

			// Write globals!
			writer.WriteStartElement( "Globals" );
			foreach ( ClassInstance sg in item_class.scene.SceneGlobals )
			{
				writer.WriteStartElement( "Global" );
				writer.WriteAttributeString( "Name", sg.Name );

				// save variables
				foreach ( VarInstance vi in sg.Variables )
				{
					WriteVariable( writer, vi );
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteEndElement();

			writer.Flush();           // This will force serialization of all buffered XML to the memory stream.
			stream.Flush();           // There is no requirement to call this, Flush on the XmlTextWriter is suffice (if we wanted to reuse the stream subsequently).
			// Rewinding is needed because writing left the position at the end; the reader then
			// decodes the same UTF-16 bytes into one string.
			stream.Seek( 0, SeekOrigin.Begin );
			StreamReader re = new StreamReader( stream, Encoding.Unicode );
			string all_xml = re.ReadToEnd();
			re.Close();
			writer.Close();
			stream.Close();

			return all_xml;
		}

		public string XslTransform( string XSLStylesheet, out string ErrMsg )
		{
			string resultstring = "";
			ErrMsg = "";
			try
			{
				string all_xml = GetSceneAsXML();

				// Load the data into a XPathNavigator for XSLT
				TextReader tr1 = new StringReader( all_xml );
				XmlTextReader xr = new XmlTextReader( tr1 );
				// With no resolver, neither the scene XML nor the stylesheet can pull in external
				// resources while being parsed.
				xr.XmlResolver = null;
				XPathDocument xd = new XPathDocument( xr );

				TextReader tr2 = new StringReader( XSLStylesheet );
				XmlTextReader xslreader = new XmlTextReader( tr2 );
				xslreader.XmlResolver = null;

				//Load the stylesheet
				XslTransform xslstest = new XslTransform();
				xslstest.Load( xslreader );

				StringBuilder sb = new StringBuilder();
				TextWriter tw = new StringWriter( sb );

				// perform the stylesheet
				xslstest.Transform( xd, null, tw );
				resultstring = sb.ToString();
			}
			catch ( Exception u )
			{
				// Any failure, from scene serialization to the transform itself, returns its
				// message here with an empty result.
				ErrMsg = u.Message;
			}
			return resultstring;
		}

		public List<KeyValuePair<InstanceBase, Matrix>> ClipNodes( List<KeyValuePair<InstanceBase, Matrix>> nodes )
		{
			if ( ( item_class.scene != null ) && item_class.scene.clipping_plane_enabled )
			{
				List<KeyValuePair<InstanceBase, Matrix>> new_nodes = new List<KeyValuePair<InstanceBase, Matrix>>();
				foreach ( KeyValuePair<InstanceBase, Matrix> node in nodes )
				{
					// The inverse of the node's matrix carries the world-space clipping plane into
					// the node's local space, so the cut runs on untransformed geometry while the
					// original matrix is kept.
					Matrix inv = Matrix.Invert( node.Value );
					Plane p = Plane.Transform( item_class.scene.clipping_plane, inv );
					InstanceBase new_obj = PlaneCut.Cut( node.Key, p, false );
					// Nodes for which PlaneCut.Cut returns null are dropped from the result.
					if ( new_obj != null )
						new_nodes.Add( new KeyValuePair<InstanceBase, Matrix>( new_obj, node.Value ) );
				}
				return new_nodes;
			}

			// With no scene or clipping off, the caller's own list comes back unchanged.
			return nodes;
		}

		public List<KeyValuePair<InstanceBase, Matrix>> ExtractSceneGeometry( bool applyclipping )
		{
			List<KeyValuePair<InstanceBase, Matrix>> geometry_list = new List<KeyValuePair<InstanceBase, Matrix>>();

			// Only top-level variables are visited; each visible IVisual appends its own geometry,
			// and its subtree, to the shared list.
			foreach ( VarInstance v in item_class.Variables )
			{
				IVisual v_vis = v as IVisual;
				if ( v_vis != null && v_vis.Visible.Value == true ) //not visible objects (or parents of such) should not be part of the geometry export.
					v_vis.ExtractGeometry( ref geometry_list );
			}

			if ( applyclipping )
				return ClipNodes( geometry_list );
			else
				return geometry_list;
		}
	}
}
