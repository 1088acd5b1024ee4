/*
 * Builds a Captain body with a skinned mesh and a 64-bone armature, starts the plugin against it,
 * and prints the skins the model ends up with. It then prints what applying the last skin and then
 * the first does to the model's bones and DynamicBone components. The setup order matters: the
 * catalog must hold the body before the plugin is created, and MakeAvailable comes last so that
 * any callback queued through CallWhenAvailable sees that catalog.
 */
using ObneNo;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

GameObject body = CaptainBody.Build();
GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
BodyCatalog.SetBodyPrefabs(new[] { body });
new GameObject("BepInEx_Manager").AddComponent<ObneNoPlugin>();
BodyCatalog.availability.MakeAvailable();
var language = new Language();
// The tests expect this call to yield the skin's display name; the stub's
// GetLocalizedStringByToken falls back to the token itself when no string is set.
language.LoadStrings();

SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
Console.WriteLine("CaptainBody skins: " + string.Join(", ", skins.Select(skin => language.GetLocalizedStringByToken(skin.nameToken))));
// The last skin is the one appended after the default skin; the tests expect GalterelSkinDef in
// that position.
SkinDef galterel = skins.Last();
Console.WriteLine("  materials: " + string.Join(", ", galterel.rendererInfos.Select(info => $"{info.defaultMaterial.name} ({info.defaultMaterial.shader.name})")));
Console.WriteLine($"  mesh on {galterel.meshReplacements[0].renderer.name}: {galterel.meshReplacements[0].mesh.name}");
ApplyAndShow(galterel);
// Re-applying the default skin afterwards shows the dynamic parts being taken off again.
ApplyAndShow(skins[0]);

void ApplyAndShow(SkinDef skin)
{
    skin.Apply(model);
    Console.WriteLine($"{language.GetLocalizedStringByToken(skin.nameToken)} applied:");
    foreach (Transform bone in model.GetComponentsInChildren<Transform>(true).Where(bone => bone.name == "pelvis" || bone.name == "head"))
    {
        Console.WriteLine($"  under {bone.name}: " + string.Join(", ", bone.Cast<Transform>().Select(child => child.name)));
    }
    foreach (DynamicBone dynamicBone in model.GetComponentsInChildren<DynamicBone>(true))
    {
        Console.WriteLine($"  DynamicBone root {dynamicBone.m_Root.name}, colliders on " + string.Join(", ", dynamicBone.m_Colliders.Select(collider => collider.name)));
    }
    Transform[] bones = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones;
    // The indices count ROOT as 0, pelvis, stomach, chest and head as 1 to 4, and boneN as N up to
    // 63, so with the default skin each index prints its own bone. A skin that inserts bones
    // shifts the later names; the tests expect ears1r at 14, for example.
    Console.WriteLine($"  body mesh bones: {bones.Length}; " + string.Join(", ", new[] { 14, 17, 61, 62 }.Select(i => $"{i}: {bones[i].name}")));
}

public static class CaptainBody
{
    public static GameObject Build()
    {
        var body = new GameObject("CaptainBody");
        GameObject model = Child("mdlCaptain", body);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        model.AddComponent<CharacterModel>();
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinCaptainDefault";
        defaultSkin.nameToken = "CAPTAIN_DEFAULT_SKIN_NAME";
        defaultSkin.rootObject = model;
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

        // The mesh is the model's first renderer and a direct child of the model, which is what
        // the dynamic-skin code looks for when it rewrites bone arrays. With the six parts after
        // it there are seven renderers in all.
        var bodyMesh = Child("CaptainMesh", model).AddComponent<SkinnedMeshRenderer>();
        for (int i = 1; i < 7; i++)
        {
            Child($"CaptainPart{i}", model).AddComponent<Renderer>();
        }
        GameObject root = Child("ROOT", Child("CaptainArmature", model));
        Child("head", Child("chest", Child("stomach", Child("pelvis", root))));
        for (int i = 5; i < 64; i++)
        {
            Child($"bone{i}", root);
        }
        // GetComponentsInChildren lists depth first, starting with the root itself: ROOT at 0, the
        // pelvis chain at 1 to 4, then bone5 to bone63. That gives 64 transforms, each at the
        // index that matches its number.
        bodyMesh.bones = root.GetComponentsInChildren<Transform>(true);
        return body;
    }

    private static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
