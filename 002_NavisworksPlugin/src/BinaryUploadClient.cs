/*
 * Sends file data to a remote service as versioned RPC commands. Each public method builds a
 * command through NewCommand and hands it to SendCommandXml from BaseClient. Upload sends the
 * whole byte array in one command, while UploadPart sends one chunk together with its offset and
 * the total size.
 */
using CalbedexShared.RPC;
using System;

namespace NavisworksPlugin
{
    public class BinaryUploadClient : BaseClient
    {
        /// <summary>
        /// Passed into every CommandBuilder that NewCommand creates.
        /// </summary>
        protected int _version = 1;

        public BinaryUploadClient(string serviceurl) : base(serviceurl)
        {
        }

        protected CommandBuilder NewCommand(string name)
        {
            return new CommandBuilder(name, _version);
        }

        public void Upload(byte[] fileData, string filename, string slotGuid)
        {
            SendCommandXml(NewCommand("Upload")
                .AddArgument("fileData", fileData)
                .AddArgumentSimple("filename", filename)
                .AddArgumentSimple("slotGuid", slotGuid));
        }

        /// <summary>
        /// Sends one chunk; offset and totalsize go as simple arguments next to the raw bytes.
        /// </summary>
        public void UploadPart(byte[] fileData, string filename, string slotGuid, Int64 offset, Int64 totalsize)
        {
            SendCommandXml(NewCommand("UploadPart")
                .AddArgument("fileData", fileData)
                .AddArgumentSimple("filename", filename)
                .AddArgumentSimple("slotGuid", slotGuid)
                .AddArgumentSimple("offset", offset)
                .AddArgumentSimple("totalsize", totalsize));
        }
    }
}
