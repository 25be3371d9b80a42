/*
 * Checks the static Logger's events by attaching a recording handler, calling a reporting method
 * and comparing the arguments that arrived, in order. Collect wraps the reports in try/finally, so
 * the handler is removed even when a report throws and the next test starts with no leftover
 * handler. The last test adds and removes fifty handlers per event from parallel threads. It
 * expects exactly fifty calls per event: one round while all handlers are attached and none after
 * they are removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RalmeZa.GlobalLogger.Tests
{
    // The events are static and shared, so every test stays in this one class and removes each
    // handler it adds.
    public class LoggerTests
    {
        /// <summary>
        /// A token constructed in the cancelled state; each test passes it to show that a cancelled
        /// report raises nothing.
        /// </summary>
        private static readonly CancellationToken Cancelled = new CancellationToken(true);

        [Fact]
        public void WriteLineRaisesLineWrittenUnlessCancelled()
        {
            List<ProgressChangedArgs> received = Collect<ProgressChangedArgs>(h => Logger.LineWritten += h, h => Logger.LineWritten -= h, () =>
            {
                Logger.WriteLine("first");
                Logger.WriteLine("second", CancellationToken.None);
                Logger.WriteLine("silenced", Cancelled);
            });

            // Only the two uncancelled calls should arrive, in the order they were made.
            Assert.Equal(new[] { "first", "second" }, received.ConvertAll(e => e.Status));
        }

        [Fact]
        public void ReportCompleteRaisesCompletedWithMessageAndFlag()
        {
            List<ProgressCompleteArgs> received = Collect<ProgressCompleteArgs>(h => Logger.Completed += h, h => Logger.Completed -= h, () =>
            {
                Logger.ReportComplete("done", false);
                Logger.ReportComplete("stopped", true);
            });

            // The flag is checked per call, so a true flag on one report must not carry over to
            // the next.
            Assert.Equal(2, received.Count);
            Assert.Equal("done", received[0].Result);
            Assert.False(received[0].Cancelled);
            Assert.Equal("stopped", received[1].Result);
            Assert.True(received[1].Cancelled);
        }

        [Fact]
        public void ReportPercentageRaisesProgressChangedUnlessCancelled()
        {
            List<PercentageProgressArgs> received = Collect(() =>
            {
                Logger.ReportPercentage(40, "copying");
                Logger.ReportPercentage(60, "copying", CancellationToken.None);
                Logger.ReportPercentage(80, "silenced", Cancelled);
            });

            // Both the single-argument and the explicit-token overloads should report, and the
            // cancelled 80 should not.
            Assert.Equal(new[] { 40, 60 }, received.ConvertAll(e => e.Percentage));
            Assert.All(received, e => Assert.Equal("copying", e.Status));
        }

        [Fact]
        public void ReportPercentageOfPartAndWholeRoundsHalvesToEven()
        {
            List<PercentageProgressArgs> received = Collect(() =>
            {
                // 1 of 3 is 33.33…, which becomes 33.
                Logger.ReportPercentage(1, 3, "part");
                // 1 of 8 is 12.5, which rounds to the even 12; 3 of 8 is 37.5, which rounds to the
                // even 38.
                Logger.ReportPercentage(1, 8, "part");
                Logger.ReportPercentage(3, 8, "part", CancellationToken.None);
                Logger.ReportPercentage(1, 2, "silenced", Cancelled);
            });

            Assert.Equal(new[] { 33, 12, 38 }, received.ConvertAll(e => e.Percentage));
            Assert.All(received, e => Assert.Equal("part", e.Status));
            // A whole of zero is expected to throw. This call sits outside Collect, so no handler
            // is attached.
            Assert.Throws<OverflowException>(() => Logger.ReportPercentage(1, 0, "none"));
        }

        [Fact]
        public void WaitAndAnimateStepsUpToButNotIncludingTo()
        {
            List<PercentageProgressArgs> received = Collect(() =>
            {
                // The upper bound is exclusive, so 0 to 3 yields 0, 1 and 2, and equal bounds such
                // as 5 to 5 yield nothing.
                Logger.WaitAndAnimate(0, 3, "loading", CancellationToken.None);
                Logger.WaitAndAnimate(5, 5, "empty", CancellationToken.None);
                Logger.WaitAndAnimate(0, 3, "silenced", Cancelled);
            });

            Assert.Equal(new[] { 0, 1, 2 }, received.ConvertAll(e => e.Percentage));
            Assert.All(received, e => Assert.Equal("loading", e.Status));
        }

        [Fact]
        public void HandlersAddedAndRemovedFromManyThreadsAreAllKept()
        {
            int lines = 0, percentages = 0, completions = 0;
            EventHandler<ProgressChangedArgs>[] lineHandlers = new EventHandler<ProgressChangedArgs>[50];
            EventHandler<PercentageProgressArgs>[] percentageHandlers = new EventHandler<PercentageProgressArgs>[50];
            EventHandler<ProgressCompleteArgs>[] completionHandlers = new EventHandler<ProgressCompleteArgs>[50];
            // Each delegate is stored so that the same instance can be removed later; removing a
            // newly created lambda would not match the one that was added.
            for (int i = 0; i < 50; i++)
            {
                lineHandlers[i] = (sender, e) => Interlocked.Increment(ref lines);
                percentageHandlers[i] = (sender, e) => Interlocked.Increment(ref percentages);
                completionHandlers[i] = (sender, e) => Interlocked.Increment(ref completions);
            }

            // Adds run concurrently on the shared events; any subscription lost to a race would
            // leave a count below 50.
            Parallel.For(0, 50, i =>
            {
                Logger.LineWritten += lineHandlers[i];
                Logger.ProgressChanged += percentageHandlers[i];
                Logger.Completed += completionHandlers[i];
            });
            // Every attached handler fires once per event, bringing each counter to 50.
            RaiseEach();
            Parallel.For(0, 50, i =>
            {
                Logger.LineWritten -= lineHandlers[i];
                Logger.ProgressChanged -= percentageHandlers[i];
                Logger.Completed -= completionHandlers[i];
            });
            // After all removals, this second round must add nothing, so the totals stay at 50.
            RaiseEach();

            Assert.Equal(new[] { 50, 50, 50 }, new[] { lines, percentages, completions });
        }

        private static void RaiseEach()
        {
            Logger.WriteLine("line");
            Logger.ReportPercentage(50, "half");
            Logger.ReportComplete("done", false);
        }

        private static List<PercentageProgressArgs> Collect(Action report)
        {
            return Collect<PercentageProgressArgs>(h => Logger.ProgressChanged += h, h => Logger.ProgressChanged -= h, report);
        }

        // This subscribes one handler that records every argument, runs the reports and removes it.
        private static List<T> Collect<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, Action report)
        {
            List<T> received = new List<T>();
            // The handler captures the list, so the arguments of every raise during the report are
            // added to it.
            EventHandler<T> handler = (sender, e) => received.Add(e);
            add(handler);
            try
            {
                report();
            }
            finally
            {
                // This runs even if the report throws, so the static event never keeps this
                // handler into another test.
                remove(handler);
            }

            return received;
        }
    }
}
