/*
 * Exercises Parallel<string>.ForEach with xUnit across lists, enumerators, per-thread contexts,
 * failures and thread settings. Each test sets the static Parallel.DefaultThreads first, then
 * records what the delegate sees in thread-safe bags and asserts on them after the run. The helper
 * classes record their own disposal, so the tests can check when ForEach disposes contexts and
 * enumerators and which thread does it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace BelneLia.Common.Library.Tests
{
    /// <summary>
    /// Tests of Parallel&lt;Item&gt;.ForEach; one class, because Parallel.DefaultThreads is shared.
    /// </summary>
    public class ParallelTests
    {
        /// <summary>
        /// Bounds the barrier wait, so a run that never brings a second thread fails the assertion
        /// instead of hanging.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        // A null item runs like any other; it does not end the run.
        private static readonly string[] Words = { null, "a", "b", "c", "d", "e", "f", "g", "h" };

        /// <summary>
        /// Context that records the thread that created it and the thread that disposed it.
        /// </summary>
        private class Context : IDisposable
        {
            public int CreatedOn = Thread.CurrentThread.ManagedThreadId;
            public int DisposedOn;
            /// <summary>
            /// Updated with Interlocked; a second disposal would show up as 2 in the assertions
            /// that expect exactly 1.
            /// </summary>
            public int Disposals;

            public void Dispose()
            {
                DisposedOn = Thread.CurrentThread.ManagedThreadId;
                Interlocked.Increment(ref Disposals);
            }
        }

        /// <summary>
        /// Enumerator over a list that records whether it was disposed.
        /// </summary>
        private class TrackedEnumerator : IEnumerator<string>
        {
            private IEnumerator<string> _inner;
            /// <summary>
            /// Only Dispose sets it, so true after a run means ForEach disposed the enumerator it
            /// was given.
            /// </summary>
            public bool Disposed;

            public TrackedEnumerator(IEnumerable<string> items)
            {
                _inner = items.GetEnumerator();
            }

            public string Current
            {
                get { return _inner.Current; }
            }

            object System.Collections.IEnumerator.Current
            {
                get { return _inner.Current; }
            }

            public bool MoveNext()
            {
                return _inner.MoveNext();
            }

            public void Reset()
            {
                _inner.Reset();
            }

            public void Dispose()
            {
                Disposed = true;
            }
        }

        [Fact]
        public void ListRunsEveryItemOnceOnWorkerThreads()
        {
            Parallel.DefaultThreads = 2;
            int caller = Thread.CurrentThread.ManagedThreadId;
            ConcurrentBag<string> seen = new ConcurrentBag<string>();
            ConcurrentBag<int> threads = new ConcurrentBag<int>();

            Parallel<string>.ForEach(new List<string>(Words), delegate(ref object context, string item)
            {
                seen.Add(item);
                threads.Add(Thread.CurrentThread.ManagedThreadId);
            });

            // The default string ordering puts null first, matching the order of Words, so
            // equality proves that each item was seen exactly once.
            Assert.Equal(Words, seen.OrderBy(s => s));
            // With two threads, no item may run on the thread that called ForEach.
            Assert.DoesNotContain(caller, threads);
        }

        [Fact]
        public void IteratorRunsEveryItemOnceAndIsDisposed()
        {
            Parallel.DefaultThreads = 2;
            TrackedEnumerator items = new TrackedEnumerator(Words);
            ConcurrentBag<string> seen = new ConcurrentBag<string>();

            Parallel<string>.ForEach(items, delegate(ref object context, string item)
            {
                seen.Add(item);
            });

            Assert.Equal(Words, seen.OrderBy(s => s));
            Assert.True(items.Disposed);
        }

        [Fact]
        public void EachThreadKeepsOneContextDisposedWhenItEnds()
        {
            Parallel.DefaultThreads = 2;
            // The first two items meet at the barrier, so both threads are certain to take part.
            Barrier barrier = new Barrier(2);
            int started = 0;
            ConcurrentBag<Context> contexts = new ConcurrentBag<Context>();

            Parallel<string>.ForEach(Words, delegate(ref object context, string item)
            {
                if (context == null)
                {
                    context = new Context();
                    contexts.Add((Context)context);
                }
                // A context must only ever be handed back to the thread that created it.
                Assert.Equal(((Context)context).CreatedOn, Thread.CurrentThread.ManagedThreadId);
                // Only the first two items wait. One thread blocked in SignalAndWait cannot signal
                // again, so the barrier opens only when two distinct threads arrive. Later items
                // skip it, because a third waiter would block with no partner.
                if (Interlocked.Increment(ref started) <= 2)
                {
                    Assert.True(barrier.SignalAndWait(Timeout));
                }
            });

            // Two threads took part and each kept a single context, so exactly two were made.
            Assert.Equal(2, contexts.Count);
            foreach (Context context in contexts)
            {
                Assert.Equal(1, context.Disposals);
                Assert.Equal(context.CreatedOn, context.DisposedOn);
            }
        }

        [Fact]
        public void FailuresAreGatheredAfterEveryItemRuns()
        {
            Parallel.DefaultThreads = 2;
            ConcurrentBag<string> seen = new ConcurrentBag<string>();
            ConcurrentBag<Exception> thrown = new ConcurrentBag<Exception>();

            // Assert.Throws demands the exact type, so a bare InvalidOperationException would fail
            // here.
            ParallelException failure = Assert.Throws<ParallelException>(delegate
            {
                Parallel<string>.ForEach(Words, delegate(ref object context, string item)
                {
                    seen.Add(item);
                    if (item == "b" || item == "e")
                    {
                        Exception exception = new InvalidOperationException(item);
                        thrown.Add(exception);
                        throw exception;
                    }
                });
            });

            // The failing items do not stop the run: all nine items are still seen.
            Assert.Equal(Words, seen.OrderBy(s => s));
            Assert.Equal(2, failure.Exceptions.Count);
            // Exceptions are compared by reference, so the gathered entries must be the very
            // objects thrown, ordered by message as "b" then "e".
            Assert.Equal(thrown.OrderBy(e => e.Message), failure.Exceptions.OrderBy(e => e.Message));
        }

        [Fact]
        public void OneThreadOrFewerRunsOnCallerAndPropagatesTheException()
        {
            int caller = Thread.CurrentThread.ManagedThreadId;
            // 1, and a negative setting that leaves the processor count plus it at one thread.
            foreach (int setting in new int[] { 1, 1 - Environment.ProcessorCount })
            {
                Parallel.DefaultThreads = setting;
                // A plain list is enough, because every call is asserted to run on the caller
                // thread.
                List<string> seen = new List<string>();
                Context used = null;

                // With one thread, the exception must arrive unwrapped rather than as a
                // ParallelException.
                Assert.Throws<InvalidOperationException>(delegate
                {
                    Parallel<string>.ForEach(Words, delegate(ref object context, string item)
                    {
                        Assert.Equal(caller, Thread.CurrentThread.ManagedThreadId);
                        if (context == null)
                        {
                            context = used = new Context();
                        }
                        seen.Add(item);
                        // "h" is the last item, so every item is seen before the throw, and the
                        // single thread keeps the original order checked below.
                        if (item == "h")
                        {
                            throw new InvalidOperationException(item);
                        }
                    });
                });

                Assert.Equal(Words, seen);
                // The context is still disposed exactly once, even though the run ended by an
                // exception.
                Assert.Equal(1, used.Disposals);
            }
        }
    }
}
