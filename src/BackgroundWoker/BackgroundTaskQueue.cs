/*
 * A thread-safe in-memory queue of asynchronous work items: producers add delegates and a consumer
 * awaits them. A semaphore's count tracks how many items are waiting, so a consumer waits without
 * polling until something has been queued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GALREVAN.APIGateway.Admin.BackgroundWoker
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly ConcurrentQueue<Func<CancellationToken, Task>> _workItems =
            new ConcurrentQueue<Func<CancellationToken, Task>>();
        /// <summary>
        /// Starts at zero, and each Release matches one enqueued item, so its count equals the
        /// number of items ready to dequeue.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);

        public void QueueBackgroundWorkItem(
            Func<CancellationToken, Task> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            _workItems.Enqueue(workItem);
            // Released after Enqueue, so a woken waiter's TryDequeue finds the item already in the
            // queue.
            _signal.Release();
        }

        public async Task<Func<CancellationToken, Task>> DequeueAsync(
            CancellationToken cancellationToken)
        {
            // Completes only once a queued item is counted; if the token is cancelled first,
            // SemaphoreSlim throws OperationCanceledException and nothing is dequeued.
            await _signal.WaitAsync(cancellationToken);
            _workItems.TryDequeue(out var workItem);

            return workItem;
        }
    }
}
