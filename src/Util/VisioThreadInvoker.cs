using System;
using System.Threading;

namespace MellaLor.Util
{
    /// <summary>
    /// Runs Visio calls on the thread that called Initialize (the host's UI thread). A call made on
    /// that thread, or before Initialize, runs directly.
    /// </summary>
    public static class VisioThreadInvoker
    {
        private static SynchronizationContext _context;
        private static int _threadId;

        public static void Initialize()
        {
            _context = SynchronizationContext.Current;
            _threadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static void Invoke(Action action)
        {
            if (_context == null || Thread.CurrentThread.ManagedThreadId == _threadId)
            {
                action();
                return;
            }
            _context.Send(_ => action(), null);
        }
    }
}
