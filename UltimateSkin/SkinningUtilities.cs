/*
 * Array helpers for skinned vertex data: per-vertex frame deltas, point and direction transforms
 * by a matrix, and a bounding-box transform. Each loop runs over the first array's length and
 * writes into caller-supplied arrays that must be at least that long.
 */
using UnityEngine;

namespace UltimateSkin
{
   public static class SkinningUtilities
   {
      /// <summary>
      /// Writes current minus previous position, then stores current as previous, so each call
      /// measures motion since the prior call; on a first call the result depends on what
      /// lastPositions already holds.
      /// </summary>
      public static void ComputeMotionVectors (Vector3[] lastPositions, Vector3[] vertexPositions, Vector3[] motionVectors)
      {
         for (int index = 0; index < vertexPositions.Length; ++index)
         {
            motionVectors[index] = vertexPositions[index] - lastPositions[index];
            lastPositions[index] = vertexPositions[index];
         }
      }

      /// <summary>
      /// MultiplyPoint3x4 applies rotation, scale and translation but ignores the projective row.
      /// </summary>
      public static void TransformPoints (Vector3[] inPoints, Vector3[] outPoints, Matrix4x4 matrix)
      {
         for (int index = 0; index < inPoints.Length; ++index)
         {
            outPoints[index] = matrix.MultiplyPoint3x4(inPoints[index]);
         }
      }

      /// <summary>
      /// MultiplyVector ignores translation, so only rotation and scale apply.
      /// </summary>
      public static void TransformVectors (Vector3[] inVectors, Vector3[] outVectors, Matrix4x4 matrix)
      {
         for (int index = 0; index < inVectors.Length; ++index)
         {
            outVectors[index] = matrix.MultiplyVector(inVectors[index]);
         }
      }

      /// <summary>
      /// Only xyz are transformed; w is copied through unchanged.
      /// </summary>
      public static void TransformVectors (Vector4[] inVectors, Vector4[] outVectors, Matrix4x4 matrix)
      {
         for (int index = 0; index < inVectors.Length; ++index)
         {
            Vector3 vector = new Vector3(inVectors[index].x, inVectors[index].y, inVectors[index].z);
            vector = matrix.MultiplyVector(vector);
            outVectors[index] = new Vector4(vector.x, vector.y, vector.z, inVectors[index].w);
         }
      }

      /// <summary>
      /// Summing the absolute components of the three transformed half-axes gives an axis-aligned
      /// box enclosing the transformed one; a 45 degree Z rotation of extents (1,1,0) gives about
      /// (1.414,1.414,0). Bounds takes a size, hence the doubling.
      /// </summary>
      public static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
      {
         var transformedCenter = matrix.MultiplyPoint3x4(bounds.center);

         var extents = bounds.extents;
         var axisX = matrix.MultiplyVector(new Vector3(extents.x, 0, 0));
         var axisY = matrix.MultiplyVector(new Vector3(0, extents.y, 0));
         var axisZ = matrix.MultiplyVector(new Vector3(0, 0, extents.z));
         extents.x = Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x);
         extents.y = Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y);
         extents.z = Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z);
         return new Bounds(transformedCenter, 2 * extents);
      }
   }
}
