/*
 * Adds a skin called "Galterel" to the Captain body in Risk of Rain 2 and attaches extra
 * dynamic-bone parts to it. Start loads an embedded asset bundle, puts the game's HGStandard
 * shader on two bundle materials, hooks language loading to supply the skin's display name, and
 * waits for the body catalog before it creates the skin. Skin creation builds a SkinDef from
 * bundle assets, appends it to the body's ModelSkinController and to its BodyCatalog entry, then
 * raises an event. The nested DynamicSkinExtension hooks SkinDef.Apply into a DynamicSkinManager
 * and registers three prefab modifications under the skin's name token. When the event fires, it
 * hands the new SkinDef to that manager, and static fields (the bundle, the single extension and
 * manager, and the event) carry state between these steps.
 */
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using System.Collections.Generic;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RuneFoxMods.DynamicSkins;

namespace ObneNo
{
    [BepInPlugin("com.PelroZo.ObneNo", "ObneNo", "1.0.0")]
    public class ObneNoPlugin : BaseUnityPlugin
    {
        public delegate void VoidDelegate();
        /// <summary>
        /// Set as the first step of Start, so any read before Start sees null.
        /// </summary>
        internal static ObneNoPlugin Instance { get; private set; }
        /// <summary>
        /// Yields null until Start sets Instance, so a logging call made before then would throw.
        /// </summary>
        internal static ManualLogSource InstanceLogger { get => Instance?.Logger; }

        /// <summary>
        /// Loaded once in Start and later read by shader replacement, skin building and the
        /// modification constructors, so each of these depends on Start having loaded it.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Collects each bundle material that ReplaceShaders gave the HGStandard shader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// onSkinAdded subscribes in BeforeBodyCatalogInit, which BodyCatalogInit runs before it
        /// builds the skin, so the event already has a handler when
        /// CaptainBodyGalterelSkinDefSkinAdded invokes it.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> CaptainBodyGalterelSkinDefSkinAddedEvent;

        /// <summary>
        /// Each hook point has its own delegate; the matching method adds the extension's handler
        /// to it and then invokes it.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Single shared instances: the extension supplies the code for each hook point, and the
        /// manager receives the SkinDef.Apply hook, the modifications and the finished SkinDef.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        /// <summary>
        /// Order matters: BeforeStart sets up the SkinDef.Apply hook first, and the bundle has to
        /// be loaded before ReplaceShaders and AfterStart read assets from it.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();

            // The bundle is read from a resource embedded in this assembly, not from a file on
            // disk.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObneNo.pelrozoobneno"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Skin creation needs BodyCatalog.FindBodyPrefab and BodyCatalog.skins, so it waits
            // for CallWhenAvailable to run BodyCatalogInit.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // The hook is never removed, so every later language load also gets the skin's name
            // token.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();

            AfterStart();
        }

        /// <summary>
        /// BeforeStart, AfterStart, BeforeBodyCatalogInit and AfterBodyCatalogInit share one
        /// pattern: add the extension's method to the delegate, then invoke the delegate.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Texmat/GalterelMat.mat", "Assets/Texmat/TestMat.mat");
        }

        /// <summary>
        /// WaitForCompletion blocks until the Addressables load is done. The shader is then set on
        /// each named bundle material. If a path is not in the bundle, LoadAsset returns null and
        /// the shader assignment throws, which ends the loop and Start.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Runs the original loader first so its strings are in place, then sets the token that the
        /// skin's nameToken points to.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("PELROZO_SKIN_COBEYSKINDEF_NAME", "Galterel");
        }

        /// <summary>
        /// Stands in for SkinDef.Awake while BodyCatalogInit's hook is active; because it never
        /// calls orig, the body of Awake is skipped.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) {}

        /// <summary>
        /// BeforeBodyCatalogInit has to come first, because it subscribes the handler that the
        /// skin-added event calls.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            // ScriptableObject.CreateInstance runs Awake on the new SkinDef. Hooking Awake with
            // Nothing turns that call into a no-op while the skin's fields are still empty, and
            // removing the hook right afterwards leaves other SkinDefs unaffected.
            var methodInfo = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(methodInfo, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddCaptainBodyGalterelSkinDefSkin();
            HookEndpointManager.Remove(methodInfo, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Raises the event with the plugin instance as sender.
        /// </summary>
        private static void CaptainBodyGalterelSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            CaptainBodyGalterelSkinDefSkinAddedEvent.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Each early return logs a warning and leaves the body's skins unchanged; a failure from
        /// TryCatchThrow goes to the FieldException handler, and any other exception goes to the
        /// general one.
        /// </summary>
        private static void AddCaptainBodyGalterelSkinDefSkin()
        {
            string bodyName = "CaptainBody";
            string skinName = "GalterelSkinDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers. The fixed indices below depend on this
                // order and need at least seven renderers; with fewer, the index throws inside
                // TryCatchThrow and is reported as "Renderer Infos".
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                // The Awake hook set up by BodyCatalogInit is active during this call.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow call labels its assignment, so a failure is logged together
                // with the name of the field that caused it.
                TryCatchThrow("Icon", () => { skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\ObneNo\\Icons\\GalterelSkinDefIcon.png"); });
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_COBEYSKINDEF_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => { skin.baseSkins = Array.Empty<SkinDef>(); });
                TryCatchThrow("Unlockable Name", () => { skin.unlockableDef = null; });
                TryCatchThrow("Game Object Activations", () => { skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>(); });

                // Renderer 0 gets GalterelMat with shadows and overlays on. Renderers 1 to 6 get
                // TestMat with no shadows and with overlays ignored. These are the same material
                // paths that ReplaceShaders gave the HGStandard shader.
                TryCatchThrow("Renderer Infos", () => { skin.rendererInfos = new[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/GalterelMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0],
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/TestMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = renderers[1],
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/TestMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = renderers[2],
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/TestMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = renderers[3],
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/TestMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = renderers[4],
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/TestMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = renderers[5],
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Texmat/TestMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = renderers[6],
                    },
                }; });

                // Only renderer 0 gets a replacement mesh.
                TryCatchThrow("Mesh Replacements", () => { skin.meshReplacements = new[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ObneNo\\Meshes\\HorseBodyDyn.mesh"),
                        renderer = renderers[0],
                    },
                }; });

                TryCatchThrow("Minion Skin Replacements", () => { skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>(); });
                TryCatchThrow("Projectile Ghost Replacements", () => { skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>(); });

                // Grows the array by one and puts the skin in the last slot; for example, 3 skins
                // become 4, with the new skin at index 3. The body's catalog entry is then set to
                // this grown array.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
                // The event is raised only after the skin is in both arrays, so onSkinAdded
                // receives a skin that is fully registered.
                CaptainBodyGalterelSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException ex)
            {
                // The message is the field label from TryCatchThrow, and the inner exception holds
                // the original error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
                return;
            }
            catch (Exception ex)
            {
                // Failures outside the labelled assignments end up here, such as the model lookup
                // or the array update.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
                return;
            }
        }

        /// <summary>
        /// The null-conditional skips a null action. Any exception is thrown again wrapped in
        /// FieldException, with message as its label.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }

        /// <summary>
        /// A private type, so the catch in AddCaptainBodyGalterelSkinDefSkin can tell labelled
        /// field failures apart from other exceptions.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Holds the code that the plugin's four hook-point delegates run.
        /// </summary>
        public class DynamicSkinExtension
        {
            /// <summary>
            /// Created in InitializeModifications and filled in by InitializeDynamicBones, so the
            /// fields are null until the first of these has run.
            /// </summary>
            private Modification GalterelSkinDefTailBaseModification;
            private Modification GalterelSkinDefears1rModification;
            private Modification GalterelSkinDefears1lModification;

            internal void BeforeStart()
            {
                // The logger is handed to the manager before SkinDef.Apply is routed through its
                // SkinDefApply, which receives the original method as its first argument.
                _DynamicSkinManager.InstanceLogger = Instance.Logger;

                var hook = new Hook(
                    typeof(SkinDef).GetMethod("Apply"),
                    (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)_DynamicSkinManager.SkinDefApply
                );
                hook.Apply();
            }

            internal void AfterStart()
            {
                // The order is required: dynamic bone data is attached to the modifications that
                // the first call creates, and the last call registers them with the manager.
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            internal void BeforeBodyCatalogInit()
            {
                CaptainBodyGalterelSkinDefSkinAddedEvent += onSkinAdded;
            }

            internal void AfterBodyCatalogInit() { }

            private void InitializeModifications()
            {
                // Each modification names a bundle prefab, a second name ("pelvis" or "head"), the
                // body, the skin's name token, a number, a flag and the bundle.
                GalterelSkinDefTailBaseModification = new Modification(
                    "TailBase.prefab",
                    "pelvis",
                    "CaptainBody",
                    "PELROZO_SKIN_COBEYSKINDEF_NAME",
                    61,
                    true,
                    assetBundle
                );

                GalterelSkinDefears1rModification = new Modification(
                    "ears1r.prefab",
                    "head",
                    "CaptainBody",
                    "PELROZO_SKIN_COBEYSKINDEF_NAME",
                    14,
                    true,
                    assetBundle
                );

                GalterelSkinDefears1lModification = new Modification(
                    "ears1l.prefab",
                    "head",
                    "CaptainBody",
                    "PELROZO_SKIN_COBEYSKINDEF_NAME",
                    17,
                    true,
                    assetBundle
                );
            }

            private void InitializeDynamicBones()
            {
                // Differs from the ear entries in its 0.04 value and in its collider, which sits
                // on "pelvis" along X with a downward offset of 0.05.
                GalterelSkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData(
                    "Tail",
                    0.2f,
                    null,
                    0.05f,
                    null,
                    0.7f,
                    null,
                    0.5f,
                    null,
                    0.04f,
                    null,
                    0f,
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 0f, 0f),
                    new List<DynamicBoneColliderData>
                    {
                        new DynamicBoneColliderData(
                            "pelvis",
                            DynamicBoneCollider.Direction.X,
                            new Vector3(0f, -0.05f, 0f),
                            DynamicBoneCollider.Bound.Outside,
                            0.2f,
                            0.57f
                        )
                    },
                    new List<string>(),
                    DynamicBone.FreezeAxis.None
                );

                // The two ear entries are the same except for their root name.
                GalterelSkinDefears1rModification.dynamicBoneData = new DynamicBoneData(
                    "ears1r",
                    0.2f,
                    null,
                    0.05f,
                    null,
                    0.7f,
                    null,
                    0.5f,
                    null,
                    0.03f,
                    null,
                    0f,
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 0f, 0f),
                    new List<DynamicBoneColliderData>
                    {
                        new DynamicBoneColliderData(
                            "head",
                            DynamicBoneCollider.Direction.Y,
                            new Vector3(0f, 0.17f, 0f),
                            DynamicBoneCollider.Bound.Outside,
                            0.11f,
                            0f
                        )
                    },
                    new List<string>(),
                    DynamicBone.FreezeAxis.None
                );

                GalterelSkinDefears1lModification.dynamicBoneData = new DynamicBoneData(
                    "ears1l",
                    0.2f,
                    null,
                    0.05f,
                    null,
                    0.7f,
                    null,
                    0.5f,
                    null,
                    0.03f,
                    null,
                    0f,
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 0f, 0f),
                    new List<DynamicBoneColliderData>
                    {
                        new DynamicBoneColliderData(
                            "head",
                            DynamicBoneCollider.Direction.Y,
                            new Vector3(0f, 0.17f, 0f),
                            DynamicBoneCollider.Bound.Outside,
                            0.11f,
                            0f
                        )
                    },
                    new List<string>(),
                    DynamicBone.FreezeAxis.None
                );
            }

            private void AddModificationsToList()
            {
                // Each call pairs the token and number that were used to build that modification.
                _DynamicSkinManager.AddModification("PELROZO_SKIN_COBEYSKINDEF_NAME", 61, GalterelSkinDefTailBaseModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_COBEYSKINDEF_NAME", 14, GalterelSkinDefears1rModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_COBEYSKINDEF_NAME", 17, GalterelSkinDefears1lModification);
            }

            /// <summary>
            /// Only the SkinDef is passed on to the manager; the body prefab in the args is not
            /// used.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        /// <summary>
        /// The payload of the skin-added event, whose get-only properties are set once in the
        /// constructor.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }
    }
}
