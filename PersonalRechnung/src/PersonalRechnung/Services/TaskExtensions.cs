/*
 * Lets a task run without being awaited. A continuation observes the task only when it faults, so
 * its exception is read instead of staying unobserved.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PersonalRechnung.Services
{
    /// <summary>
    /// Erweiterungsmethoden für <see cref="Task"/>.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Startet eine Task und ignoriert sie (Fire-and-Forget).
        /// </summary>
        public static void FireAndForget(this Task task,
            [CallerMemberName] string caller = "")
        {
            // NotOnRanToCompletion together with NotOnCanceled means the continuation runs only
            // for faulted tasks, inline on the completing thread.
            task.ContinueWith(static t =>
            {
                if (t.IsFaulted)
                {
                    // Reading Exception marks the fault as observed; the flattened result is
                    // discarded.
                    t.Exception?.Flatten();
                }
            }, TaskContinuationOptions.NotOnRanToCompletion
               | TaskContinuationOptions.NotOnCanceled
               | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
