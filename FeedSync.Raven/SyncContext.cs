namespace FeedSync.Raven
{
    using System;

    /// <summary>
    /// A thread-static context indicating that the current thread is synchronising.
    /// </summary>
    /// <remarks>
    /// This context is used in conflict resolution conventions during synchronisation.
    /// </remarks>
    internal static class SyncContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag; other threads never see it set.
        /// </summary>
        [ThreadStatic]
        private static bool isActive;

        /// <summary>
        /// Disposing restores the previous value, so nested Enter calls unwind correctly; dispose
        /// in reverse order.
        /// </summary>
        public static IDisposable Enter()
        {
            var oldValue = isActive;
            isActive = true;
            return new DisposableAction(() => isActive = oldValue);
        }

        public static bool IsActive
        {
            get { return isActive; }
        }

        private class DisposableAction : IDisposable
        {
            private Action disposeAction;

            public DisposableAction(Action disposeAction)
            {
                this.disposeAction = disposeAction;
            }

            public void Dispose()
            {
                this.disposeAction();
            }
        }
    }
}
