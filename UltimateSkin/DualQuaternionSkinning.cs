/*
 * Deforms mesh vertices with dual quaternion skinning. For each vertex, the per-bone dual
 * quaternions in boneChangeDQs named by its bone weights are summed with those weights and
 * normalised, then applied to the rest position after it is multiplied by uniformScale. The first
 * three methods share the same inlined blend and read a flattened weight list, where
 * bonesPerVertex gives how many consecutive BoneWeight1 entries belong to each vertex. They differ
 * only in whether normals and tangents are also rotated, and each returns an axis-aligned box
 * around the skinned positions. The last method reads four fixed BoneWeight slots per vertex, uses
 * the DualQuaternion type's own operators and methods, and returns no bounds.
 */
using Unity.Collections;
using UnityEngine;

namespace UltimateSkin
{
	public static class DualQuaternionSkinning 
    {
        /// <summary>
        /// Computes skinned positions only. outVertices.Length sets how many vertices are
        /// processed, so startingVertices and bonesPerVertex must be at least that long.
        /// boneWeights must hold at least the sum of bonesPerVertex over those vertices, and every
        /// boneIndex must be a valid index into boneChangeDQs.
        /// </summary>
        public static void DualQuaternionSkinningPosition(Vector3[] outVertices, out Bounds outBounds, Vector3[] startingVertices, NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> boneWeights, DualQuaternion[] boneChangeDQs, float uniformScale)
        {
            // Read cursor into the flattened boneWeights array. It advances once per weight
            // consumed, so after vertex v it points at the first weight of vertex v+1, and a
            // vertex with zero bones consumes nothing. Example: bonesPerVertex {2,0,3} reads
            // entries 0–1, then none, then 2–4.
            int vertexWeightCounter = 0;
            // The minimum and maximum trackers start at opposite extremes of ±1e10, so the first
            // skinned vertex with coordinates inside that range replaces all six values.
            float xMin = 1e+10f;
            float xMax = -1e+10f;
            float yMin = 1e+10f;
            float yMax = -1e+10f;
            float zMin = 1e+10f;
            float zMax = -1e+10f;
            DualQuaternion blendedDQ = new DualQuaternion();
            float scaledX;
            float scaledY;
            float scaledZ;
            float rotX2;
            float rotY2;
            float rotZ2;
            float crossX;
            float crossY;
            float crossZ;
            float vertexY;
            float vertexZ;
            float dqtx;
            float dqty;
            float dqtz;
            // Both branches write outVertices[v], so every processed slot holds a fresh result
            // after the call.
            for (int v = 0; v < outVertices.Length; v++)
            {
                if (bonesPerVertex[v] > 0)
                {
                    // The first influence initialises the blend: its rotation and translation
                    // parts are scaled by its weight rather than added to a zero value.
                    BoneWeight1 bw = boneWeights[vertexWeightCounter];
                    vertexWeightCounter++;
                    blendedDQ = boneChangeDQs[bw.boneIndex];
                    blendedDQ.qrot.x = blendedDQ.qrot.x * bw.weight;
                    blendedDQ.qrot.y = blendedDQ.qrot.y * bw.weight;
                    blendedDQ.qrot.z = blendedDQ.qrot.z * bw.weight;
                    blendedDQ.qrot.w = blendedDQ.qrot.w * bw.weight;
                    blendedDQ.qtrans.x = blendedDQ.qtrans.x * bw.weight;
                    blendedDQ.qtrans.y = blendedDQ.qtrans.y * bw.weight;
                    blendedDQ.qtrans.z = blendedDQ.qtrans.z * bw.weight;
                    blendedDQ.qtrans.w = blendedDQ.qtrans.w * bw.weight;
                    // The unweighted rotation part of the first bone is kept as the reference for
                    // the hemisphere test below. Reading it from the array rather than from
                    // blendedDQ keeps the test independent of the first weight.
                    Vector4 startDqrot = boneChangeDQs[bw.boneIndex].qrot;

                    // Starts at 1 because this vertex's first influence was consumed above. Each
                    // iteration advances the shared cursor by one.
                    for (int i = 1; i < bonesPerVertex[v]; i++)
                    {
                        bw = boneWeights[vertexWeightCounter];
                        vertexWeightCounter++;
                        float weightScale = bw.weight;
                        DualQuaternion dq = boneChangeDQs[bw.boneIndex];

                        // A quaternion and its negation describe the same rotation, so a bone
                        // whose rotation lies on the opposite side of the reference (negative 4D
                        // dot product) has its weight negated before adding. Example: reference
                        // (0,0,0,1), second bone (0,0,0,-1), weights 0.5 each. Without the flip
                        // the rotation parts cancel to zero; with it they sum to (0,0,0,1).
                        if (startDqrot.x * dq.qrot.x + startDqrot.y * dq.qrot.y + startDqrot.z * dq.qrot.z + startDqrot.w * dq.qrot.w < 0f)
                        {
                            weightScale *= -1;
                        }

                        // Both parts receive the same signed weight, so the translation part stays
                        // paired with its possibly flipped rotation.
                        blendedDQ.qrot.x += dq.qrot.x * weightScale;
                        blendedDQ.qrot.y += dq.qrot.y * weightScale;
                        blendedDQ.qrot.z += dq.qrot.z * weightScale;
                        blendedDQ.qrot.w += dq.qrot.w * weightScale;
                        blendedDQ.qtrans.x += dq.qtrans.x * weightScale;
                        blendedDQ.qtrans.y += dq.qtrans.y * weightScale;
                        blendedDQ.qtrans.z += dq.qtrans.z * weightScale;
                        blendedDQ.qtrans.w += dq.qtrans.w * weightScale;
                    }

                    // The blended sum is not a unit dual quaternion, so both parts are divided by
                    // the length of the rotation part. If every weight is zero the length is zero,
                    // inverseRotationLength becomes infinity and the vertex comes out as NaN.
                    float rotationLength = Mathf.Sqrt(blendedDQ.qrot.x * blendedDQ.qrot.x + blendedDQ.qrot.y * blendedDQ.qrot.y + blendedDQ.qrot.z * blendedDQ.qrot.z + blendedDQ.qrot.w * blendedDQ.qrot.w);
                    float inverseRotationLength = 1 / rotationLength;

                    // Example: weights 0.5 on identity (0,0,0,1) and on (0,0,1,0). The dot product
                    // is 0, so there is no flip, and the sum is (0,0,0.5,0.5) with length about
                    // 0.7071. Scaling by about 1.4142 gives (0,0,0.7071,0.7071), a unit quaternion
                    // halfway between the two rotations.
                    blendedDQ.qrot.x *= inverseRotationLength;
                    blendedDQ.qrot.y *= inverseRotationLength;
                    blendedDQ.qrot.z *= inverseRotationLength;
                    blendedDQ.qrot.w *= inverseRotationLength;
                    blendedDQ.qtrans.x *= inverseRotationLength;
                    blendedDQ.qtrans.y *= inverseRotationLength;
                    blendedDQ.qtrans.z *= inverseRotationLength;
                    blendedDQ.qtrans.w *= inverseRotationLength;

                    // The uniform scale is applied to the rest position before rotation and
                    // translation, so the translation carried by the blend is not multiplied by
                    // it.
                    scaledX = startingVertices[v].x * uniformScale;
                    scaledY = startingVertices[v].y * uniformScale;
                    scaledZ = startingVertices[v].z * uniformScale;

                    // Rotates the scaled point by the unit quaternion using v' = v + 2 q × (q × v
                    // + w v), where q is the vector part and w the scalar part. crossX to crossZ
                    // hold q × v + w v, and the next three lines add twice its cross product with
                    // q.
                    rotX2 = blendedDQ.qrot.x * 2f;
                    rotY2 = blendedDQ.qrot.y * 2f;
                    rotZ2 = blendedDQ.qrot.z * 2f;

                    crossX = blendedDQ.qrot.y * scaledZ - blendedDQ.qrot.z * scaledY + scaledX * blendedDQ.qrot.w;
                    crossY = blendedDQ.qrot.z * scaledX - blendedDQ.qrot.x * scaledZ + scaledY * blendedDQ.qrot.w;
                    crossZ = blendedDQ.qrot.x * scaledY - blendedDQ.qrot.y * scaledX + scaledZ * blendedDQ.qrot.w;

                    float vertexX = scaledX + rotY2 * crossZ - rotZ2 * crossY;
                    vertexY = scaledY + rotZ2 * crossX - rotX2 * crossZ;
                    vertexZ = scaledZ + rotX2 * crossY - rotY2 * crossX;

                    // Adds the translation encoded in the blend: 2 (qtrans.xyz·qrot.w −
                    // qrot.xyz·qtrans.w + qrot.xyz × qtrans.xyz). Example: identity rotation,
                    // qtrans (0.5,0,0,0), rest vertex (1,0,0), uniformScale 2. The scaled point
                    // (2,0,0) is unchanged by the rotation, and the translation term adds 1 on x,
                    // giving (3,0,0).
                    dqtx = vertexX + (blendedDQ.qtrans.x * blendedDQ.qrot.w - blendedDQ.qrot.x * blendedDQ.qtrans.w + blendedDQ.qrot.y * blendedDQ.qtrans.z - blendedDQ.qrot.z * blendedDQ.qtrans.y) * 2f;
                    dqty = vertexY + (blendedDQ.qtrans.y * blendedDQ.qrot.w - blendedDQ.qrot.y * blendedDQ.qtrans.w + blendedDQ.qrot.z * blendedDQ.qtrans.x - blendedDQ.qrot.x * blendedDQ.qtrans.z) * 2f;
                    dqtz = vertexZ + (blendedDQ.qtrans.z * blendedDQ.qrot.w - blendedDQ.qrot.z * blendedDQ.qtrans.w + blendedDQ.qrot.x * blendedDQ.qtrans.y - blendedDQ.qrot.y * blendedDQ.qtrans.x) * 2f;

                    outVertices[v].x = dqtx;
                    outVertices[v].y = dqty;
                    outVertices[v].z = dqtz;

                    // Only skinned vertices extend the bounds. Vertices with no bones are left out
                    // of the box.
                    if (dqtx < xMin)
                    {
                        xMin = dqtx;
                    }
                    if (dqty < yMin)
                    {
                        yMin = dqty;
                    }
                    if (dqtz < zMin)
                    {
                        zMin = dqtz;
                    }
                    if (dqtx > xMax)
                    {
                        xMax = dqtx;
                    }
                    if (dqty > yMax)
                    {
                        yMax = dqty;
                    }
                    if (dqtz > zMax)
                    {
                        zMax = dqtz;
                    }
                }
                else
                {
                    // Vertices with no bones are scaled by uniformScale, as in the other variants,
                    // so they stay in the same scaled space as the skinned ones.
                    outVertices[v] = startingVertices[v] * uniformScale;
                }
            }
            Vector3 boundsCenter;
            // The box is built from the extremes: its centre is their midpoint and its size their
            // span. Example: skinned x values from -1 to 3 give centre x 1 and size x 4.
            boundsCenter.x = (xMin + xMax) * 0.5f;
            boundsCenter.y = (yMin + yMax) * 0.5f;
            boundsCenter.z = (zMin + zMax) * 0.5f;

            Vector3 boundsSize;
            boundsSize.x = (xMax - xMin);
            boundsSize.y = (yMax - yMin);
            boundsSize.z = (zMax - zMin);

            outBounds = new Bounds(boundsCenter, boundsSize);
        }
        /// <summary>
        /// Uses the same blend and position path as DualQuaternionSkinningPosition and also rotates
        /// normals. outNormals and startingNormals must be at least outVertices.Length long.
        /// </summary>
        public static void DualQuaternionSkinningPositionNormal(Vector3[] outVertices, Vector3[] outNormals, out Bounds outBounds, Vector3[] startingVertices, Vector3[] startingNormals, NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> boneWeights, DualQuaternion[] boneChangeDQs, float uniformScale)
        {
            int vertexWeightCounter = 0;
            float xMin = 1e+10f;
            float xMax = -1e+10f;
            float yMin = 1e+10f;
            float yMax = -1e+10f;
            float zMin = 1e+10f;
            float zMax = -1e+10f;
            DualQuaternion blendedDQ = new DualQuaternion();
            float scaledX;
            float scaledY;
            float scaledZ;
            float rotX2;
            float rotY2;
            float rotZ2;
            float crossX;
            float crossY;
            float crossZ;
            float vertexY;
            float vertexZ;
            float dqtx;
            float dqty;
            float dqtz;
            Quaternion dqSkinquat;
            for (int v = 0; v < outVertices.Length; v++)
            {
                if (bonesPerVertex[v] > 0)
                {
                    BoneWeight1 bw = boneWeights[vertexWeightCounter];
                    vertexWeightCounter++;
                    blendedDQ = boneChangeDQs[bw.boneIndex];
                    blendedDQ.qrot.x = blendedDQ.qrot.x * bw.weight;
                    blendedDQ.qrot.y = blendedDQ.qrot.y * bw.weight;
                    blendedDQ.qrot.z = blendedDQ.qrot.z * bw.weight;
                    blendedDQ.qrot.w = blendedDQ.qrot.w * bw.weight;
                    blendedDQ.qtrans.x = blendedDQ.qtrans.x * bw.weight;
                    blendedDQ.qtrans.y = blendedDQ.qtrans.y * bw.weight;
                    blendedDQ.qtrans.z = blendedDQ.qtrans.z * bw.weight;
                    blendedDQ.qtrans.w = blendedDQ.qtrans.w * bw.weight;
                    Vector4 startDqrot = boneChangeDQs[bw.boneIndex].qrot;

                    for (int i = 1; i < bonesPerVertex[v]; i++)
                    {
                        bw = boneWeights[vertexWeightCounter];
                        vertexWeightCounter++;
                        float weightScale = bw.weight;
                        DualQuaternion dq = boneChangeDQs[bw.boneIndex];

                        // Identical to the hemisphere test in the position-only variant, so both
                        // variants give the same positions for the same input.
                        if (startDqrot.x * dq.qrot.x + startDqrot.y * dq.qrot.y + startDqrot.z * dq.qrot.z + startDqrot.w * dq.qrot.w < 0f)
                        {
                            weightScale *= -1;
                        }

                        blendedDQ.qrot.x += dq.qrot.x * weightScale;
                        blendedDQ.qrot.y += dq.qrot.y * weightScale;
                        blendedDQ.qrot.z += dq.qrot.z * weightScale;
                        blendedDQ.qrot.w += dq.qrot.w * weightScale;
                        blendedDQ.qtrans.x += dq.qtrans.x * weightScale;
                        blendedDQ.qtrans.y += dq.qtrans.y * weightScale;
                        blendedDQ.qtrans.z += dq.qtrans.z * weightScale;
                        blendedDQ.qtrans.w += dq.qtrans.w * weightScale;
                    }

                    // Normalising also matters for the normal below: the quaternion copied from
                    // qrot has unit length, so rotating the rest normal keeps its length.
                    float rotationLength = Mathf.Sqrt(blendedDQ.qrot.x * blendedDQ.qrot.x + blendedDQ.qrot.y * blendedDQ.qrot.y + blendedDQ.qrot.z * blendedDQ.qrot.z + blendedDQ.qrot.w * blendedDQ.qrot.w);
                    float inverseRotationLength = 1 / rotationLength;

                    blendedDQ.qrot.x *= inverseRotationLength;
                    blendedDQ.qrot.y *= inverseRotationLength;
                    blendedDQ.qrot.z *= inverseRotationLength;
                    blendedDQ.qrot.w *= inverseRotationLength;
                    blendedDQ.qtrans.x *= inverseRotationLength;
                    blendedDQ.qtrans.y *= inverseRotationLength;
                    blendedDQ.qtrans.z *= inverseRotationLength;
                    blendedDQ.qtrans.w *= inverseRotationLength;

                    scaledX = startingVertices[v].x * uniformScale;
                    scaledY = startingVertices[v].y * uniformScale;
                    scaledZ = startingVertices[v].z * uniformScale;

                    rotX2 = blendedDQ.qrot.x * 2f;
                    rotY2 = blendedDQ.qrot.y * 2f;
                    rotZ2 = blendedDQ.qrot.z * 2f;

                    crossX = blendedDQ.qrot.y * scaledZ - blendedDQ.qrot.z * scaledY + scaledX * blendedDQ.qrot.w;
                    crossY = blendedDQ.qrot.z * scaledX - blendedDQ.qrot.x * scaledZ + scaledY * blendedDQ.qrot.w;
                    crossZ = blendedDQ.qrot.x * scaledY - blendedDQ.qrot.y * scaledX + scaledZ * blendedDQ.qrot.w;

                    float vertexX = scaledX + rotY2 * crossZ - rotZ2 * crossY;
                    vertexY = scaledY + rotZ2 * crossX - rotX2 * crossZ;
                    vertexZ = scaledZ + rotX2 * crossY - rotY2 * crossX;

                    dqtx = vertexX + (blendedDQ.qtrans.x * blendedDQ.qrot.w - blendedDQ.qrot.x * blendedDQ.qtrans.w + blendedDQ.qrot.y * blendedDQ.qtrans.z - blendedDQ.qrot.z * blendedDQ.qtrans.y) * 2f;
                    dqty = vertexY + (blendedDQ.qtrans.y * blendedDQ.qrot.w - blendedDQ.qrot.y * blendedDQ.qtrans.w + blendedDQ.qrot.z * blendedDQ.qtrans.x - blendedDQ.qrot.x * blendedDQ.qtrans.z) * 2f;
                    dqtz = vertexZ + (blendedDQ.qtrans.z * blendedDQ.qrot.w - blendedDQ.qrot.z * blendedDQ.qtrans.w + blendedDQ.qrot.x * blendedDQ.qtrans.y - blendedDQ.qrot.y * blendedDQ.qtrans.x) * 2f;

                    outVertices[v].x = dqtx;
                    outVertices[v].y = dqty;
                    outVertices[v].z = dqtz;

                    if (dqtx < xMin)
                    {
                        xMin = dqtx;
                    }
                    if (dqty < yMin)
                    {
                        yMin = dqty;
                    }
                    if (dqtz < zMin)
                    {
                        zMin = dqtz;
                    }
                    if (dqtx > xMax)
                    {
                        xMax = dqtx;
                    }
                    if (dqty > yMax)
                    {
                        yMax = dqty;
                    }
                    if (dqtz > zMax)
                    {
                        zMax = dqtz;
                    }

                    // Only the rotation part reaches the normal, because translation and
                    // uniformScale move positions but not directions. Copying into a Quaternion
                    // lets Unity's Quaternion * Vector3 operator perform the rotation.
                    dqSkinquat.x = blendedDQ.qrot.x;
                    dqSkinquat.y = blendedDQ.qrot.y;
                    dqSkinquat.z = blendedDQ.qrot.z;
                    dqSkinquat.w = blendedDQ.qrot.w;

                    outNormals[v] = dqSkinquat * startingNormals[v];
                }
                else
                {
                    outVertices[v] = startingVertices[v] * uniformScale;
                    // Normals of vertices with no bones are copied as they are. Unlike positions,
                    // they are not multiplied by uniformScale, because a uniform scale does not
                    // change a direction.
                    outNormals[v] = startingNormals[v];
                }
            }
            // As in the position-only variant, the bounds cover skinned positions only; normals
            // play no part in them.
            Vector3 boundsCenter;
            boundsCenter.x = (xMin + xMax) * 0.5f;
            boundsCenter.y = (yMin + yMax) * 0.5f;
            boundsCenter.z = (zMin + zMax) * 0.5f;

            Vector3 boundsSize;
            boundsSize.x = (xMax - xMin);
            boundsSize.y = (yMax - yMin);
            boundsSize.z = (zMax - zMin);

            outBounds = new Bounds(boundsCenter, boundsSize);
        }

        /// <summary>
        /// Extends the normal variant with tangents. outTangents and startingTangents must be at
        /// least outVertices.Length long, and the w component of each tangent passes through
        /// unchanged.
        /// </summary>
        public static void DualQuaternionSkinningPositionNormalTangent(Vector3[] outVertices, Vector3[] outNormals, Vector4[] outTangents, out Bounds outBounds, Vector3[] startingVertices, Vector3[] startingNormals, Vector4[] startingTangents, NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> boneWeights, DualQuaternion[] boneChangeDQs, float uniformScale)
        {
            int vertexWeightCounter = 0;
            float xMin = 1e+10f;
            float xMax = -1e+10f;
            float yMin = 1e+10f;
            float yMax = -1e+10f;
            float zMin = 1e+10f;
            float zMax = -1e+10f;
            DualQuaternion blendedDQ = new DualQuaternion();
            float scaledX;
            float scaledY;
            float scaledZ;
            float rotX2;
            float rotY2;
            float rotZ2;
            float crossX;
            float crossY;
            float crossZ;
            float vertexY;
            float vertexZ;
            float dqtx;
            float dqty;
            float dqtz;
            Quaternion dqSkinquat;
            for (int v = 0; v < outVertices.Length; v++)
            {
                if (bonesPerVertex[v] > 0)
                {
                    BoneWeight1 bw = boneWeights[vertexWeightCounter];
                    vertexWeightCounter++;
                    blendedDQ = boneChangeDQs[bw.boneIndex];
                    blendedDQ.qrot.x = blendedDQ.qrot.x * bw.weight;
                    blendedDQ.qrot.y = blendedDQ.qrot.y * bw.weight;
                    blendedDQ.qrot.z = blendedDQ.qrot.z * bw.weight;
                    blendedDQ.qrot.w = blendedDQ.qrot.w * bw.weight;
                    blendedDQ.qtrans.x = blendedDQ.qtrans.x * bw.weight;
                    blendedDQ.qtrans.y = blendedDQ.qtrans.y * bw.weight;
                    blendedDQ.qtrans.z = blendedDQ.qtrans.z * bw.weight;
                    blendedDQ.qtrans.w = blendedDQ.qtrans.w * bw.weight;
                    Vector4 startDqrot = boneChangeDQs[bw.boneIndex].qrot;

                    for (int i = 1; i < bonesPerVertex[v]; i++)
                    {
                        bw = boneWeights[vertexWeightCounter];
                        vertexWeightCounter++;
                        float weightScale = bw.weight;
                        DualQuaternion dq = boneChangeDQs[bw.boneIndex];

                        // Same sign flip as in the other two variants: each later influence is
                        // compared with the first bone's unweighted rotation, not with the running
                        // sum.
                        if (startDqrot.x * dq.qrot.x + startDqrot.y * dq.qrot.y + startDqrot.z * dq.qrot.z + startDqrot.w * dq.qrot.w < 0f)
                        {
                            weightScale *= -1;
                        }

                        blendedDQ.qrot.x += dq.qrot.x * weightScale;
                        blendedDQ.qrot.y += dq.qrot.y * weightScale;
                        blendedDQ.qrot.z += dq.qrot.z * weightScale;
                        blendedDQ.qrot.w += dq.qrot.w * weightScale;
                        blendedDQ.qtrans.x += dq.qtrans.x * weightScale;
                        blendedDQ.qtrans.y += dq.qtrans.y * weightScale;
                        blendedDQ.qtrans.z += dq.qtrans.z * weightScale;
                        blendedDQ.qtrans.w += dq.qtrans.w * weightScale;
                    }

                    float rotationLength = Mathf.Sqrt(blendedDQ.qrot.x * blendedDQ.qrot.x + blendedDQ.qrot.y * blendedDQ.qrot.y + blendedDQ.qrot.z * blendedDQ.qrot.z + blendedDQ.qrot.w * blendedDQ.qrot.w);
                    float inverseRotationLength = 1 / rotationLength;

                    blendedDQ.qrot.x *= inverseRotationLength;
                    blendedDQ.qrot.y *= inverseRotationLength;
                    blendedDQ.qrot.z *= inverseRotationLength;
                    blendedDQ.qrot.w *= inverseRotationLength;
                    blendedDQ.qtrans.x *= inverseRotationLength;
                    blendedDQ.qtrans.y *= inverseRotationLength;
                    blendedDQ.qtrans.z *= inverseRotationLength;
                    blendedDQ.qtrans.w *= inverseRotationLength;

                    // From here through the bounds checks, the arithmetic matches the other two
                    // variants exactly, so a change to the position formula has to be made in all
                    // three to keep their results equal.
                    scaledX = startingVertices[v].x * uniformScale;
                    scaledY = startingVertices[v].y * uniformScale;
                    scaledZ = startingVertices[v].z * uniformScale;

                    rotX2 = blendedDQ.qrot.x * 2f;
                    rotY2 = blendedDQ.qrot.y * 2f;
                    rotZ2 = blendedDQ.qrot.z * 2f;

                    crossX = blendedDQ.qrot.y * scaledZ - blendedDQ.qrot.z * scaledY + scaledX * blendedDQ.qrot.w;
                    crossY = blendedDQ.qrot.z * scaledX - blendedDQ.qrot.x * scaledZ + scaledY * blendedDQ.qrot.w;
                    crossZ = blendedDQ.qrot.x * scaledY - blendedDQ.qrot.y * scaledX + scaledZ * blendedDQ.qrot.w;

                    float vertexX = scaledX + rotY2 * crossZ - rotZ2 * crossY;
                    vertexY = scaledY + rotZ2 * crossX - rotX2 * crossZ;
                    vertexZ = scaledZ + rotX2 * crossY - rotY2 * crossX;

                    dqtx = vertexX + (blendedDQ.qtrans.x * blendedDQ.qrot.w - blendedDQ.qrot.x * blendedDQ.qtrans.w + blendedDQ.qrot.y * blendedDQ.qtrans.z - blendedDQ.qrot.z * blendedDQ.qtrans.y) * 2f;
                    dqty = vertexY + (blendedDQ.qtrans.y * blendedDQ.qrot.w - blendedDQ.qrot.y * blendedDQ.qtrans.w + blendedDQ.qrot.z * blendedDQ.qtrans.x - blendedDQ.qrot.x * blendedDQ.qtrans.z) * 2f;
                    dqtz = vertexZ + (blendedDQ.qtrans.z * blendedDQ.qrot.w - blendedDQ.qrot.z * blendedDQ.qtrans.w + blendedDQ.qrot.x * blendedDQ.qtrans.y - blendedDQ.qrot.y * blendedDQ.qtrans.x) * 2f;

                    outVertices[v].x = dqtx;
                    outVertices[v].y = dqty;
                    outVertices[v].z = dqtz;

                    if (dqtx < xMin)
                    {
                        xMin = dqtx;
                    }
                    if (dqty < yMin)
                    {
                        yMin = dqty;
                    }
                    if (dqtz < zMin)
                    {
                        zMin = dqtz;
                    }
                    if (dqtx > xMax)
                    {
                        xMax = dqtx;
                    }
                    if (dqty > yMax)
                    {
                        yMax = dqty;
                    }
                    if (dqtz > zMax)
                    {
                        zMax = dqtz;
                    }

                    dqSkinquat.x = blendedDQ.qrot.x;
                    dqSkinquat.y = blendedDQ.qrot.y;
                    dqSkinquat.z = blendedDQ.qrot.z;
                    dqSkinquat.w = blendedDQ.qrot.w;

                    outNormals[v] = dqSkinquat * startingNormals[v];
                    // Casting to Vector3 drops w, so only the tangent direction is rotated. The
                    // result converts back to Vector4 with w set to 0, and the next line replaces
                    // that w.
                    outTangents[v] = dqSkinquat * (Vector3)startingTangents[v];
                    // The w component is restored from the rest tangent because in Unity it holds
                    // the bitangent sign (±1), which a rotation does not change.
                    outTangents[v].w = startingTangents[v].w;
                }
                else
                {
                    // As in the other two variants, vertices with no bones are scaled here, so
                    // they stay in the same scaled space as the skinned ones.
                    outVertices[v] = startingVertices[v] * uniformScale;
                    outNormals[v] = startingNormals[v];
                    // Tangents of vertices with no bones are copied whole, w included, with no
                    // scaling.
                    outTangents[v] = startingTangents[v];
                }
            }
            Vector3 boundsCenter;
            boundsCenter.x = (xMin + xMax) * 0.5f;
            boundsCenter.y = (yMin + yMax) * 0.5f;
            boundsCenter.z = (zMin + zMax) * 0.5f;

            Vector3 boundsSize;
            boundsSize.x = (xMax - xMin);
            boundsSize.y = (yMax - yMin);
            boundsSize.z = (zMax - zMin);

            // outBounds is assigned on every call from the six trackers, whichever branches ran.
            outBounds = new Bounds(boundsCenter, boundsSize);
        }

        /// <summary>
        /// Four-influence variant: each vertex reads its own BoneWeight at index v, so boneWeights
        /// must be at least outVertices.Length long and no running cursor is needed. It computes no
        /// bounds. When skinNormals or skinTangents is false, the matching input and output arrays
        /// are neither read nor written.
        /// </summary>
        public static void DualQuaternionSkinningLegacyThreadSafe(Vector3[] outVertices, Vector3[] outNormals, Vector4[] outTangents, Vector3[] startingVertices, Vector3[] startingNormals, Vector4[] startingTangents, BoneWeight[] boneWeights, DualQuaternion[] boneChangeDQs, float uniformScale, bool skinNormals = true, bool skinTangents = true)
        {
            for (int v = 0; v < outVertices.Length; v++)
            {
                DualQuaternion transformDQ;
                BoneWeight boneWeight = boneWeights[v];
                // The first slot is weighted without a hemisphere test, and its unweighted
                // rotation part becomes the reference, as in the inlined variants. Here the blend
                // is built with DualQuaternion's own * and + operators rather than inline
                // component arithmetic.
                transformDQ = boneChangeDQs[boneWeight.boneIndex0] * boneWeight.weight0;
                Vector4 sdqrot = boneChangeDQs[boneWeight.boneIndex0].qrot;

                // All four slots are always read and blended, even when a weight is zero, so each
                // slot's bone index must still be a valid index into boneChangeDQs.
                float weight = boneWeight.weight1;
                DualQuaternion dq = boneChangeDQs[boneWeight.boneIndex1];
                // Vector4.Dot gives the same four-component dot product as the inlined test in the
                // other variants, and a negative value flips this slot's weight.
                if (Vector4.Dot(sdqrot, dq.qrot) < 0)
                {
                    weight *= -1;
                }
                transformDQ += dq * weight;
                
                weight = boneWeight.weight2;
                dq = boneChangeDQs[boneWeight.boneIndex2];
                if (Vector4.Dot(sdqrot, dq.qrot) < 0)
                {
                    weight *= -1;
                }
                transformDQ += dq * weight;

                weight = boneWeight.weight3;
                dq = boneChangeDQs[boneWeight.boneIndex3];
                if (Vector4.Dot(sdqrot, dq.qrot) < 0)
                {
                    weight *= -1;
                }
                transformDQ += dq * weight;

                // Normalising, transforming the point and rotating directions all go through the
                // DualQuaternion type's own methods. uniformScale multiplies the rest position
                // before it is passed to Transform.
                transformDQ.Normalize();
                outVertices[v] = transformDQ.Transform(startingVertices[v] * uniformScale);
                if (skinNormals)
                {
                    // Normals and tangents go through Rotate rather than Transform, and
                    // uniformScale is not applied to them.
                    outNormals[v] = transformDQ.Rotate(startingNormals[v]);
                }
                if (skinTangents)
                {
                    outTangents[v] = transformDQ.Rotate((Vector3)startingTangents[v]);
                    // As in the tangent variant, the cast drops w before rotation, so the rest
                    // tangent's w is written back afterwards.
                    outTangents[v].w = startingTangents[v].w;
                }
            }
        }
	}
}
