/*
 * A named render script that is saved to XML and compiled and run by CodeRunner against a default
 * pass. Compiled tracks its state: setting Code resets it to NotCompiled, a failed run sets
 * Failed, and Run skips a script while it stays Failed.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using SlimDX;
using VConfigData.DXUtils;
namespace VConfigData.Render
{
    public class RenderScript
    {
        public enum CompileStatus { NotCompiled, Compiled, Failed };
        public CompileStatus Compiled = CompileStatus.NotCompiled;
        public bool Default = false;

        public RenderScript(string name)
        {
            Name = name;
        }
        public string Name = "";
        private string _Code = "DefaultPass.Run();\n";
        public string Code
        {
            get
            {
                return _Code;
            }
            set
            {
                _Code = value;
                this.Compiled = CompileStatus.NotCompiled;
            }
        }
        public string CodeName = "";
        public string Parameters = "";

        /// <summary>
        /// Appends 1, 2, and so on until no other script in the list has the same name, ignoring
        /// case: "Glow" in a list holding "glow" and "Glow1" becomes "Glow2".
        /// </summary>
        public void MakeNameUnique(List<RenderScript> list)
        {
            string nname = this.Name;
            bool found = true;
            int i = 0;
            while (found)
            {
                found = false;
                this.Name = nname + (i == 0 ? "" : i.ToString());
                foreach (RenderScript r in list)
                {
                    if (r == this) continue;
                    if (this.Name.ToLower() == r.Name.ToLower())
                    {
                        found = true;
                        break;
                    }
                }
                i++;
            }
        }

        public bool Run(VConfig.Data.IRenderer renderer)
		{
			Matrix view, projection;
			renderer.GetMatrices(out view, out projection);
			// Uses the renderer's current matrices and the currently bound targets for the default
			// pass.
			return this.Run(renderer, Pass.MakeDefault(view, projection));
		}
            
        public bool Run(VConfig.Data.IRenderer renderer, Pass defaultpass)
        {
            bool worked = false;
			// Compilation covers the whole model; the state is then checked again.
			if (this.Compiled == CompileStatus.NotCompiled)
				CodeRunner.CompileModel(VConfig.Data.DB.model);

			if (this.Compiled == CompileStatus.Compiled)
			{
			    //Because models with no materials can change the device settings:

			    var dsv = DeviceHelper.GetDepthStencilView();
			    // Targets are captured before the script runs and rebound after it, whatever the
			    // script left bound.
			    var rtv = DeviceHelper.GetRenderTargetView(0);

				// Pass.Run draws through this static, so it is set only while the script runs.
				Pass.Renderer = renderer;
                worked = CodeRunner.Run(this, defaultpass);
				Pass.Renderer = null;
				
				try
				{
					DeviceHelper.SetRenderTargets(dsv, rtv, null);
				}
				catch (Exception e)
				{
					VConfig.Data.Tools.CallError(e.Message, 42, VConfig.Data.ErrorLevel.Exception, e);
				}
				
                // A run that reports failure marks the script Failed, so later calls skip it.
                if (worked == false) 
                    this.Compiled = CompileStatus.Failed;
                
            }


            // The override, temporary textures and targets are released on every call, even when
            // nothing ran.
            FXOverride._CurrentOverride = null;
			//ineffeciency - delete unused rendertargets
			VConfigData.DXUtils.TextureManager.Cleanup(4);
			VConfigData.DXUtils.TargetManager.Cleanup(4);
            return worked;

        }
        
        public void Save(XmlWriter writer)
        {
            writer.WriteStartElement("RenderScript");
            writer.WriteAttributeString("Name", this.Name);
            writer.WriteAttributeString("Code", this.Code);
            writer.WriteAttributeString("Default", this.Default.ToString());
            writer.WriteEndElement();
        }

        public virtual void Load(XmlNode node)
        {
            this.Name = node.Attributes["Name"].Value;
            // Setting Code through the property resets the compile state; a missing Name or Code
            // attribute throws.
            this.Code = node.Attributes["Code"].Value;
            this.Default = VConfig.Data.ToolsIO.GetBoolValue(node, "Default");
        }
    }
}
