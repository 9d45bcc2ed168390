/*
 * Pairs two VarInstance objects as one link, with a flag marking it for deletion.
 */
using VConfig.Data;

namespace VConfig.Graphics3D
{
    public class ItemPlugLink
    {
        public VarInstance var1;
        public VarInstance var2;

        public bool to_delete;

        public ItemPlugLink(VarInstance var1, VarInstance var2)
        {
            this.var1 = var1;
            this.var2 = var2;
        }
    }
}
