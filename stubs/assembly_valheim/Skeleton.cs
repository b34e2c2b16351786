/*
 * Stand-in for the game's player model (assembly_valheim's Player prefab "Visual" child): a
 * humanoid skeleton with every HumanBodyBones bone as a transform (hips, spine, chest, upper chest,
 * neck, head, eyes, jaw, shoulders, arms, hands with thumb/index/middle/ring/little proximal,
 * intermediate and distal, legs, feet, toes), standing at the object's origin, facing +Z, arms down,
 * and the model's Animator over it with the player controller's bool parameter attach_chair
 * (built with the engine stand-in's RuntimeAnimatorController.Create and Animator.SetBone).
 */
using System.Collections.Generic;
using UnityEngine;

internal static class HumanSkeleton
{
    private struct Bone
    {
        public HumanBodyBones Id;
        public HumanBodyBones Parent;
        public Vector3 Position;

        public Bone(HumanBodyBones id, HumanBodyBones parent, float x, float y, float z)
        {
            Id = id;
            Parent = parent;
            Position = new Vector3(x, y, z);
        }
    }

    private const HumanBodyBones Root = HumanBodyBones.LastBone;

    /// <summary>Bones of the left side and the middle; the right side mirrors the left in x.</summary>
    private static List<Bone> Bones()
    {
        var b = new List<Bone>
        {
            new Bone(HumanBodyBones.Hips, Root, 0f, 1.00f, 0f),
            new Bone(HumanBodyBones.Spine, HumanBodyBones.Hips, 0f, 1.10f, 0f),
            new Bone(HumanBodyBones.Chest, HumanBodyBones.Spine, 0f, 1.25f, 0f),
            new Bone(HumanBodyBones.UpperChest, HumanBodyBones.Chest, 0f, 1.38f, 0f),
            new Bone(HumanBodyBones.Neck, HumanBodyBones.UpperChest, 0f, 1.55f, 0f),
            new Bone(HumanBodyBones.Head, HumanBodyBones.Neck, 0f, 1.65f, 0f),
            new Bone(HumanBodyBones.Jaw, HumanBodyBones.Head, 0f, 1.62f, 0.08f),
            new Bone(HumanBodyBones.LeftEye, HumanBodyBones.Head, -0.03f, 1.72f, 0.09f),
            new Bone(HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, -0.10f, 0.95f, 0f),
            new Bone(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, -0.10f, 0.52f, 0.01f),
            new Bone(HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, -0.10f, 0.09f, 0f),
            new Bone(HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, -0.10f, 0.02f, 0.13f),
            new Bone(HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, -0.06f, 1.48f, 0f),
            new Bone(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, -0.20f, 1.46f, 0f),
            new Bone(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, -0.23f, 1.18f, 0f),
            new Bone(HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, -0.25f, 0.93f, 0f),
        };
        // Fingers: proximal, intermediate, distal, 3 cm apart downwards, side by side along z.
        AddFinger(b, HumanBodyBones.LeftThumbProximal, -0.24f, 0.90f, 0.045f, -0.025f);
        AddFinger(b, HumanBodyBones.LeftIndexProximal, -0.25f, 0.85f, 0.03f, -0.03f);
        AddFinger(b, HumanBodyBones.LeftMiddleProximal, -0.25f, 0.845f, 0.01f, -0.032f);
        AddFinger(b, HumanBodyBones.LeftRingProximal, -0.25f, 0.85f, -0.01f, -0.03f);
        AddFinger(b, HumanBodyBones.LeftLittleProximal, -0.25f, 0.86f, -0.03f, -0.025f);

        int n = b.Count;
        for (int i = 0; i < n; i++)
        {
            Bone l = b[i];
            HumanBodyBones r = Mirror(l.Id);
            if (r == l.Id) continue;
            b.Add(new Bone(r, Mirror(l.Parent), -l.Position.x, l.Position.y, l.Position.z));
        }
        return b;
    }

    private static void AddFinger(List<Bone> b, HumanBodyBones proximal, float x, float y, float z, float step)
    {
        b.Add(new Bone(proximal, HumanBodyBones.LeftHand, x, y, z));
        b.Add(new Bone(proximal + 1, proximal, x, y + step, z));
        b.Add(new Bone(proximal + 2, proximal + 1, x, y + 2f * step, z));
    }

    /// <summary>The right-side bone of a left-side one (Unity's numbering); others map to themselves.</summary>
    private static HumanBodyBones Mirror(HumanBodyBones id)
    {
        int i = (int)id;
        if (id == Root) return Root;
        if (i >= 1 && i <= 6) return i % 2 == 1 ? (HumanBodyBones)(i + 1) : id;       // legs, feet
        if (i >= 11 && i <= 22) return i % 2 == 1 ? (HumanBodyBones)(i + 1) : id;     // shoulders .. eyes
        if (i >= 24 && i <= 38) return (HumanBodyBones)(i + 15);                        // left fingers -> right
        return id;
    }

    /// <summary>Builds the bones under model and gives it the humanoid Animator.</summary>
    public static Animator Build(GameObject model)
    {
        var made = new Dictionary<HumanBodyBones, Transform>();
        Transform root = model.transform;
        foreach (Bone bone in Bones())
        {
            Transform parent = bone.Parent == Root ? root : made[bone.Parent];
            GameObject go = new GameObject(bone.Id.ToString());
            go.transform.SetParent(parent, false);
            go.transform.position = root.TransformPoint(bone.Position);
            made[bone.Id] = go.transform;
        }
        Animator animator = model.AddComponent<Animator>();
        animator.runtimeAnimatorController = RuntimeAnimatorController.Create("PlayerController", new[]
        {
            new AnimatorControllerParameter { name = "attach_chair", type = AnimatorControllerParameterType.Bool }
        });
        foreach (var kv in made) animator.SetBone(kv.Key, kv.Value);
        return animator;
    }
}
