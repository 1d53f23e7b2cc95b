/*
 * Gives each instance a new GameObject and caches its transform. Destroy destroys that object, and
 * Actor reaches it last through Release.
 */
using UnityEngine;

namespace Module
{
    public class Entity
    {
        public readonly GameObject gameObject;
        public readonly Transform transform;

        public Entity()
        {
            gameObject = new GameObject();
            transform = gameObject.transform;
        }

        public virtual void Destroy()
        {
            Object.Destroy(gameObject);
        }

        protected static void DontDestroyOnLoad(Object target)
        {
            Object.DontDestroyOnLoad(target);
        }
    }
}
