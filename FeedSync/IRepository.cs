namespace FeedSync
{
    using System.Collections.Generic;

    public interface IRepository<T>
    {
        void Add(Sync<T> value);

        void Update(Sync<T> value, bool resolveConflicts = false);

        Sync<T> Get(string id);

        IEnumerable<Sync<T>> GetChanges();

        IEnumerable<Sync<T>> GetConflicts();

        IList<Sync<T>> Merge(IEnumerable<Sync<T>> items);

        /// <summary>
        /// Every repository tested here reports false and throws NotSupportedException from Merge.
        /// </summary>
        bool SupportsMerge { get; }
    }
}
