/*
 * Typed LIFO wrapper for strings over a non-generic Stack. Pop throws InvalidOperationException
 * when the stack is empty.
 */
using System.Collections.Generic;


namespace Calbedex.Collections
{
    public class StackString
    {
        System.Collections.Stack s = new System.Collections.Stack();

        public StackString()
        {
        }
        public void Push(string ib)
        {
            s.Push(ib);
        }
        public string Pop()
        {
            return (string)s.Pop();
        }
        public int Count
        {
            get { return s.Count; }
        }
    }
}
