/*
 * Runs the body of a counted integer loop on other threads and blocks the caller until the
 * iterations are done. Each variant turns (a, b, step) into ops = ceil(|b - a| / |step|) values a,
 * a + step, ... that stop before b, and throws if step points away from b. PooledFor queues one
 * thread-pool item per value. SmartPooledFor splits the values into equal contiguous partitions,
 * one pool item each, and runs the remainder on the calling thread. The ProcPooled variants hand
 * their items to ProcessorPool cores instead. Completion is tracked by a shared ops count that the
 * items decrement, with an event set when it reaches the level the items own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NorroTix.DataStructures;

namespace NorroTix
{
    /// <summary>
    /// Work delegate of a Thunk; the ProcessorPool cores call it with the Thunk's stored Parameter.
    /// </summary>
    public delegate void ThunkMethod<ThunkType> (ThunkType index);

    /// <summary>
    /// Pairs a method with the argument it is later called with. ThunkList and the cores use only
    /// Thunk&lt;object&gt;, whose Method takes the stored object directly.
    /// </summary>
    public class Thunk<T>
    {
        public ThunkMethod<T> Method;
        public object Parameter;

        public Thunk(ThunkMethod<T> method, T param)
        {
            Method = method;
            Parameter = param;
        }
    }

    /// <summary>
    /// Per-core list of pending thunks; Core and ProcessorPool also lock on the list itself while
    /// running or adding to it.
    /// </summary>
    public class ThunkList : List<Thunk<object>>
    {
        public ThunkList() : base() { }
    }

    public class Multi
    {
        // PooledFor(a, b, method)
        public static void PooledFor(int a, int b, Action<int> method)
        {
            // Step of +1 or -1 toward b. The case a == b returns here because the four-argument
            // overload throws when the range sign is 0 and the step's is not.
            var step = Math.Sign(b - a);

            if (step == 0)
                return;
            PooledFor(a, b, step, method);
        }

        //// PooledFor (a, b, step)
        // A for loop that spawns worker threads at each step
        public static void PooledFor(int a, int b, int step, Action<int> method)
        {
            var sign = Math.Sign(b - a);

            // Throws when step is zero or points away from b, and also when a == b with a nonzero
            // step.
            if (sign != Math.Sign(step))
                throw new Exception("Invalid step for range.  Loop will never complete.");

            step = Math.Abs(step);

            // Rounded up, so a partial last step still visits the last value before b.
            var ops = (Math.Abs(b - a) + step - 1) / step;

            // count keeps the number of items to queue, because the items count ops down while
            // this loop is still queuing.
            var count = ops;
            if (ops == 0)
                return;

            var trueStep = step * sign;

            // Set by whichever item brings ops to zero; the caller waits on it before returning.
            var allDone = new AutoResetEvent(false);
            for (var i = 0; i < count; ++i)
            {
                // One pool item per value; the boxed index i lets each item compute a + i *
                // trueStep. With a = 10, b = 0 and step = -3, ops is 4 and the values are 10, 7, 4
                // and 1.
                ThreadPool.QueueUserWorkItem(param =>
                {
                    var j = (int)param;
                    method(a + (j * trueStep));

                    Interlocked.Decrement(ref ops);
                    if (ops == 0)
                        allDone.Set();
                }, i);
            }
            allDone.WaitOne();
        }

        // For(a, b, body)
        // A for loop that spawns a worker thread per logical core
        public static void For(int a, int b, Action<int> body)
        {
            // a == b returns here; otherwise the loop runs with a step of ±1 toward b, using one
            // partition per logical processor.
            var step = Math.Sign(b - a);

            if (step == 0)
                return;

            SmartPooledFor(a, b, step, body, Environment.ProcessorCount);
        }

        // For(a, b, step, body)
        // A for loop that spawns a worker thread per logical core with a custom step
        public static void For(int a, int b, int step, Action<int> body)
        {
            // Uses one partition per logical processor; unlike the two-range overload, a == b with
            // a nonzero step reaches SmartPooledFor and throws.
            SmartPooledFor(a, b, step, body, Environment.ProcessorCount);
        }

        // For (a, b, step, body, numProcessors)
        // A for loop split across numProcessors worker threads with a custom step
        public static void For(int a, int b, int step, Action<int> body, int numProcessors)
        {
            SmartPooledFor(a, b, step, body, numProcessors);
        }

        // SmartPooledFor
        // statically distributes the for loop ranges across threads once
        public static void SmartPooledFor(int a, int b, int step, Action<int> body, int numPartitions)
        {
            var sign = Math.Sign(b - a);

            if (sign != Math.Sign(step))
                throw new Exception("Invalid step for range.  Loop will never complete.");

            step = Math.Abs(step);

            // ops denotes the after-the-fact number of operations left to perform
            var ops = (Math.Abs(b - a) + step - 1) / step;

            if (ops == 0)
                return;

            var leftOut = 0;
            // partitionSize values go to each pool item and leftOut values go to the caller. With
            // a = 0, b = 10, step = 1 and 4 partitions, ops is 10, partitionSize 2 and leftOut 2:
            // the items cover 0-1, 2-3, 4-5 and 6-7, and the caller runs 8 and 9. A numPartitions
            // of zero makes Math.DivRem throw.
            var partitionSize = Math.DivRem(ops, numPartitions, out leftOut);

            // The caller's remainder loop never decrements ops, so ops reaches leftOut exactly
            // when every pool item has finished; that is when this event is set.
            var partitionedWork = new ManualResetEvent(false);
            for (var processor = 0; processor < numPartitions; ++processor)
            {
                ThreadPool.QueueUserWorkItem(partNumObj =>
                {
                    var partition = (int)partNumObj;
                    // Partition p starts p * partitionSize steps past a, moving in b's direction.
                    var newStart = a + (sign * partition * partitionSize * step);

                    for (var i = 0; i < partitionSize; ++i)
                    {
                        // Throws if the count already shows all partitioned work done before this
                        // call.
                        if (ops == leftOut)
                            throw new Exception("loop still executing when there is no work do be done.");

                        body(newStart + (sign * i * step));

                        Interlocked.Decrement(ref ops);
                        if (ops == leftOut)
                        {
                            partitionedWork.Set();
                            return;
                        }
                    }
                }, processor);
            }

            // The remainder starts right after the last partition and runs on the calling thread
            // while the pool items work.
            var newEnd = a + sign * numPartitions * partitionSize * step;
            for (var i = leftOut; i > 0; --i)
            {
                body(newEnd);
                newEnd += sign * step;
            }

            // With partitionSize 0, meaning fewer values than partitions, the items do nothing and
            // ops already equals leftOut, so nothing would set the event; the wait is skipped.
            if (partitionSize > 0 || ops != leftOut)
                partitionedWork.WaitOne();
        }

        /// <summary>
        /// Partitions like the overload above, but calls exitEarly for each value. A true answer
        /// sets exitedEarly, which stops the other loops, and sets the event so the caller stops
        /// waiting.
        /// </summary>
        public static void SmartPooledFor(int a, int b, int step, ExitEarly<int> exitEarly, int numPartitions)
        {
            var sign = Math.Sign(b - a);

            if (sign != Math.Sign(step))
                throw new Exception("Invalid step for range.  Loop will never complete.");

            step = Math.Abs(step);

            // ops denotes the after-the-fact number of operations left to perform
            var ops = (Math.Abs(b - a) + step - 1) / step;

            if (ops == 0)
                return;

            var leftOut = 0;
            var partitionSize = Math.DivRem(ops, numPartitions, out leftOut);

            var partitionedWork = new ManualResetEvent(false);
            // Stop flag shared by every partition and by the remainder loop, checked before each
            // value.
            var exitedEarly = false;
            for (var processor = 0; processor < numPartitions; ++processor)
            {
                ThreadPool.QueueUserWorkItem(partNumObj =>
                                                 {
                                                     // An item that starts after a true answer does no
                                                     // work.
                                                     if (exitedEarly)
                                                         return;

                                                     var partition = (int)partNumObj;
                                                     var newStart = a + (sign*partition*partitionSize*step);

                                                     // A partition stops at its own first true answer,
                                                     // or at the next index once another call gave one.
                                                     for (var i = 0; i < partitionSize && !exitedEarly; ++i)
                                                     {
                                                         if (exitEarly(newStart + (sign*i*step)))
                                                         {
                                                             // Releases the caller even though ops has not
                                                             // reached leftOut.
                                                             partitionedWork.Set();
                                                             exitedEarly = true;
                                                             return;
                                                         }

                                                         // Decremented only for values that answered false,
                                                         // so ops reaches leftOut only when no partition
                                                         // found a true answer.
                                                         Interlocked.Decrement(ref ops);
                                                         if (ops == leftOut)
                                                             partitionedWork.Set();
                                                     }
                                                 }, processor);
            }

            var newEnd = a + sign*numPartitions*partitionSize*step;
            for (var i = leftOut; i > 0 && !exitedEarly; --i)
            {
                // The remainder loop on the caller stops at its first true answer, or at one that a
                // partition gave.
                if (exitEarly(newEnd))
                {
                    exitedEarly = true;
                    partitionedWork.Set();
                    break;
                }
                newEnd += sign*step;
            }

            // Skipped for the same reason as in the overload above: with no partitioned work, no
            // item would set the event.
            if (partitionSize > 0 || ops != leftOut)
                partitionedWork.WaitOne();
        }

        /// <summary>
        /// Executes a For loop over a range, splitting the iterations evenly across threads.  A thread is spawned at each step.
        /// </summary>
        /// <param name="a">Where the loop starts</param>
        /// <param name="b">Where the look end</param>
        /// <param name="method">Delegate that accepts some integer</param>
        [Obsolete("Do not use, bugs be in here!")]
        public static void ProcPooledFor(int a, int b, int step, Action<int> method)
        {
            var sign = Math.Sign(b - a);

            if (sign != Math.Sign(step))
                throw new Exception("Invalid step for range.  Loop will never complete.");

            step = Math.Abs(step);

            var ops = (Math.Abs(b - a) + step - 1) / step;

            var count = ops;
            if (ops == 0)
                return;

            var trueStep = step * sign;

            var allDone = new AutoResetEvent(false);
            for (var i = 0; i < count; ++i)
            {
                // Does the same per-value work as in PooledFor, wrapped as a ThunkMethod<object>
                // because that is the type ProcessorPool accepts.
                ThunkMethod<object> methodProxy = param =>
                    {
                        var j = (int)param;
                        method(a + (j * trueStep));

                        Interlocked.Decrement(ref ops);
                        if (ops == 0)
                            allDone.Set();
                    };
                // Adds the thunk to a core's list. The core thread runs it on its next pass, which
                // begins within about a millisecond even without a Start call.
                ProcessorPool.QueueUserWorkItem(methodProxy, i);
            }
            allDone.WaitOne();
        }

        static public void ProcPooledForWithStride(int a, int b, Action<int> body, int numProcessors)
        {
            // The step is fixed at 1, and only a < b does work; b <= a returns at once.
            var ops = b - a;
            if (ops <= 0) return;

            var leftOut = 0;
            var partitionSize = Math.DivRem(ops, numProcessors, out leftOut);

            var partitionedWork = new ManualResetEvent(false);
            for (var processor = 0; processor < numProcessors; ++processor)
            {
                ThunkMethod<object> methodProxy = iObj =>
                    {
                        var i = (int)iObj;
                        // j is this partition's offset and k runs from a, so processor p covers a
                        // + p * partitionSize up to a + (p + 1) * partitionSize - 1. With a = 5, b
                        // = 15 and 3 processors: partitionSize 3, leftOut 1, items 5-7, 8-10 and
                        // 11-13, and the caller runs 14.
                        var j = i * partitionSize;

                        for (var k = a; k < a + partitionSize; ++k)
                        {
                            body(j + k);

                            Interlocked.Decrement(ref ops);
                            if (ops == leftOut)
                                partitionedWork.Set();
                        }
                    };
                ProcessorPool.QueueUserWorkItem(methodProxy, processor);
            }

            // First value past the partitions, run on the calling thread.
            var newEnd = (numProcessors * partitionSize) + a;
            for (var i = leftOut; i > 0; --i)
            {
                body(newEnd);
                ++newEnd;
            }

            // With no partitioned work, nothing would set the event, so the wait is skipped.
            if (partitionSize > 0 || ops != leftOut)
                partitionedWork.WaitOne();
        }
    }
}
