using UnityEngine;

namespace Module
{
    public abstract class Movement : MonoBehaviour
    {
        public abstract void Attach(GameObject go);

        // A movement without a control of its own (an Animator's) gives none.
        public virtual Control CreateControl(GameObject go)
        {
            return null;
        }

        // Preview: the names this movement can play, and playing one of them.
        public string[] Names()
        {
            return AllNames();
        }

        public void Preview(string name)
        {
            RawPlay(name);
        }

        // Without names of its own there is nothing to play.
        protected virtual void RawPlay(string name)
        {
        }

        protected virtual string[] AllNames()
        {
            return new string[0];
        }
    }
}
