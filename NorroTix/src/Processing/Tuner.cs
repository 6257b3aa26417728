using System.Threading;
using System;

namespace NorroTix.Processing
{
    /// <summary>
    /// Measures how many operations finish in a fixed number of milliseconds, sequentially, per
    /// core or through the thread pool.
    /// </summary>
    public class Tuner
    {
        // Seq computes the throughput of a method that runs continuously
        public static long ComputeSequentialThroughput(int milliseconds)
        {
            var keepProcessing = true;
            // One-shot timer: due after milliseconds, period -1 so it fires once and clears the
            // flag that ends the loop.
            var timer = new Timer(a => { keepProcessing = false; }, null, milliseconds, -1);

            // Fixed seed so every run does the same arithmetic work.
            var random = new Random(36);
            // The count starts at 1, so the result is one higher than the iterations done.
            var operations = 1L;

            while (keepProcessing)
            {
                ++operations;
                var r = (1 + random.NextDouble()) / (1 + random.NextDouble());
            }
            timer.Dispose();
            return operations;
        }

        // Par computes the throughput of n instances of the
        // method continuously running
        public static long ComputeMultiCoreThroughput(int milliseconds, int processorCount)
        {
            var keepProcessing = true;
            using var mre = new ManualResetEvent(false);
            var timer = new Timer(a => { keepProcessing = false; mre.Set(); }, null, milliseconds, -1);

            var random = new Random(36);
            var operations = 1L;

            // When all cores are requested, one fewer pool item is queued because the calling
            // thread runs the last loop itself.
            if (processorCount == Environment.ProcessorCount)
                --processorCount;

            for (var i = 0; i < processorCount; ++i)
                ThreadPool.QueueUserWorkItem(a =>
                    {
                        // Random is not safe to share between threads, so each loop has its own.
                        var random = new Random(36);
                        while (keepProcessing)
                        {
                            var r = (1 + random.NextDouble()) / (1 + random.NextDouble());
                            Interlocked.Increment(ref operations);
                        }
                    });
            while (keepProcessing)
            {
                var r = (1 + random.NextDouble()) / (1 + random.NextDouble());
                Interlocked.Increment(ref operations);
            }
            // Waits until the timer callback has signalled, so the count is read only after the
            // measuring window has closed.
            mre.WaitOne();

            timer.Dispose();

            return operations;
        }

        // Pool computes the number of times it can run through a method paraleled
        // using the thread pool
        public static long ComputeMultiPooledThroughput(int milliseconds)
        {
            var keepProcessing = true;
            var timer = new Timer(a => { keepProcessing = false; }, null, milliseconds, -1);

            // Shared by the pool items, so the thread-safe instance.
            var random = Random.Shared;
            var operations = 1L;

            QueueBounded(() => keepProcessing, a =>
                {
                    var r = (1 + random.NextDouble()) / (1 + random.NextDouble());
                    Interlocked.Increment(ref operations);
                }, ref operations);
            timer.Dispose();
            return operations;
        }


        // Seq computes the throughput of a method that runs continuously
        public static long ComputeSequentialThroughput(ThreadStart method, int milliseconds)
        {
            var keepProcessing = true;
            var timer = new Timer(a => { keepProcessing = false; }, null, milliseconds, -1);

            var operations = 1L;

            while (keepProcessing)
            {
                ++operations;
                method();
            }

            timer.Dispose();
            return operations;
        }

        // Par computes the throughput of n instances of the
        // method continuously running
        public static long ComputeMultiCoreThroughput(ThreadStart method, int milliseconds, int processorCount)
        {
            var keepProcessing = true;
            var timer = new Timer(a => { keepProcessing = false; }, null, milliseconds, -1);

            var operations = 1L;

            // The calling thread takes one core's share, as in the overload without a method.
            if (processorCount == Environment.ProcessorCount)
                --processorCount;

            for (var i = 0; i < processorCount; ++i)
                ThreadPool.QueueUserWorkItem(a =>
                    {
                        while (keepProcessing)
                        {
                            method();
                            Interlocked.Increment(ref operations);
                        }
                    });
            while (keepProcessing)
            {
                method();
                Interlocked.Increment(ref operations);
            }
            timer.Dispose();
            return operations;
        }

        // Pool computes the number of times it can run through a method paraleled
        // using the thread pool
        public static long ComputeMultiPooledThroughput(ThreadStart method, int milliseconds)
        {
            var keepProcessing = true;
            using var mre = new ManualResetEvent(false);
            var timer = new Timer(a => { keepProcessing = false; mre.Set(); }, null, milliseconds, -1);

            var operations = 1L;

            QueueBounded(() => keepProcessing, a =>
                {
                    method();
                    Interlocked.Increment(ref operations);
                }, ref operations);
            timer.Dispose();
            // The timer clears the flag just before it sets the event, so this returns at once.
            mre.WaitOne();
            return operations;
        }

        // Queues item whenever fewer than eight per processor wait or run, else lets them run, while
        // keepProcessing holds; then waits for the last ones, so every queued item has counted itself
        // in operations, which starts at 1 as in the measures.
        private static void QueueBounded(Func<bool> keepProcessing, WaitCallback item, ref long operations)
        {
            var queued = 1L;
            while (keepProcessing())
                if (queued - Interlocked.Read(ref operations) < 8 * Environment.ProcessorCount)
                {
                    ++queued;
                    ThreadPool.QueueUserWorkItem(item);
                }
                else
                    Thread.Yield();

            var spin = new SpinWait();
            while (Interlocked.Read(ref operations) != queued)
                spin.SpinOnce();
        }
    }
}
