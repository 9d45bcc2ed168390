/*
 * Attribute that stores a type, checked when it is built to derive from VarInstance; any other
 * type throws ApplicationException.
 */
using System;

namespace VConfig.Data
{
    public class IsVarInstanceAttribute : Attribute
    {
        public Type VarInstanceType;
        public IsVarInstanceAttribute(Type VarInstanceType)
        {
            // IsSubclassOf is false for VarInstance itself, so only strict subclasses pass.
            if (VarInstanceType.IsSubclassOf(typeof(VarInstance)))
            {
                this.VarInstanceType = VarInstanceType;
                return;
            }
            throw new ApplicationException("VarInstanceType must be a VarInstance");
        }
    }


}
