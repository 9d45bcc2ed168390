/*
 * Typed wrapper over a non-generic Stack of InstanceBase objects. Pop casts the result and throws
 * InvalidOperationException when the stack is empty.
 */
using System.Collections.Generic;
using VConfig.Graphics3D;

namespace Calbedex.Collections
{
    public class StackInstanceBase
    {
        System.Collections.Stack s = new System.Collections.Stack();

        public StackInstanceBase()
        {
        }
        public void Push(InstanceBase ib)
        {
            s.Push(ib);
        }
        public InstanceBase Pop()
        {
            return (InstanceBase)s.Pop();
        }
        public int Count
        {
            get { return s.Count; }
        }
    }
}
