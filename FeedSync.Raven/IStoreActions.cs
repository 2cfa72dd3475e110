/*
 * Store operations that RepositoryStrategy receives: identity-property lookup and index creation.
 */
namespace FeedSync.Raven
{
    using System;
    using System.Reflection;

    internal interface IStoreActions
    {
        PropertyInfo GetIdentityProperty(Type type);

        void PutIndex(IndexInfo index);
    }
}
