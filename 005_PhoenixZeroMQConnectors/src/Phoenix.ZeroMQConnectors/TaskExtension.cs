/*
 * Attaches an optional fault handler to a task and returns a task that completes whether or not
 * the original task faulted. A fire-and-forget task therefore never leaves an unobserved exception
 * behind.
 */
using System;
using System.Threading.Tasks;

namespace Phoenix.ZeroMQConnectors
{
    internal static class TaskExtension
    {
        public static Task HandleFault(this Task task, Action<Exception> action)
        {
            // The OnlyOnFaulted continuation is canceled when the task does not fault. The
            // trailing empty continuation runs in every case, so the returned task always
            // completes normally.
            return task.ContinueWith(t =>
            {
                if (action != null)
                {
                    action(t.Exception);
                }
                else
                {
                    // Reading Exception marks the fault as observed, even though nothing handles
                    // it.
                    t.Exception.ToString();
                }
            }, TaskContinuationOptions.OnlyOnFaulted).ContinueWith(_ => { });
        }

        public static Task HandleFault(this Task task)
        {
            return HandleFault(task, null);
        }
    }
}
