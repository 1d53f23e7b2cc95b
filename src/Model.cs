/*
 * Builds a model instance from a prefab, either at once or through Resource.LoadAsync, which
 * builds it when the prefab arrives and then calls onload. Setting Movement and building the model
 * both call Attach, so the movement is attached and its Control created by whichever of the two
 * happens last. Destroy releases the Control, destroys the instance and leaves both null, so a
 * later Attach does nothing.
 */
using UnityEngine;

namespace Module
{
    public class Model
    {
        private string movement;

        public GameObject gameObject
        {
            get;
            private set;
        }

        public Control Control
        {
            get;
            private set;
        }

        // The movement prefab whose Movement drives this model; set before the model has loaded,
        // it is attached when it does.
        public string Movement
        {
            get { return movement; }
            set
            {
                movement = value;
                Attach();
            }
        }

        public static Model Create(string name, Vector3 position, Quaternion rotation)
        {
            var model = new Model();
            model.Build(Resource.Load(name), position, rotation);
            return model;
        }

        public static Model Create(string name, Vector3 position, Quaternion rotation, Work onload)
        {
            var model = new Model();
            Resource.LoadAsync(name, delegate (Object prefab)
            {
                model.Build(prefab, position, rotation);
                onload();
            });
            // The returned Model has no gameObject or Control until the callback has run.
            return model;
        }

        public void Destroy()
        {
            if (Control != null) Control.Release();
            Control = null;
            if (gameObject != null) Object.Destroy(gameObject);
            gameObject = null;
        }

        private void Build(Object prefab, Vector3 position, Quaternion rotation)
        {
            gameObject = Object.Instantiate((GameObject)prefab, position, rotation);
            Attach();
        }

        private void Attach()
        {
            // Nothing happens until both the instance and a movement name exist. For example, if
            // Movement is set before an async load finishes, Build performs the attach.
            if (gameObject == null || string.IsNullOrEmpty(movement)) return;
            // Setting a second movement releases the old Control before the new one replaces it.
            if (Control != null) Control.Release();
            var source = ((GameObject)Resource.Load(movement)).GetComponent<Movement>();
            source.Attach(gameObject);
            Control = source.CreateControl(gameObject);
        }
    }
}
