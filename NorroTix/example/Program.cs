/*
 * Runs each NorroTix facility once on small inputs and prints its result, so the output can be
 * checked by hand.
 */
using System;
using System.Linq;
using System.Threading;
using NorroTix;
using NorroTix.DataStructures;
using NorroTix.Processing;

namespace NorroTix.Example
{
    public class Program
    {
        public static void Main()
        {
            // Squares of 0..9 by a partitioned loop, then a pooled loop summing every third of them.
            var squares = new long[10];
            // Each index writes only its own slot, so the body needs no lock.
            Multi.For(0, 10, i => squares[i] = i * i);
            Console.WriteLine("Multi.For squares: " + string.Join(", ", squares));

            var sum = 0L;
            // The body may run on several threads, so the sum uses Interlocked.Add; indices 0, 3,
            // 6, 9 give 0 + 9 + 36 + 81 = 126.
            Multi.PooledFor(0, 10, 3, i => Interlocked.Add(ref sum, squares[i]));
            Console.WriteLine("Multi.PooledFor sum of squares at 0, 3, 6, 9: " + sum);

            var numbers = new Sequence<int>(Enumerable.Range(1, 10));
            var mapped = 0;
            numbers.Map(x => Interlocked.Add(ref mapped, x * 10));
            Console.WriteLine("Sequence.Map sum of x * 10: " + mapped);
            // Filter changes numbers in place, leaving 1, 3, 5, 7, 9, which Reduce adds to 25.
            numbers.Filter(x => x % 2 == 0);
            Console.WriteLine("Sequence.Filter without evens: " + string.Join(", ", numbers));
#pragma warning disable 618
            Console.WriteLine("Sequence.Reduce sum: " + numbers.Reduce((a, b) => a + b));
#pragma warning restore 618

            var done = 0;
            for (var i = 0; i < 4; ++i)
                ProcessorPool.QueueUserWorkItem(param => { Thread.Sleep(20); Interlocked.Increment(ref done); }, i);
            // Finish waits for the queued items, so this line should print 4 of 4.
            ProcessorPool.Finish();
            Console.WriteLine("ProcessorPool items done after Finish: " + done + " of 4");

            Console.WriteLine("Tuner sequential operations in 100 ms: " + Tuner.ComputeSequentialThroughput(100));
        }
    }
}
