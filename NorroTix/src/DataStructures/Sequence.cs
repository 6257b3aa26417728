using System;
using System.Collections.Generic;
using System.Threading;

namespace NorroTix.DataStructures
{
    /// <summary>
    /// Returns true when the loop should stop; SmartPooledFor stops queuing new partitions once any
    /// call returns true.
    /// </summary>
    public delegate bool ExitEarly<T>(T item);
    public delegate T Reducer<T>(T first, T second);

    interface IFunctional<T>
    {
        void Map(Action<T> method);
        T Reduce(Reducer<T> reducer);
        void Filter(Predicate<T> conditional);
    }

    public class Sequence<T> : List<T>, IFunctional<T>
    {
        public Sequence() : base() { }
        public Sequence(int cap) : base(cap) { }
        public Sequence(IEnumerable<T> ienum) : base(ienum) { }

        /// <summary>
        /// Runs method once per element, split across two partitions with step 1; returns only
        /// after every element has been visited.
        /// </summary>
        public void Map(Action<T> method)
        {
            Multi.For(0, this.Count, 1, i => method(this[i]), 2);
        }

        [Obsolete("Works...But is slower than regular method...TODO: Reimplement.")]
        public T Reduce(Reducer<T> reducer)
        {
            if (this.Count == 0)
                throw new Exception("Cannot reduce an empty Sequence.");

            // A private sentinel marks "no result yet", so a null from the reducer cannot be
            // confused with a real value.
            object nullObj = new object();
            object result = nullObj;
            T current = default(T);

            Multi.For(0, this.Count, (i) =>
            {
                T next = this[i];

                // Reading current, reducing and writing the result are one step, so no partition
                // loses another's work.
                lock (nullObj)
                {
                    // The first element seeds the result, so default(T) never enters a reduction.
                    object safeResult = result == nullObj ? next : reducer(current, next);

                    if (safeResult != null)
                        Interlocked.Exchange<object>(ref result, safeResult);

                    if (result == nullObj)
                        return;
                    else
                        current = (T)result;
                }
            });

            // If no element and no reduction was non-null, default(T) is returned.
            return nullObj == result ? default(T) : (T)result;
        }

        /// <summary>
        /// Removes elements for which conditional is true: the condition is asked in parallel, then
        /// the picked elements are removed from the end down, so the others keep their order.
        /// </summary>
        public void Filter(Predicate<T> conditional)
        {
            var remove = new bool[this.Count];
            Multi.For(0, this.Count, i => remove[i] = conditional(this[i]));

            for (var i = remove.Length - 1; i >= 0; --i)
                if (remove[i])
                    this.RemoveAt(i);
        }
    }
}
