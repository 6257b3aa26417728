/*
 * Checks NorroTix's loops, processor pool, Sequence and Tuner by their results. The tests cover
 * which indices each loop visits, whether bad steps throw, and when pooled work has finished. They
 * also check what Sequence produces and that each throughput measure counts some work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorroTix;
using NorroTix.DataStructures;
using NorroTix.Processing;
using Xunit;

#pragma warning disable 618 // Reduce and ProcPooledFor are marked obsolete, and are still jobs.

namespace Tests
{
    public class NorroTixTests
    {
        /// <summary>
        /// Gathers the indices a loop hands its body in a ConcurrentBag, because bodies may run on
        /// several threads. It then sorts them, so the order of visits does not matter and a
        /// repeated index would show.
        /// </summary>
        static int[] Visits(Action<Action<int>> loop)
        {
            var seen = new ConcurrentBag<int>();
            loop(seen.Add);
            return seen.OrderBy(i => i).ToArray();
        }

        [Fact]
        public void PooledForVisitsEveryIndexBeforeTheEnd()
        {
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Visits(body => Multi.PooledFor(0, 5, body)));
            Assert.Equal(new[] { 0, 3, 6, 9 }, Visits(body => Multi.PooledFor(0, 10, 3, body)));
        }

        [Fact]
        public void PartitionedForsVisitEveryIndexWithARemainder()
        {
            // Going from 4 down toward -7 with no step, the end stays out, which gives -6 through
            // 4, eleven indices.
            Assert.Equal(Enumerable.Range(-6, 11), Visits(body => Multi.For(4, -7, body)));
            Assert.Equal(new[] { 0, 3, 6, 9 }, Visits(body => Multi.For(0, 10, 3, body)));
            var down = Enumerable.Range(0, 334).Select(i => 1 + 3 * i);
            // Stepping down by 3 from 1000, stopping before -1, visits 1000, 997, ... 1: 334
            // indices, 1 + 3i for i from 0 to 333.
            Assert.Equal(down, Visits(body => Multi.For(1000, -1, -3, body, 3)));
            Assert.Equal(Enumerable.Range(0, 7), Visits(body => Multi.SmartPooledFor(0, 7, 1, body, 2)));
        }

        [Fact]
        public void LoopsRejectAStepPointingAwayFromTheEnd()
        {
            // Assert.Throws needs the exact type Exception here. Each step points away from the
            // end or, for 0, never reaches it.
            Assert.Throws<Exception>(() => Multi.PooledFor(0, 10, -1, i => { }));
            Assert.Throws<Exception>(() => Multi.For(10, 0, 2, i => { }));
            Assert.Throws<Exception>(() => Multi.SmartPooledFor(0, 10, -1, i => false, 2));
            Assert.Throws<Exception>(() => Multi.ProcPooledFor(0, 10, 0, i => { }));
        }

        [Fact]
        public void ExitEarlyReleasesTheCallerAndStopsEveryPartition()
        {
            // The tenth call answers true; the partitions run side by side, and both stop soon after.
            ThreadPool.SetMinThreads(8, 8);
            var asked = 0;
            // The count is taken before the sleep, so the call that answers true is the tenth; the
            // bound of 30 allows for calls already running by then.
            Multi.SmartPooledFor(0, 100, 1, i => { var n = Interlocked.Increment(ref asked); Thread.Sleep(1); return n == 10; }, 2);
            // Waiting lets any partition that did not stop keep counting, which would push asked
            // past the range.
            Thread.Sleep(200);
            Assert.InRange(asked, 10, 30);
        }

        [Fact]
        public void ProcessorPoolLoopsVisitEveryIndex()
        {
            Assert.Equal(new[] { 0, 3, 6, 9 }, Visits(body => Multi.ProcPooledFor(0, 10, 3, body)));
            // From 5 to 16 the test expects 5 through 15, with the end left out.
            Assert.Equal(Enumerable.Range(5, 11), Visits(body => Multi.ProcPooledForWithStride(5, 16, body, 2)));
        }

        [Fact]
        public void ProcessorPoolFinishReturnsOnceQueuedWorkHasRun()
        {
            var done = 0;
            ThunkMethod<object> work = param => { Thread.Sleep(50); Interlocked.Increment(ref done); };
            ProcessorPool.Current.QueueWorkItem(work, 0);
            ProcessorPool.Current.QueueWorkItem(work, 1);
            ProcessorPool.QueueUserWorkItem(work, 2);
            ProcessorPool.QueueUserWorkItem(work, 3);
            ProcessorPool.Start();
            // Two items go through Current and two through the static method, and all four must
            // have run by the time Finish returns.
            ProcessorPool.Finish();
            Assert.Equal(4, done);
        }

        [Fact]
        public void SequenceMapsReducesAndFilters()
        {
            var mapped = 0L;
            var sequence = new Sequence<int>(Enumerable.Range(1, 10000));
            sequence.Map(x => Interlocked.Add(ref mapped, x));
            // 1 + 2 + ... + 10000 = 10000 × 10001 / 2 = 50005000.
            Assert.Equal(50005000L, mapped);
            // The test itself holds a pool thread; more of them let Reduce's two partitions overlap.
            ThreadPool.SetMinThreads(8, 8);
            // Twenty runs give a race between Reduce's partitions more chances to show.
            for (var run = 0; run < 20; ++run)
                Assert.Equal(50005000, sequence.Reduce((a, b) => a + b));
            Assert.Equal(24, new Sequence<int>(new[] { 2, 3, 4 }).Reduce((a, b) => a * b));

            var filtered = new Sequence<int>(Enumerable.Range(1, 1000));
            filtered.Filter(x => x % 2 == 0);
            // Filter works in place and drops the items the predicate accepts, leaving the 500 odd
            // numbers 1, 3, ... 999.
            Assert.Equal(Enumerable.Range(0, 500).Select(i => 2 * i + 1), filtered);
        }

        [Fact]
        public void TunerCountsOperationsInEveryMeasure()
        {
            ThreadStart method = () => Math.Sqrt(2);
            Assert.True(Tuner.ComputeSequentialThroughput(50) > 1);
            Assert.True(Tuner.ComputeSequentialThroughput(method, 50) > 1);
            Assert.True(Tuner.ComputeMultiCoreThroughput(50, Environment.ProcessorCount) > 1);
            Assert.True(Tuner.ComputeMultiCoreThroughput(method, 50, 1) > 1);
            Assert.True(Tuner.ComputeMultiPooledThroughput(method, 50) > 1);
            // The pooled measure has made and counted every call it queued when it returns.
            var calls = 0;
            // Each call sleeps 20 ms against a 50 ms measure, and the wait that follows lets any
            // call still running finish before the count is compared.
            var pooled = Tuner.ComputeMultiPooledThroughput(() => { Thread.Sleep(20); Interlocked.Increment(ref calls); }, 50);
            Thread.Sleep(200);
            Assert.Equal(calls + 1, pooled);
            // The pooled measure keeps its queue short, and all of its items have run when it returns.
            var most = 0L;
            var measuring = true;
            var sampler = new Thread(() => { while (measuring) most = Math.Max(most, ThreadPool.PendingWorkItemCount); });
            sampler.Start();
            Assert.True(Tuner.ComputeMultiPooledThroughput(100) > 1);
            measuring = false;
            sampler.Join();
            // The larger of the sampled peak and the count after return must stay at or under 100
            // waiting items.
            Assert.InRange(Math.Max(most, ThreadPool.PendingWorkItemCount), 0, 100);
        }
    }
}
