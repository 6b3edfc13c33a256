using System.Linq;
using UltimateSkin;
using Unity.Collections;
using UnityEngine;
using Xunit;

/// <summary>
/// A small skinned mesh and its bones. Bone 0 moves +2 on x, bone 1 turns 90 degrees about z,
/// bone 2 stays, bone 3 moves like bone 0 but its dual quaternion is negated (the other
/// hemisphere). Vertex 0 follows bone 0, vertex 1 bone 1, vertex 2 is half bone 1, half bone 2,
/// vertex 3 is half bone 0, half bone 3; with <c>unskinned</c> a vertex 4 has no bones.
/// </summary>
public class SkinningMesh
{
    public const float R = 0.70710678f;

    public Vector3[] positions = { V(1, 0, 0), V(1, 0, 0), V(1, 0, 0), V(0, 0, 0), V(1, 2, 3) };
    public Vector3[] normals = { V(0, 1, 0), V(1, 0, 0), V(1, 0, 0), V(0, 0, 1), V(0, 1, 0) };
    public Vector4[] tangents = { new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, -1), new Vector4(0, 0, 1, 1), new Vector4(1, 0, 0, 1), new Vector4(0, 0, 1, 1) };
    public byte[] counts = { 1, 1, 2, 2, 0 };
    public BoneWeight1[] weights = { W(0, 1), W(1, 1), W(1, 0.5f), W(2, 0.5f), W(0, 0.5f), W(3, 0.5f) };
    public Matrix4x4[] matrices =
    {
        new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1, m03 = 2 },
        new Matrix4x4 { m01 = -1, m10 = 1, m22 = 1, m33 = 1 },
        new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 },
        new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1, m03 = 2 },
    };
    public DualQuaternion[] dqs;

    public SkinningMesh(bool unskinned = false)
    {
        int n = unskinned ? 5 : 4;
        positions = positions.Take(n).ToArray();
        normals = normals.Take(n).ToArray();
        tangents = tangents.Take(n).ToArray();
        counts = counts.Take(n).ToArray();
        dqs = matrices.Select(m => new DualQuaternion(m)).ToArray();
        dqs[3] = dqs[0] * -1f;
    }

    public int Count => positions.Length;

    /// <summary>Where each vertex's run of weights starts.</summary>
    public int[] Starts => counts.Select((c, v) => counts.Take(v).Sum(b => b)).ToArray();

    /// <summary>The weights as four slots a vertex, unused slots at weight 0.</summary>
    public BoneWeight[] FourSlotWeights => Enumerable.Range(0, Count).Select(v =>
    {
        BoneWeight1[] own = weights.Skip(Starts[v]).Take(counts[v]).Concat(Enumerable.Repeat(W(2, 0), 4)).ToArray();
        return new BoneWeight { boneIndex0 = own[0].boneIndex, weight0 = own[0].weight, boneIndex1 = own[1].boneIndex, weight1 = own[1].weight,
            boneIndex2 = own[2].boneIndex, weight2 = own[2].weight, boneIndex3 = own[3].boneIndex, weight3 = own[3].weight };
    }).ToArray();

    /// <summary>Skinned positions worked out by hand: dual quaternions with the scale, or linear blending.</summary>
    public static Vector3[] ExpectedPositions(bool dqs, float scale) => dqs
        ? new[] { V(scale + 2, 0, 0), V(0, scale, 0), V(scale * R, scale * R, 0), V(2, 0, 0) }
        : new[] { V(3, 0, 0), V(0, 1, 0), V(0.5f, 0.5f, 0), V(2, 0, 0) };

    public static readonly Vector3[] ExpectedNormals = { V(0, 1, 0), V(0, 1, 0), V(R, R, 0), V(0, 0, 1) };
    public static readonly Vector4[] ExpectedTangents = { new Vector4(1, 0, 0, 1), new Vector4(0, 1, 0, -1), new Vector4(0, 0, 1, 1), new Vector4(1, 0, 0, 1) };

    public static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
    public static BoneWeight1 W(int bone, float weight) => new BoneWeight1 { boneIndex = bone, weight = weight };
    public static NativeArray<T> NA<T>(T[] items) where T : struct => new NativeArray<T>(items, Allocator.Temp);
    public static T[] Filled<T>(int n, T value) => Enumerable.Repeat(value, n).ToArray();

    public static void Same(Vector3[] expected, Vector3[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
            Assert.True(expected[i] == actual[i], $"vertex {i}: expected {expected[i].ToString("F5")}, got {actual[i].ToString("F5")}");
    }

    public static void Same(Vector4[] expected, Vector4[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
            Assert.True(expected[i] == actual[i], $"vertex {i}: expected {expected[i].ToString("F5")}, got {actual[i].ToString("F5")}");
    }
}
