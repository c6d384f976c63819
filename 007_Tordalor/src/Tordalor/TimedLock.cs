using System;
using System.Threading;

namespace Tordalor
{
    /// <summary>
    /// A lock with a timeout, for <c>using (TimedLock.Lock(obj, timeout))</c>: Lock waits up to
    /// the timeout for the monitor of obj and throws LockTimeoutException when it can't get it;
    /// Dispose releases it.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        private readonly object _target;

        private TimedLock(object target)
        {
            _target = target;
        }

        public static TimedLock Lock(object target, TimeSpan timeout)
        {
            if (!Monitor.TryEnter(target, timeout))
            {
                throw new LockTimeoutException(timeout);
            }
            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(_target);
        }
    }

    public class LockTimeoutException : Exception
    {
        public LockTimeoutException(TimeSpan timeout)
            : base(string.Format("Timeout waiting for lock after {0}", timeout))
        {
        }
    }
}
