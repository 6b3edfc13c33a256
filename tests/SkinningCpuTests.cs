/*
 * Checks the CPU skinning routines against positions, normals, tangents and bounds worked out by
 * hand for the four-vertex SkinningMesh. Skin is the dispatch point for the newer routines: it
 * wraps counts and weights in NativeArrays and picks dual quaternion skinning, which takes the
 * scale, or linear blending, which has no scale. Where a test must tell unwritten slots from
 * written ones, the outputs start filled with a sentinel.
 */
using UltimateSkin;
using UnityEngine;
using Xunit;
using static SkinningMesh;

public class SkinningCpuTests
{
    /// <summary>
    /// Sentinel for outputs a routine must leave alone. No expected normal or tangent equals it, so
    /// a slot that was not touched still compares equal after the call.
    /// </summary>
    static readonly Vector3 Unset3 = V(9, 9, 9);
    static readonly Vector4 Unset4 = new Vector4(9, 9, 9, 9);

    /// <summary>Runs CalculateSkinDQSCPU (with the scale) or CalculateSkinLBSCPU on the mesh.</summary>
    static Bounds Skin(SkinningMesh m, bool dqs, float scale, Vector3[] outP, Vector3[] outN, Vector4[] outT, bool sN, bool mN, bool sT, bool mT)
    {
        Bounds bounds;
        if (dqs)
            SkinningLibrary.CalculateSkinDQSCPU(outP, outN, outT, out bounds, m.positions, m.normals, m.tangents, NA(m.counts), NA(m.weights), m.dqs, scale, sN, mN, sT, mT);
        else
            SkinningLibrary.CalculateSkinLBSCPU(outP, outN, outT, out bounds, m.positions, m.normals, m.tangents, NA(m.counts), NA(m.weights), m.matrices, sN, mN, sT, mT);
        return bounds;
    }

    [Theory]
    [InlineData(true, 1f)]
    [InlineData(true, 2f)]
    [InlineData(false, 1f)]
    public void SkinsTranslationTurnBlendAndScaleAsWorkedOutByHand(bool dqs, float scale)
    {
        SkinningMesh m = new SkinningMesh();
        Vector3[] p = new Vector3[4], n = new Vector3[4];
        Vector4[] t = new Vector4[4];

        Bounds bounds = Skin(m, dqs, scale, p, n, t, true, true, true, true);

        Same(ExpectedPositions(dqs, scale), p);
        Same(ExpectedNormals, n);
        Same(ExpectedTangents, t);
        // x runs from 0 (vertex 1) to 2 + scale (vertex 0), y from 0 to scale (vertex 1).
        Assert.True(bounds.center == V((scale + 2) / 2, scale / 2, 0), bounds.center.ToString());
        // With scale 2 the box spans x 0..4 and y 0..2, so center and extents are both (2, 1, 0).
        // Every vertex has z 0, so the z extent is 0.
        Assert.True(bounds.extents == V((scale + 2) / 2, scale / 2, 0), bounds.extents.ToString());
    }

    /// <summary>
    /// The rows encode the rule under test. Normals are written only when both sN and mN hold.
    /// Tangents are written only when normals are and both sT and mT hold, so rows two and three
    /// write normals but no tangents.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, true, true)]
    [InlineData(true, true, false, true, true, false)]
    [InlineData(true, true, true, false, true, false)]
    [InlineData(true, false, true, true, false, false)]
    [InlineData(false, true, true, true, false, false)]
    public void WritesNormalsOnlyWhenAskedAndPresentAndTangentsOnlyWithThem(bool sN, bool mN, bool sT, bool mT, bool normalsWritten, bool tangentsWritten)
    {
        foreach (bool dqs in new[] { true, false })
        {
            SkinningMesh m = new SkinningMesh();
            Vector3[] p = new Vector3[4], n = Filled(4, Unset3);
            Vector4[] t = Filled(4, Unset4);

            Bounds bounds = Skin(m, dqs, 1f, p, n, t, sN, mN, sT, mT);

            Same(ExpectedPositions(dqs, 1f), p);
            Same(normalsWritten ? ExpectedNormals : Filled(4, Unset3), n);
            Same(tangentsWritten ? ExpectedTangents : Filled(4, Unset4), t);
            // At scale 1, both algorithms put positions in x 0..3 and y 0..1, which gives the
            // shared center (1.5, 0.5, 0).
            Assert.True(bounds.center == V(1.5f, 0.5f, 0), bounds.center.ToString());
        }
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    public void LegacyThreadSafeRoutinesSkinFourSlotWeightsAndHonourTheirFlags(bool dqs, bool sN, bool sT)
    {
        SkinningMesh m = new SkinningMesh();
        Vector3[] p = new Vector3[4], n = Filled(4, Unset3);
        Vector4[] t = Filled(4, Unset4);
        // The scale reaches only the dual quaternion routine; ExpectedPositions ignores it for
        // linear blending.
        float scale = 2f;

        if (dqs)
        {
            DualQuaternionSkinning.DualQuaternionSkinningLegacyThreadSafe(p, n, t, m.positions, m.normals, m.tangents, m.FourSlotWeights, m.dqs, scale, sN, sT);
        }
        else
        {
            // Only the linear blend legacy routine reports bounds, so bounds are checked in this
            // branch alone.
            LinearBlendSkinning.LinearBlendSkinningLegacyThreadSafe(p, n, t, out Bounds bounds, m.positions, m.normals, m.tangents, m.FourSlotWeights, m.matrices, sN, sT);
            Assert.True(bounds.center == V(1.5f, 0.5f, 0) && bounds.extents == V(1.5f, 0.5f, 0), bounds.center + " " + bounds.extents);
        }

        Same(ExpectedPositions(dqs, scale), p);
        // Unlike the newer routines, the legacy ones take sN and sT independently: the row with sN
        // false and sT true still expects skinned tangents.
        Same(sN ? ExpectedNormals : Filled(4, Unset3), n);
        Same(sT ? ExpectedTangents : Filled(4, Unset4), t);
    }
}
