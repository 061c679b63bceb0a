/*
 * Runs every queued task on one background STA thread that drains a blocking queue in order, so
 * tasks execute one at a time on that thread. Inline execution is allowed only when the caller is
 * already on that thread. Dispose stops new additions, waits for the thread to finish the queued
 * work, then releases the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Maps.Common.Utils
{
    public sealed class StaDedicatedThreadTaskScheduler : TaskScheduler, IDisposable
    {
        private BlockingCollection<Task> tasks = new BlockingCollection<Task>();

        private readonly Thread thread;

        public StaDedicatedThreadTaskScheduler()
        {
            thread = new Thread(() =>
            {
                foreach (Task t in tasks.GetConsumingEnumerable())
                {
                    TryExecuteTask(t);
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        protected override void QueueTask(Task task)
        {
            tasks.Add(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return tasks.ToArray();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing on any other thread keeps every task on the STA thread.
            return Thread.CurrentThread == thread && TryExecuteTask(task);
        }

        public override int MaximumConcurrencyLevel
        {
            get { return 1; }
        }

        public void Dispose()
        {
            // The null check makes a second Dispose call do nothing.
            if (null != tasks)
            {
                tasks.CompleteAdding();
                thread.Join();
                tasks.Dispose();
                tasks = null;
            }
        }
    }
}
