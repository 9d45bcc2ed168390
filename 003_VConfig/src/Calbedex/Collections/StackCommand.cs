/*
 * Holds Command objects as a stack: Push appends, Pop takes from the end, and BottomRemove drops
 * the oldest entry at the bottom.
 */
using VConfig.Data;

namespace Calbedex.Collections
{
    public class StackCommand
    {
        public System.Collections.ArrayList s = new System.Collections.ArrayList();
        public StackCommand()
        {
        }
        public void Push(Command ib)
        {
            s.Add(ib);
        }
        public Command Pop()
        {
            // Returns null on an empty stack instead of throwing.
            if (s.Count == 0) { return null; }
            Command ret = (Command)s[s.Count-1];
            s.RemoveAt(s.Count-1);
            return ret;
        }
        public void Clear()
        {
            s.Clear();
        }
        public int Count
        {
            get { return s.Count; }
        }
        public void BottomRemove()
        {
            if (s.Count == 0) { return;}
            // Index 0 is the oldest push, so this discards the first command that was added.
            s.RemoveAt(0);
        }
    }
}
