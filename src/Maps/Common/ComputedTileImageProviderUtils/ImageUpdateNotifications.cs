namespace Maps.Common.ComputedTileImageProviderUtils;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Maps.Common.Extensions;

/// <summary>
/// A helper class to manage periodic tile/image update notifications.
/// </summary>
public class ImageUpdateNotifications
{
    /// <summary>
    /// A callback for registering for update notifications. 
    /// </summary>
    /// <param name="image">The image that is defined on the level, column, and row given.</param>
    /// <param name="level">The level associated with the tile.</param>
    /// <param name="column">The column associated with the tile.</param>
    /// <param name="row">The row associated with the tile.</param>
    public delegate void OnQueuedImageLoaded(Image image, int level, int column, int row);

    /// <summary>
    /// The <see cref="OnQueuedImageLoaded"/> callback.
    /// </summary>
    private readonly OnQueuedImageLoaded queuedImageLoadedCallback;

    /// <summary>
    /// The rate which the notification should occur.
    /// </summary>
    private readonly TimeSpan maximumNotificationDelayTime;

    /// <summary>
    /// The queue of notifications. They should be removed as soon as notifications are sent.
    /// </summary>
    private readonly IList<ITileRenderRequest> notificationQueue = new List<ITileRenderRequest>();

    /// <summary>
    /// The timer used to schedule updates
    /// </summary>
    private readonly Stopwatch notificationDelayTimer = new Stopwatch();

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageUpdateNotifications"/> class.
    /// </summary>
    /// <param name="queuedImageLoadedCallback">The callback to be notified with updates.</param>
    /// <param name="maximumNotificationDelayTime">The maximum delay time that can pass before an update notification is sent.</param>
    public ImageUpdateNotifications(OnQueuedImageLoaded queuedImageLoadedCallback, TimeSpan maximumNotificationDelayTime)
    {
        // The callback is stored without a null check, so a null callback would fail on the first
        // Flush that has current requests.
        this.queuedImageLoadedCallback = queuedImageLoadedCallback;
        this.maximumNotificationDelayTime = maximumNotificationDelayTime;
    }

    /// <summary>
    /// Restart the timer if the queue is empty.
    /// </summary>
    public void BeginRequestTimer()
    {
        // The timer is only restarted when the queue is empty. A batch that is already pending
        // keeps its original start time, so the delay is measured from the oldest queued request.
        if (!this.notificationQueue.Any())
        {
            this.notificationDelayTimer.Restart();
        }
    }

    /// <summary>
    /// Add a <see cref="ITileRenderRequest">notification request</see> to the queue. Checks if the queue should be flushed.
    /// </summary>
    /// <param name="request">The request to add to the queue.</param>
    public void Add(ITileRenderRequest request)
    {
        // Add the request to the queue.
        this.notificationQueue.Add(request);

        // Flushing happens only when Add is called, so a request added before the delay elapses
        // waits for the next Add or an explicit Flush. The timer is never restarted here, so after
        // the first overrun every later Add flushes until BeginRequestTimer restarts the timer.
        if (this.notificationDelayTimer.Elapsed > this.maximumNotificationDelayTime)
        {
            // If we have gone beyond the maximum time flush the queue.
            this.Flush();
        }
    }

    /// <summary>
    /// Send notifications to tiles available and clear the queue.
    /// </summary>
    public void Flush()
    {
        // If it's ok still to send the notification, send it and remove all instances from queue.
        foreach (var imageToFormat in this.notificationQueue
                     .Where(r => r.StillCurrent)
                     .Select(request => new { request.Level, request.Column, request.Row })
                     .Distinct())
        {
            // Requests that are no longer current are dropped. Repeats of the same level, column
            // and row send only one notification, and the image argument is always null, leaving
            // the receiver to fetch the tile itself.
            this.queuedImageLoadedCallback.Invoke(
                null,
                imageToFormat.Level,
                imageToFormat.Column,
                imageToFormat.Row);
        }

        // The whole queue is cleared, including requests that were not current, so they are never
        // retried.
        this.notificationQueue.Clear();
    }
}
