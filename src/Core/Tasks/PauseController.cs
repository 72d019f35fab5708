/*
 * A pause gate built on an event that is set while a job may run and reset while it is paused.
 * Workers wait on it, and the manager opens it to resume, cancel or delete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeRo.Core.Tasks
{
    public sealed class PauseController : IDisposable
    {
        private readonly ManualResetEventSlim _pauseEvent =
            new(initialState: true);

        private bool _disposed;

        public bool IsPaused => !_pauseEvent.IsSet;

        public void Pause()
        {
            ThrowIfDisposed();
            _pauseEvent.Reset();
        }

        public void Resume()
        {
            ThrowIfDisposed();
            _pauseEvent.Set();
        }

        public void WaitIfPaused(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            // Blocks the calling thread until the gate opens. Cancelling the token makes the wait
            // throw OperationCanceledException.
            _pauseEvent.Wait(cancellationToken);
        }

        public async Task WaitIfPausedAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            // When the gate is open, the method returns at once without switching threads.
            if (!IsPaused)
            {
                return;
            }

            // Otherwise the blocking wait runs on a pool thread. An already cancelled token
            // cancels the task before it starts, which also surfaces as
            // OperationCanceledException.
            await Task.Run(() =>
            {
                _pauseEvent.Wait(cancellationToken);
            }, cancellationToken);
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            await WaitIfPausedAsync(cancellationToken);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PauseController));
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // After disposal, Pause and Resume throw ObjectDisposedException, so the manager wraps
            // its calls to them in try blocks.
            _disposed = true;
            _pauseEvent.Dispose();
        }
    }
}
