using System;
using System.Collections.Generic;

namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// Binary min-heap on ContractionCost. Index arithmetic is 1-based while the list is 0-based,
    /// hence the "- 1" everywhere. Each pair's HeapPosition must always equal its list index so
    /// that Update can locate it.
    /// </summary>
    public class PairHeap
    {
        private int size;

        private List<Pair> heap = new List<Pair>();

        public PairHeap()
        {
            this.size = 0;
        }

        /* Remove all elements from a heap*/
        public void Clear()
        {
            this.size = 0;
            this.heap.Clear();
            // Shrinks the backing array so a large previous heap does not keep its memory.
            heap.Capacity = 10;
        }

        /* add a pair (Edge or NonEdge) to this heap. */
        public void AddPair(Pair pair)
        {
            this.heap.Add(pair);
            // Appends without restoring order. After adding all pairs, call BuildHeap before
            // removing anything.
            pair.HeapPosition = this.size;
            this.size++;
        }

        /* Remove the a pair with the smallest contraction cost from this
         * heap. Returns a pair being removed with smallest contraction
         * cost. 
         */
        public Pair RemoveMinContractionCostPair()
        {
            // Throws on an empty heap, so callers must check Empty() first. With one element, the
            // root is overwritten by itself and then removed, and Heapify(1) finds no children.
            Pair result;
            result = this.heap[0];
            this.heap[0] = this.heap[this.size - 1];
            this.heap[0].HeapPosition = 0;
            this.heap.RemoveAt(this.size - 1);
            this.size--;
            this.Heapify(1); //required by the algorithm,
            return result;
        }

        /* Update a pair contraction cost in the heap. The pair contraction cost
         * can be changed when adding triangles in the edge pair or vertices
         * in the edge pair change.
         */
        public void Update(Pair pair)
        {
            // Converts the 0-based HeapPosition to the 1-based index used by Parent/Left/Right.
            int i = pair.HeapPosition + 1;
            int parent = this.Parent(i);
            int left = this.Left(i);
            int right = this.Right(i);
            int p;
            if (i != 1)
            { //not root
                p = parent;
                // A cost now below the parent's is sifted up. Otherwise the cost may have grown,
                // so it is sifted down.
                if (this.heap[p - 1].ContractionCost > this.heap[i - 1].ContractionCost)
                {
                    do
                    {
                        Pair temp = this.heap[p - 1];
                        //exchange i and parent
                        this.heap[p - 1] = this.heap[i - 1];
                        this.heap[i - 1] = temp;
                        this.heap[p - 1].HeapPosition = p - 1;
                        this.heap[i - 1].HeapPosition = i - 1;
                        if (p == 1)    //root
                        {
                            break;
                        }
                        i = p;
                        parent = this.Parent(i);
                        p = parent;
                    } while (this.heap[p - 1].ContractionCost > this.heap[i - 1].ContractionCost);
                }
                else
                {
                    this.Heapify(i);
                }
            }
            else
            {

                this.Heapify(i);
            }
        }

        /*  Build the initial heap. The heap can bbe build more efficient when all
         *  pairs are already found
         */
        public void BuildHeap()
        {
            int i;
            // Nodes above size / 2 are leaves and already valid heaps. For example, size 7
            // heapifies nodes 3, 2, 1 in that order, bottom-up.
            for (i = this.size / 2; i >= 1; i--)
            {
                this.Heapify(i);
            }
            if (size > 100000)
                GC.Collect();
        }

        /* In case heap updates are not properly implemented this method can be 
         * used to verify the heap structure.
         */
        public void CheckHeapStructure()
        {
            this.Check(1);
        }

        /* Used for debugging */
        private void Check(int i)
        {
            int l;
            int r;
            if (this.heap[i - 1].HeapPosition != i - 1)
            {
                throw new Exception("Heap structure not good");
            }
            l = this.Left(i);
            r = this.Right(i);
            if (l <= this.size)
            {
                if (this.heap[l - 1].ContractionCost < this.heap[i - 1].ContractionCost)
                {
                    throw new Exception("Heap structure not good");
                }
                this.Check(l);
            }
            if (r <= this.size)
            {
                if (this.heap[r - 1].ContractionCost < this.heap[i - 1].ContractionCost)
                {
                    throw new Exception("Heap structure not good");
                }
                this.Check(r);
            }

        }

        /* (Bottom-up) Heap parent element index. This is a heap sort algorithm 
         * implementation */
        private int Parent(int i)
        {
            // With 1-based indexing, node 5 has parent 2 and children 10 and 11.
            return (i / 2);
        }

        /* (Bottom-up) Heap left subtree  element index. 
         * This is a heap sort algorithm implementation */
        private int Left(int i)
        {
            return (2 * i);
        }

        /* (Bottom-up) Heap right subtree element index. This is a heap sort
         * algorithm implementation */

        private int Right(int i)
        {
            return (2 * i + 1);
        }

        /* Move down an element with index i to the correct place in this heap.
         * This is a heap sort algorithm implementation
         */
        private void Heapify(int i)
        {
            int l;
            int r;
            int smallest;
            while (true)
            {
                l = this.Left(i);
                r = this.Right(i);
                smallest = i;
                if ((l <= this.size) &&
                  (this.heap[l - 1].ContractionCost < this.heap[i - 1].ContractionCost))
                {
                    smallest = l;
                }
                // Compares against the current smallest, so the cheaper of the two children is
                // chosen.
                if ((r <= this.size) &&
                   (this.heap[r - 1].ContractionCost < this.heap[smallest - 1].ContractionCost))
                {
                    smallest = r;
                }
                if (smallest == i)
                {
                    break;
                }
                Pair temp = this.heap[i - 1];
                //exchange i and smallest
                this.heap[i - 1] = this.heap[smallest - 1];
                this.heap[smallest - 1] = temp;
                this.heap[i - 1].HeapPosition = i - 1;
                this.heap[smallest - 1].HeapPosition = smallest - 1;
                i = smallest;
            }
        }

        public bool Empty()
        {
            return this.size < 1;
        }
    }
}
