using System;
using System.Threading;

namespace SpaceEngineers.RTHWAccel
{
    /// <summary>
    /// Background workers that share chunked loops of the renderable walk with the
    /// calling thread while they are awake (between <c>Begin</c> and <c>End</c>).
    /// With no workers every loop runs on the caller alone.
    /// </summary>
    internal static class WalkWorkers
    {
        const int Chunk = 128;
        /// <summary>
        /// Larger than any count, yet half of int.MaxValue, so the Chunk added by each late claim
        /// cannot wrap negative.
        /// </summary>
        const int Idle = int.MaxValue / 2;

        /// <summary>
        /// Workers blocked on s_wake; Begin releases exactly this many.
        /// </summary>
        static int s_sleeping;
        static volatile bool s_awake;
        static Action<int, int> s_work;
        static int s_count;
        /// <summary>
        /// Raised before a chunk is claimed, so the caller's wait also covers a chunk between its
        /// claim and its work.
        /// </summary>
        static int s_inFlight;
        static Exception s_failure;
        static Thread[] s_threads = new Thread[0];
        static readonly SemaphoreSlim s_wake = new SemaphoreSlim(0, int.MaxValue);
        static int s_next = Idle;

        /// <summary>The number of worker threads started.</summary>
        public static int Count { get { return s_threads.Length; } }

        /// <summary>Starts the workers once: a negative <paramref name="workers"/> lets the
        /// machine decide (none below eight cores, else a quarter of them, at most four);
        /// zero starts none, and an already running pool stays as it is.</summary>
        public static void Start(int workers)
        {
            if (workers < 0)
                workers = Environment.ProcessorCount >= 8 ? Math.Min(4, Environment.ProcessorCount / 4) : 0;
            if (s_threads.Length == 0 && workers > 0)
            {
                var threads = new Thread[workers];
                for (int thread = 0; thread < threads.Length; thread++)
                    threads[thread] = new Thread(Loop) { IsBackground = true, Name = "RTHWAccel walk " + (thread + 1) };
                for (int thread = 0; thread < threads.Length; thread++)
                    threads[thread].Start();
                s_threads = threads;
            }
        }

        public static void Begin()
        {
            // Calling Begin again while awake releases nothing.
            if (s_threads.Length == 0 || s_awake)
                return;
            s_awake = true;
            int sleeping = Volatile.Read(ref s_sleeping);
            if (sleeping > 0)
                s_wake.Release(sleeping);
        }

        public static void End()
        {
            // Awake workers leave their loop and block on s_wake again.
            s_awake = false;
        }

        /// <summary>
        /// Runs <paramref name="work"/> over [0, <paramref name="count"/>) split into
        /// 128-item chunks shared by the caller and the awake workers; the caller alone
        /// when the workers are not awake, when <paramref name="parallel"/> is false, or
        /// when the count fits in one chunk. A worker's failure is rethrown wrapped once
        /// every chunk in flight is done. Never allocates.
        /// </summary>
        public static void Run(int count, Action<int, int> work, bool parallel)
        {
            if (count <= 0)
                return;
            if (!parallel || !s_awake || count <= Chunk)
            {
                work(0, count);
                return;
            }
            // The work and count are stored before s_next opens at zero, so a worker that sees
            // s_next below the count runs this call's work.
            s_failure = null;
            s_work = work;
            s_count = count;
            Volatile.Write(ref s_next, 0);

            // The caller claims chunks alongside the workers.
            Drain(false);
            // Closes the range so no worker starts another chunk of this call.
            // It closes before the wait, with a full fence, so a claim after the wait gets Idle,
            // never a start past this call's count that the next call's larger count would open.
            Interlocked.Exchange(ref s_next, Idle);
            // A chunk a worker took is not over until its work returns.
            for (int spins = 1; Volatile.Read(ref s_inFlight) != 0; spins++)
            {
                if (spins < 4096) Thread.SpinWait(16); else Thread.Yield();
            }
            Exception failure = s_failure;
            if (failure != null)
                throw new InvalidOperationException("a scene walk worker failed", failure);
        }

        static void Drain(bool worker)
        {
            while (true)
            {
                Interlocked.Increment(ref s_inFlight);
                // Add returns the new value, so each claim gets the start before it: 0, then 128,
                // then 256.
                int first = Interlocked.Add(ref s_next, Chunk) - Chunk;
                int count = Volatile.Read(ref s_count);
                if (first >= count)
                {
                    Interlocked.Decrement(ref s_inFlight);
                    return;
                }
                try
                {
                    s_work(first, Math.Min(first + Chunk, count));
                }
                catch (Exception failure)
                {
                    // Stops further claims so the other threads drain quickly.
                    Volatile.Write(ref s_next, Idle);
                    // A worker records the failure for the caller.
                    if (worker)
                    {
                        s_failure = failure;
                    }
                    else
                    {
                        // The caller waits for the chunks still in flight before its throw unwinds.
                        Interlocked.Decrement(ref s_inFlight);
                        while (Volatile.Read(ref s_inFlight) != 0)
                            Thread.Yield();
                        throw;
                    }
                }
                Interlocked.Decrement(ref s_inFlight);
            }
        }

        static void Loop()
        {
            while (true)
            {
                Interlocked.Increment(ref s_sleeping);
                s_wake.Wait();
                Interlocked.Decrement(ref s_sleeping);
                while (s_awake)
                {
                    if (Volatile.Read(ref s_next) < Volatile.Read(ref s_count))
                        Drain(true);
                    // Gives the core back while no chunk is waiting.
                    else if (!Thread.Yield())
                        Thread.SpinWait(16);
                }
            }
        }
    }

    /// <summary>Times the stretches between successive <c>Tick</c> calls; the first tick only
    /// starts the clock.</summary>
    internal struct FrameClock
    {
        long m_last;
        public long Sum;
        public int Count;

        public void Tick()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Zero means no tick yet.
            if (m_last != 0)
            {
                Sum += now - m_last;
                Count++;
            }
            m_last = now;
        }

        public double AverageMs
        {
            get
            {
                return (Count == 0)
                    ? 0
                    : (double)Sum * 1000.0 / System.Diagnostics.Stopwatch.Frequency / Count;
            }
        }

        /// <summary>Forgets the samples without losing the last tick's timestamp, so the next
        /// tick closes a stretch.</summary>
        public void Restart()
        {
            Sum = 0;
            Count = 0;
        }
    }
}
