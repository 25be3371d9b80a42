/*
 * Broadcasts progress from long-running work to whatever subscribers have attached. Static methods
 * wrap a message, a percentage or a completion flag in an EventArgs object, then invoke one of
 * three static events synchronously on the caller's thread with a null sender. The events use
 * custom accessors that swap the backing delegate field in a compare-and-exchange loop, so threads
 * can subscribe without a lock. Each raising method reads the field once into a local, so a
 * concurrent unsubscribe cannot clear it between the null check and the call. Overloads taking a
 * CancellationToken drop the notification once cancellation is requested.
 */
using System;
using System.Threading;

namespace RalmeZa.GlobalLogger
{
    /// <summary>
    /// All state lives in the three delegate fields below, so with no subscriber every report does
    /// nothing. An exception thrown by a handler propagates to the caller of the report method.
    /// </summary>
    public static class Logger
    {
        public static void WriteLine(string message)
        {
            EventHandler<ProgressChangedArgs> handler = m_lineWrittenEvent;
            ProgressChangedArgs args = new ProgressChangedArgs(message);

            if (handler != null)
                handler(null, args);
        }

        public static void WriteLine(string message, CancellationToken cancelToken)
        {
            EventHandler<ProgressChangedArgs> handler = m_lineWrittenEvent;
            // Cancellation is tested only before the invocation, so a request that arrives while
            // handlers run does not stop them.
            if (!cancelToken.IsCancellationRequested && handler != null)
                handler(null, new ProgressChangedArgs(message));
        }

        public static void ReportComplete(string Message, bool Cancelled)
        {
            // Completion is raised whatever the Cancelled value is, so subscribers read that flag
            // to tell the outcomes apart.
            EventHandler<ProgressCompleteArgs> progressComplete = m_completedEvent;

            ProgressCompleteArgs args = new ProgressCompleteArgs(Message, Cancelled);

            if (progressComplete != null)
                progressComplete(null, args);
        }

        public static void ReportPercentage(int percentage, string status)
        {
            EventHandler<PercentageProgressArgs> handler = m_progressChangedEvent;
            PercentageProgressArgs args = new PercentageProgressArgs(percentage, status);

            if (handler != null)
                handler(null, args);
        }

        public static void ReportPercentage(int percentage, string status, CancellationToken cancelToken)
        {
            // Returning before the args are built means a cancelled report allocates nothing.
            if (cancelToken.IsCancellationRequested)
                return;

            EventHandler<PercentageProgressArgs> handler = m_progressChangedEvent;
            PercentageProgressArgs args = new PercentageProgressArgs(percentage, status);

            if (handler != null)
                handler(null, args);
        }

        /// <summary>
        /// The percentage is computed here but not validated, so it can fall below 0 or above 100
        /// when top exceeds bottom or the signs differ.
        /// </summary>
        public static void ReportPercentage(int top, int bottom, string status)
        {
            EventHandler<PercentageProgressArgs> handler = m_progressChangedEvent;

            // Convert.ToInt32 rounds half to even: 1/3 is 33.33 and gives 33, 2/3 is 66.67 and
            // gives 67, and 1/8 is 12.5 and gives 12. A zero bottom yields infinity or NaN, which
            // Convert.ToInt32 rejects with an OverflowException, so callers must pass a nonzero
            // bottom.
            int returnPercent = Convert.ToInt32(((double)top / bottom) * 100);

            PercentageProgressArgs args = new PercentageProgressArgs(returnPercent, status);

            if (handler != null)
                handler(null, args);
        }

        public static void ReportPercentage(int top, int bottom, string status, CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
                return;

            EventHandler<PercentageProgressArgs> handler = m_progressChangedEvent;

            // Uses the same rounding and needs the same nonzero bottom as the overload without a
            // token.
            int returnPercent = Convert.ToInt32(((double)top / bottom) * 100);

            PercentageProgressArgs args = new PercentageProgressArgs(returnPercent, status);

            if (handler != null)
                handler(null, args);
        }

        /// <summary>
        /// Blocks the calling thread and reports each integer from from up to but not including to,
        /// one every 250 ms. From 0 to 4 reports 0, 1, 2 and 3 over about a second, and from &gt;=
        /// to reports nothing.
        /// </summary>
        public static void WaitAndAnimate(int from, int to, string statusText, CancellationToken cancelToken)
        {
            for (int i = from; i < to; i++)
            {
                // Cancellation is checked before each step, so the loop stops within one sleep of
                // the request and never reports after it.
                if (cancelToken.IsCancellationRequested)
                    return;

                ReportPercentage(i, statusText);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Backing delegate for LineWritten, where null means no subscribers. The accessors below
        /// only ever replace it whole, through a compare-and-exchange.
        /// </summary>
        private static EventHandler<ProgressChangedArgs> m_lineWrittenEvent;

        public static event EventHandler<ProgressChangedArgs> LineWritten
        {
            add
            {
                // Optimistic loop: combine onto the value last read, then install the result only
                // if the field still holds that value. CompareExchange returns the current field,
                // and if another thread changed it meanwhile the loop retries with that newer
                // value, so no concurrent subscription is lost.
                EventHandler<ProgressChangedArgs> handle = m_lineWrittenEvent;
                EventHandler<ProgressChangedArgs> assumed;

                do
                {
                    assumed = handle;
                    // Delegate.Combine with a null list yields value itself, so the first
                    // subscriber needs no special case. Subscribing the same handler twice makes
                    // it run twice.
                    EventHandler<ProgressChangedArgs> newHandle = (EventHandler<ProgressChangedArgs>)Delegate.Combine(assumed, value);
                    handle = Interlocked.CompareExchange(ref m_lineWrittenEvent, newHandle, assumed);
                }
                while (handle != assumed);
            }
            remove
            {
                EventHandler<ProgressChangedArgs> handler = m_lineWrittenEvent;
                EventHandler<ProgressChangedArgs> assumed;

                do
                {
                    assumed = handler;
                    // Delegate.Remove drops the last occurrence of value and returns null once
                    // nothing remains. Removing a handler that is not subscribed leaves the list
                    // unchanged.
                    EventHandler<ProgressChangedArgs> removeHandle = (EventHandler<ProgressChangedArgs>)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange(ref m_lineWrittenEvent, removeHandle, assumed);
                }
                while (handler != assumed);
            }
        }

        private static EventHandler<ProgressCompleteArgs> m_completedEvent;

        /// <summary>
        /// Uses the same lock-free add and remove pattern as LineWritten, over m_completedEvent.
        /// </summary>
        public static event EventHandler<ProgressCompleteArgs> Completed
        {
            add
            {
                EventHandler<ProgressCompleteArgs> handle = m_completedEvent;
                EventHandler<ProgressCompleteArgs> assumed;

                do
                {
                    assumed = handle;
                    EventHandler<ProgressCompleteArgs> newHandle = (EventHandler<ProgressCompleteArgs>)Delegate.Combine(assumed, value);
                    handle = Interlocked.CompareExchange(ref m_completedEvent, newHandle, assumed);
                }
                while (handle != assumed);
            }
            remove
            {
                EventHandler<ProgressCompleteArgs> handler = m_completedEvent;
                EventHandler<ProgressCompleteArgs> assumed;

                do
                {
                    assumed = handler;
                    EventHandler<ProgressCompleteArgs> removeHandle = (EventHandler<ProgressCompleteArgs>)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange(ref m_completedEvent, removeHandle, assumed);
                }
                while (handler != assumed);
            }
        }

        private static EventHandler<PercentageProgressArgs> m_progressChangedEvent;

        /// <summary>
        /// Uses the same lock-free add and remove pattern as LineWritten, over
        /// m_progressChangedEvent.
        /// </summary>
        public static event EventHandler<PercentageProgressArgs> ProgressChanged
        {
            add
            {
                EventHandler<PercentageProgressArgs> handle = m_progressChangedEvent;
                EventHandler<PercentageProgressArgs> assumed;

                do
                {
                    assumed = handle;
                    EventHandler<PercentageProgressArgs> newHandle = (EventHandler<PercentageProgressArgs>)Delegate.Combine(assumed, value);
                    handle = Interlocked.CompareExchange(ref m_progressChangedEvent, newHandle, assumed);
                }
                while (handle != assumed);
            }
            remove
            {
                EventHandler<PercentageProgressArgs> handler = m_progressChangedEvent;
                EventHandler<PercentageProgressArgs> assumed;

                do
                {
                    assumed = handler;
                    EventHandler<PercentageProgressArgs> removeHandle = (EventHandler<PercentageProgressArgs>)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange(ref m_progressChangedEvent, removeHandle, assumed);
                }
                while (handler != assumed);
            }
        }
    }

    /// <summary>
    /// Logger fills only Status, so JobId stays null on lines it raises.
    /// </summary>
    public class ProgressChangedArgs : EventArgs
    {
        public string Status { get; set; }
        public string JobId { get; set; }

        public ProgressChangedArgs(string status)
        {
            Status = status;
        }

        public ProgressChangedArgs(string status, string jobId)
        {
            Status = status;
            JobId = jobId;
        }
    }

    /// <summary>
    /// Logger.ReportComplete uses a two-argument constructor, so JobId is left null on events it
    /// raises.
    /// </summary>
    public class ProgressCompleteArgs : EventArgs
    {
        public object Result { get; set; }

        public bool Cancelled { get; set; }

        public string Message { get; set; }

        public string JobId { get; set; }

        public ProgressCompleteArgs(object result, bool cancelled)
        {
            Result = result;
            Cancelled = cancelled;
        }

        /// <summary>
        /// Leaves every property at its default, null or false, for callers that set them with an
        /// initializer.
        /// </summary>
        public ProgressCompleteArgs()
        {
        }

        public ProgressCompleteArgs(string Message, bool cancelled, string jobId)
        {
            this.Message = Message;
            Cancelled = cancelled;
            JobId = jobId;
        }
    }

    /// <summary>
    /// Percentage is not range-checked and holds whatever value the reporter computed.
    /// </summary>
    public class PercentageProgressArgs : EventArgs
    {
        public int Percentage { get; set; }
        public string Status { get; set; }
        public string JobId { get; set; }

        public PercentageProgressArgs(int percentage, string status)
        {
            Percentage = percentage;
            Status = status;
        }

        public PercentageProgressArgs(int percentage, string status, string jobId)
        {
            Percentage = percentage;
            Status = status;
            JobId = jobId;
        }

        public PercentageProgressArgs()
        {
        }
    }
}
