namespace FeedSync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A FeedSync item: a payload with its update history, newest first, and any conflicting
    /// versions.
    /// </summary>
    public class Sync<T> : ICloneable<Sync<T>>
    {
        public Sync()
        {
            this.History = new List<History>();
            this.Conflicts = new List<Sync<T>>();
        }

        public string Id { get; set; }

        public T Payload { get; set; }

        public bool Deleted { get; set; }

        public List<History> History { get; set; }

        public List<Sync<T>> Conflicts { get; set; }

        public bool HasConflicts
        {
            get { return this.Conflicts.Count > 0; }
        }

        public static Sync<T> Create(string id, string by, DateTimeOffset when, T payload)
        {
            var sync = new Sync<T> { Id = id, Payload = payload };
            sync.History.Add(new History { Sequence = 1, By = by, When = when });
            return sync;
        }

        public Sync<T> Clone()
        {
            var clone = this.DoClone();
            clone.Id = this.Id;
            // The payload is shared, not copied; tests rely on the same instance surviving Update
            // and Delete.
            clone.Payload = this.Payload;
            clone.Deleted = this.Deleted;
            // History entries are copied so that changing the clone's history never touches this
            // item; Conflicts is a new list that holds the same items.
            clone.History = this.History.Select(h => new History { Sequence = h.Sequence, By = h.By, When = h.When }).ToList();
            clone.Conflicts = this.Conflicts.ToList();
            return clone;
        }

        /// <summary>
        /// Subclasses override this so that Clone, Update and Delete keep their own type.
        /// </summary>
        protected virtual Sync<T> DoClone()
        {
            return new Sync<T>();
        }
    }

    public class History
    {
        public int Sequence { get; set; }

        public string By { get; set; }

        public DateTimeOffset When { get; set; }
    }

    public static class Sync
    {
        /// <summary>
        /// Returns a copy with one more history entry, whose sequence follows the newest one.
        /// </summary>
        public static Sync<T> Update<T>(this Sync<T> sync, string by, DateTimeOffset when, bool resolveConflicts = false)
        {
            var updated = sync.Clone();
            // Inserted at index 0 to keep the list newest first. The new sequence is the newest
            // one's plus one: [2, 1] gives 3, and an empty history gives 1 because FirstOrDefault
            // yields 0.
            updated.History.Insert(0, new History { Sequence = sync.History.Select(h => h.Sequence).FirstOrDefault() + 1, By = by, When = when });
            if (resolveConflicts)
            {
                // Only the copy's list is cleared; the original keeps its conflicts.
                updated.Conflicts.Clear();
            }

            return updated;
        }

        public static Sync<T> Delete<T>(this Sync<T> sync, string by, DateTimeOffset when)
        {
            // No resolve flag is passed, so a deleted item keeps its conflicts.
            var deleted = sync.Update(by, when);
            deleted.Deleted = true;
            return deleted;
        }
    }
}
