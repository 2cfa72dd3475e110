/*
 * Turns a type into the version-free name string from Raven's ReflectionUtil, which index maps
 * compare against Raven-Clr-Type.
 */
using System;

namespace FeedSync.Raven
{
    using global::Raven.Client.Document;
    
    static class TypeExtensions
    {
        public static string ToRavenClrType(this Type type)
        {
            return ReflectionUtil.GetFullNameWithoutVersionInformation(type);
        }
    }
}
