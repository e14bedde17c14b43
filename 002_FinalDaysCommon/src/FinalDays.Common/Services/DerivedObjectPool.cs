/*
 * Keeps one stack of reusable objects per type, so objects of different types sharing the base
 * TBase are pooled separately. Callers take an instance with GetPooled and return instances with
 * Recycle. An empty pool yields null, so the caller must then create a new object itself.
 * Subclasses can override InternalRecycle to act on each item as it is pushed.
 */
using System;
using System.Collections.Generic;

namespace FinalDays.Common.Services
{
    public class DerivedObjectPool<TBase>
        where TBase : class
    {
        /// <summary>
        /// Keyed by typeof(T) at the call site, not by the item's runtime type, so recycling
        /// through a base-typed variable files the item under the base type's stack.
        /// </summary>
        private readonly Dictionary<Type, Stack<TBase>> _objectPools = new Dictionary<Type, Stack<TBase>>();

        /// <summary>
        /// Returns the most recently recycled instance, since stacks are last-in first-out, or null
        /// when none is pooled for T.
        /// </summary>
        public T GetPooled<T>()
            where T : class, TBase
        {
            var objectPool = GetObjectPool<T>();

            if (objectPool.Count > 0)
            {
                return (T)objectPool.Pop();
            }

            return null;
        }

        public void Recycle<T>(T item)
            where T : TBase
        {
            var objectPool = GetObjectPool<T>();
            InternalRecycle(objectPool, item);
        }

        public void Recycle<T>(IEnumerable<T> items)
            where T : TBase
        {
            var objectPool = GetObjectPool<T>();
            foreach (var item in items)
            {
                InternalRecycle(objectPool, item);
            }
        }

        /// <summary>
        /// Like the IEnumerable overload, this pushes items in order, so the last item in the list
        /// is the first one handed back out.
        /// </summary>
        public void Recycle<T>(List<T> items)
            where T : TBase
        {
            var objectPool = GetObjectPool<T>();
            foreach (var item in items)
            {
                InternalRecycle(objectPool, item);
            }
        }

        protected virtual void InternalRecycle<T>(Stack<TBase> objectPool, T item)
            where T : TBase
        {
            objectPool.Push(item);
        }

        /// <summary>
        /// Creates and registers an empty stack the first time a type is seen.
        /// </summary>
        private Stack<TBase> GetObjectPool<T>()
        {
            Type type = typeof(T);
            Stack<TBase> objectPool;

            if (_objectPools.TryGetValue(type, out objectPool))
            {
                return objectPool;
            }

            objectPool = new Stack<TBase>();
            _objectPools.Add(type, objectPool);
            return objectPool;
        }
    }
}
