/*
 * Typed wrapper over a non-generic Stack of ElementInstance objects. Pop casts the result and
 * throws InvalidOperationException when the stack is empty.
 */
using System.Collections.Generic;
using VConfig.Data;

namespace Calbedex.Collections
{
    public class StackElementInstance
    {
        System.Collections.Stack s = new System.Collections.Stack();

        public StackElementInstance()
        {
        }
        public void Push(ElementInstance ib)
        {
            s.Push(ib);
        }
        public ElementInstance Pop()
        {
            return (ElementInstance)s.Pop();
        }
        public int Count
        {
            get { return s.Count; }
        }
    }
}
