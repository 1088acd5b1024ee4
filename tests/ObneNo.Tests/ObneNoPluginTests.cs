/*
 * Exercises the plugin end to end on the built Captain body. One static fixture registers the
 * body, starts the plugin and fires the catalog's availability, and the tests then read or apply
 * skins on that shared model. They check the added skin's materials, its name string and its
 * catalog entry. They also check that dynamic parts are added once and taken off by another skin,
 * that DynamicSkinManager swaps parts between skins, and that a missing bone or a faulty body only
 * logs a warning.
 */
using RoR2;
using RuneFoxMods.DynamicSkins;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneNo.Tests
{
    public class ObneNoPluginTests
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so body and model exist when
        /// the constructor registers them.
        /// </summary>
        private static readonly GameObject body = CaptainBody.Build();
        private static readonly GameObject model = ModelOf(body);
        private static SkinDef[] Skins => model.GetComponent<ModelSkinController>().skins;

        static ObneNoPluginTests()
        {
            BodyCatalog.SetBodyPrefabs(new[] { body });
            new GameObject("BepInEx_Manager").AddComponent<ObneNoPlugin>();
            // The plugin is created after the catalog holds the body and before MakeAvailable, as
            // in the example program.
            BodyCatalog.availability.MakeAvailable();
        }

        private static GameObject ModelOf(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

        private static string Log(Action action)
        {
            var log = new StringWriter();
            // Console.Out stays pointed at this writer after the call, and each Log call starts a
            // fresh capture.
            Console.SetOut(log);
            action();
            return log.ToString();
        }

        [Fact]
        public void LoadGivesBundleMaterialsTheGameShader()
        {
            CharacterModel.RendererInfo[] infos = Skins.Last().rendererInfos;
            Assert.Equal(new[] { "GalterelMat", "TestMat" }, infos.Select(info => info.defaultMaterial.name).Distinct());
            Assert.All(infos, info => Assert.Equal("HGStandard", info.defaultMaterial.shader.name));
        }

        [Fact]
        public void LoadStringsNamesTheSkin()
        {
            var language = new Language();
            language.LoadStrings();
            Assert.Equal("Galterel", language.GetLocalizedStringByToken("PELROZO_SKIN_COBEYSKINDEF_NAME"));
        }

        [Fact]
        public void BodyCatalogAddsGalterelSkinToCaptain()
        {
            SkinDef galterel = Skins.Last();
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            Assert.Equal(new[] { "skinCaptainDefault", "GalterelSkinDef" }, Skins.Select(skin => skin.name));
            Assert.Same(Skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
            Assert.Equal(renderers, galterel.rendererInfos.Select(info => info.renderer));
            Assert.Equal(("HorseBodyDyn", renderers[0]), (galterel.meshReplacements.Single().mesh.name, galterel.meshReplacements[0].renderer));
        }

        [Fact]
        public void GalterelSkinAddsDynamicPartsOnceAndAnotherSkinTakesThemOff()
        {
            SkinnedMeshRenderer bodyMesh = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            Transform[] bones = bodyMesh.bones;
            // Applying twice checks that the second apply removes the first set, leaving a single
            // DynamicBone per part.
            Skins.Last().Apply(model);
            Skins.Last().Apply(model);

            DynamicBone[] dynamicBones = model.GetComponentsInChildren<DynamicBone>(true);
            Assert.Equal(new[] { "head/ears1r/ears1r/head", "head/ears1l/ears1l/head", "pelvis/TailBase/Tail/pelvis" },
                dynamicBones.Select(bone => $"{bone.transform.parent.name}/{bone.name}/{bone.m_Root.name}/{bone.m_Colliders.Single().name}"));
            DynamicBoneCollider collider = dynamicBones[2].m_Colliders[0];
            Assert.Equal((0.04f, DynamicBoneCollider.Direction.X, -0.05f, 0.57f), (dynamicBones[2].m_Radius, collider.m_Direction, collider.m_Center.y, collider.m_Height));
            // The indices are counted after all insertions; in the original array they hold
            // bone14, bone17, bone61 and bone62.
            Assert.Equal(new[] { "ears1r", "ears1l", "TailBase", "Tail" }, new[] { 14, 17, 61, 62 }.Select(i => bodyMesh.bones[i].name));

            Skins[0].Apply(model);
            // Sequence equality with the saved array shows that every inserted transform was
            // stripped and the original order is back.
            Assert.Equal(bones, bodyMesh.bones);
            // Destroyed instances are detached, so each DynamicBone's parent transform is null and
            // converts to false.
            Assert.All(dynamicBones, bone => Assert.False(bone.transform.parent));
            Assert.Empty(model.GetComponentsInChildren<DynamicBoneCollider>(true));
        }

        [Fact]
        public void AnotherDynamicSkinSwapsTheDynamicParts()
        {
            // A fresh body keeps this test's parts off the shared model; the mesh's parent is that
            // body's model.
            SkinnedMeshRenderer bodyMesh = CaptainBody.Build().GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            var manager = new DynamicSkinManager();
            AssetBundle bundle = AssetBundle.LoadFromStream(typeof(ObneNoPlugin).Assembly.GetManifestResourceStream("ObneNo.pelrozoobneno"));
            foreach (SkinDef skin in Skins)
            {
                manager.AddSkinDef(skin);
                // Both skins use key 14 under head, with ears1r for the default skin and ears1l
                // for the other. The orig passed below does nothing, so only the manager's changes
                // show.
                manager.AddModification(skin.nameToken, 14, new Modification(skin == Skins[0] ? "ears1r.prefab" : "ears1l.prefab", "head", "", "", 14, true, bundle));
                manager.SkinDefApply((_, _) => { }, skin, bodyMesh.transform.parent.gameObject);
            }
            // After the second apply, the first skin's part is gone. Index 14 and head, which is
            // bones[4] because insertions at 14 leave it in place, hold only ears1l.
            Assert.Equal(new[] { "ears1l", "ears1l" }, new[] { bodyMesh.bones[14], bodyMesh.bones[4].Cast<Transform>().Single() }.Select(bone => bone.name));
        }

        [Fact]
        public void ModelWithoutParentBoneLogsWarningAndSkinIsApplied()
        {
            GameObject otherModel = ModelOf(CaptainBody.Build());
            // Renaming pelvis leaves the part parented on pelvis, the tail according to the test
            // above, without its bone, so First throws inside the manager's try.
            otherModel.GetComponentsInChildren<Transform>(true).Single(bone => bone.name == "pelvis").gameObject.name = "hips";
            string log = Log(() => Skins.Last().Apply(otherModel));
            Assert.Contains("[Warning:ObneNo] Failed to apply the dynamic parts of \"GalterelSkinDef\" to \"mdlCaptain\"", log);
            // The renderer infos are still set, because the skin's own apply runs before the try.
            Assert.Same(Skins.Last().rendererInfos, otherModel.GetComponent<CharacterModel>().baseRendererInfos);
        }

        [Theory]
        [InlineData(0, "because \"CaptainBody\" doesn't exist")]
        [InlineData(1, "have \"ModelLocator\" component")]
        [InlineData(2, "have \"ModelSkinController\" component")]
        [InlineData(3, "Field causing issue: Renderer Infos")]
        public void FaultyCaptainBodyWarnsAndGetsNoSkin(int fault, string warning)
        {
            GameObject faultyBody = CaptainBody.Build();
            ModelSkinController skinController = ModelOf(faultyBody).GetComponent<ModelSkinController>();
            // parts[fault - 1] picks the ModelLocator, the ModelSkinController or the last
            // CaptainPart renderer; fault 0 renames the body instead.
            Component[] parts = { faultyBody.GetComponent<ModelLocator>(), skinController, ModelOf(faultyBody).GetComponentsInChildren<Renderer>(true).Last() };
            if (fault == 0)
                faultyBody.name = "CommandoBody";
            else
                UnityEngine.Object.Destroy(parts[fault - 1]);
            SkinDef[][] catalogSkins = BodyCatalog.skins;
            // The catalog points at the faulty body only for this call, and is restored along with
            // the saved skins array before the text checks.
            BodyCatalog.SetBodyPrefabs(new[] { faultyBody });
            string log = Log(() => typeof(ObneNoPlugin).GetMethod("AddCaptainBodyGalterelSkinDefSkin", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            // A failed add leaves the catalog slot unset and the controller with only the default
            // skin.
            Assert.Null(BodyCatalog.skins[0]);
            BodyCatalog.SetBodyPrefabs(new[] { body });
            BodyCatalog.skins = catalogSkins;
            Assert.Contains("[Warning:ObneNo] Failed to add \"GalterelSkinDef\" skin", log);
            Assert.Contains(warning, log);
            Assert.Single(skinController.skins);
        }
    }
}
