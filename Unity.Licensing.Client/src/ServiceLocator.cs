/*
 * Keeps one lazily created instance per registered interface type in a concurrent dictionary;
 * GetService returns that instance and creates it on first use.
 */
using System;
using System.Collections.Concurrent;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Very simple service locator using a thread-safe dictionary-based registry
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly ConcurrentDictionary<Type, Lazy<object>> k_SingletonRegistry = new ConcurrentDictionary<Type, Lazy<object>>();

        /// <summary>
        /// Register a lazily constructed singleton object
        /// </summary>
        public static void RegisterSingleton<TInt, TImpl>(Func<TImpl> lazyFactory) where TImpl : TInt
        {
            // Registering the same interface again replaces the entry with a new Lazy, so later
            // lookups get a fresh instance from the new factory. By default, Lazy runs each
            // factory at most once, even when first accessed concurrently.
            k_SingletonRegistry.AddOrUpdate(typeof(TInt), type => new Lazy<object>(() => lazyFactory()), (type, existing) => new Lazy<object>(() => lazyFactory()));
        }

        /// <summary>
        /// Resolve a service type
        /// </summary>
        public static T GetService<T>()
        {
            return (T)Resolve(typeof(T));
        }

        /// <summary>
        /// An unregistered type yields null, so GetService returns null for a reference type.
        /// </summary>
        private static object Resolve(Type type)
        {
            if (k_SingletonRegistry.ContainsKey(type))
            {
                return k_SingletonRegistry[type].Value;
            }

            return null;
        }
    }
}
