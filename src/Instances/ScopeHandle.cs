using System;
using System.Threading;

namespace Instances
{
    /// <summary>
    /// Holds the native driver for one call: a process-wide lock is taken when the handle is made
    /// and released on Dispose, so that driver calls from several threads do not interleave.
    /// </summary>
    internal sealed class ScopeHandle : IDisposable
    {
        private static readonly object driverLock = new object();

        public ScopeHandle()
        {
            Monitor.Enter(driverLock);
        }

        public void Dispose()
        {
            Monitor.Exit(driverLock);
        }
    }
}
