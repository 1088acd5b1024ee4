/*
 * Adds extra prefab parts to a character model whenever a skin is applied, and removes them again.
 * Callers register modifications per skin name token with AddModification and mark tokens with
 * AddSkinDef. SkinDefApply wraps the skin's own apply: it first undoes whatever it put on that
 * model last time, then instantiates each modification of the new skin. Apply parents a prefab
 * copy under a named bone, splices its transforms into the body mesh bone arrays, and can build a
 * DynamicBone with colliders from plain data classes through reflection. It returns a closure that
 * undoes exactly those changes.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    public class DynamicSkinManager
    {
        /// <summary>
        /// Must be set before a failing apply reaches the catch in SkinDefApply, which logs through
        /// this field.
        /// </summary>
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Modifications for each token are kept in ascending key order. The key only sets that
        /// order; the insert position comes from each Modification's own boneIndex. Adding the same
        /// key twice for one token throws from SortedList.Add.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, Modification>> modificationsBySkin = new Dictionary<string, SortedList<int, Modification>>();
        /// <summary>
        /// Only tokens in this set get parts applied. Each such token also needs at least one
        /// AddModification entry, or the lookup in SkinDefApply throws and the error is logged.
        /// </summary>
        private readonly HashSet<string> skinsWithModifications = new HashSet<string>();
        /// <summary>
        /// For each model, the undo closures of the parts currently on it, in the order they were
        /// applied.
        /// </summary>
        private readonly Dictionary<GameObject, List<Action>> appliedByModel = new Dictionary<GameObject, List<Action>>();

        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modificationsBySkin.ContainsKey(skinNameToken))
            {
                modificationsBySkin[skinNameToken] = new SortedList<int, Modification>();
            }
            modificationsBySkin[skinNameToken].Add(boneIndex, modification);
        }

        public void AddSkinDef(SkinDef skinDef) => skinsWithModifications.Add(skinDef.nameToken);

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The original apply runs first and outside the try, so the skin's ordinary changes
            // stay in place even when the dynamic parts fail.
            orig(self, modelObject);
            try
            {
                // Removing the previous parts first keeps a second apply of the same skin from
                // stacking a second set.
                if (appliedByModel.TryGetValue(modelObject, out List<Action> applied))
                {
                    appliedByModel.Remove(modelObject);
                    // Undoing the newest part first means a part whose colliders sit on an earlier
                    // part's bones is removed before that earlier part.
                    applied.Reverse();
                    applied.ForEach(remove => remove());
                }
                if (skinsWithModifications.Contains(self.nameToken))
                {
                    // The list is stored before any part is applied, so if one modification
                    // throws, the parts already added are still undone on the next apply.
                    var removals = appliedByModel[modelObject] = new List<Action>();
                    // In ascending order, each InsertRange sees the bone array already grown by
                    // the earlier entries. For example, inserting three bones at 14 moves the old
                    // bone 14 to 17, and a later index counts those three.
                    foreach (Modification modification in modificationsBySkin[self.nameToken].Values)
                    {
                        removals.Add(Apply(modification, modelObject));
                    }
                }
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to apply the dynamic parts of \"{self.name}\" to \"{modelObject.name}\"");
                InstanceLogger.LogError(ex);
            }
        }

        private static Action Apply(Modification modification, GameObject model)
        {
            // This snapshot is taken before instantiating, so the parent and collider bones can be
            // any bone already on the model, including earlier parts' bones, but not this prefab's
            // own. First throws if no bone has the name, and the caller's catch turns that into a
            // warning.
            Transform[] modelBones = model.GetComponentsInChildren<Transform>(true);
            GameObject instance = UnityEngine.Object.Instantiate(modification.prefab, modelBones.First(bone => bone.name == modification.parentName), false);
            Transform[] bones = modification.affectsBaseModel ? instance.GetComponentsInChildren<Transform>(true) : new Transform[0];
            // Only skinned meshes that are direct children of the model are rewritten. The closure
            // below captures this array, so the undo touches the same meshes.
            SkinnedMeshRenderer[] bodyMeshes = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(mesh => mesh.transform.parent == model.transform).ToArray();
            foreach (SkinnedMeshRenderer bodyMesh in bodyMeshes)
            {
                List<Transform> meshBones = bodyMesh.bones.ToList();
                // Insertion at boneIndex shifts every following bone. boneIndex must lie between 0
                // and the array length, or InsertRange throws. When affectsBaseModel is false,
                // nothing is inserted.
                meshBones.InsertRange(modification.boneIndex, bones);
                bodyMesh.bones = meshBones.ToArray();
            }

            DynamicBoneData data = modification.dynamicBoneData;
            var colliders = new List<DynamicBoneCollider>();
            DynamicBone dynamicBone = null;
            if (data != null)
            {
                dynamicBone = instance.AddComponent<DynamicBone>();
                foreach (DynamicBoneColliderData colliderData in data.m_Colliders)
                {
                    var collider = modelBones.First(bone => bone.name == colliderData.m_parent_name).gameObject.AddComponent<DynamicBoneCollider>();
                    CopySettings(colliderData, collider);
                    colliders.Add(collider);
                }
                // Only fields with the same name and type are copied. m_Root, m_Colliders and
                // m_Exclusions hold names or data lists here but transforms or components on
                // DynamicBone, so they are skipped and filled in just below.
                CopySettings(data, dynamicBone);
                dynamicBone.m_Root = instance.GetComponentsInChildren<Transform>(true).First(bone => bone.name == data.m_Root);
                dynamicBone.m_Colliders = colliders;
                // Exclusions are looked up under m_Root, so m_Root has to be set first; a name
                // missing from that subtree throws.
                dynamicBone.m_Exclusions = data.m_Exclusions.Select(name => dynamicBone.m_Root.gameObject.GetComponentsInChildren<Transform>(true).First(bone => bone.name == name)).ToList();
            }

            return () =>
            {
                // The undo destroys the colliders, the DynamicBone if it is still alive, and then
                // the instance. Finally it strips the inserted transforms from each captured mesh
                // by identity, so bones added by other parts stay.
                colliders.ForEach(UnityEngine.Object.Destroy);
                if (dynamicBone)
                {
                    UnityEngine.Object.Destroy(dynamicBone);
                }
                UnityEngine.Object.Destroy(instance);
                foreach (SkinnedMeshRenderer bodyMesh in bodyMeshes)
                {
                    bodyMesh.bones = bodyMesh.bones.Except(bones).ToArray();
                }
            };
        }

        /// <summary>
        /// Copies each public field of data onto the public field of component with the same name,
        /// but only when the types are exactly equal; other fields are left as they are. For
        /// example, the float m_Radius is copied, while m_parent_name has no counterpart and is
        /// ignored.
        /// </summary>
        private static void CopySettings(object data, Component component)
        {
            foreach (FieldInfo setting in data.GetType().GetFields())
            {
                FieldInfo field = component.GetType().GetField(setting.Name);
                if (field?.FieldType == setting.FieldType)
                {
                    field.SetValue(component, setting.GetValue(data));
                }
            }
        }
    }

    /// <summary>
    /// Describes one part: the prefab, loaded from the bundle at construction; the bone it is
    /// parented to; where its transforms go in the body mesh bones; and whether they go there at
    /// all. When dynamicBoneData is set, a DynamicBone is also added.
    /// </summary>
    public class Modification
    {
        public DynamicBoneData dynamicBoneData;

        internal readonly GameObject prefab;
        internal readonly string parentName;
        internal readonly int boneIndex;
        internal readonly bool affectsBaseModel;

        public Modification(string prefabName, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            prefab = assetBundle.LoadAsset<GameObject>(prefabName);
            this.parentName = parentName;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
        }
    }

    /// <summary>
    /// Field names match DynamicBone's so that CopySettings can transfer the ones with equal types;
    /// m_Root and m_Exclusions name bones that are resolved under the instance.
    /// </summary>
    public class DynamicBoneData
    {
        public readonly string m_Root;
        public readonly float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius, m_EndLength;
        public readonly AnimationCurve m_DampingDistrib, m_ElasticityDistrib, m_StiffnessDistrib, m_InertDistrib, m_RadiusDistrib;
        public readonly Vector3 m_EndOffset, m_Gravity, m_Force;
        public readonly List<DynamicBoneColliderData> m_Colliders;
        public readonly List<string> m_Exclusions;
        public readonly DynamicBone.FreezeAxis m_FreezeAxis;

        public DynamicBoneData(string m_Root, float m_Damping, AnimationCurve m_DampingDistrib, float m_Elasticity, AnimationCurve m_ElasticityDistrib,
            float m_Stiffness, AnimationCurve m_StiffnessDistrib, float m_Inert, AnimationCurve m_InertDistrib, float m_Radius, AnimationCurve m_RadiusDistrib,
            float m_EndLength, Vector3 m_EndOffset, Vector3 m_Gravity, Vector3 m_Force, List<DynamicBoneColliderData> m_Colliders, List<string> m_Exclusions,
            DynamicBone.FreezeAxis m_FreezeAxis)
        {
            this.m_Root = m_Root;
            this.m_Damping = m_Damping;
            this.m_DampingDistrib = m_DampingDistrib;
            this.m_Elasticity = m_Elasticity;
            this.m_ElasticityDistrib = m_ElasticityDistrib;
            this.m_Stiffness = m_Stiffness;
            this.m_StiffnessDistrib = m_StiffnessDistrib;
            this.m_Inert = m_Inert;
            this.m_InertDistrib = m_InertDistrib;
            this.m_Radius = m_Radius;
            this.m_RadiusDistrib = m_RadiusDistrib;
            this.m_EndLength = m_EndLength;
            this.m_EndOffset = m_EndOffset;
            this.m_Gravity = m_Gravity;
            this.m_Force = m_Force;
            this.m_Colliders = m_Colliders;
            this.m_Exclusions = m_Exclusions;
            this.m_FreezeAxis = m_FreezeAxis;
        }
    }

    public class DynamicBoneColliderData
    {
        /// <summary>
        /// Names the model bone that receives this collider; the other fields are copied onto it.
        /// </summary>
        public readonly string m_parent_name;
        public readonly DynamicBoneCollider.Direction m_Direction;
        public readonly Vector3 m_Center;
        public readonly DynamicBoneCollider.Bound m_Bound;
        public readonly float m_Radius, m_Height;

        public DynamicBoneColliderData(string m_parent_name, DynamicBoneCollider.Direction m_Direction, Vector3 m_Center, DynamicBoneCollider.Bound m_Bound, float m_Radius, float m_Height)
        {
            this.m_parent_name = m_parent_name;
            this.m_Direction = m_Direction;
            this.m_Center = m_Center;
            this.m_Bound = m_Bound;
            this.m_Radius = m_Radius;
            this.m_Height = m_Height;
        }
    }
}
