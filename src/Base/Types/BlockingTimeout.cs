/*
 * Blocking backoff wait. Each Timeout call sleeps for the current delay and then doubles the
 * delay, up to the maximum. A Cancel from another thread ends a pending wait early with
 * OperationCanceledException. A Cancel made before Timeout is called makes that call throw at
 * once. Reset sets the delay back to the 1000 default.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types
{
    class BlockingTimeout
    {
        private const int DefaultTimeout = 1000;
        private readonly int _maxTimeout;

        private CancellationTokenSource _timeoutCancellationTokenSource = new CancellationTokenSource();
        private int _currentTimeout = DefaultTimeout;

        public BlockingTimeout(int maxTimeout = 16000)
        {
            _maxTimeout = maxTimeout;
        }

        public void Cancel()
        {
            _timeoutCancellationTokenSource.Cancel();
        }

        public void Timeout()
        {
            Log.Debug("Starting timeout");
            if (_timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout)))
            {
                Log.Debug("Timeout was cancelled!");
                // A cancelled source stays signalled, so it is replaced to let the next Timeout
                // wait again; the current delay is left unchanged.
                _timeoutCancellationTokenSource = new CancellationTokenSource();

                throw new OperationCanceledException();
            }

            // With the default maximum of 16000, successive waits are 1000, 2000, 4000, 8000,
            // 16000, and then 16000 each time.
            _currentTimeout *= 2;
            if (_currentTimeout > _maxTimeout)
            {
                _currentTimeout = _maxTimeout;
            }

            Log.Debug($"Timeout increased to '{_currentTimeout}'");
        }

        public void Reset()
        {
            Log.Debug($"Timeout was reset to default value '{DefaultTimeout}'");
            _currentTimeout = DefaultTimeout;
        }
    }
}
