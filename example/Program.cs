/*
 * Subscribes console printers to the three static Logger events, runs a sample sequence of line,
 * percentage, animation and completion reports, then unsubscribes. The handlers must be attached
 * before the reports, because only handlers present at the time of a call receive that event.
 */
using System;
using System.Threading;
using RalmeZa.GlobalLogger;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            EventHandler<ProgressChangedArgs> onLine = (sender, e) => Console.WriteLine("line: " + e.Status);
            EventHandler<PercentageProgressArgs> onProgress = (sender, e) => Console.WriteLine("progress: " + e.Percentage + "% " + e.Status);
            EventHandler<ProgressCompleteArgs> onCompleted = (sender, e) => Console.WriteLine("completed: " + e.Result + (e.Cancelled ? " (cancelled)" : ""));

            Logger.LineWritten += onLine;
            Logger.ProgressChanged += onProgress;
            Logger.Completed += onCompleted;

            Logger.WriteLine("Starting the copy");
            Logger.WriteLine("Reading the file list");
            Logger.ReportPercentage(10, "Listed the files");
            Logger.ReportPercentage(1, 3, "Copied 1 of 3 files");
            // The tests expect the steps to run from the first bound up to, but not including, the
            // second, so this prints 34 through 37.
            Logger.WaitAndAnimate(34, 38, "Copying", CancellationToken.None);
            // The token is created already cancelled, and the tests expect that to suppress the
            // event.
            Logger.WriteLine("This line is never shown", new CancellationToken(true));
            Logger.ReportComplete("Copy finished", false);

            // The events are static and keep their handlers for the life of the process, so each
            // one is removed again here.
            Logger.LineWritten -= onLine;
            Logger.ProgressChanged -= onProgress;
            Logger.Completed -= onCompleted;
        }
    }
}
