/*
 * Keeps one dedicated worker thread per logical processor, each draining its own list of queued
 * thunks. ProcessorPool.Current creates the set once. Queuing spreads thunks over the cores in
 * turn using a running count, and skips a core whose list is locked because its thread is running
 * it. Each Core thread wakes on Start or after a 1 ms timeout, then runs and clears its list under
 * the list's lock and signals Finish. This lets Finish block until every core has completed a pass
 * that began after the call.
 */
using System;
using System.Threading;

namespace NorroTix
{
    /// <summary>
    /// One background worker thread and its thunk list; the list doubles as the lock shared with
    /// ProcessorPool.
    /// </summary>
    public class Core
    {
        /// <summary>
        /// Start wakes the worker before its 1 ms timeout; Finish is signalled at the end of each
        /// pass.
        /// </summary>
        private AutoResetEvent Start = new AutoResetEvent(false);
        private AutoResetEvent Finish = new AutoResetEvent(false);

        public ThunkList Thunks;

        Thread worker;
        bool stop;

        public Core()
        {
            this.Thunks = new ThunkList();

            worker = new Thread(new ThreadStart(this.Work));
            worker.Priority = ThreadPriority.AboveNormal;
            // As a background thread it does not keep the process running; its priority can be
            // changed later through Priority.
            worker.IsBackground = true;
            worker.Start();
        }

        public void BeginProcessing()
        {
            Start.Set();
        }

        public void FinishProcessing()
        {
            // A signal left from an earlier pass is cleared first, so only a pass that ends after
            // this call, and so holds everything queued before it, can release the wait.
            Finish.Reset();
            Start.Set();
            Finish.WaitOne();
        }

        public ThreadPriority Priority
        {
            get { return worker.Priority; }
            set { worker.Priority = value; }
        }

        void Work()
        {
            while (!stop)
            {
                // The result is ignored, so a pass runs whether Start was signalled or the wait
                // timed out.
                Start.WaitOne(1, false);
                lock (Thunks)
                {
                    // Thunks run in the order they were added; the lock makes queuing callers move
                    // on to another core instead of adding to this list mid-run.
                    foreach (var thunk in Thunks)
                    {
                        thunk.Method(thunk.Parameter);
                    }
                    Thunks.Clear();
                    // Set inside the lock after every pass, so a pass that ran before work was
                    // queued cannot release FinishProcessing after it.
                    Finish.Set();
                }
            }
        }

        /// <summary>
        /// Sets stop so the worker leaves its loop after its next pass, then waits for that pass.
        /// </summary>
        ~Core()
        {
            stop = true;
            FinishProcessing();
        }
    }

    public class ProcessorPool
    {
        /// <summary>
        /// Count of queued thunks; its value modulo CoreCount picks the first core the next queue
        /// call tries.
        /// </summary>
        protected long Thunks;

        Core[] Cores;

        static bool initialized;
        static ProcessorPool currentProcPool;
        static readonly object initLock = new object();

        /// <summary>
        /// Created on first access, under a lock, so that callers racing to it share one pool.
        /// </summary>
        public static ProcessorPool Current
        {
            get
            {
                lock (initLock)
                    if (!initialized)
                    {
                        currentProcPool = new ProcessorPool();
                        initialized = true;
                    }

                return currentProcPool;
            }
        }

        protected int CoreCount = 1;
        public int WaitForNumThunks = 50;

        public ProcessorPool()
        {
            CoreCount = Environment.ProcessorCount;
            Cores = new Core[CoreCount];
            for (var i = 0; i < CoreCount; ++i)
                Cores[i] = new Core();
        }

        public void QueueWorkItem(ThunkMethod<object> method, object param)
        {
            var i = (int)(Thunks % CoreCount);
            var ct = Cores[i];

            // TryEnter returns at once, and a locked list means that core is mid-pass. The first
            // retry repeats core i, and later ones move on by one, wrapping around.
            while (!Monitor.TryEnter(ct.Thunks))
                ct = Cores[i++ % CoreCount];

            ct.Thunks.Add(new Thunk<object>(method, param));
            Monitor.Exit(ct.Thunks);

            Thunks++;
        }

        public static void QueueUserWorkItem(ThunkMethod<object> method, object param)
        {
            var pool = Current;
            var i = (int)(pool.Thunks % pool.CoreCount);
            var ct = pool.Cores[i];

            // Same core choice as QueueWorkItem, on the shared pool.
            while (!Monitor.TryEnter(ct.Thunks))
                ct = pool.Cores[i++ % pool.CoreCount];

            ct.Thunks.Add(new Thunk<object>(method, param));
            Monitor.Exit(ct.Thunks);

            pool.Thunks++;
        }

        public static void Start()
        {
            // Wakes every core once without waiting for it.
            foreach (var ct in Current.Cores)
                ct.BeginProcessing();
        }

        public static void Finish()
        {
            // Every core is woken before any is waited on, so their passes overlap; each
            // FinishProcessing then returns after a pass of its own.
            foreach (var ct in Current.Cores)
                ct.BeginProcessing();

            foreach (var ct in Current.Cores)
                ct.FinishProcessing();
        }
    }
}
