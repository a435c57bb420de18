/*
 * The one CSharpx helper this program uses (CommandLineParser ships CSharpx only internally):
 * ForEach runs an action on each item of a sequence.
 */
using System;
using System.Collections.Generic;

namespace CSharpx
{
    internal static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
