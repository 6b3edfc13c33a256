using System;
using Unity.Collections;
using UltimateSkin;
using UnityEngine;

/// <summary>
/// The program's start. Unity cannot run here, so this plays its part: it builds the data that
/// Unity would hand over and sets the project's classes going.
/// </summary>
public static class Program
{
    public static void Main()
    {
        SkinMesh();
        Scene.Run();
    }

    /// <summary>
    /// Skins a strip of four vertices along x with two bones: bone 0 stays, bone 1 turns the strip
    /// up by 90 degrees about z around x = 1.5. The middle vertices are shared by both bones.
    /// Prints the positions and bounds that dual quaternion and linear blend skinning give.
    /// </summary>
    static void SkinMesh()
    {
        Vector3[] positions = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0) };
        Matrix4x4[] boneMatrices =
        {
            new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 },
            new Matrix4x4 { m01 = -1, m10 = 1, m22 = 1, m33 = 1, m03 = 1.5f, m13 = -1.5f },
        };
        DualQuaternion[] boneDQs = { new DualQuaternion(boneMatrices[0]), new DualQuaternion(boneMatrices[1]) };

        // The weights are grouped per vertex, as many as its bonesPerVertex entry says.
        NativeArray<byte> bonesPerVertex = new NativeArray<byte>(new byte[] { 1, 2, 2, 1 }, Allocator.Temp);
        NativeArray<BoneWeight1> boneWeights = new NativeArray<BoneWeight1>(new[]
        {
            Weight(0, 1f),
            Weight(0, 0.75f), Weight(1, 0.25f),
            Weight(0, 0.25f), Weight(1, 0.75f),
            Weight(1, 1f),
        }, Allocator.Temp);

        Vector3[] dqsPositions = new Vector3[positions.Length];
        Vector3[] lbsPositions = new Vector3[positions.Length];
        SkinningLibrary.CalculateSkinDQSCPU(dqsPositions, null, null, out Bounds dqsBounds, positions, null, null,
            bonesPerVertex, boneWeights, boneDQs, 1f, false, false, false, false);
        SkinningLibrary.CalculateSkinLBSCPU(lbsPositions, null, null, out Bounds lbsBounds, positions, null, null,
            bonesPerVertex, boneWeights, boneMatrices, false, false, false, false);

        Console.WriteLine("Skinned mesh: rest position -> dual quaternion | linear blend");
        for (int v = 0; v < positions.Length; v++)
        {
            Console.WriteLine($"  v{v} {positions[v]} -> {dqsPositions[v]} | {lbsPositions[v]}");
        }
        Console.WriteLine($"  bounds center {dqsBounds.center} | {lbsBounds.center}, extents {dqsBounds.extents} | {lbsBounds.extents}");

        bonesPerVertex.Dispose();
        boneWeights.Dispose();
    }

    static BoneWeight1 Weight(int boneIndex, float weight) => new BoneWeight1 { boneIndex = boneIndex, weight = weight };
}
