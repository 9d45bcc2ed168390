using System.IO;
using System.Linq;
using System.Xml;
using SlimDX;
using VConfigData.FileFormats;
using Xunit;

namespace Tests.Render
{
	public class RFAXmlFileTests
	{
		const string Pipe = "<RevitFamily Up=\"z\" Name=\"pipe\">" +
			"<Extrusion Id=\"1\" SketchId=\"2\" StartOffset=\"0\" EndOffset=\"1\" />" +
			"<Connector Id=\"3\" Description=\"out\" Origin=\"0 0 1\" BasisX=\"1 0 0\" BasisY=\"0 1 0\" BasisZ=\"0 0 1\" Radius=\"0.05\" />" +
			"<Parameter Id=\"4\" Name=\"Width\" Value=\"1\" Type=\"string\" ParameterGroup=\"Dims\" />" +
			"</RevitFamily>";
		const string Elbow = "<RevitFamily Up=\"z\">" +
			"<Connector Id=\"1\" Description=\"parent\" Origin=\"0 0 -2\" BasisX=\"1 0 0\" BasisY=\"0 1 0\" BasisZ=\"0 0 1\" />" +
			"<Extrusion Id=\"2\" SketchId=\"1\" StartOffset=\"0\" EndOffset=\"1\"><Geometry Vertices=\"0 0 0,1 0 0,0 1 0\" Indices=\"0,1,2\" /></Extrusion>" +
			"</RevitFamily>";

		[Fact]
		public void SetParameterAddThroughParentConnectorAndWrite()
		{
			var doc = new XmlDocument();
			doc.LoadXml(Pipe);
			var rfa = new RFAXmlFile(doc);
			Assert.Equal(RFAXmlFile.UpEnum.z, rfa.Up);
			Assert.Equal("50", rfa.ExtractActualConnectors().Single().properties["Radius"]);

			Assert.Same(rfa.Elements[4], rfa.SetParameter("Dims.Width", "2"));
			var added = rfa.SetParameter("Color", "red");
			Assert.Equal(5, added.id);
			Assert.Null(rfa.SetParameter("Flow", "7", RFAXmlFile.ParameterType.OutputConnector));

			string elbow = Path.GetTempFileName();
			File.WriteAllText(elbow, Elbow);
			Assert.True(rfa.Add(elbow, false, Matrix.Translation(10, 0, 0), 0));
			// ids follow the highest id; the elbow hangs with its parent connector (flipped) on the parent transformation
			var ext = (RFAXmlFile.Extrusion)rfa.Elements[7];
			Assert.Equal(6, ext.sketch);
			Assert.Equal(new Vector3(10, 0, -2), ext.geometry.vertices[0]);
			Assert.Equal(new Vector3(9, 0, -2), ext.geometry.vertices[1]);
			string errmsg;
			Assert.False(rfa.Add(elbow + ".missing", false, Matrix.Identity, 0, out errmsg));

			string outfile = Path.GetTempFileName();
			rfa.Write(outfile);
			var back = new RFAXmlFile(outfile);
			Assert.Equal("2", back.Elements.Values.OfType<RFAXmlFile.Parameter>().Single(p => p.Name == "Width").Value);
			Assert.Equal("7", back.ExtractActualConnectors().Single().properties["Flow"]);
			Assert.Null(back.ExtractParentConnectorTransform());
			Assert.Equal(new[] { 1, 3, 4, 5, 7 }, back.Elements.Keys.OrderBy(k => k));
			File.Delete(elbow);
			File.Delete(outfile);
		}
	}
}
