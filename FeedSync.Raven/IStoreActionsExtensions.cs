/*
 * Registers several indexes by calling PutIndex for each in turn; an empty sequence registers
 * nothing.
 */
namespace FeedSync.Raven
{
    using System.Collections.Generic;

    internal static class IStoreActionsExtensions
    {
        public static void PutIndexes(this IStoreActions store, IEnumerable<IndexInfo> indexes)
        {
            foreach (var index in indexes)
            {
                store.PutIndex(index);
            }
        }
    }
}
