namespace FeedSync.Raven
{
    using System.Diagnostics;

    /// <summary>
    /// Provides static access to trace sources used by the FeedSync.Raven namespace.
    /// </summary>
    public static class Tracing
    {
        static Tracing()
        {
            // Only warnings and more severe events are traced unless the configuration changes
            // this.
            TraceSource = new TraceSource(typeof(Tracing).Namespace, SourceLevels.Warning);
        }

        /// <summary>
        /// Gets the default trace source for all categories defined in the FeedSync.Raven namespace.
        /// </summary>
        /// <value>The trace source.</value>
        public static TraceSource TraceSource { get; private set; }
    }
}
