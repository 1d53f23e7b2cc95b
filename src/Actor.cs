/*
 * Wraps a world object that owns a Model. Load stores the id, lets the subclass build the model
 * from the transform's position and rotation and fill the four movement fields, plays the current
 * state, then calls OnBirth. Destroy runs in the reverse order: OnDeath, then the model's
 * teardown, then Release, which by default destroys the GameObject, so a subclass that overrides
 * Release decides whether and when that happens.
 */
using UnityEngine;

namespace Module
{
    public abstract class Actor : Entity
    {
        private Model model;
        public string state = "idle";
        public float runspeed, walkspeed, radius, volume;

        public int Id
        {
            get;
            private set;
        }

        public void Load(int id)
        {
            Id = id;
            // The ref arguments let OnLoad overwrite runspeed, walkspeed, radius and volume;
            // fields it leaves alone keep their current values.
            model = OnLoad(transform.position, transform.rotation, ref runspeed, ref walkspeed, ref radius, ref volume);
            PlayState();
            OnBirth();
        }

        public override void Destroy()
        {
            OnDeath();
            // Load must have run first, because model is null until OnLoad returns it.
            model.Destroy();
            model = null;
            Release();
        }

        // Plays the current state once the model has a control; a model still loading plays it when done.
        protected void PlayState()
        {
            if (model != null && model.Control != null) model.Control.Play(state);
        }

        protected virtual void Release()
        {
            base.Destroy();
        }

        protected abstract Model OnLoad(Vector3 position, Quaternion rotation, ref float runspeed, ref float walkspeed, ref float radius, ref float volume);
        protected abstract void OnBirth();
        protected abstract void OnDeath();
    }
}
