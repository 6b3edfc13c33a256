/*
 * Deforms mesh data on the CPU by linear blend skinning. Each output vertex is the weighted sum of
 * its starting position multiplied by each influencing bone's 4x4 matrix. Normals and tangents use
 * only the upper 3x3 of those matrices and are then renormalized. All four static methods loop
 * over outVertices, sum per-bone contributions in locals, write results into output arrays the
 * caller supplies, and keep a running min/max so one axis-aligned Bounds is returned too. Three
 * methods read a flat, variable-length weight list through a cursor that carries over from vertex
 * to vertex; the last reads four fixed weight slots per vertex from BoneWeight.
 */
using Unity.Collections;
using UnityEngine;

namespace UltimateSkin
{
    /// <summary>
    /// Holds no fields, so nothing carries over between calls. Each method overwrites
    /// outVertices[i] for every i below outVertices.Length, so the starting arrays and per-vertex
    /// weight arrays it reads must be at least that long.
    /// </summary>
    public static class LinearBlendSkinning
    {
        // position - delta
        public static void LinearBlendSkinningPosition(Vector3[] outVertices, out Bounds outBounds,
            Vector3[] startingVertices,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            Matrix4x4[] boneChangeMatrices)
        {
            // This cursor into boneWeights is never reset per vertex. boneWeights must therefore
            // hold each vertex's influences back to back, in vertex order, with bonesPerVertex[i]
            // entries for vertex i. Example: bonesPerVertex {2,1} reads entries 0 and 1 for vertex
            // 0, then entry 2 for vertex 1.
            int boneWeightsIndex = 0;

            // The sentinels start inverted so the first vertex replaces both min and max on every
            // axis. They only give tight bounds while every skinned coordinate lies within plus or
            // minus 1e10. With an empty outVertices the loop never runs, and the bounds get center
            // zero and size -2e10 on each axis.
            float minX = 1e10f;
            float maxX = -1e10f;
            float minY = 1e10f;
            float maxY = -1e10f;
            float minZ = 1e10f;
            float maxZ = -1e10f;

            // The iteration count comes from outVertices alone, while startingVertices and
            // bonesPerVertex are indexed with the same i, so they must be at least as long.
            for (int i = 0; i < outVertices.Length; i++)
            {
                // The sum starts at zero, so a vertex whose bonesPerVertex[i] is zero comes out at
                // the origin and still pulls the bounds out to include the origin.
                Vector3 outVertex = Vector3.zero;
                Vector3 startingVertex = startingVertices[i];

                // bonesPerVertex is a byte array, so a vertex has at most 255 influences. Weights
                // are used as given and never renormalized: weights 0.5 and 0.3 on identical
                // matrices give 0.8 times the transformed point.
                for (var bv = 0; bv < bonesPerVertex[i]; bv++)
                {
                    // get bone to vertex weight/influences
                    var boneWeight = boneWeights[boneWeightsIndex];
                    // boneIndex picks the matrix, so every boneIndex in boneWeights must be below
                    // boneChangeMatrices.Length.
                    boneWeightsIndex++;

                    // get final vertex position for the bone
                    outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m03)) * boneWeight.weight;
                    // The x row above and the y and z rows here each dot one matrix row with (x,
                    // y, z, 1), so column 3 adds the translation, and the result is scaled by the
                    // weight. Example: weights 0.5 and 0.5, one identity matrix and one
                    // translating by (2,0,0), take starting vertex (1,0,0) to
                    // 0.5*(1,0,0)+0.5*(3,0,0) = (2,0,0).
                    outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m13)) * boneWeight.weight;
                    outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m23)) * boneWeight.weight;
                }

                // track bounds
                if (outVertex.x < minX) { minX = outVertex.x; }
                if (outVertex.y < minY) { minY = outVertex.y; }
                if (outVertex.z < minZ) { minZ = outVertex.z; }
                // The min and max tests are separate ifs rather than else-if, which lets a single
                // vertex set both ends when it replaces the inverted sentinels.
                if (outVertex.x > maxX) { maxX = outVertex.x; }
                if (outVertex.y > maxY) { maxY = outVertex.y; }
                if (outVertex.z > maxZ) { maxZ = outVertex.z; }

                // vertex
                outVertices[i] = outVertex;
            }

            // bounds (helps preserve culling).
            Vector3 boundsCenter, boundsSize;
            // The center is the midpoint and the size the full span on each axis. For example, x
            // values from -1 to 3 give center.x 1 and size.x 4. Only skinned positions count, in
            // whatever space boneChangeMatrices map into.
            boundsCenter.x = (minX + maxX) * 0.5f;
            boundsCenter.y = (minY + maxY) * 0.5f;
            boundsCenter.z = (minZ + maxZ) * 0.5f;
            boundsSize.x = (maxX - minX);
            boundsSize.y = (maxY - minY);
            boundsSize.z = (maxZ - minZ);
            outBounds = new Bounds(boundsCenter, boundsSize);
        }

        // position, normal - delta
        public static void LinearBlendSkinningPositionNormal(Vector3[] outVertices, Vector3[] outNormals, out Bounds outBounds,
            Vector3[] startingVertices,
            Vector3[] startingNormals,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            Matrix4x4[] boneChangeMatrices)
        {
            // This cursor follows the same rule as in the position-only method: boneWeights
            // entries are used in order across all vertices and never rewound.
            int boneWeightsIndex = 0;

            // Start with min/max and work outwards.
            float minX = 1e10f;
            float maxX = -1e10f;
            float minY = 1e10f;
            float maxY = -1e10f;
            float minZ = 1e10f;
            float maxZ = -1e10f;

            for (int i = 0; i < outVertices.Length; i++)
            {
                Vector3 outVertex = Vector3.zero;
                Vector3 outNormal = Vector3.zero;

                Vector3 startingVertex = startingVertices[i];
                // startingNormals is indexed with the same i as startingVertices, so it must be at
                // least outVertices.Length long and aligned with the vertices by index.
                Vector3 startingNormal = startingNormals[i];

                // One boneWeight entry feeds both the position and the normal sums, so the cursor
                // advances once per influence, not once per output.
                for (var bv = 0; bv < bonesPerVertex[i]; bv++)
                {
                    // bones, weights
                    var boneWeight = boneWeights[boneWeightsIndex];
                    boneWeightsIndex++;

                    // final points...
                    outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m03)) * boneWeight.weight;
                    outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m13)) * boneWeight.weight;
                    outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m23)) * boneWeight.weight;
                    // Normals use only the upper 3x3 of each bone matrix, treating the direction
                    // as (x, y, z, 0), so the translation in column 3 cannot shift them.
                    outNormal.x += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex].m00) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex].m01) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex].m02)) * boneWeight.weight;
                    outNormal.y += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex].m10) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex].m11) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex].m12)) * boneWeight.weight;
                    outNormal.z += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex].m20) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex].m21) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex].m22)) * boneWeight.weight;
                }

                // track bounds
                if (outVertex.x < minX) { minX = outVertex.x; }
                if (outVertex.y < minY) { minY = outVertex.y; }
                if (outVertex.z < minZ) { minZ = outVertex.z; }
                if (outVertex.x > maxX) { maxX = outVertex.x; }
                if (outVertex.y > maxY) { maxY = outVertex.y; }
                if (outVertex.z > maxZ) { maxZ = outVertex.z; }

                // vertex
                outVertices[i] = outVertex;

                // normal
                outNormal.Normalize();
                // Normalizing after the weighted sum is needed because blending differently
                // rotated unit vectors shortens them. Two bones mapping the normal to (1,0,0) and
                // (0,1,0) at weight 0.5 each sum to (0.5,0.5,0), length about 0.707. A zero-length
                // sum stays zero.
                outNormals[i] = outNormal;
            }

            // bounds (helps preserve culling).
            Vector3 boundsCenter, boundsSize;
            boundsCenter.x = (minX + maxX) * 0.5f;
            boundsCenter.y = (minY + maxY) * 0.5f;
            boundsCenter.z = (minZ + maxZ) * 0.5f;
            boundsSize.x = (maxX - minX);
            boundsSize.y = (maxY - minY);
            boundsSize.z = (maxZ - minZ);
            outBounds = new Bounds(boundsCenter, boundsSize);
        }

        // position, normal, tangent - delta
        public static void LinearBlendSkinningPositionNormalTangent(Vector3[] outVertices, Vector3[] outNormals, Vector4[] outTangents, out Bounds outBounds,
            Vector3[] startingVertices,
            Vector3[] startingNormals,
            Vector4[] startingTangents,
            NativeArray<byte> bonesPerVertex,
            NativeArray<BoneWeight1> boneWeights,
            Matrix4x4[] boneChangeMatrices)
        {
            // This third variant adds tangents; the cursor and the bounds work as in the other
            // two.
            int boneWeightsIndex = 0;

            // Start with min/max and work outwards...
            float minX = 1e10f;
            float maxX = -1e10f;
            float minY = 1e10f;
            float maxY = -1e10f;
            float minZ = 1e10f;
            float maxZ = -1e10f;

            for (int i = 0; i < outVertices.Length; i++)
            {
                Vector3 outVertex = Vector3.zero;
                Vector3 outNormal = Vector3.zero;
                // The tangent sum is a Vector3 because only the direction is blended; w is put
                // back separately when the tangent is written out.
                Vector3 outTangent = Vector3.zero;

                Vector3 startingVertex = startingVertices[i];
                Vector3 startingNormal = startingNormals[i];
                // Assigning the Vector4 to a Vector3 drops w through Unity's implicit conversion,
                // so the 3x3 blend below sees only x, y and z.
                Vector3 startingTangent = startingTangents[i];

                // bonesPerVertex[i] may be zero here too. Then the normal and tangent sums stay
                // zero, and Normalize leaves them zero.
                for (var bv = 0; bv < bonesPerVertex[i]; bv++)
                {
                    var boneWeight = boneWeights[boneWeightsIndex];
                    boneWeightsIndex++;

                    // final points...
                    outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m03)) * boneWeight.weight;
                    outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m13)) * boneWeight.weight;
                    outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex].m23)) * boneWeight.weight;
                    outNormal.x += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex].m00) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex].m01) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex].m02)) * boneWeight.weight;
                    outNormal.y += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex].m10) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex].m11) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex].m12)) * boneWeight.weight;
                    outNormal.z += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex].m20) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex].m21) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex].m22)) * boneWeight.weight;
                    // Tangents are blended with the same upper 3x3 rows as normals, without
                    // translation.
                    outTangent.x += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex].m00) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex].m01) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex].m02)) * boneWeight.weight;
                    outTangent.y += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex].m10) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex].m11) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex].m12)) * boneWeight.weight;
                    outTangent.z += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex].m20) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex].m21) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex].m22)) * boneWeight.weight;
                }

                // track bounds
                if (outVertex.x < minX) { minX = outVertex.x; }
                if (outVertex.y < minY) { minY = outVertex.y; }
                if (outVertex.z < minZ) { minZ = outVertex.z; }
                if (outVertex.x > maxX) { maxX = outVertex.x; }
                if (outVertex.y > maxY) { maxY = outVertex.y; }
                if (outVertex.z > maxZ) { maxZ = outVertex.z; }

                // vertex output
                outVertices[i] = outVertex;

                // normal output
                outNormal.Normalize();
                outNormals[i] = outNormal;

                // tangent output
                outTangent.Normalize();
                // w is copied unchanged from the starting tangent, keeping its sign, which Unity
                // tangents use for bitangent handedness; only the xyz direction is skinned and
                // renormalized.
                outTangents[i] = new Vector4(outTangent.x, outTangent.y, outTangent.z, startingTangents[i].w);
            }

            // bounds (helps preserve culling).
            Vector3 boundsCenter, boundsSize;
            // The bounds again cover skinned positions only; normals and tangents never affect
            // them.
            boundsCenter.x = (minX + maxX) * 0.5f;
            boundsCenter.y = (minY + maxY) * 0.5f;
            boundsCenter.z = (minZ + maxZ) * 0.5f;
            boundsSize.x = (maxX - minX);
            boundsSize.y = (maxY - minY);
            boundsSize.z = (maxZ - minZ);
            outBounds = new Bounds(boundsCenter, boundsSize);
        }

        /// <summary>
        /// Skins positions, and optionally normals and tangents, with Unity's fixed four-slot
        /// BoneWeight, indexed directly by i per vertex instead of through a running cursor. All
        /// four slots are evaluated for every vertex, so unused slots need weight 0 and still a
        /// boneIndex inside boneChangeMatrices. startingNormals[i] and startingTangents[i] are read
        /// even when the flags are false, so those arrays must be full length. When a flag is
        /// false, the matching output array is not written and keeps what it held before.
        /// </summary>
        public static void LinearBlendSkinningLegacyThreadSafe(Vector3[] outVertices, Vector3[] outNormals, Vector4[] outTangents, out Bounds outBounds,
            Vector3[] startingVertices,
            Vector3[] startingNormals,
            Vector4[] startingTangents,
            BoneWeight[] boneWeights,
            Matrix4x4[] boneChangeMatrices,
            bool skinNormals = true,
            bool skinTangents = true)
        {
            // assumptions:
            // all data is the right size.

            // Start with min/max and work outwards.
            float minX = 1e10f;
            // These are the same inverted sentinels as in the other methods; an empty outVertices
            // again gives bounds with center zero and size -2e10.
            float maxX = -1e10f;
            float minY = 1e10f;
            float maxY = -1e10f;
            float minZ = 1e10f;
            float maxZ = -1e10f;

            for (int i = 0; i < outVertices.Length; i++)
            {
                // The sums start at zero, so a vertex whose four weights are all zero lands at the
                // origin and pulls the bounds toward it.
                Vector3 outVertex = Vector3.zero;
                Vector3 outNormal = Vector3.zero;
                Vector3 outTangent = Vector3.zero;

                Vector3 startingVertex = startingVertices[i];
                // Both are read unconditionally, before the skinNormals and skinTangents checks.
                Vector3 startingNormal = startingNormals[i];
                Vector3 startingTangent = startingTangents[i];

                // boneWeights is indexed per vertex, so it needs at least outVertices.Length
                // entries; the four weights are not renormalized here either.
                var boneWeight = boneWeights[i];

                // final points...
                outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex0].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex0].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex0].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex0].m03)) * boneWeight.weight0;
                outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex0].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex0].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex0].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex0].m13)) * boneWeight.weight0;
                outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex0].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex0].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex0].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex0].m23)) * boneWeight.weight0;

                // Slot 1 is added on top of slot 0. A slot with weight 0 adds nothing, but
                // boneIndex1 is still used to index boneChangeMatrices, so it must be in range.
                outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex1].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex1].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex1].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex1].m03)) * boneWeight.weight1;
                outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex1].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex1].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex1].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex1].m13)) * boneWeight.weight1;
                outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex1].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex1].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex1].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex1].m23)) * boneWeight.weight1;

                outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex2].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex2].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex2].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex2].m03)) * boneWeight.weight2;
                outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex2].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex2].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex2].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex2].m13)) * boneWeight.weight2;
                outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex2].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex2].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex2].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex2].m23)) * boneWeight.weight2;

                // Slot 3 completes the fixed four-bone sum. With weights 1, 0, 0, 0 the result is
                // exactly bone 0's matrix applied to the vertex.
                outVertex.x += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex3].m00) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex3].m01) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex3].m02) + (1.0f * boneChangeMatrices[boneWeight.boneIndex3].m03)) * boneWeight.weight3;
                outVertex.y += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex3].m10) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex3].m11) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex3].m12) + (1.0f * boneChangeMatrices[boneWeight.boneIndex3].m13)) * boneWeight.weight3;
                outVertex.z += ((startingVertex.x * boneChangeMatrices[boneWeight.boneIndex3].m20) + (startingVertex.y * boneChangeMatrices[boneWeight.boneIndex3].m21) + (startingVertex.z * boneChangeMatrices[boneWeight.boneIndex3].m22) + (1.0f * boneChangeMatrices[boneWeight.boneIndex3].m23)) * boneWeight.weight3;

                // track bounds
                if (outVertex.x < minX) { minX = outVertex.x; }
                if (outVertex.y < minY) { minY = outVertex.y; }
                if (outVertex.z < minZ) { minZ = outVertex.z; }
                if (outVertex.x > maxX) { maxX = outVertex.x; }
                if (outVertex.y > maxY) { maxY = outVertex.y; }
                if (outVertex.z > maxZ) { maxZ = outVertex.z; }

                // vertex
                outVertices[i] = outVertex;

                // Normals are skinned after the position has been written and the bounds updated.
                // When this flag is false, outNormals[i] keeps whatever the caller left there.
                if (skinNormals == true)
                {
                    // final normals...
                    outNormal.x += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex0].m00) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex0].m01) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex0].m02)) * boneWeight.weight0;
                    outNormal.y += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex0].m10) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex0].m11) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex0].m12)) * boneWeight.weight0;
                    outNormal.z += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex0].m20) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex0].m21) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex0].m22)) * boneWeight.weight0;
                    outNormal.x += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex1].m00) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex1].m01) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex1].m02)) * boneWeight.weight1;
                    outNormal.y += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex1].m10) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex1].m11) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex1].m12)) * boneWeight.weight1;
                    outNormal.z += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex1].m20) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex1].m21) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex1].m22)) * boneWeight.weight1;
                    outNormal.x += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex2].m00) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex2].m01) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex2].m02)) * boneWeight.weight2;
                    outNormal.y += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex2].m10) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex2].m11) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex2].m12)) * boneWeight.weight2;
                    outNormal.z += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex2].m20) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex2].m21) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex2].m22)) * boneWeight.weight2;
                    outNormal.x += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex3].m00) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex3].m01) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex3].m02)) * boneWeight.weight3;
                    outNormal.y += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex3].m10) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex3].m11) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex3].m12)) * boneWeight.weight3;
                    outNormal.z += ((startingNormal.x * boneChangeMatrices[boneWeight.boneIndex3].m20) + (startingNormal.y * boneChangeMatrices[boneWeight.boneIndex3].m21) + (startingNormal.z * boneChangeMatrices[boneWeight.boneIndex3].m22)) * boneWeight.weight3;

                    // Renormalizing restores unit length after the four-slot blend; a zero-length
                    // sum stays zero.
                    outNormal.Normalize();
                    outNormals[i] = outNormal;
                }

                // This flag is independent of skinNormals. When it is false, outTangents[i] is not
                // written at all.
                if (skinTangents == true)
                {
                    // final tangents...
                    outTangent.x += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex0].m00) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex0].m01) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex0].m02)) * boneWeight.weight0;
                    outTangent.y += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex0].m10) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex0].m11) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex0].m12)) * boneWeight.weight0;
                    outTangent.z += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex0].m20) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex0].m21) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex0].m22)) * boneWeight.weight0;
                    outTangent.x += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex1].m00) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex1].m01) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex1].m02)) * boneWeight.weight1;
                    outTangent.y += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex1].m10) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex1].m11) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex1].m12)) * boneWeight.weight1;
                    outTangent.z += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex1].m20) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex1].m21) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex1].m22)) * boneWeight.weight1;
                    outTangent.x += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex2].m00) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex2].m01) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex2].m02)) * boneWeight.weight2;
                    outTangent.y += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex2].m10) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex2].m11) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex2].m12)) * boneWeight.weight2;
                    outTangent.z += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex2].m20) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex2].m21) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex2].m22)) * boneWeight.weight2;
                    outTangent.x += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex3].m00) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex3].m01) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex3].m02)) * boneWeight.weight3;
                    outTangent.y += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex3].m10) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex3].m11) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex3].m12)) * boneWeight.weight3;
                    outTangent.z += ((startingTangent.x * boneChangeMatrices[boneWeight.boneIndex3].m20) + (startingTangent.y * boneChangeMatrices[boneWeight.boneIndex3].m21) + (startingTangent.z * boneChangeMatrices[boneWeight.boneIndex3].m22)) * boneWeight.weight3;

                    outTangent.Normalize();
                    // As in the three-array variant, w comes straight from the starting tangent,
                    // so the handedness sign survives skinning.
                    outTangents[i] = new Vector4(outTangent.x, outTangent.y, outTangent.z, startingTangents[i].w);
                }
            }

            // bounds (helps preserve culling).
            Vector3 boundsCenter, boundsSize;
            // The center and size are written on single lines but computed the same way as in the
            // other methods.
            boundsCenter.x = (minX + maxX) * 0.5f; boundsCenter.y = (minY + maxY) * 0.5f; boundsCenter.z = (minZ + maxZ) * 0.5f;
            boundsSize.x = (maxX - minX); boundsSize.y = (maxY - minY); boundsSize.z = (maxZ - minZ);
            // outBounds is assigned on every path, including an empty outVertices, as an out
            // parameter requires.
            outBounds = new Bounds(boundsCenter, boundsSize);
        }
    }
}
