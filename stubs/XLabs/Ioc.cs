// Stand-in for XLabs.Ioc: a resolver set by the Android head and a container of factories.
using System;
using System.Collections.Generic;

namespace XLabs.Ioc
{
    public interface IResolver
    {
        T Resolve<T>() where T : class;
    }

    public static class Resolver
    {
        static IResolver current;
        /// <summary>
        /// A second call here silently replaces the resolver, whereas XLabs throws
        /// InvalidOperationException once one is set.
        /// </summary>
        public static void SetResolver(IResolver resolver) { current = resolver; }
        public static void ResetResolver(IResolver resolver = null) { current = resolver; }
        public static T Resolve<T>() where T : class => current.Resolve<T>();
    }

    public class SimpleContainer : IResolver
    {
        readonly Dictionary<Type, Func<IResolver, object>> factories = new Dictionary<Type, Func<IResolver, object>>();

        public SimpleContainer Register<T>(Func<IResolver, T> func) where T : class
        {
            factories[typeof(T)] = func;
            return this;
        }

        public IResolver GetResolver() => this;

        public T Resolve<T>() where T : class =>
            factories.TryGetValue(typeof(T), out var f) ? (T)f(this) : null;
    }
}
