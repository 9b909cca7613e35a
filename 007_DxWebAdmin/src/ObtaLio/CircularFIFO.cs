/*
 * Keeps at most Capacity items in first-in, first-out order on top of a Queue<T>, evicting the
 * oldest item whenever an add would go past the limit. Single adds evict one item first, while
 * array adds fill free space, then drop just enough old items and append the rest. Remove and Peek
 * read from the oldest end. Reset disposes the queue and then creates a new empty one, so after
 * Dispose the object cannot be used again until Reset is called.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
namespace ObtaLio
{

    /// <summary>
    /// Purpose : to create a fixed size queue like object which when empty allows you to add another value. 
    /// But if the queue is full it just rolls over a remove one data and adds one data(internally implemented).             
    /// </summary>
    /// <typeparam name="T">Type of the buffered items.</typeparam>
    public class CircularFIFO<T>: ICollection<T>, IEnumerable<T>, IDisposable 
    {
        /// <summary>
        /// the underlying queue that holds the buffered items
        /// </summary>
        public Queue<T> CircularBuffer;

        public int Capacity
        {
            get
            {
                return capacity;
            }
        }

        /// <summary>
        /// The parameterless constructor uses this default of 100; only the sized constructor
        /// changes it.
        /// </summary>
        private int capacity = 100;

        public CircularFIFO()
        {
            CircularBuffer = new Queue<T>();
        }

        public CircularFIFO(int size)
        {
            this.capacity = size;
            CircularBuffer = new Queue<T>(capacity);
        }

        public void Add(T item)
        {
            // Evicting before enqueueing keeps Count at or below Capacity.
            if (Count >= Capacity)
                Remove();

            CircularBuffer.Enqueue(item);
        }

        public void Add(T[] item)
        {
            var init = 0;
            // Example: with Capacity 5 holding a,b,c and items x0..x3, x0 and x1 fill the two free
            // slots, Remove(2) drops a and b, and Add appends x2 and x3, leaving c,x0,x1,x2,x3.
            for (var n = Capacity - Count; init < item.Length && init < n; init++)
            {
                CircularBuffer.Enqueue(item[init]);
            }
            if (item.Length - init != 0)
            {
                Remove(item.Length - init);
                // When the array is longer than Capacity, Add keeps evicting, so only the array's
                // last Capacity items remain.
                while (init < item.Length)
                {
                    Add(item[init]);
                    init++;
                }
            }
        }

        public T Remove()
        {
            // Queue.Peek throws InvalidOperationException on an empty queue, so check Count before
            // calling this.
            T item = CircularBuffer.Peek();
            CircularBuffer.Dequeue();

            return item;
        }

        public T[] Remove(int size)
        {
            // A request larger than Count is clamped, so the returned array may be shorter than
            // asked.
            if (size > CircularBuffer.Count)
                size = CircularBuffer.Count;
            T[] data = new T[size];
            for (var n = 0; n < size; n++)
            {
                data[n] = CircularBuffer.Peek();
                CircularBuffer.Dequeue();
            }
            return data;
        }

        public T Peek()
        {
            return CircularBuffer.Peek();
        }

        public T[] Peek(int size)
        {
            // Copies the whole queue, oldest first, and returns its first size items without
            // removing any.
            T[] data_tmp = new T[CircularBuffer.Count];
            CircularBuffer.CopyTo(data_tmp, 0);
            if (size > CircularBuffer.Count)
                size = CircularBuffer.Count;
            T[] data = new T[size];
            Array.Copy(data_tmp, 0, data, 0, size);
            return data;
        }


        public int Count
        {
            get
            {
                return CircularBuffer.Count;
            }
        }
        public void Clear()
        {
            CircularBuffer.Clear();
        }

        public void Reset()
        {
            this.Dispose();
            CircularBuffer = new Queue<T>(capacity);
        }

        public bool Contains(T item)
        {
            return CircularBuffer.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Copies nothing when the index is negative or the room left in the array is too
            // small.
            if(arrayIndex >= 0 && array.Length - arrayIndex >= CircularBuffer.Count)
                CircularBuffer.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            return false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return CircularBuffer.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return CircularBuffer.GetEnumerator();
        }

        public void Dispose()
        {
            CircularBuffer.Clear();
            CircularBuffer = null;
            GC.Collect();
        }
    }
}
