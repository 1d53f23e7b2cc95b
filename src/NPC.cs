/*
 * Pooled NPC actor. The first constructor lazily creates a persistent "NPC" parent object and
 * places each instance on the NPC layer. Create takes an instance from Pool, resolves its Define
 * through the GetDefine hook, loads it with the given id and names it from a per-resid cache.
 * Release moves the instance under an inactive persistent "FreeNPC" object and returns it to Pool.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace Module
{
    [Export(Export = Export.Sealed)]
    public class NPC : GameActor
    {
        /// <summary>
        /// 0 means the layer has not been looked up yet; Layer fills it from LayerMask.NameToLayer
        /// on first read.
        /// </summary>
        private static int                              layer        = 0;
        private static Transform                        Actors       = null;
        private static Transform                        FreeActors   = null;
        /// <summary>
        /// Caches one object name per resource id, so each resid is formatted once; resid 12, for
        /// example, gives "NPC - 12".
        /// </summary>
        private static readonly Dictionary<int, string> names        = new Dictionary<int, string>();

        /// <summary>
        /// Must be assigned before Create is called, since Create invokes it directly.
        /// </summary>
        public static GameActor.DefineFind GetDefine;

        [NotExport]
        public NPC()
        {
            // The first NPC constructed creates the shared parent, which DontDestroyOnLoad keeps
            // across scene loads.
            if (Actors == null)
            {
                var actors = new GameObject("NPC");
                DontDestroyOnLoad(actors);
                Actors = actors.transform;
            }
            transform.parent = Actors;
            gameObject.layer = Layer;
        }

        public static int Layer
        {
            get
            {
                if (layer == 0)
                {
                    layer = LayerMask.NameToLayer("NPC");
                }
                return layer;
            }
        }

        public int Define
        {
            get;
            private set;
        }

        public static NPC Create(int id, int resid)
        {
            var npc = Pool.Acquire<NPC>();
            // Reparents under Actors because Release moved pooled instances under FreeActors.
            npc.transform.parent = Actors;
            npc.Define = resid;
            // Define keeps the raw resid, while define holds the object it resolves to; both are
            // set before Load(id).
            npc.define = GetDefine(resid);
            npc.Load(id);

            string name;
            if (!names.TryGetValue(resid, out name))
            {
                name = string.Format("NPC - {0}", resid);
                names.Add(resid, name);
            }
            npc.gameObject.name = name;
            return npc;
        }

        protected override void Release()
        {
            if (FreeActors == null)
            {
                var actors = new GameObject("FreeNPC");
                DontDestroyOnLoad(actors);
                // Inactive holder, so released NPCs parented under it are inactive in the
                // hierarchy while they wait in the pool.
                actors.SetActive(false);
                FreeActors = actors.transform;
            }
            transform.parent = FreeActors;

            // Reparenting is done first, so the instance is already hidden when it goes back to
            // the pool.
            Pool.Release(this);
        }
    }
}
