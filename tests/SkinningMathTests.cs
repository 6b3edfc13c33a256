/*
 * Checks the dual quaternion product and normalization, motion vectors, bounds under a matrix, and
 * how a requested process option is adjusted to the play state. Points are compared with Vector3's
 * approximate ==.
 */
using UltimateSkin;
using UnityEngine;
using Xunit;
using static SkinningMesh;

/// <summary>
/// Tests in this collection set the static Application.isPlaying, so the collection is kept from
/// running in parallel with others.
/// </summary>
[CollectionDefinition("Application.isPlaying", DisableParallelization = true)]
public class ApplicationIsPlayingCollection { }

public class SkinningMathTests
{
    static readonly DualQuaternion Move = new DualQuaternion(Quaternion.identity, V(2, 0, 0));
    /// <summary>
    /// The quaternion (0, 0, sin 45, cos 45) turns 90 degrees about z, taking (1, 0, 0) to (0, 1,
    /// 0).
    /// </summary>
    static readonly DualQuaternion Turn = new DualQuaternion(new Quaternion(0, 0, R, R), V(0, 0, 0));

    [Fact]
    public void DualQuaternionProductAppliesTheRightOperandFirstAndTransformRotatesThenMoves()
    {
        // Move * Turn first turns (1, 0, 0) to (0, 1, 0), then moves it to (2, 1, 0). Turn * Move
        // first moves it to (3, 0, 0), then turns that to (0, 3, 0).
        Assert.True((Move * Turn).Transform(V(1, 0, 0)) == V(2, 1, 0));
        Assert.True((Turn * Move).Transform(V(1, 0, 0)) == V(0, 3, 0));
        Assert.True(new DualQuaternion(new Quaternion(0, 0, R, R), V(0, 0, 5)).Transform(V(1, 0, 0)) == V(0, 1, 5));
    }

    [Fact]
    public void DualQuaternionNormalizeRestoresUnitLengthAndKeepsTheTransform()
    {
        // Multiplying by 3 gives the rotation part a length of 3. Normalize must bring it back to
        // 1 without changing where points land.
        DualQuaternion dq = (Move * Turn) * 3f;
        dq.Normalize();
        Assert.Equal(1f, dq.qrot.magnitude, 5);
        Assert.True(dq.Transform(V(1, 0, 0)) == V(2, 1, 0));
    }

    [Fact]
    public void MotionVectorsAreTheChangeSinceTheLastCall()
    {
        Vector3[] last = { V(0, 0, 0), V(1, 1, 1) }, now = { V(1, 0, 0), V(1, 1, 3) }, motion = new Vector3[2];

        // Motion is now minus last, and last is overwritten with now, so a second call with the
        // same positions gives zeros.
        SkinningUtilities.ComputeMotionVectors(last, now, motion);
        Same(new[] { V(1, 0, 0), V(0, 0, 2) }, motion);
        Same(now, last);

        SkinningUtilities.ComputeMotionVectors(last, now, motion);
        Same(new[] { V(0, 0, 0), V(0, 0, 0) }, motion);
    }

    [Fact]
    public void TransformBoundsOfABoxTurned45DegreesEnclosesItsCorners()
    {
        // 45 degrees about y, then 2 along z.
        Matrix4x4 matrix = new Matrix4x4 { m00 = R, m02 = R, m11 = 1, m20 = -R, m22 = R, m33 = 1, m23 = 2 };

        // The box spans x 0.5..1.5 and z -0.5..0.5. Its center (1, 0, 0) maps to (R, 0, 2 - R),
        // and each half-extent of 0.5 along x and z spreads to 0.5R + 0.5R = R.
        Bounds bounds = SkinningUtilities.TransformBounds(new Bounds(V(1, 0, 0), V(1, 1, 1)), matrix);

        Assert.True(bounds.center == V(R, 0, 2 - R), bounds.center.ToString("F5"));
        Assert.True(bounds.extents == V(R, 0.5f, R), bounds.extents.ToString("F5"));
    }
}

[Collection("Application.isPlaying")]
public class SkinningProcessOptionTests
{
    /// <summary>
    /// In play mode a requested CpuJobs or Gpu falls back to CpuJob, while Cpu and CpuJob stay as
    /// asked. Outside play mode both shown requests become Cpu.
    /// </summary>
    [Theory]
    [InlineData(true, Structs.ProcessOption.Cpu, Structs.ProcessOption.Cpu)]
    [InlineData(true, Structs.ProcessOption.CpuJob, Structs.ProcessOption.CpuJob)]
    [InlineData(true, Structs.ProcessOption.CpuJobs, Structs.ProcessOption.CpuJob)]
    [InlineData(true, Structs.ProcessOption.Gpu, Structs.ProcessOption.CpuJob)]
    [InlineData(false, Structs.ProcessOption.CpuJob, Structs.ProcessOption.Cpu)]
    [InlineData(false, Structs.ProcessOption.Gpu, Structs.ProcessOption.Cpu)]
    public void ValidateProcessOptionFallsBackInPlayModeAndUsesCpuOutsideIt(bool playing, Structs.ProcessOption asked, Structs.ProcessOption expected)
    {
        try
        {
            Application.isPlaying = playing;
            Assert.Equal(expected, Structs.ValidateProcessOption(asked));
        }
        finally
        {
            // Resetting to true, whatever value the test set, leaves play mode on for the tests
            // that follow.
            Application.isPlaying = true;
        }
    }
}
