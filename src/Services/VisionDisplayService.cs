/*
 * Holds the most recent vision display frame and tells subscribers when a new one is published.
 * PublishAsync swaps the frame under a lock and then raises FramePublished outside it, so handlers
 * run synchronously on the publisher's thread before the completed task returns. Cancellation is
 * checked only before the frame is stored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Services;

[Singleton]
public sealed class VisionDisplayService
{
    private readonly object _syncRoot = new();
    private VisionDisplayFrame? _currentFrame;

    public event EventHandler<VisionDisplayFrame>? FramePublished;

    public VisionDisplayFrame? CurrentFrame
    {
        get
        {
            lock (_syncRoot)
            {
                return _currentFrame;
            }
        }
    }

    public Task PublishAsync(VisionDisplayFrame frame, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ct.ThrowIfCancellationRequested();

        lock (_syncRoot)
        {
            _currentFrame = frame;
        }

        FramePublished?.Invoke(this, frame);
        return Task.CompletedTask;
    }
}
