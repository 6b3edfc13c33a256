/*
 * Runs CPU skinning of a mesh with one of two methods: dual-quaternion skinning, driven by
 * per-bone DualQuaternion changes and a uniform scale, or linear blend skinning, driven by
 * per-bone Matrix4x4 changes. Each method has three kinds of entry point. The managed-array forms
 * pass work to static routines on DualQuaternionSkinning or LinearBlendSkinning and also return
 * bounds. The Direct job forms fill separate NativeArrays of positions, normals and tangents, and
 * the VertexBuffer job forms fill one NativeArray of per-vertex structs. Each job form comes as a
 * Run variant and as a Schedule variant split into batches. The class keeps no state, and every
 * call has finished writing its outputs by the time it returns.
 */
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;

namespace UltimateSkin
{
    /// <summary>
    /// Static dispatcher. Each method either passes its arguments to one static routine or copies
    /// them into one job struct and executes it. Nothing here allocates, resizes or disposes native
    /// memory, and no array lengths are checked. Callers own every array before and after the call.
    /// </summary>
    public static class SkinningLibrary
    {
        /// <summary>
        /// Managed-array form of dual-quaternion skinning. It picks one of three
        /// DualQuaternionSkinning routines according to which attributes can be skinned, and passes
        /// on its arguments unchanged, including uniformScale. Every branch passes
        /// skinnedMeshBounds as out to its callee, so the bounds are always assigned by the routine
        /// that ran. Unlike the job forms, it takes no bone weight index array, and its results
        /// land in managed Vector3 and Vector4 arrays.
        /// </summary>
        public static void CalculateSkinDQSCPU
        (
            Vector3[] skinnedMeshVertices,
            Vector3[] skinnedMeshNormals,
            Vector4[] skinnedMeshTangents,
            out Bounds skinnedMeshBounds,
            Vector3[] blendShapePositions,
            Vector3[] normalizedBlendShapeNormals,
            Vector4[] normalizedBlendShapeTangents,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            DualQuaternion[] boneChangeDQs,
            float uniformScale,
            bool skinNormals,
            bool meshHasNormals,
            bool skinTangents,
            bool meshHasTangents
        )
        {
            // Normals are skinned only when they are requested and the mesh has them. If either
            // flag is false, the position-only routine runs, and skinnedMeshNormals and
            // skinnedMeshTangents are not passed on at all, so this call does not change them.
            if( skinNormals && meshHasNormals )
            {
                // The tangent test sits inside the normals branch, so tangents are never skinned
                // without normals. For example, skinTangents and meshHasTangents both true but
                // skinNormals false still ends in the position-only branch.
                if( skinTangents && meshHasTangents )
                {
                    // Full case. The three skinnedMesh arrays are the destinations, and the
                    // blend-shape positions, normalized normals and normalized tangents are the
                    // sources.
                    DualQuaternionSkinning.DualQuaternionSkinningPositionNormalTangent
                    (
                        skinnedMeshVertices,
                        skinnedMeshNormals,
                        skinnedMeshTangents,
                        out skinnedMeshBounds,
                        blendShapePositions,
                        normalizedBlendShapeNormals,
                        normalizedBlendShapeTangents,
                        bonesPerVertex,
                        boneWeights,
                        boneChangeDQs,
                        uniformScale
                    );
                }
                else
                {
                    // Normals without tangents, reached when skinTangents is false or the mesh has
                    // no tangents. Both tangent arrays are dropped at this point.
                    DualQuaternionSkinning.DualQuaternionSkinningPositionNormal
                    (
                        skinnedMeshVertices,
                        skinnedMeshNormals,
                        out skinnedMeshBounds,
                        blendShapePositions,
                        normalizedBlendShapeNormals,
                        bonesPerVertex,
                        boneWeights,
                        boneChangeDQs,
                        uniformScale
                    );
                }
            }
            else
            {
                // Fallback for every case in which normals are not skinned. Only positions and the
                // bounds are produced.
                DualQuaternionSkinning.DualQuaternionSkinningPosition
                (
                    skinnedMeshVertices,
                    out skinnedMeshBounds,
                    blendShapePositions,
                    bonesPerVertex,
                    boneWeights,
                    boneChangeDQs,
                    uniformScale
                );
            }
        }

        /// <summary>
        /// NativeArray counterpart of CalculateSkinDQSCPU. It makes the same three-way choice, but
        /// each case fills one job struct and runs it, writing into separate position, normal and
        /// tangent arrays. No bounds are produced on this path. boneWeightsIndicesNA goes to every
        /// job along with bonesPerVertex and boneWeights, which the managed form has no equivalent
        /// for.
        /// </summary>
        public static void CalculateSkinDQSCPUJobDirect
        (
            NativeArray<Vector3> skinnedMeshVerticesNA,
            NativeArray<Vector3> skinnedMeshNormalsNA,
            NativeArray<Vector4> skinnedMeshTangentsNA,
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            bool skinNormals,
            bool meshHasNormals,
            bool skinTangents,
            bool meshHasTangents
        )
        {
            // Same flag rule as the managed form: both skinNormals and meshHasNormals must be
            // true. Otherwise the job is given outPositions as its only output.
            if( skinNormals && meshHasNormals )
            {
                // Nested test, so the tangent job can be reached only when normals are also
                // skinned.
                if( skinTangents && meshHasTangents )
                {
                    // Job fields are set by name. The out fields receive the caller's destination
                    // arrays and the starting fields receive the blend-shape sources, so results
                    // are written into arrays the caller already holds and nothing is copied back
                    // here.
                    DualQuaternionSkinningPositionNormalTangentJob job =
                    new DualQuaternionSkinningPositionNormalTangentJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,
                        outTangents = skinnedMeshTangentsNA,

                        boneChangeDQs = boneChangeDQsNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,
                        startingTangents = normalizedBlendShapeTangentsNA,

                        uniformScale = uniformScale,
                    };

                    // Run executes the whole job before returning and gives back no handle, so the
                    // caller can read the outputs and release the inputs as soon as this method
                    // returns.
                    job.Run();
                }
                else
                {
                    // Normals-only job. No tangent source or destination is assigned, so both
                    // tangent arrays are ignored on this path.
                    DualQuaternionSkinningPositionNormalJob job =
                    new DualQuaternionSkinningPositionNormalJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,

                        boneChangeDQs = boneChangeDQsNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,

                        uniformScale = uniformScale,
                    };

                    // Synchronous, like the tangent case above.
                    job.Run();
                }
            }
            else
            {
                // Position-only job, chosen whenever normals are turned off or the mesh has none.
                // No normal or tangent arrays are assigned to it.
                DualQuaternionSkinningPositionJob job =
                new DualQuaternionSkinningPositionJob
                {
                    outPositions = skinnedMeshVerticesNA,

                    boneChangeDQs = boneChangeDQsNA,
                    bonesPerVertex = bonesPerVertex,
                    boneWeightIndices = boneWeightsIndicesNA,
                    boneWeights = boneWeights,
                    startingPositions = blendShapePositionsNA,

                    uniformScale = uniformScale,
                };

                // Finishes before returning. skinnedMeshNormalsNA and skinnedMeshTangentsNA are
                // not touched on this path.
                job.Run();
            }
        }

        /// <summary>
        /// Dual-quaternion skinning of positions only, written into one array of
        /// Structs.VertexDataPosition rather than a plain Vector3 array. There is no branching and
        /// no normal or tangent flag, because the caller has already chosen the position-only
        /// struct layout.
        /// </summary>
        public static void CalculateSkinDQSCPUJobVertexBufferPosition
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            NativeArray<Structs.VertexDataPosition> vertexDataPosition
        )
        {
            // The job gets the same bone and blend-shape inputs as the Direct position job, with
            // outData in place of outPositions.
            DualQuaternionSkinningVertexDataPositionJob job =
            new DualQuaternionSkinningVertexDataPositionJob
            {
                outData = vertexDataPosition,

                boneChangeDQs = boneChangeDQsNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,

                uniformScale = uniformScale,
            };

            // Runs to completion before returning, so vertexDataPosition is filled when control
            // comes back.
            job.Run();
        }

        /// <summary>
        /// Positions and normals written into one array of Structs.VertexDataPositionNormal. Unlike
        /// the Direct path, skinNormals does not choose between jobs here; it is copied into the
        /// job as data, and there is no meshHasNormals parameter. Whatever turning normals off does
        /// is therefore decided inside the job.
        /// </summary>
        public static void CalculateSkinDQSCPUJobVertexBufferPositionNormal
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            bool skinNormals,
            NativeArray<Structs.VertexDataPositionNormal> vertexDataPositionNormal
        )
        {
            // The normal source is assigned whatever skinNormals is, so this one job type serves
            // both settings of the flag.
            DualQuaternionSkinningVertexDataPositionNormalJob job =
            new DualQuaternionSkinningVertexDataPositionNormalJob
            {
                outData = vertexDataPositionNormal,

                boneChangeDQs = boneChangeDQsNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,

                skinNormals = skinNormals,

                uniformScale = uniformScale,
            };

            // Synchronous, like the other Run forms.
            job.Run();
        }

        /// <summary>
        /// Position, normal and tangent output into one Structs.VertexDataPositionNormalTangent
        /// array. skinNormals and skinTangents both go into the job as data rather than choosing a
        /// job, so the meshHas flags of the Direct path have no counterpart here.
        /// </summary>
        public static void CalculateSkinDQSCPUJobVertexBufferPositionNormalTangent
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            bool skinNormals,
            bool skinTangents,
            NativeArray<Structs.VertexDataPositionNormalTangent> vertexDataPositionNormalTangent
        )
        {
            // All three source arrays are assigned whatever the two flags are.
            DualQuaternionSkinningVertexDataPositionNormalTangentJob job =
            new DualQuaternionSkinningVertexDataPositionNormalTangentJob
            {
                outData = vertexDataPositionNormalTangent,

                boneChangeDQs = boneChangeDQsNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,
                startingTangents = normalizedBlendShapeTangentsNA,

                skinNormals = skinNormals,
                skinTangents = skinTangents,

                uniformScale = uniformScale,
            };

            // Returns only after the whole job has run.
            job.Run();
        }

        /// <summary>
        /// Same as CalculateSkinDQSCPUJobDirect, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinDQSCPUJobsDirect
        (
            NativeArray<Vector3> skinnedMeshVerticesNA,
            NativeArray<Vector3> skinnedMeshNormalsNA,
            NativeArray<Vector4> skinnedMeshTangentsNA,
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            bool skinNormals,
            bool meshHasNormals,
            bool skinTangents,
            bool meshHasTangents,
            int innerLoopBatchCount
        )
        {
            // Same selection as CalculateSkinDQSCPUJobDirect. Only the way each job is executed
            // differs.
            if( skinNormals && meshHasNormals )
            {
                if( skinTangents && meshHasTangents )
                {
                    DualQuaternionSkinningPositionNormalTangentJob job =
                    new DualQuaternionSkinningPositionNormalTangentJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,
                        outTangents = skinnedMeshTangentsNA,

                        boneChangeDQs = boneChangeDQsNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,
                        startingTangents = normalizedBlendShapeTangentsNA,

                        uniformScale = uniformScale,
                    };

                    // The iteration count comes from blendShapePositionsNA.Length, not from any
                    // output array. For example, 1000 vertices with innerLoopBatchCount 64 split
                    // into 16 batches, fifteen of 64 and one of 40, and Complete blocks until all
                    // of them have finished.
                    job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
                }
                else
                {
                    // Normals-only case, with the same iteration count and batching.
                    DualQuaternionSkinningPositionNormalJob job =
                    new DualQuaternionSkinningPositionNormalJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,

                        boneChangeDQs = boneChangeDQsNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,

                        uniformScale = uniformScale,
                    };

                    // Complete is called at once, so this method blocks just like the Run form and
                    // differs only in spreading the batches over worker threads.
                    job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
                }
            }
            else
            {
                // Position-only case, used whenever normals are not both requested and present.
                DualQuaternionSkinningPositionJob job =
                new DualQuaternionSkinningPositionJob
                {
                    outPositions = skinnedMeshVerticesNA,

                    boneChangeDQs = boneChangeDQsNA,
                    bonesPerVertex = bonesPerVertex,
                    boneWeightIndices = boneWeightsIndicesNA,
                    boneWeights = boneWeights,
                    startingPositions = blendShapePositionsNA,

                    uniformScale = uniformScale,
                };

                // Batch size trades overhead against spread. For example, 1000 vertices with
                // innerLoopBatchCount 1 give 1000 batches, while innerLoopBatchCount 1000 gives a
                // single batch.
                job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
            }
        }

        /// <summary>
        /// Same as CalculateSkinDQSCPUJobVertexBufferPosition, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinDQSCPUJobsVertexBufferPosition
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            NativeArray<Structs.VertexDataPosition> vertexDataPosition,
            int innerLoopBatchCount
        )
        {
            // Position-only struct output, so there are no flags to pass on.
            DualQuaternionSkinningVertexDataPositionJob job =
            new DualQuaternionSkinningVertexDataPositionJob
            {
                outData = vertexDataPosition,

                boneChangeDQs = boneChangeDQsNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,

                uniformScale = uniformScale,
            };

            // The count again comes from blendShapePositionsNA.Length, and outData plays no part
            // in deciding how many indices run.
            job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
        }

        /// <summary>
        /// Same as CalculateSkinDQSCPUJobVertexBufferPositionNormal, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinDQSCPUJobsVertexBufferPositionNormal
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            bool skinNormals,
            NativeArray<Structs.VertexDataPositionNormal> vertexDataPositionNormal,
            int innerLoopBatchCount
        )
        {
            // skinNormals is copied into the job as data, as in the Run form.
            DualQuaternionSkinningVertexDataPositionNormalJob job =
            new DualQuaternionSkinningVertexDataPositionNormalJob
            {
                outData = vertexDataPositionNormal,

                boneChangeDQs = boneChangeDQsNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,

                skinNormals = skinNormals,

                uniformScale = uniformScale,
            };

            // Scheduled and completed straight away. The method returns void, so no JobHandle
            // reaches the caller and nothing can be chained after it.
            job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
        }

        /// <summary>
        /// Same as CalculateSkinDQSCPUJobVertexBufferPositionNormalTangent, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinDQSCPUJobsVertexBufferPositionNormalTangent
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<DualQuaternion> boneChangeDQsNA,
            float uniformScale,
            bool skinNormals,
            bool skinTangents,
            NativeArray<Structs.VertexDataPositionNormalTangent> vertexDataPositionNormalTangent,
            int innerLoopBatchCount
        )
        {
            // Both flags go into the job, and every source array is set in all cases.
            DualQuaternionSkinningVertexDataPositionNormalTangentJob job =
            new DualQuaternionSkinningVertexDataPositionNormalTangentJob
            {
                outData = vertexDataPositionNormalTangent,

                boneChangeDQs = boneChangeDQsNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,
                startingTangents = normalizedBlendShapeTangentsNA,

                skinNormals = skinNormals,
                skinTangents = skinTangents,

                uniformScale = uniformScale,
            };

            // Blocks until every batch has finished, so vertexDataPositionNormalTangent is
            // complete on return.
            job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
        }

        /// <summary>
        /// Linear blend counterpart of CalculateSkinDQSCPU. It makes the same three-way choice by
        /// flags and passes its arguments to LinearBlendSkinning routines along with per-bone
        /// Matrix4x4 changes. There is no uniformScale parameter; the matrices alone describe each
        /// bone's change. The bounds come back through the out parameter from whichever routine
        /// runs.
        /// </summary>
        public static void CalculateSkinLBSCPU
        (
            Vector3[] skinnedMeshVertices,
            Vector3[] skinnedMeshNormals,
            Vector4[] skinnedMeshTangents,
            out Bounds skinnedMeshBounds,
            Vector3[] blendShapePositions,
            Vector3[] normalizedBlendShapeNormals,
            Vector4[] normalizedBlendShapeTangents,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            Matrix4x4[] boneChangeMatrices,
            bool skinNormals,
            bool meshHasNormals,
            bool skinTangents,
            bool meshHasTangents
        )
        {
            // Normals need both skinNormals and meshHasNormals, so a mesh without normals always
            // falls through to positions only.
            if( skinNormals && meshHasNormals )
            {
                // The tangent test is nested under normals, so tangents are never skinned without
                // normals.
                if( skinTangents && meshHasTangents )
                {
                    // Full case. The three skinnedMesh arrays are filled from the blend-shape
                    // sources.
                    LinearBlendSkinning.LinearBlendSkinningPositionNormalTangent
                    (
                        skinnedMeshVertices,
                        skinnedMeshNormals,
                        skinnedMeshTangents,
                        out skinnedMeshBounds,
                        blendShapePositions,
                        normalizedBlendShapeNormals,
                        normalizedBlendShapeTangents,
                        bonesPerVertex,
                        boneWeights,
                        boneChangeMatrices
                    );
                }
                else
                {
                    // Normals without tangents. Neither tangent array is passed on.
                    LinearBlendSkinning.LinearBlendSkinningPositionNormal
                    (
                        skinnedMeshVertices,
                        skinnedMeshNormals,
                        out skinnedMeshBounds,
                        blendShapePositions,
                        normalizedBlendShapeNormals,
                        bonesPerVertex,
                        boneWeights,
                        boneChangeMatrices
                    );
                }
            }
            else
            {
                // Positions and bounds only. The normal and tangent arrays are not touched by this
                // call.
                LinearBlendSkinning.LinearBlendSkinningPosition
                (
                    skinnedMeshVertices,
                    out skinnedMeshBounds,
                    blendShapePositions,
                    bonesPerVertex,
                    boneWeights,
                    boneChangeMatrices
                );
            }
        }

        /// <summary>
        /// Job form of CalculateSkinLBSCPU writing to separate NativeArrays. It mirrors
        /// CalculateSkinDQSCPUJobDirect, with boneChangeMatricesNA in place of the dual quaternions
        /// and no uniformScale field. No bounds are computed.
        /// </summary>
        public static void CalculateSkinLBSCPUJobDirect
        (
            NativeArray<Vector3> skinnedMeshVerticesNA,
            NativeArray<Vector3> skinnedMeshNormalsNA,
            NativeArray<Vector4> skinnedMeshTangentsNA,
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            bool skinNormals,
            bool meshHasNormals,
            bool skinTangents,
            bool meshHasTangents
        )
        {
            // Same two-flag condition for normals as every other branching method here.
            if( skinNormals && meshHasNormals )
            {
                // Tangents are skinned only together with normals.
                if( skinTangents && meshHasTangents )
                {
                    // Full-attribute linear blend job. Out fields take the caller's destinations,
                    // and starting fields take the blend-shape sources.
                    LinearBlendSkinningPositionNormalTangentJob job =
                    new LinearBlendSkinningPositionNormalTangentJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,
                        outTangents = skinnedMeshTangentsNA,

                        boneChangeMatrices = boneChangeMatricesNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,
                        startingTangents = normalizedBlendShapeTangentsNA,
                    };

                    // Run finishes the job before returning.
                    job.Run();
                }
                else
                {
                    // Normals-only linear blend job. The tangent fields are left unassigned.
                    LinearBlendSkinningPositionNormalJob job =
                    new LinearBlendSkinningPositionNormalJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,

                        boneChangeMatrices = boneChangeMatricesNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,
                    };

                    job.Run();
                }
            }
            else
            {
                // Position-only job for every case without skinned normals.
                LinearBlendSkinningPositionJob job =
                new LinearBlendSkinningPositionJob
                {
                    outPositions = skinnedMeshVerticesNA,

                    boneChangeMatrices = boneChangeMatricesNA,
                    bonesPerVertex = bonesPerVertex,
                    boneWeightIndices = boneWeightsIndicesNA,
                    boneWeights = boneWeights,
                    startingPositions = blendShapePositionsNA,
                };

                // Synchronous. Normal and tangent outputs are not touched.
                job.Run();
            }
        }

        /// <summary>
        /// Linear blend skinning of positions into one array of Structs.VertexDataPosition, with no
        /// flags and no branching.
        /// </summary>
        public static void CalculateSkinLBSCPUJobVertexBufferPosition
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            NativeArray<Structs.VertexDataPosition> vertexDataPosition
        )
        {
            // Same inputs as the Direct position job, with outData in place of outPositions.
            LinearBlendSkinningVertexDataPositionJob job =
            new LinearBlendSkinningVertexDataPositionJob
            {
                outData = vertexDataPosition,

                boneChangeMatrices = boneChangeMatricesNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
            };

            job.Run();
        }

        /// <summary>
        /// Linear blend skinning of positions and normals into Structs.VertexDataPositionNormal.
        /// skinNormals goes into the job instead of choosing between jobs, and there is no
        /// meshHasNormals parameter.
        /// </summary>
        public static void CalculateSkinLBSCPUJobVertexBufferPositionNormal
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            bool skinNormals,
            NativeArray<Structs.VertexDataPositionNormal> vertexDataPositionNormal
        )
        {
            // The normal source is assigned in every case, whatever skinNormals is.
            LinearBlendSkinningVertexDataPositionNormalJob job =
            new LinearBlendSkinningVertexDataPositionNormalJob
            {
                outData = vertexDataPositionNormal,

                boneChangeMatrices = boneChangeMatricesNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,

                skinNormals = skinNormals,
            };

            job.Run();
        }

        /// <summary>
        /// Linear blend skinning into Structs.VertexDataPositionNormalTangent with both flags
        /// passed as data. The Matrix4x4 array is the only per-bone transform input.
        /// </summary>
        public static void CalculateSkinLBSCPUJobVertexBufferPositionNormalTangent
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            bool skinNormals,
            bool skinTangents,
            NativeArray<Structs.VertexDataPositionNormalTangent> vertexDataPositionNormalTangent
        )
        {
            // All three sources are set whatever the flags are.
            LinearBlendSkinningVertexDataPositionNormalTangentJob job =
            new LinearBlendSkinningVertexDataPositionNormalTangentJob
            {
                outData = vertexDataPositionNormalTangent,

                boneChangeMatrices = boneChangeMatricesNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,
                startingTangents = normalizedBlendShapeTangentsNA,

                skinNormals = skinNormals,
                skinTangents = skinTangents,
            };

            job.Run();
        }

        /// <summary>
        /// Same as CalculateSkinLBSCPUJobDirect, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinLBSCPUJobsDirect
        (
            NativeArray<Vector3> skinnedMeshVerticesNA,
            NativeArray<Vector3> skinnedMeshNormalsNA,
            NativeArray<Vector4> skinnedMeshTangentsNA,
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            bool skinNormals,
            bool meshHasNormals,
            bool skinTangents,
            bool meshHasTangents,
            int innerLoopBatchCount
        )
        {
            // Same selection as CalculateSkinLBSCPUJobDirect. Each job is scheduled over
            // blendShapePositionsNA.Length indices and completed here.
            if( skinNormals && meshHasNormals )
            {
                if( skinTangents && meshHasTangents )
                {
                    LinearBlendSkinningPositionNormalTangentJob job =
                    new LinearBlendSkinningPositionNormalTangentJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,
                        outTangents = skinnedMeshTangentsNA,

                        boneChangeMatrices = boneChangeMatricesNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,
                        startingTangents = normalizedBlendShapeTangentsNA,
                    };

                    // For example, 500 vertices with innerLoopBatchCount 128 give four batches:
                    // three of 128 and one of 116.
                    job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
                }
                else
                {
                    LinearBlendSkinningPositionNormalJob job =
                    new LinearBlendSkinningPositionNormalJob
                    {
                        outPositions = skinnedMeshVerticesNA,
                        outNormals = skinnedMeshNormalsNA,

                        boneChangeMatrices = boneChangeMatricesNA,
                        bonesPerVertex = bonesPerVertex,
                        boneWeightIndices = boneWeightsIndicesNA,
                        boneWeights = boneWeights,
                        startingPositions = blendShapePositionsNA,
                        startingNormals = normalizedBlendShapeNormalsNA,
                    };

                    // Same count and batching for the normals-only job.
                    job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
                }
            }
            else
            {
                // Position-only case, reached whenever either normal flag is false.
                LinearBlendSkinningPositionJob job =
                new LinearBlendSkinningPositionJob
                {
                    outPositions = skinnedMeshVerticesNA,

                    boneChangeMatrices = boneChangeMatricesNA,
                    bonesPerVertex = bonesPerVertex,
                    boneWeightIndices = boneWeightsIndicesNA,
                    boneWeights = boneWeights,
                    startingPositions = blendShapePositionsNA,
                };

                // Complete makes this call blocking, so all outputs are written when it returns.
                job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
            }
        }

        /// <summary>
        /// Same as CalculateSkinLBSCPUJobVertexBufferPosition, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinLBSCPUJobsVertexBufferPosition
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            NativeArray<Structs.VertexDataPosition> vertexDataPosition,
            int innerLoopBatchCount
        )
        {
            // Position-only struct output with no flags.
            LinearBlendSkinningVertexDataPositionJob job =
            new LinearBlendSkinningVertexDataPositionJob
            {
                outData = vertexDataPosition,

                boneChangeMatrices = boneChangeMatricesNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
            };

            // The iteration count comes from the positions source, and the batches are completed
            // before the method returns.
            job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
        }

        /// <summary>
        /// Same as CalculateSkinLBSCPUJobVertexBufferPositionNormal, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinLBSCPUJobsVertexBufferPositionNormal
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            bool skinNormals,
            NativeArray<Structs.VertexDataPositionNormal> vertexDataPositionNormal,
            int innerLoopBatchCount
        )
        {
            // skinNormals goes into the job as data.
            LinearBlendSkinningVertexDataPositionNormalJob job =
            new LinearBlendSkinningVertexDataPositionNormalJob
            {
                outData = vertexDataPositionNormal,

                boneChangeMatrices = boneChangeMatricesNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,

                skinNormals = skinNormals,
            };

            // Blocks until completion, and no JobHandle leaves the method.
            job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
        }

        /// <summary>
        /// Same as CalculateSkinLBSCPUJobVertexBufferPositionNormalTangent, but the job is scheduled
        /// over the vertices in batches of innerLoopBatchCount and completed before returning.
        /// </summary>
        public static void CalculateSkinLBSCPUJobsVertexBufferPositionNormalTangent
        (
            NativeArray<Vector3> blendShapePositionsNA,
            NativeArray<Vector3> normalizedBlendShapeNormalsNA,
            NativeArray<Vector4> normalizedBlendShapeTangentsNA,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            NativeArray<int> boneWeightsIndicesNA,
            NativeArray<Matrix4x4> boneChangeMatricesNA,
            bool skinNormals,
            bool skinTangents,
            NativeArray<Structs.VertexDataPositionNormalTangent> vertexDataPositionNormalTangent,
            int innerLoopBatchCount
        )
        {
            // Both flags go into the job as data, and every source array is assigned.
            LinearBlendSkinningVertexDataPositionNormalTangentJob job =
            new LinearBlendSkinningVertexDataPositionNormalTangentJob
            {
                outData = vertexDataPositionNormalTangent,

                boneChangeMatrices = boneChangeMatricesNA,
                bonesPerVertex = bonesPerVertex,
                boneWeightIndices = boneWeightsIndicesNA,
                boneWeights = boneWeights,
                startingPositions = blendShapePositionsNA,
                startingNormals = normalizedBlendShapeNormalsNA,
                startingTangents = normalizedBlendShapeTangentsNA,

                skinNormals = skinNormals,
                skinTangents = skinTangents,
            };

            // Returns only after every batch is done, so the caller can read the struct array or
            // release the inputs straight away.
            job.Schedule(blendShapePositionsNA.Length, innerLoopBatchCount).Complete();
        }
    }
}
