/*
 * Hands out a cancellation token that Detach cancels and Attach replaces with a fresh source;
 * Dispose cancels it permanently.
 */
using System;
using System.Threading;

namespace Dallenex.Windows.Services;

public sealed class SessionLifetime : IDisposable
{
    CancellationTokenSource _cancel = new();
    bool _disposed;

    public CancellationToken Token => _cancel.Token;
    public bool IsAlive => !_disposed && !_cancel.IsCancellationRequested;

    public void Detach() => _cancel.Cancel();

    public bool Attach()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_cancel.IsCancellationRequested) return false;
        // Only a cancelled source is replaced; callers must re-read Token after Attach returns
        // true.
        _cancel.Dispose();
        _cancel = new CancellationTokenSource();
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancel.Cancel();
        _cancel.Dispose();
    }
}
