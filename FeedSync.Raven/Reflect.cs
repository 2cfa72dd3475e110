namespace FeedSync.Raven
{
    #region Using Directives

    using System;
    using System.Linq.Expressions;
    using System.Reflection;

    #endregion

    /// <summary>
    /// Provides easily consumable reflection to C# supporting types such as methods and properties.
    /// </summary>
    /// <typeparam name="TTarget">The type of target to reflect over.</typeparam>
    internal static class Reflect<TTarget>
    {
        /// <summary>
        /// Gets a method from its lambda representation.
        /// </summary>
        public static MethodInfo GetMethod(Expression<Action<TTarget>> method)
        {
            return GetMethodInfo(method);
        }

        /// <summary>
        /// Gets a method from its lambda representation.
        /// </summary>
        public static MethodInfo GetMethod<T1>(Expression<Action<TTarget, T1>> method)
        {
            return GetMethodInfo(method);
        }

        /// <summary>
        /// Gets a method from its lambda representation.
        /// </summary>
        public static MethodInfo GetMethod<T1, T2>(Expression<Action<TTarget, T1, T2>> method)
        {
            return GetMethodInfo(method);
        }

        /// <summary>
        /// Gets a method from its lambda representation.
        /// </summary>
        public static MethodInfo GetMethod<T1, T2, T3>(Expression<Action<TTarget, T1, T2, T3>> method)
        {
            return GetMethodInfo(method);
        }

        /// <summary>
        /// Gets the name of a property by conveniently specifying it without using strings.
        /// </summary>
        public static string GetPropertyName<TResult>(Expression<Func<TTarget, TResult>> property)
        {
            return GetProperty(property).Name;
        }

        /// <summary>
        /// Gets a property via a lambda expression.
        /// </summary>
        /// <typeparam name="TResult">The type of the property.</typeparam>
        /// <param name="property">The property to get information from.</param>
        /// <returns>The property's meta data as a reflection object.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="property"/> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentException">If <paramref name="property"/> does not represent a property.</exception>
        public static PropertyInfo GetProperty<TResult>(Expression<Func<TTarget, TResult>> property)
        {
            var propertyInfo = GetMemberInfo(property) as PropertyInfo;
            if (propertyInfo == null)
            {
                throw new ArgumentException("Member is not a property");
            }

            return propertyInfo;
        }

        /// <summary>
        /// Gets a field via a lambda expression.
        /// </summary>
        /// <typeparam name="TResult">The type of the field.</typeparam>
        /// <param name="field">The field to get information from.</param>
        /// <returns>The field's meta data as a reflection object.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="field"/> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentException">If <paramref name="field"/> does not represent a field.</exception>
        public static FieldInfo GetField<TResult>(Expression<Func<TTarget, TResult>> field)
        {
            var fieldInfo = GetMemberInfo(field) as FieldInfo;
            if (fieldInfo == null)
            {
                throw new ArgumentException("Member is not a field");
            }

            return fieldInfo;
        }

        #region Utility methods

        /// <summary>
        /// Gets the information for a method represented as a lambda expression.
        /// </summary>
        /// <remarks>
        /// This member doesn't directly encapsule the input method information, it simply inpsects it and returns
        /// a new MethodInfo.
        /// </remarks>
        static MethodInfo GetMethodInfo(LambdaExpression lambda)
        {
            Guard.NotNull(() => lambda, lambda);

            // Only a method call in the body is accepted; a conversion around the call is
            // rejected.
            if (lambda.Body.NodeType != ExpressionType.Call)
            {
                throw new ArgumentException("Not a method call", "lambda");
            }

            // Gives the method as it is called, including any generic arguments bound in the
            // lambda.
            return ((MethodCallExpression)lambda.Body).Method;
        }

        /// <summary>
        /// Gets the information for a member represented as a lambda expression.
        /// </summary>
        /// <remarks>
        /// This member doesn't directly encapsule the input member information, it simply inpsects it and returns
        /// a new MemberInfo.
        /// </remarks>
        static MemberInfo GetMemberInfo(LambdaExpression lambda)
        {
            Guard.NotNull(() => lambda, lambda);

            // A boxing conversion around the member, such as one to object, is not a member access
            // and is rejected.
            if (lambda.Body.NodeType == ExpressionType.MemberAccess)
            {
                return ((MemberExpression)lambda.Body).Member;
            }

            throw new ArgumentException("Not a member access", "lambda");
        }

        #endregion
    }
}
