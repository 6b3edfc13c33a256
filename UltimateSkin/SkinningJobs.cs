/*
 * Skins mesh vertices inside Unity jobs, computing each vertex on its own from its rest data and
 * the bones that weight it. Dual quaternion jobs blend the bones' dual quaternions into one per
 * vertex and apply it to the position scaled by uniformScale, while linear blend jobs sum each
 * bone matrix's effect on the point and on normal or tangent directions. Both families call
 * SkinningJobBlending, which finds a vertex's weights as a run of bonesPerVertex[v] entries in the
 * flat boneWeights array, starting at boneWeightIndices[v]. Every job routes both IJob and
 * IJobParallelFor through the same Execute(int v), so a single loop and a scheduled run write
 * identical results.
 */
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace UltimateSkin
{
    #region Dual quaternion skinning jobs

    /// <summary>
    /// Job form of DualQuaternionSkinning.DualQuaternionSkinningPosition, without bounds. Vertex
    /// v reads its weights from boneWeights[boneWeightIndices[v]] on, so each vertex can run on
    /// its own: Run walks every vertex, Schedule hands out vertex indices.
    /// </summary>
    public struct DualQuaternionSkinningPositionJob : IJob, IJobParallelFor
    {
        /// <summary>
        /// Written only at index v by Execute(v), so parallel workers never write the same element;
        /// it must be at least as long as startingPositions.
        /// </summary>
        public NativeArray<Vector3> outPositions;

        /// <summary>
        /// Indexed by BoneWeight1.boneIndex, so it needs an entry for every bone index that occurs
        /// in boneWeights.
        /// </summary>
        public NativeArray<DualQuaternion> boneChangeDQs;
        /// <summary>
        /// Number of weights for each vertex; zero takes the no-bone branch, which skips BlendDQ.
        /// </summary>
        public NativeArray<byte> bonesPerVertex;
        /// <summary>
        /// Start of each vertex's run in boneWeights, so the runs must sit back to back. With
        /// counts 1, 2, 2, 1 the starts have to be 0, 1, 3, 5.
        /// </summary>
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;

        /// <summary>
        /// Applied to the rest position before the blended transform, so the dual quaternion's
        /// translation is not scaled. With scale 2, (1,0,0) becomes (2,0,0) and only then is moved.
        /// </summary>
        public float uniformScale;

        public void Execute()
        {
            // The serial path takes the vertex count from startingPositions, so every other
            // per-vertex array must be at least that long.
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            // BlendDQ reads boneWeights[start] without checking the count, so a vertex with no
            // bones has to be caught here.
            if (bonesPerVertex[v] > 0)
            {
                DualQuaternion dq = SkinningJobBlending.BlendDQ(v, boneChangeDQs, bonesPerVertex, boneWeightIndices, boneWeights);
                // Scaling comes first, matching the no-bone branch, so a vertex whose bones do not
                // move still gets the scale.
                outPositions[v] = dq.Transform(startingPositions[v] * uniformScale);
            }
            else
            {
                // Vertices with no bones are scaled, as in the array routine.
                outPositions[v] = startingPositions[v] * uniformScale;
            }
        }
    }

    /// <summary>
    /// Job form of DualQuaternionSkinning.DualQuaternionSkinningPositionNormal, without bounds.
    /// </summary>
    public struct DualQuaternionSkinningPositionNormalJob : IJob, IJobParallelFor
    {
        public NativeArray<Vector3> outPositions;
        public NativeArray<Vector3> outNormals;

        public NativeArray<DualQuaternion> boneChangeDQs;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;

        public float uniformScale;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            if (bonesPerVertex[v] > 0)
            {
                DualQuaternion dq = SkinningJobBlending.BlendDQ(v, boneChangeDQs, bonesPerVertex, boneWeightIndices, boneWeights);
                outPositions[v] = dq.Transform(startingPositions[v] * uniformScale);
                // Normals are only rotated: neither uniformScale nor the translation part reaches
                // them.
                outNormals[v] = dq.Rotate(startingNormals[v]);
            }
            else
            {
                // The scale is applied even with no bones, so a scaled mesh keeps its unbound
                // vertices in proportion with the skinned ones.
                outPositions[v] = startingPositions[v] * uniformScale;
                outNormals[v] = startingNormals[v];
            }
        }
    }

    /// <summary>
    /// Job form of DualQuaternionSkinning.DualQuaternionSkinningPositionNormalTangent, without
    /// bounds. The tangent w is copied through.
    /// </summary>
    public struct DualQuaternionSkinningPositionNormalTangentJob : IJob, IJobParallelFor
    {
        public NativeArray<Vector3> outPositions;
        public NativeArray<Vector3> outNormals;
        public NativeArray<Vector4> outTangents;

        public NativeArray<DualQuaternion> boneChangeDQs;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;
        public NativeArray<Vector4> startingTangents;

        public float uniformScale;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            if (bonesPerVertex[v] > 0)
            {
                DualQuaternion dq = SkinningJobBlending.BlendDQ(v, boneChangeDQs, bonesPerVertex, boneWeightIndices, boneWeights);
                outPositions[v] = dq.Transform(startingPositions[v] * uniformScale);
                outNormals[v] = dq.Rotate(startingNormals[v]);
                // RotateTangent puts the rest w back into the result, so the handedness used for
                // the bitangent survives skinning.
                outTangents[v] = SkinningJobBlending.RotateTangent(dq, startingTangents[v]);
            }
            else
            {
                // As in the array routine, this variant scales vertices with no bones.
                outPositions[v] = startingPositions[v] * uniformScale;
                outNormals[v] = startingNormals[v];
                // The tangent is copied whole, w included, just like the normal in the line above.
                outTangents[v] = startingTangents[v];
            }
        }
    }

    /// <summary>
    /// Position-only dual quaternion skinning into a packed vertex buffer.
    /// </summary>
    public struct DualQuaternionSkinningVertexDataPositionJob : IJob, IJobParallelFor
    {
        /// <summary>
        /// One struct per vertex, written whole at index v; the struct's field layout is set
        /// elsewhere.
        /// </summary>
        public NativeArray<Structs.VertexDataPosition> outData;

        public NativeArray<DualQuaternion> boneChangeDQs;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;

        public float uniformScale;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            // A local struct that is filled in both branches and then stored in one write; C#
            // requires every field to be assigned before that write.
            Structs.VertexDataPosition data;
            if (bonesPerVertex[v] > 0)
            {
                DualQuaternion dq = SkinningJobBlending.BlendDQ(v, boneChangeDQs, bonesPerVertex, boneWeightIndices, boneWeights);
                data.position = dq.Transform(startingPositions[v] * uniformScale);
            }
            else
            {
                data.position = startingPositions[v] * uniformScale;
            }
            // A single write per vertex instead of one per field.
            outData[v] = data;
        }
    }

    /// <summary>
    /// Position and normal into a packed vertex buffer, like DualQuaternionSkinningPositionNormal.
    /// When skinNormals is false, the starting normal is copied into the normal slot.
    /// </summary>
    public struct DualQuaternionSkinningVertexDataPositionNormalJob : IJob, IJobParallelFor
    {
        public NativeArray<Structs.VertexDataPositionNormal> outData;

        public NativeArray<DualQuaternion> boneChangeDQs;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;

        /// <summary>
        /// Only consulted for vertices that have bones; a vertex with no bones always keeps its
        /// rest normal.
        /// </summary>
        public bool skinNormals;

        public float uniformScale;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            Structs.VertexDataPositionNormal data;
            // Filled in up front so the normal is already set when skinNormals is false and when
            // the vertex has no bones. Both of those cases keep the rest normal.
            data.normal = startingNormals[v];
            if (bonesPerVertex[v] > 0)
            {
                DualQuaternion dq = SkinningJobBlending.BlendDQ(v, boneChangeDQs, bonesPerVertex, boneWeightIndices, boneWeights);
                data.position = dq.Transform(startingPositions[v] * uniformScale);
                if (skinNormals)
                {
                    data.normal = dq.Rotate(startingNormals[v]);
                }
            }
            else
            {
                // With no bones only the position changes, by the scale; the normal assigned
                // earlier is left as it is.
                data.position = startingPositions[v] * uniformScale;
            }
            outData[v] = data;
        }
    }

    /// <summary>
    /// Position, normal and tangent into a packed vertex buffer, like
    /// DualQuaternionSkinningPositionNormalTangent. Each flag decides its slot on its own; when it
    /// is false the starting normal or tangent is copied into the slot.
    /// </summary>
    public struct DualQuaternionSkinningVertexDataPositionNormalTangentJob : IJob, IJobParallelFor
    {
        public NativeArray<Structs.VertexDataPositionNormalTangent> outData;

        public NativeArray<DualQuaternion> boneChangeDQs;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;
        public NativeArray<Vector4> startingTangents;

        /// <summary>
        /// These two flags are independent. For example, skinTangents true with skinNormals false
        /// rotates the tangent but keeps the rest normal.
        /// </summary>
        public bool skinNormals;
        public bool skinTangents;

        public float uniformScale;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            Structs.VertexDataPositionNormalTangent data;
            // Like the normal, the whole rest tangent, w included, is the default that the flag
            // and no-bone cases keep.
            data.normal = startingNormals[v];
            data.tangent = startingTangents[v];
            if (bonesPerVertex[v] > 0)
            {
                DualQuaternion dq = SkinningJobBlending.BlendDQ(v, boneChangeDQs, bonesPerVertex, boneWeightIndices, boneWeights);
                data.position = dq.Transform(startingPositions[v] * uniformScale);
                if (skinNormals)
                {
                    data.normal = dq.Rotate(startingNormals[v]);
                }
                if (skinTangents)
                {
                    data.tangent = SkinningJobBlending.RotateTangent(dq, startingTangents[v]);
                }
            }
            else
            {
                data.position = startingPositions[v] * uniformScale;
            }
            outData[v] = data;
        }
    }

    #endregion

    #region Linear blend skinning jobs

    /// <summary>
    /// Job form of LinearBlendSkinning.LinearBlendSkinningPosition, without bounds. A vertex with
    /// no bones ends up at the origin, as there.
    /// </summary>
    public struct LinearBlendSkinningPositionJob : IJob, IJobParallelFor
    {
        public NativeArray<Vector3> outPositions;

        /// <summary>
        /// Indexed by boneIndex; BlendPoint uses the full 3x4 part, BlendDirection only the 3x3
        /// part.
        /// </summary>
        public NativeArray<Matrix4x4> boneChangeMatrices;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            // There is no uniformScale and no separate no-bone branch: BlendPoint starts at zero,
            // so a vertex with no bones lands at the origin.
            outPositions[v] = SkinningJobBlending.BlendPoint(v, startingPositions[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
        }
    }

    /// <summary>
    /// Job form of LinearBlendSkinning.LinearBlendSkinningPositionNormal, without bounds.
    /// </summary>
    public struct LinearBlendSkinningPositionNormalJob : IJob, IJobParallelFor
    {
        public NativeArray<Vector3> outPositions;
        public NativeArray<Vector3> outNormals;

        public NativeArray<Matrix4x4> boneChangeMatrices;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            outPositions[v] = SkinningJobBlending.BlendPoint(v, startingPositions[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            // Both calls walk the same weight run, each computing its own weighted sum.
            outNormals[v] = SkinningJobBlending.BlendDirection(v, startingNormals[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
        }
    }

    /// <summary>
    /// Job form of LinearBlendSkinning.LinearBlendSkinningPositionNormalTangent, without bounds.
    /// The tangent w is copied through.
    /// </summary>
    public struct LinearBlendSkinningPositionNormalTangentJob : IJob, IJobParallelFor
    {
        public NativeArray<Vector3> outPositions;
        public NativeArray<Vector3> outNormals;
        public NativeArray<Vector4> outTangents;

        public NativeArray<Matrix4x4> boneChangeMatrices;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;
        public NativeArray<Vector4> startingTangents;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            outPositions[v] = SkinningJobBlending.BlendPoint(v, startingPositions[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            outNormals[v] = SkinningJobBlending.BlendDirection(v, startingNormals[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            // BlendDirection takes a Vector3, so w is dropped on the way in, and the Vector3 that
            // comes back widens to a Vector4 with w = 0.
            Vector4 tangent = SkinningJobBlending.BlendDirection(v, startingTangents[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            // This puts back the w that went to 0 in the widening above.
            tangent.w = startingTangents[v].w;
            outTangents[v] = tangent;
        }
    }

    /// <summary>
    /// Position-only linear blend skinning into a packed vertex buffer.
    /// </summary>
    public struct LinearBlendSkinningVertexDataPositionJob : IJob, IJobParallelFor
    {
        public NativeArray<Structs.VertexDataPosition> outData;

        public NativeArray<Matrix4x4> boneChangeMatrices;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            Structs.VertexDataPosition data;
            // Same result as the position in LinearBlendSkinningPositionJob, stored as a struct
            // instead.
            data.position = SkinningJobBlending.BlendPoint(v, startingPositions[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            outData[v] = data;
        }
    }

    /// <summary>
    /// Position and normal into a packed vertex buffer. When skinNormals is false, the starting
    /// normal is copied into the normal slot.
    /// </summary>
    public struct LinearBlendSkinningVertexDataPositionNormalJob : IJob, IJobParallelFor
    {
        public NativeArray<Structs.VertexDataPositionNormal> outData;

        public NativeArray<Matrix4x4> boneChangeMatrices;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;

        /// <summary>
        /// When false, no per-vertex normal blend is computed, and BlendDirection's normalization
        /// never touches the rest normal.
        /// </summary>
        public bool skinNormals;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            Structs.VertexDataPositionNormal data;
            data.position = SkinningJobBlending.BlendPoint(v, startingPositions[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            // The rest normal is copied as it is, so it is not normalized again.
            data.normal = skinNormals ? SkinningJobBlending.BlendDirection(v, startingNormals[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights) : startingNormals[v];
            outData[v] = data;
        }
    }

    /// <summary>
    /// Position, normal and tangent into a packed vertex buffer. Each flag decides its slot on its
    /// own; when it is false the starting normal or tangent is copied into the slot.
    /// </summary>
    public struct LinearBlendSkinningVertexDataPositionNormalTangentJob : IJob, IJobParallelFor
    {
        public NativeArray<Structs.VertexDataPositionNormalTangent> outData;

        public NativeArray<Matrix4x4> boneChangeMatrices;
        public NativeArray<byte> bonesPerVertex;
        public NativeArray<int> boneWeightIndices;
        public NativeArray<BoneWeight1> boneWeights;
        public NativeArray<Vector3> startingPositions;
        public NativeArray<Vector3> startingNormals;
        public NativeArray<Vector4> startingTangents;

        public bool skinNormals;
        public bool skinTangents;

        public void Execute()
        {
            for (int v = 0; v < startingPositions.Length; v++)
            {
                Execute(v);
            }
        }

        public void Execute(int v)
        {
            Structs.VertexDataPositionNormalTangent data;
            data.position = SkinningJobBlending.BlendPoint(v, startingPositions[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
            data.normal = skinNormals ? SkinningJobBlending.BlendDirection(v, startingNormals[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights) : startingNormals[v];
            // The default for when skinTangents is false; the branch below overwrites it.
            data.tangent = startingTangents[v];
            if (skinTangents)
            {
                // The same Vector4 to Vector3 narrowing as in the non-packed job, so the next line
                // has to restore w.
                data.tangent = SkinningJobBlending.BlendDirection(v, startingTangents[v], boneChangeMatrices, bonesPerVertex, boneWeightIndices, boneWeights);
                data.tangent.w = startingTangents[v].w;
            }
            outData[v] = data;
        }
    }

    #endregion

    #region Per-vertex blending

    /// <summary>
    /// The per-vertex blends that the jobs share. Each reads vertex v's bonesPerVertex[v] weights
    /// starting at boneWeights[boneWeightIndices[v]].
    /// </summary>
    internal static class SkinningJobBlending
    {
        /// <summary>
        /// The blended, normalized dual quaternion of a vertex with at least one bone, as the
        /// DualQuaternionSkinning routines build it: a bone whose rotation lies in the other
        /// hemisphere from the first bone's is blended with a negated weight.
        /// </summary>
        public static DualQuaternion BlendDQ(int v, NativeArray<DualQuaternion> boneChangeDQs, NativeArray<byte> bonesPerVertex, NativeArray<int> boneWeightIndices, NativeArray<BoneWeight1> boneWeights)
        {
            // Offset of this vertex's first weight; the loop reads the rest of the run at start +
            // 1 onward.
            int start = boneWeightIndices[v];
            BoneWeight1 bw = boneWeights[start];
            // The first bone seeds the sum with its plain weight. It is never negated, since it
            // sets the hemisphere.
            DualQuaternion blended = boneChangeDQs[bw.boneIndex] * bw.weight;
            // Only the rotation part is kept, as the reference for the sign test of every later
            // bone.
            Vector4 startDqrot = boneChangeDQs[bw.boneIndex].qrot;

            // Starts at 1 because the first weight is already in blended; with one bone the loop
            // is skipped.
            for (int i = 1; i < bonesPerVertex[v]; i++)
            {
                bw = boneWeights[start + i];
                DualQuaternion dq = boneChangeDQs[bw.boneIndex];
                float weightScale = bw.weight;
                // A dual quaternion and its negation stand for the same motion. A negative dot
                // shows this bone's rotation points away from the first one, and adding it as it
                // is would partly cancel the blend.
                if (Vector4.Dot(startDqrot, dq.qrot) < 0f)
                {
                    // For example, a weight of 0.25 against a rotation whose dot with the first is
                    // negative becomes -0.25. That adds 0.25 of the negated dual quaternion, which
                    // is on the same side as the first.
                    weightScale *= -1;
                }
                blended += dq * weightScale;
            }

            // A weighted sum of different rotations is generally not unit length, even when the
            // weights add to 1, so it is normalized before use as a transform.
            blended.Normalize();
            return blended;
        }

        /// <summary>
        /// Rotates the tangent's direction and keeps its w, the bitangent sign.
        /// </summary>
        public static Vector4 RotateTangent(DualQuaternion dq, Vector4 tangent)
        {
            // Whatever w comes out of the rotation is replaced on the next line.
            Vector4 rotated = dq.Rotate(tangent);
            rotated.w = tangent.w;
            return rotated;
        }

        /// <summary>
        /// The weighted sum of each bone matrix applied to the point; the origin for a vertex
        /// with no bones.
        /// </summary>
        public static Vector3 BlendPoint(int v, Vector3 point, NativeArray<Matrix4x4> boneChangeMatrices, NativeArray<byte> bonesPerVertex, NativeArray<int> boneWeightIndices, NativeArray<BoneWeight1> boneWeights)
        {
            // The sum starts at zero, so zero bones give the origin and weights adding to less
            // than 1 pull the point toward it.
            Vector3 blended = Vector3.zero;
            int start = boneWeightIndices[v];
            // Reads bonesPerVertex[v] weights in a row from start, so start + count must stay
            // within boneWeights.
            for (int i = 0; i < bonesPerVertex[v]; i++)
            {
                BoneWeight1 bw = boneWeights[start + i];
                // MultiplyPoint3x4 includes translation. For example, (1,0,0) with 0.75 on an
                // identity and 0.25 on a matrix mapping (x,y) to (1.5 - y, x - 1.5) gives
                // (0.75,0,0) + (0.375,-0.125,0) = (1.125,-0.125,0).
                blended += boneChangeMatrices[bw.boneIndex].MultiplyPoint3x4(point) * bw.weight;
            }
            return blended;
        }

        /// <summary>
        /// The weighted sum of each bone's 3x3 part applied to the direction, normalized.
        /// </summary>
        public static Vector3 BlendDirection(int v, Vector3 direction, NativeArray<Matrix4x4> boneChangeMatrices, NativeArray<byte> bonesPerVertex, NativeArray<int> boneWeightIndices, NativeArray<BoneWeight1> boneWeights)
        {
            Vector3 blended = Vector3.zero;
            int start = boneWeightIndices[v];
            for (int i = 0; i < bonesPerVertex[v]; i++)
            {
                BoneWeight1 bw = boneWeights[start + i];
                // MultiplyVector leaves out translation, which a direction must not pick up.
                blended += boneChangeMatrices[bw.boneIndex].MultiplyVector(direction) * bw.weight;
            }
            // Normalizing removes length changes from the weights and from any scale in the
            // matrices, leaving only the blended direction.
            blended.Normalize();
            return blended;
        }
    }

    #endregion
}
