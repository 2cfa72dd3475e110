namespace FeedSync
{
    using System;
    using System.Linq.Expressions;

    public static class Guard
    {
        public static void NotNull<T>(Expression<Func<T>> reference)
        {
            NotNull(reference, reference.Compile()());
        }

        public static void NotNull<T>(Expression<Func<T>> reference, T value)
        {
            if (value == null)
            {
                // The cast needs the lambda body to be a member access such as () => arg; any
                // other body throws InvalidCastException instead of ArgumentNullException.
                throw new ArgumentNullException(((MemberExpression)reference.Body).Member.Name);
            }
        }
    }
}
