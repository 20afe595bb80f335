/*
 * Turns a style's .hair text into vertex positions, a bone name per vertex, per-submesh triangles
 * and a rig of sway bones grouped into chains. Build then makes a skinned mesh from that Data and
 * the body's bones, and BoundsFor gives a box around the vertices. Positions are points in the
 * root transform's space. In the built mesh the body bones come first and the sway bones follow
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace LongHairstyles;

/// <summary>Reads a .hair text ("bone NAME PARENT X Y Z", "v X Y Z BONE", "f A B C", "sub") and builds its mesh.</summary>
public static class HairMesh
{
    public sealed class Rig
    {
        public string[] Names, Parents;
        public Vector3[] Offsets;
        public int[][] Chains;
    }

    public sealed class Data
    {
        public Vector3[] Positions;
        public string[] VertexBones, Bones;
        public int[][] Submeshes;
        public int TriangleCount;
        public Rig Rig;
    }

    public static Data Parse(string id, string text)
    {
        var names = new List<string>();
        var parents = new List<string>();
        var offsets = new List<Vector3>();
        var positions = new List<Vector3>();
        var vertexBones = new List<string>();
        var submeshes = new List<List<int>> { new List<int>() };
        var lines = text.Split('\n');
        int n = 0;
        try
        {
            for (; n < lines.Length; n++)
            {
                // Splitting on null breaks at any whitespace, so a '\r' left by Windows line ends
                // is dropped, and a blank line gives no fields, which the null case skips.
                var f = lines[n].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (f.FirstOrDefault())
                {
                    case null:
                        break;
                    case "bone" when f.Length == 6:
                        // The parent is added before the check, so a bone naming itself as parent
                        // fails too, as does a repeated name; it also means every sway parent is
                        // declared before its child.
                        parents.Add(f[2]);
                        // A sway bone is declared before anything hangs on it.
                        if (names.Concat(parents).Concat(vertexBones).Contains(f[1]))
                            throw new FormatException($"bone {f[1]} is unknown where it is used");
                        names.Add(f[1]);
                        offsets.Add(Vector(f, 3));
                        break;
                    case "v" when f.Length == 5:
                        positions.Add(Vector(f, 1));
                        vertexBones.Add(f[4]);
                        break;
                    case "f" when f.Length == 4:
                        var triangle = f.Skip(1).Select(int.Parse).ToArray();
                        // Indices count only the vertices read so far: with one vertex, "f 0 0 1"
                        // fails because 1 is not below 1, and none of that triangle is added.
                        submeshes.Last().AddRange(triangle.Any(i => i < 0 || i >= positions.Count) ? throw new FormatException("vertex index out of range") : triangle);
                        break;
                    case "sub" when f.Length == 1:
                        submeshes.Add(new List<int>());
                        break;
                    default:
                        throw new FormatException("bad record");
                }
            }
        }
        catch (FormatException e)
        {
            throw new FormatException($"{id}, line {n + 1}: {e.Message}");
        }

        // A chain starts at a sway bone hung on a body bone, then each bone hangs on the one before.
        var chains = new List<List<int>>();
        // Each bone joins the first chain ending in its parent, else it starts one, so a bone hung
        // on a sway bone that already has a follower also begins a chain. A on Head and B on A
        // give the single chain [0, 1].
        for (int i = 0; i < names.Count; i++)
        {
            var chain = chains.Find(c => names[c.Last()] == parents[i]);
            if (chain == null)
                chains.Add(chain = new List<int>());
            chain.Add(i);
        }

        // Except also drops repeats: for A on Head, B on A and a vertex on B, the names Head, A, B
        // leave Bones = [Head].
        return new Data
        {
            Positions = positions.ToArray(),
            VertexBones = vertexBones.ToArray(),
            Bones = parents.Concat(vertexBones).Except(names).ToArray(),
            Submeshes = submeshes.Select(s => s.ToArray()).ToArray(),
            TriangleCount = submeshes.Sum(s => s.Count) / 3,
            Rig = new Rig { Names = names.ToArray(), Parents = parents.ToArray(), Offsets = offsets.ToArray(), Chains = chains.Select(c => c.ToArray()).ToArray() },
        };
    }

    // Sway bone i is bone bones.Length + i, with a bind pose from its rest place.
    public static Mesh Build(Data data, Transform root, Transform[] bones, Matrix4x4[] bindPoses)
    {
        var rig = data.Rig;
        // A declared sway name wins over a body bone of that name and maps past the body bones:
        // with three body bones, sway bone 1 is index 4.
        int Index(string bone)
        {
            var sway = Array.IndexOf(rig.Names, bone);
            var body = Array.FindIndex(bones, b => b.name == bone);
            return sway >= 0 ? bones.Length + sway : body >= 0 ? body : throw new InvalidOperationException($"The body has no bone {bone}.");
        }

        var rest = new Matrix4x4[rig.Names.Length];
        // Parents are composed first, which holds because Parse puts every sway parent earlier.
        // With translations only, A at (0, .2, -.1) on a Head at (5, 1.6, 3) rests at (5, 1.8,
        // 2.9).
        for (int i = 0; i < rest.Length; i++)
        {
            var parent = Index(rig.Parents[i]);
            rest[i] = (parent < bones.Length ? bones[parent].localToWorldMatrix : rest[parent - bones.Length]) * Matrix4x4.Translate(rig.Offsets[i]);
        }

        // Each vertex is bound wholly to one bone. A sway bind pose is the inverse rest place
        // times the root's matrix, so a bone at its rest place draws a vertex where the root
        // would. bindPoses needs one entry per body bone, or the sway indices miss their poses.
        var mesh = new Mesh
        {
            vertices = data.Positions,
            boneWeights = data.VertexBones.Select(bone => new BoneWeight { boneIndex0 = Index(bone), weight0 = 1f }).ToArray(),
            bindposes = bindPoses.Concat(rest.Select(pose => pose.inverse * root.localToWorldMatrix)).ToArray(),
            subMeshCount = data.Submeshes.Length,
        };
        for (int i = 0; i < data.Submeshes.Length; i++)
            mesh.SetTriangles(data.Submeshes[i], i);
        return mesh;
    }

    /// <summary>
    /// Positions are moved from root space into the bone's space and boxed: x from -0.1 to 0.3
    /// gives centre 0.1 and size 0.4. Data with no vertices makes Min throw.
    /// </summary>
    public static Bounds BoundsFor(Data data, Transform root, Transform bone)
    {
        var toBone = bone.worldToLocalMatrix * root.localToWorldMatrix;
        var points = data.Positions.Select(toBone.MultiplyPoint3x4).ToArray();
        var min = new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z));
        var max = new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z));
        return new Bounds((min + max) * 0.5f, max - min);
    }

    private static Vector3 Vector(string[] f, int i) =>
        new Vector3(float.Parse(f[i], CultureInfo.InvariantCulture), float.Parse(f[i + 1], CultureInfo.InvariantCulture), float.Parse(f[i + 2], CultureInfo.InvariantCulture));
}
