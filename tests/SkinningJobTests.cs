/*
 * Checks the Job and Jobs skinning paths against the array routine, on the five-vertex mesh whose
 * vertex 4 has no bones. Each helper allocates Temp NativeArrays from the mesh, dispatches on dqs
 * and batch, and returns managed copies so the tests compare plain arrays. Direct writes separate
 * position, normal and tangent arrays; VertexBuffer writes one struct array per layout and splits
 * it back. Same, which uses the approximate == of Vector3 and Vector4, holds results to the array
 * routine. Assert.Equal, which compares exactly, holds Job and Jobs results to each other.
 */
using System.Linq;
using UltimateSkin;
using Unity.Collections;
using UnityEngine;
using Xunit;
using static SkinningMesh;

/// <summary>
/// The job paths against the array routines, on a mesh with an unskinned vertex and a scale of 2;
/// the parallel (Jobs) paths against their single-job (Job) siblings.
/// </summary>
public class SkinningJobTests
{
    /// <summary>
    /// Because the scale is not 1, a dual quaternion path that drops the scale shows up in the
    /// positions.
    /// </summary>
    const float Scale = 2f;
    /// <summary>
    /// Passed as the batch argument of every Jobs call; the helpers take 0 to mean the single-job
    /// path instead.
    /// </summary>
    const int Batch = 2;
    static readonly Vector3 Unset3 = V(9, 9, 9);
    static readonly Vector4 Unset4 = new Vector4(9, 9, 9, 9);

    /// <summary>The array routine's outputs, starting from unset arrays.</summary>
    static (Vector3[] p, Vector3[] n, Vector4[] t) ArrayRoutine(SkinningMesh m, bool dqs, bool sN, bool mN, bool sT, bool mT)
    {
        // Because the outputs start as the sentinel, slots the routine leaves alone keep their 9s,
        // and the job paths must leave the same slots alone to match.
        Vector3[] p = Filled(m.Count, Unset3), n = Filled(m.Count, Unset3);
        Vector4[] t = Filled(m.Count, Unset4);
        if (dqs)
            SkinningLibrary.CalculateSkinDQSCPU(p, n, t, out _, m.positions, m.normals, m.tangents, NA(m.counts), NA(m.weights), m.dqs, Scale, sN, mN, sT, mT);
        else
            SkinningLibrary.CalculateSkinLBSCPU(p, n, t, out _, m.positions, m.normals, m.tangents, NA(m.counts), NA(m.weights), m.matrices, sN, mN, sT, mT);
        return (p, n, t);
    }

    /// <summary>A direct path: the Job one when batch is 0, else the Jobs one.</summary>
    static (Vector3[] p, Vector3[] n, Vector4[] t) Direct(SkinningMesh m, bool dqs, bool sN, bool mN, bool sT, bool mT, int batch)
    {
        NativeArray<Vector3> p = NA(Filled(m.Count, Unset3)), n = NA(Filled(m.Count, Unset3));
        NativeArray<Vector4> t = NA(Filled(m.Count, Unset4));
        // Starts gives each vertex's first weight index as the running sum of counts. Counts {1,
        // 1, 2, 2, 0} give starts {0, 1, 2, 4, 6}, so the unskinned vertex points one past the
        // last weight with a run of zero.
        var (pos, nor, tan, counts, weights, starts) = (NA(m.positions), NA(m.normals), NA(m.tangents), NA(m.counts), NA(m.weights), NA(m.Starts));
        if (dqs && batch == 0)
            SkinningLibrary.CalculateSkinDQSCPUJobDirect(p, n, t, pos, nor, tan, counts, weights, starts, NA(m.dqs), Scale, sN, mN, sT, mT);
        else if (dqs)
            SkinningLibrary.CalculateSkinDQSCPUJobsDirect(p, n, t, pos, nor, tan, counts, weights, starts, NA(m.dqs), Scale, sN, mN, sT, mT, batch);
        else if (batch == 0)
            SkinningLibrary.CalculateSkinLBSCPUJobDirect(p, n, t, pos, nor, tan, counts, weights, starts, NA(m.matrices), sN, mN, sT, mT);
        else
            SkinningLibrary.CalculateSkinLBSCPUJobsDirect(p, n, t, pos, nor, tan, counts, weights, starts, NA(m.matrices), sN, mN, sT, mT, batch);
        // ToArray copies the native results out, so the tuple holds managed arrays that Same can
        // compare.
        return (p.ToArray(), n.ToArray(), t.ToArray());
    }

    /// <summary>
    /// A vertex-buffer path of the layout with 1, 2 or 3 attributes: the Job one when batch is 0,
    /// else the Jobs one. Attributes the layout lacks come back as zero.
    /// </summary>
    static (Vector3[] p, Vector3[] n, Vector4[] t) VertexBuffer(SkinningMesh m, bool dqs, int layout, bool sN, bool sT, int batch)
    {
        var (pos, nor, tan, counts, weights, starts) = (NA(m.positions), NA(m.normals), NA(m.tangents), NA(m.counts), NA(m.weights), NA(m.Starts));
        NativeArray<DualQuaternion> dq = NA(m.dqs);
        NativeArray<Matrix4x4> mat = NA(m.matrices);
        int c = m.Count;
        if (layout == 1)
        {
            var data = new NativeArray<Structs.VertexDataPosition>(c, Allocator.Temp);
            if (dqs && batch == 0) SkinningLibrary.CalculateSkinDQSCPUJobVertexBufferPosition(pos, counts, weights, starts, dq, Scale, data);
            else if (dqs) SkinningLibrary.CalculateSkinDQSCPUJobsVertexBufferPosition(pos, counts, weights, starts, dq, Scale, data, batch);
            else if (batch == 0) SkinningLibrary.CalculateSkinLBSCPUJobVertexBufferPosition(pos, counts, weights, starts, mat, data);
            else SkinningLibrary.CalculateSkinLBSCPUJobsVertexBufferPosition(pos, counts, weights, starts, mat, data, batch);
            // The position-only layout has no normal or tangent, so fresh zero-filled arrays are
            // returned for them. The test expects these zeros when the layout is under 2 or 3.
            return (data.ToArray().Select(d => d.position).ToArray(), new Vector3[c], new Vector4[c]);
        }
        if (layout == 2)
        {
            var data = new NativeArray<Structs.VertexDataPositionNormal>(c, Allocator.Temp);
            if (dqs && batch == 0) SkinningLibrary.CalculateSkinDQSCPUJobVertexBufferPositionNormal(pos, nor, counts, weights, starts, dq, Scale, sN, data);
            else if (dqs) SkinningLibrary.CalculateSkinDQSCPUJobsVertexBufferPositionNormal(pos, nor, counts, weights, starts, dq, Scale, sN, data, batch);
            else if (batch == 0) SkinningLibrary.CalculateSkinLBSCPUJobVertexBufferPositionNormal(pos, nor, counts, weights, starts, mat, sN, data);
            else SkinningLibrary.CalculateSkinLBSCPUJobsVertexBufferPositionNormal(pos, nor, counts, weights, starts, mat, sN, data, batch);
            return (data.ToArray().Select(d => d.position).ToArray(), data.ToArray().Select(d => d.normal).ToArray(), new Vector4[c]);
        }
        var all = new NativeArray<Structs.VertexDataPositionNormalTangent>(c, Allocator.Temp);
        if (dqs && batch == 0) SkinningLibrary.CalculateSkinDQSCPUJobVertexBufferPositionNormalTangent(pos, nor, tan, counts, weights, starts, dq, Scale, sN, sT, all);
        else if (dqs) SkinningLibrary.CalculateSkinDQSCPUJobsVertexBufferPositionNormalTangent(pos, nor, tan, counts, weights, starts, dq, Scale, sN, sT, all, batch);
        else if (batch == 0) SkinningLibrary.CalculateSkinLBSCPUJobVertexBufferPositionNormalTangent(pos, nor, tan, counts, weights, starts, mat, sN, sT, all);
        else SkinningLibrary.CalculateSkinLBSCPUJobsVertexBufferPositionNormalTangent(pos, nor, tan, counts, weights, starts, mat, sN, sT, all, batch);
        return (all.ToArray().Select(d => d.position).ToArray(), all.ToArray().Select(d => d.normal).ToArray(), all.ToArray().Select(d => d.tangent).ToArray());
    }

    [Theory]
    [InlineData(true, true, true, true, true)]
    [InlineData(true, true, true, false, true)]
    [InlineData(true, false, true, true, true)]
    [InlineData(false, true, true, true, true)]
    [InlineData(false, true, true, true, false)]
    [InlineData(false, false, true, true, true)]
    public void DirectJobPathsGiveWhatTheArrayRoutineGives(bool dqs, bool sN, bool mN, bool sT, bool mT)
    {
        // Vertex 4 has a count of 0, which exercises the path each routine takes for a vertex with
        // no weights.
        SkinningMesh m = new SkinningMesh(unskinned: true);
        var expected = ArrayRoutine(m, dqs, sN, mN, sT, mT);
        // Dual quaternion skinning scales the vertex with no bones too, so it stays with the rest.
        if (dqs) Assert.Equal(m.positions[4] * Scale, expected.p[4]);

        // Batch 0 picks the Job path and Batch the Jobs path. Both start from fresh
        // sentinel-filled outputs, so neither sees the other's writes.
        var job = Direct(m, dqs, sN, mN, sT, mT, 0);
        var jobs = Direct(m, dqs, sN, mN, sT, mT, Batch);

        Same(expected.p, job.p);
        Same(expected.n, job.n);
        Same(expected.t, job.t);
        // Splitting the work into batches must not change a single bit, so the two job paths are
        // compared exactly.
        Assert.Equal(job.p, jobs.p);
        Assert.Equal(job.n, jobs.n);
        Assert.Equal(job.t, jobs.t);
    }

    [Theory]
    [InlineData(1, false, false)]
    [InlineData(2, true, false)]
    [InlineData(2, false, false)]
    [InlineData(3, true, true)]
    [InlineData(3, true, false)]
    [InlineData(3, false, true)]
    public void VertexBufferJobPathsGiveWhatTheArrayRoutineGivesAndCopyWhatIsNotSkinned(int layout, bool sN, bool sT)
    {
        foreach (bool dqs in new[] { true, false })
        {
            SkinningMesh m = new SkinningMesh(unskinned: true);
            // The layout's array routine: positions only, with normals, or with normals and tangents.
            var skinned = ArrayRoutine(m, dqs, layout > 1, true, layout > 2, true);
            // With sN false the vertex-buffer path copies the input normal unchanged: for layout
            // 2, vertex 1 keeps (1, 0, 0) rather than the skinned (0, 1, 0).
            Vector3[] normals = layout < 2 ? new Vector3[m.Count] : sN ? skinned.n : m.normals;
            // Here tangents follow sT alone: the row with layout 3, sN false and sT true expects
            // the tangents of a run that also skinned normals.
            Vector4[] tangents = layout < 3 ? new Vector4[m.Count] : sT ? skinned.t : m.tangents;

            var job = VertexBuffer(m, dqs, layout, sN, sT, 0);
            var jobs = VertexBuffer(m, dqs, layout, sN, sT, Batch);

            Same(skinned.p, job.p);
            Same(normals, job.n);
            Same(tangents, job.t);
            Assert.Equal(job.p, jobs.p);
            Assert.Equal(job.n, jobs.n);
            Assert.Equal(job.t, jobs.t);
        }
    }
}
