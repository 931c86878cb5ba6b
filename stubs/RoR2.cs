// Stand-in for the game's own classes that the plug-in uses: the body catalog, skins, models and languages.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    // Callbacks wait until the resource is made available; after that they run at once.
    public struct ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        internal void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static ResourceAvailability availability;

        // One array of skins per body, by body index.
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        // The game's start-up: it loads the body prefabs, takes each body's skins from its model and makes the
        // catalog available.
        public static void Init(params GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = Array.ConvertAll(prefabs, prefab => prefab.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins);
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => Array.Find(bodyPrefabs, prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // The game's set-up of a skin reads its fields, so it fails on a SkinDef whose fields are still unset.
        // Hookable: it runs through the hooks that HookEndpointManager holds for it.
        private void Awake() => HookEndpointManager.Call(MethodBase.GetCurrentMethod(), this, self => _ = self.rootObject.name + self.rendererInfos.Length);
    }

    public class Language
    {
        private readonly IDictionary<string, string> ownStrings;
        private Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public Language(IDictionary<string, string> ownStrings) => this.ownStrings = ownStrings;

        // Loads the language's own strings afresh, dropping any set since. Hookable, as SkinDef.Awake is.
        public void LoadStrings() => HookEndpointManager.Call(MethodBase.GetCurrentMethod(), this, self => self.stringsByToken = new Dictionary<string, string>(self.ownStrings));

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        // A token with no string reads as itself.
        public string GetString(string token) => stringsByToken.TryGetValue(token, out string localizedString) ? localizedString : token;
    }
}
