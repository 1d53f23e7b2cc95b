// Stand-in for DOTween: a tween ends on the frame after it starts, then calls its OnComplete.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tweener
    {
        private static readonly List<Tweener> running = new List<Tweener>();
        private static GameObject updater;
        private readonly TweenCallback end;
        private TweenCallback complete;

        internal Tweener(TweenCallback end)
        {
            if (updater == null)
            {
                updater = new GameObject("[DOTween]");
                updater.AddComponent<Updater>();
            }
            this.end = end;
            running.Add(this);
        }

        public Tweener OnComplete(TweenCallback action)
        {
            complete = action;
            return this;
        }

        public void Kill()
        {
            running.Remove(this);
        }

        private class Updater : MonoBehaviour
        {
            private void Update()
            {
                var ending = running.ToArray();
                running.Clear();
                foreach (var tween in ending)
                {
                    tween.end();
                    if (tween.complete != null) tween.complete();
                }
            }
        }
    }

    public static class DOVirtual
    {
        /// <summary>
        /// The delay is ignored: DOTween calls back after delay seconds, while this stub calls back
        /// on the next Update.
        /// </summary>
        public static Tweener DelayedCall(float delay, TweenCallback callback)
        {
            return new Tweener(callback);
        }
    }
}
