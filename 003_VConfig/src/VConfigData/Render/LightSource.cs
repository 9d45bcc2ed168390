/*
 * Describes a point or spot light by position, color and attenuation; reads and writes it through
 * XML helpers, and can produce a copy moved into another space by a matrix.
 */
using System;
using System.Xml;


using SlimDX;
using SlimDX.Direct3D11;

using VConfig.Data;
namespace VConfigData.Render
{
    public class LightSource
    {
        public enum LightType { Point,Spot };

        /// <summary>
        /// Defaults to a white point light at the origin with attenuation (1,0,0).
        /// </summary>
        public LightSource()
        {
            Position = new Vector3(0.0f, 0.0f, 0.0f);
			Attenuation = new Vector3(1.0f,0.0f,0.0f);
			Type = LightType.Point;
			Color = new Color3(1.0f, 1.0f, 1.0f);
        }

        public Vector3 Position { get; set; }
        public Color3 Color { get; set; }
		public Vector3 Attenuation { get; set; }
        public LightType Type { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public void Load(XmlNode node)
        {
            Position = ToolsIO.GetVector3(node, "position");
			Attenuation = ToolsIO.GetVector3(node, "attenuation");
            Vector3 col = ToolsIO.GetVector3(node, "color");
			Color = new Color3(col.X, col.Y, col.Z);
            // Type is parsed case-insensitively, so "spot" and "Spot" both work; an unknown name
            // makes Enum.Parse throw.
            Type =  (LightType)Enum.Parse(typeof(LightType), ToolsIO.GetStringValue(node, "type"),true);
        }

        public void Save(XmlWriter writer)
        {
			writer.WriteStartElement("Light");
            ToolsIO.WriteVector3(writer, "position", Position);
			ToolsIO.WriteVector3(writer, "attenuation", Attenuation);
            ToolsIO.WriteVector3(writer, "color", new SlimDX.Vector3(Color.Red,Color.Green,Color.Blue));
            writer.WriteAttributeString("type", Type.ToString());
            writer.WriteEndElement();
		}

		/// <summary>
		/// Only the position is transformed; the clone keeps color, attenuation and type, and the
		/// source light is unchanged.
		/// </summary>
		public static LightSource Transform(LightSource l, Matrix m)
		{
			LightSource n = (LightSource)l.Clone();
			n.Position = Vector3.TransformCoordinate(l.Position, m);
			return n;
		}
    }
}
