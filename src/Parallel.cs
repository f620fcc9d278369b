using System;
using System.Collections.Generic;
using System.Threading;

namespace BelneLia.Common.Library
{
    /// <summary>
    /// Delegate called for each item; the context is the calling thread's own and starts as null.
    /// </summary>
    /// <typeparam name="Item">Objects in the enumeration passed into the function.</typeparam>
    /// <param name="context">Thread's context, created by the action when null and disposed when the thread ends.</param>
    /// <param name="item">Item to process.</param>
    public delegate void ParallelAction<Item>(ref object context, Item item);

    /// <summary>
    /// Settings shared by every parallel run.
    /// </summary>
    public static class Parallel
    {
        private static int _defaultThreads = 0;

        /// <summary>
        /// Number of threads for the runs that follow: 0 for the processor count, negative for the
        /// processor count plus this number; 1 or fewer runs the items on the calling thread.
        /// </summary>
        public static int DefaultThreads
        {
            get { return _defaultThreads; }
            set { _defaultThreads = value; }
        }
    }

    /// <summary>
    /// Exception thrown once a parallel run has ended, holding the exceptions of the items that failed.
    /// </summary>
    public class ParallelException : Exception
    {
        private List<Exception> _exceptions;

        public ParallelException(List<Exception> exceptions)
            : base(exceptions.Count + " item(s) failed in the parallel run.")
        {
            _exceptions = exceptions;
        }

        /// <summary>
        /// Exceptions thrown by the items that failed.
        /// </summary>
        public List<Exception> Exceptions
        {
            get { return _exceptions; }
        }
    }

    /// <summary>
    /// Class that will convert iterated for loops into running operations on multi-threads.
    /// </summary>
    /// <typeparam name="Item">Objects in the enumeration passed into the function.</typeparam>
    public class Parallel<Item>:IDisposable
    {
        private IEnumerator<Item> _items;
        private ParallelAction<Item> _action;
        private List<Exception> _exceptions;
        private Object _sync = new object();
        private int _threads = Parallel.DefaultThreads;
        private bool _disposed = false;

        private Parallel(IEnumerable<Item> list, ParallelAction<Item> action)
        {
            _items = list.GetEnumerator();
            _action = action;
        }

        private Parallel(IEnumerator<Item> list, ParallelAction<Item> action)
        {
            _items = list;
            _action = action;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Get rid of the managed resources
                    if (_items != null)
                    {
                        _items.Dispose();
                    }
                }
                _disposed = true;
            }
        }

        ~Parallel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Define the number of threads used to process the enumeration.
        /// </summary>
        private int Threads
        {
            get { return _threads; }
            set { _threads = value; }
        }

        /// <summary>
        /// Allow user to step through list in a parallel fashion for a task
        /// </summary>
        /// <param name="list">List to step through.</param>
        /// <param name="action">Delegate to call to process a thread/list item.</param>
        public static void ForEach(IEnumerable<Item> list, ParallelAction<Item> action)
        {
            using (IEnumerator<Item> iter = list.GetEnumerator())
            {
                ForEach(iter, action);
            }
        }

        /// <summary>
        /// Allow user to step through iterator in a parallel fashion for a task
        /// </summary>
        /// <param name="list">iterator to step through.</param>
        /// <param name="action">Delegate to call to process a thread/list item.</param>
        public static void ForEach(IEnumerator<Item> list, ParallelAction<Item> action)
        {
            // This instance takes ownership of the enumerator passed in and disposes it when done.
            using (Parallel<Item> forEach = new Parallel<Item>(list, action))
            {
                forEach.ForEach();
                if (forEach._exceptions != null)
                {
                    throw new ParallelException(forEach._exceptions);
                }
            }
        }
 
        private void ForEach()
        {
            int maxThreads;

            // If the number of threads is negative, then use processor count minus then number of threads
            // to deduce the number of threads allowed to be used.
            if (_threads < 0)
            {
                // For example, with 8 processors and a setting of -2, 6 threads are used.
                maxThreads = Environment.ProcessorCount + _threads;
            }
            else if (_threads > 0)
            {
                maxThreads = _threads;
            }
            else
            {
                // If the number of threads is zero, then use the the processor count of available threads.
                maxThreads = Environment.ProcessorCount;
            }

            // With one thread or fewer, items run on the calling thread. There, an action's
            // exception is not collected and propagates directly once the context is disposed.
            if (maxThreads <= 1)
            {
                Item nextItem;
                object context = null;
                try
                {
                    while (GetNextItem(out nextItem))
                    {
                        _action(ref context, nextItem);
                    }
                }
                finally
                {
                    // Free the context we used
                    if (context != null)
                    {
                        IDisposable disposable = context as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }
                return;
            }

            // Create the number of threads to execute the action delegates.
            List<Thread> threads = new List<Thread>();
            for (int count = 0; count < maxThreads; count++)
            {
                Thread thread = new Thread(DoForEach);
                thread.IsBackground = true;
                threads.Add(thread);
                thread.Start();
            }

            // Wait for all threads to finish.
            foreach (Thread thread in threads)
            {
                // Every thread must finish before returning, so the exception list is complete and
                // the enumerator is not disposed while workers still read it.
                thread.Join();
            }
        }

        private void DoForEach()
        {
            Item nextItem;
            // The context belongs to this thread and is passed by ref, so the action can create it
            // once and reuse it for later items. It is disposed when the thread ends.
            object context = null;
            try
            {
                while (GetNextItem(out nextItem))
                {
                    try
                    {
                        _action(ref context, nextItem);
                    }
                    catch (Exception exception)
                    {
                        lock (_sync)
                        {
                            // The list is created only on the first failure, so it stays null when
                            // every item succeeds. ForEach checks for null to decide whether to
                            // throw.
                            if (_exceptions == null)
                            {
                                _exceptions = new List<Exception>();
                            }
                            _exceptions.Add(exception);
                        }
                    }
                }
            }
            finally
            {
                // Free the context we used
                if (context != null)
                {
                    IDisposable disposable = context as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
        }

        private bool GetNextItem(out Item nextItem)
        {
            // All worker threads share one enumerator, so MoveNext and Current are read under the
            // same lock. This way no two threads get the same item.
            lock (_sync)
            {
                if (_items.MoveNext())
                {
                    nextItem = _items.Current;
                    return true;
                }
                else
                {
                    nextItem = default(Item);
                    return false;
                }
            }
        }
    }
}
