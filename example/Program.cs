/*
 * Runs a word-printing delegate over the command-line arguments through Parallel<string>.ForEach
 * with the shared thread setting at three. The delegate fills its ref context slot with a
 * WordContext on a thread's first word, so each thread counts its own words in one object. An
 * empty word throws, and the catch prints the ParallelException message followed by each gathered
 * failure.
 */
using System;
using System.Threading;
using BelneLia.Common.Library;

namespace Example
{
    /// <summary>
    /// Prints each word given on the command line with its length, three threads at a time.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Context of one thread: counts its words and says when it is disposed.
        /// </summary>
        private class WordContext : IDisposable
        {
            /// <summary>
            /// Initialized when the object is built, so it records the thread whose first word
            /// created this context.
            /// </summary>
            private int _thread = Thread.CurrentThread.ManagedThreadId;
            private int _words = 0;

            public int Words
            {
                get { return _words; }
                set { _words = value; }
            }

            public void Dispose()
            {
                Console.WriteLine("context of thread {0} disposed after {1} word(s)", _thread, _words);
            }
        }

        static void Main(string[] args)
        {
            // The setting is static and shared; the tests show that one or fewer threads runs
            // everything inline on the caller.
            Parallel.DefaultThreads = 3;
            try
            {
                Parallel<string>.ForEach(args, delegate(ref object context, string word)
                {
                    // The slot is null on a thread's first word; later words on that thread see
                    // the same object.
                    if (context == null)
                    {
                        context = new WordContext();
                    }
                    if (word.Length == 0)
                    {
                        // The tests expect that with more than one thread such failures are
                        // gathered and thrown together only after every word has run.
                        throw new ArgumentException("an empty word is a mistake");
                    }
                    ((WordContext)context).Words++;
                    Console.WriteLine("{0}: {1} letters, thread {2}", word, word.Length, Thread.CurrentThread.ManagedThreadId);
                });
            }
            catch (ParallelException exception)
            {
                Console.WriteLine(exception.Message);
                // One entry per failing word, e.g. two empty arguments give two "failed:" lines.
                foreach (Exception failure in exception.Exceptions)
                {
                    Console.WriteLine("failed: " + failure.Message);
                }
            }
        }
    }
}
