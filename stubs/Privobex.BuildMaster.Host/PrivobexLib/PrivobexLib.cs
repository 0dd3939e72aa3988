// Stand-in for the server's general helpers (Privobex.PrivobexLib, Privobex).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Privobex.PrivobexLib
{
    public static class Util
    {
        public static string NullIf(this string value, string nullValue) => value == nullValue ? null : value;
    }

    public static class UTF8Encoding
    {
        private static readonly System.Text.UTF8Encoding Encoding = new System.Text.UTF8Encoding(false);

        public static byte[] GetBytes(string s) => Encoding.GetBytes(s);
    }
}

namespace Privobex
{
    public static class PrivobexLibExtensions
    {
        public static TAttribute GetCustomAttribute<TAttribute>(this Type type) where TAttribute : Attribute
        {
            return (TAttribute)Attribute.GetCustomAttribute(type, typeof(TAttribute), true);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source) => new SortedSet<T>(source);
    }
}
