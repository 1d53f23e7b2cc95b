/*
 * Keeps one free stack per type T, held in the static generic Free<T>, so each type's stack is
 * separate. Acquire pops a stored object or constructs a new one. Release pushes without any
 * check, so an object released twice is handed out twice. Resetable lets a type pool itself, and
 * it is returned to the pool only when its Reset succeeds.
 */
using System.Collections.Generic;

namespace Module
{
    public static class Pool
    {
        private static class Free<T>
        {
            public static readonly Stack<T> items = new Stack<T>();
        }

        public static T Acquire<T>() where T : new()
        {
            var items = Free<T>.items;
            return items.Count > 0 ? items.Pop() : new T();
        }

        public static void Release<T>(T item)
        {
            Free<T>.items.Push(item);
        }

        public abstract class Resetable<T> where T : Resetable<T>, new()
        {
            public static T Acquire()
            {
                return Pool.Acquire<T>();
            }

            // Goes back to the pool only when Reset agrees.
            public bool Release()
            {
                // When Reset returns false the object stays out of the pool, and the caller sees
                // false.
                if (!Reset()) return false;
                Pool.Release((T)this);
                return true;
            }

            protected abstract bool Reset();
        }
    }
}
