/*
 * Adds two extra skins, shown in game text as Rallypoint and Night Ops, to the game's
 * RailgunnerBody character through BepInEx. On Start it loads an asset bundle embedded in the
 * assembly, puts a game shader onto four of the bundle's materials, hooks Language.LoadStrings to
 * register the skin name tokens, and defers skin building until the BodyCatalog is available. Each
 * builder creates a SkinDef from bundle meshes and materials, appends it to the model's
 * ModelSkinController.skins array and writes that array back into BodyCatalog.skins. The static
 * assetBundle is shared state that every later step reads, so it is loaded before anything else is
 * registered. A failure while building one skin is labelled by TryCatchThrow and logged, and the
 * other skin is still attempted.
 */
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RailGunnerSkins
{
    /// <summary>
    /// Declares the plugin's identity to BepInEx and requires the listed pack to be loaded first.
    /// </summary>
    [BepInDependency("bbepis-BepInExPack-5.4.1903")]
    [BepInPlugin("com.JaltaZo.RailGunnerSkins", "RailGunnerSkins", "1.0.0")]
    public class RailGunnerSkinsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Start; static members reach the plugin's logger through it.
        /// </summary>
        internal static RailGunnerSkinsPlugin Instance { get; private set; }
        /// <summary>
        /// Null-conditional, so it yields null until Start has assigned Instance, and logging
        /// through it before then would throw a NullReferenceException.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Loaded in Start and read by every material, mesh and icon lookup afterwards.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Filled by ReplaceShaders with the four materials after their shader swap.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        void Start()
        {
            // Assigned first so that InstanceLogger works in the callbacks registered below.
            Instance = this;
            // Loads the bundle from a resource embedded in this assembly.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RailGunnerSkins.jaltazorailgunnerskins"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Skin building needs the body prefabs, so it waits on BodyCatalog availability
            // instead of running here.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Hooks Language.LoadStrings, found by reflection, with LanguageLoadStrings; the cast
            // fixes the hook delegate shape as (orig, self).
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();
        }
        private static void ReplaceShaders()
        {
            // Each material is loaded by its asset path and given the game's deferred standard
            // shader found by name; the skin builders later load these same paths for their
            // renderer infos.
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/resources/RallyPointMat.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/resources/RallyGun.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/resources/NightMat.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/resources/NightGunMat.mat", "Hopoo Games/Deferred/Standard"));
        }

        /// <summary>
        /// Loads a material asset from the bundle, assigns it the named shader and returns that
        /// material.
        /// </summary>
        private static Material LoadMaterialWithReplacedShader(string materialPath, string shaderName)
        {
            Material retval = assetBundle.LoadAsset<Material>(materialPath);
            retval.shader = Shader.Find(shaderName);
            return retval;
        }

        /// <summary>
        /// Replaces Language.LoadStrings: it calls the original first so the game's strings are
        /// loaded, then adds the two name tokens that the SkinDefs below use as nameToken.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            // Token must match skin.nameToken in AddRailgunnerBodyRallypointBetaSkin, and the one
            // below must match AddRailgunnerBodyNightOpSkin.
            self.SetStringByToken("JALTAZO_SKIN_RALLYPOINT_BETA_NAME", "Rallypoint");
            self.SetStringByToken("JALTAZO_SKIN_NIGHTOP_NAME", "Night Ops");
        }
        /// <summary>
        /// Hook body that never calls orig, so while it is attached SkinDef.Awake does nothing.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }
        private static void BodyCatalogInit()
        {
            // Awake is non-public, so it is looked up with Instance | NonPublic binding flags.
            MethodInfo awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // ScriptableObject.CreateInstance calls Awake on the new object, so with this hook
            // attached, SkinDef's own Awake is skipped for both skins created below while their
            // fields are still unset.
            HookEndpointManager.Add(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddRailgunnerBodyRallypointBetaSkin();
            AddRailgunnerBodyNightOpSkin();
            // The same delegate method is passed so the matching hook comes off, restoring normal
            // Awake for every SkinDef created later.
            HookEndpointManager.Remove(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }
        /// <summary>
        /// Builds the Rallypoint Beta skin on the Railgunner model: three material overrides and
        /// two mesh swaps, with the first existing skin as base.
        /// </summary>
        private static void AddRailgunnerBodyRallypointBetaSkin()
        {
            string targetBody = "RailgunnerBody", skinName = "Rallypoint Beta";
            try
            {
                // An exception here or in the next lines, such as a missing prefab or component,
                // is not wrapped, so the catch below logs its own message instead of a field
                // label.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(targetBody);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                // Passing true includes inactive children. The indexes used below depend on this
                // array's order and need at least five renderers; an index past the end throws
                // inside TryCatchThrow and is reported under that field's label.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RailGunnerSkins\\Icons\\Rallypoint BetaIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALTAZO_SKIN_RALLYPOINT_BETA_NAME";
                skin.rootObject = model;
                // Index 0 of the existing skins is taken as the base skin this one builds on.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0] //pick base skin
                });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // renderers[2] gets RallyPointMat, while renderers[4] and renderers[0] share
                // RallyGun.mat.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/RallyPointMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/RallyGun.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/RallyGun.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });
                // Meshes replace those on renderers[0] and renderers[4], the same two renderers
                // given RallyGun.mat above.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RailGunnerSkins\\Meshes\\mdlRailgunBackpackMesh.mesh"),
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RailGunnerSkins\\Meshes\\mdlRailgunProto.mesh"),
                        renderer = renderers[4]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Grows the array by one and stores the new skin last: with 3 skins the array
                // becomes length 4 and the skin lands at index 3. Array.Resize allocates a new
                // array, so the field now refers to a different array.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Because Resize replaced the array, the catalog entry for this body is pointed at
                // the new one so it includes the added skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                // Message is the TryCatchThrow label when a wrapped step failed; InnerException
                // carries the original error, or is null for failures outside those steps.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBody}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Builds the Night Ops skin on the same model: five material overrides and four mesh
        /// swaps. It runs after the Rallypoint skin, so with 3 original skins and that one added,
        /// it lands at index 4.
        /// </summary>
        private static void AddRailgunnerBodyNightOpSkin()
        {
            string targetBody = "RailgunnerBody", skinName = "NightOp";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(targetBody);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                // Indexes 0 to 4 are used below, so this skin also needs at least five renderers.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RailGunnerSkins\\Icons\\NightOpIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALTAZO_SKIN_NIGHTOP_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0] //pick base skin
                });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // renderers[2] takes NightMat, while renderers 0, 1, 3 and 4 take NightGunMat.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/NightMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/NightGunMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/NightGunMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/NightGunMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resources/NightGunMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[3]
                    }
                });
                // renderers[1] keeps its mesh and only gets the material above; the other four
                // renderers get bundle meshes.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RailGunnerSkins\\Meshes\\mdlRailGunnerBase.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RailGunnerSkins\\Meshes\\mdlRailgunProto.mesh"),
                        renderer = renderers[4]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RailGunnerSkins\\Meshes\\mdlRailgunBackpackMesh.mesh"),
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RailGunnerSkins\\Meshes\\mdlRailGunnerMetal.mesh"),
                        renderer = renderers[3]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Same append as the Rallypoint skin, so the call order in BodyCatalogInit decides
                // skin order.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBody}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Runs action and rethrows any exception wrapped in a new Exception whose Message is the
        /// given label and whose InnerException is the original; the builders' catch logs both. A
        /// null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new Exception(message, ex);
            }
        }
    }
}
