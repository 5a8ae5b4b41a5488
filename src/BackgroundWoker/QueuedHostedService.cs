/*
 * A hosted background service that drains the work queue for the lifetime of the host. It waits
 * for the next delegate, runs it with the host's stopping token and awaits it before taking the
 * next one, so items run one at a time in the order dequeued. An exception thrown by an item is
 * logged and the loop carries on with the next item.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GALREVAN.APIGateway.Admin.BackgroundWoker
{
    public class QueuedHostedService : BackgroundService
    {
        private readonly ILogger _logger;

        public QueuedHostedService(IBackgroundTaskQueue taskQueue,
            ILoggerFactory loggerFactory)
        {
            TaskQueue = taskQueue;
            _logger = loggerFactory.CreateLogger<QueuedHostedService>();
        }

        /// <summary>
        /// The queue is injected through the constructor and is shared with whoever enqueues work,
        /// so producers and this consumer must resolve the same instance.
        /// </summary>
        public IBackgroundTaskQueue TaskQueue { get; }

        protected override async Task ExecuteAsync(
            CancellationToken cancellationToken)
        {
            _logger.LogInformation(
                $"Queued Hosted Service is starting.");

            // The loop condition is checked between items, so a cancelled token stops the loop
            // once the current item has finished.
            while (!cancellationToken.IsCancellationRequested)
            {
                var workItem = await TaskQueue.DequeueAsync(cancellationToken);

                try
                {
                    // The item receives the same stopping token, so a long-running item can stop
                    // when the host shuts down.
                    await workItem(cancellationToken);
                }
                catch (Exception ex)
                {
                    // Catching here keeps one failing item from ending the loop and with it all
                    // later work.
                    _logger.LogError(ex,
                       "Error occurred executing {WorkItem}.", nameof(workItem));
                }
            }

            _logger.LogInformation(
                $"Queued Hosted Service is stopping.");
        }
    }
}
