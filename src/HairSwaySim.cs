using System;
using System.Linq;
using UnityEngine;

namespace LongHairstyles;

/// <summary>Sway bones that follow the body with some lag, as damped springs back to rest, and are pushed by the wind.</summary>
public sealed class HairSwaySim
{
    private const float Stiffness = 40f, Damping = 6f, WindForce = 8f;

    // Amount scales the swing away from rest, WindAmount the wind's push.
    public static float Amount = 1f, WindAmount = 1f;

    public readonly Transform[] Bones;
    public Vector3 Wind;

    private readonly HairMesh.Rig _rig;
    private readonly Vector3[] _places, _velocities;

    public HairSwaySim(HairMesh.Rig rig, Transform[] bodyBones)
    {
        _rig = rig;
        Bones = new Transform[rig.Names.Length];
        for (int i = 0; i < Bones.Length; i++)
        {
            var parent = Array.IndexOf(rig.Names, rig.Parents[i]);
            Bones[i] = new GameObject(rig.Names[i]).transform;
            Bones[i].parent = parent >= 0 ? Bones[parent] : bodyBones.First(bone => bone.name == rig.Parents[i]);
            Bones[i].localPosition = rig.Offsets[i];
        }
        _places = Bones.Select(bone => bone.position).ToArray();
        _velocities = new Vector3[Bones.Length];
    }

    public void Step(float dt)
    {
        // A long frame is taken as a short one so that the spring cannot overshoot.
        dt = Math.Min(dt, 0.03f);
        foreach (var chain in _rig.Chains)
            foreach (var i in chain)
            {
                var rest = Bones[i].parent.localToWorldMatrix.MultiplyPoint3x4(_rig.Offsets[i]);
                var force = (rest - _places[i]) * Stiffness - _velocities[i] * Damping + Wind * (WindAmount * WindForce);
                _velocities[i] += force * dt;
                _places[i] += _velocities[i] * dt;
                Bones[i].position = rest + (_places[i] - rest) * Amount;
            }
    }

    public void Destroy()
    {
        foreach (var bone in Bones)
            if (bone)
                UnityEngine.Object.Destroy(bone.gameObject);
    }
}
