/*
 * Represents a rigid transform as two four-component vectors: a rotation quaternion in qrot and a
 * dual part in qtrans equal to half the translation quaternion times the rotation. Matrices or
 * rotation-translation pairs are encoded by Set or the constructors, combined with *, summed with
 * +, scaled by a float, and applied to points through Transform or to directions through Rotate.
 * Transform recovers the translation from both parts and expects qrot to be of unit length, so
 * sums and scaled values should pass through Normalize before use.
 */
using System;
using UnityEngine;

namespace UltimateSkin
{
    /// <summary>
    /// Dual quaternion structure
    /// </summary>
    public struct DualQuaternion
    {
        /// <summary>
        /// Rotation part as x, y, z, w; Transform and Rotate expect it to be of unit length.
        /// </summary>
        public Vector4 qrot;
        /// <summary>
        /// Dual part, not the translation itself: 0.5 * (t, 0) * qrot, so it depends on both the
        /// translation and the rotation.
        /// </summary>
        public Vector4 qtrans;

        /// <summary>
        /// Set from matrix
        /// </summary>
        public void Set(Matrix4x4 matrix)
        {
            // Of the matrix, only what matrix.rotation extracts and the translation column m03,
            // m13, m23 are used.
            Quaternion rotation = matrix.rotation;

            qrot.x = rotation.x;
            qrot.y = rotation.y;
            qrot.z = rotation.z;
            qrot.w = rotation.w;

            // Each line is a component of 0.5 * t * r with t the pure quaternion (m03, m13, m23,
            // 0); w is -0.5 times the dot product of t and the rotation's vector part. Example:
            // identity rotation and translation (2, 0, 0) give qtrans (1, 0, 0, 0).
            qtrans.x = (matrix.m03 * qrot.w + matrix.m13 * qrot.z - matrix.m23 * qrot.y) * 0.5f;
            qtrans.y = (-matrix.m03 * qrot.z + matrix.m13 * qrot.w + matrix.m23 * qrot.x) * 0.5f;
            qtrans.z = (matrix.m03 * qrot.y - matrix.m13 * qrot.x + matrix.m23 * qrot.w) * 0.5f;
            qtrans.w = (matrix.m03 * qrot.x + matrix.m13 * qrot.y + matrix.m23 * qrot.z) * -0.5f;
        }
        /// <summary>
        /// Set from rotation and translation
        /// </summary>
        public void Set(Quaternion rotation, Vector3 translation)
        {
            qrot.x = rotation.x;
            qrot.y = rotation.y;
            qrot.z = rotation.z;
            qrot.w = rotation.w;

            // Same encoding as the matrix overload, with t taken from the translation argument.
            qtrans.x = (translation.x * qrot.w + translation.y * qrot.z - translation.z * qrot.y) * 0.5f;
            qtrans.y = (-translation.x * qrot.z + translation.y * qrot.w + translation.z * qrot.x) * 0.5f;
            qtrans.z = (translation.x * qrot.y - translation.y * qrot.x + translation.z * qrot.w) * 0.5f;
            qtrans.w = (translation.x * qrot.x + translation.y * qrot.y + translation.z * qrot.z) * -0.5f;
        }

        /// <summary>
        /// Dual quaternion identity
        /// </summary>
        public static DualQuaternion Identity()
        {
            DualQuaternion dq;
            // Unit rotation with a zero dual part, so Transform returns points unchanged.
            dq.qrot = new Vector4(0, 0, 0, 1);
            dq.qtrans = new Vector4(0, 0, 0, 0);

            return dq;
        }

        /// <summary>
        /// Construction from a matrix
        /// </summary>
        public DualQuaternion(Matrix4x4 matrix)
        {
            Quaternion rotation = matrix.rotation;

            qrot.x = rotation.x;
            qrot.y = rotation.y;
            qrot.z = rotation.z;
            qrot.w = rotation.w;

            // Same encoding as Set(Matrix4x4); the two must be kept in step.
            qtrans.x = (matrix.m03 * qrot.w + matrix.m13 * qrot.z - matrix.m23 * qrot.y) * 0.5f;
            qtrans.y = (-matrix.m03 * qrot.z + matrix.m13 * qrot.w + matrix.m23 * qrot.x) * 0.5f;
            qtrans.z = (matrix.m03 * qrot.y - matrix.m13 * qrot.x + matrix.m23 * qrot.w) * 0.5f;
            qtrans.w = (matrix.m03 * qrot.x + matrix.m13 * qrot.y + matrix.m23 * qrot.z) * -0.5f;
        }

        /// <summary>
        /// Construction from a rotation and translation
        /// </summary>
        /// <param name="rotation">Rotation</param>
        /// <param name="translation">Translation</param>
        public DualQuaternion(Quaternion rotation, Vector3 translation)
        {
            qrot.x = rotation.x;
            qrot.y = rotation.y;
            qrot.z = rotation.z;
            qrot.w = rotation.w;

            qtrans.x = (translation.x * qrot.w + translation.y * qrot.z - translation.z * qrot.y) * 0.5f;
            qtrans.y = (-translation.x * qrot.z + translation.y * qrot.w + translation.z * qrot.x) * 0.5f;
            qtrans.z = (translation.x * qrot.y - translation.y * qrot.x + translation.z * qrot.w) * 0.5f;
            qtrans.w = (translation.x * qrot.x + translation.y * qrot.y + translation.z * qrot.z) * -0.5f;
        }

        /// <summary>
        /// Adds dual quaternion to dual quaternion
        /// </summary>
        public static DualQuaternion operator +(DualQuaternion dq1, DualQuaternion dq2)
        {
            DualQuaternion dq;

            // Component-wise sum; the result's qrot is generally not of unit length, so it needs
            // Normalize before Transform.
            dq.qrot = dq1.qrot + dq2.qrot;
            dq.qtrans = dq1.qtrans + dq2.qtrans;

            return dq;
        }

        /// <summary>
        /// Multiplies dual quaternion on scalar
        /// </summary>
        public static DualQuaternion operator *(DualQuaternion dq1, float f)
        {
            DualQuaternion dq;

            // Scales both parts by f, which scales the length of qrot as well.
            dq.qrot = dq1.qrot * f;
            dq.qtrans = dq1.qtrans * f;

            return dq;
        }

        /// <summary>
        /// Multiplies dual quaternion on dual quaternion
        /// </summary>
        public static DualQuaternion operator *(DualQuaternion dq1, DualQuaternion dq2)
        {
            // Zero-initialised so the component-wise writes below start from a fully assigned
            // struct.
            DualQuaternion d = new DualQuaternion();

            Quaternion pr1 = new Quaternion(dq1.qrot.x, dq1.qrot.y, dq1.qrot.z, dq1.qrot.w);
            Quaternion pr2 = new Quaternion(dq2.qrot.x, dq2.qrot.y, dq2.qrot.z, dq2.qrot.w);
            // Real part is the product of the rotations; with Unity's quaternion order, dq1 * dq2
            // applies dq2's rotation first.
            Quaternion qr = pr1 * pr2;

            d.qrot.x = qr.x;
            d.qrot.y = qr.y;
            d.qrot.z = qr.z;
            d.qrot.w = qr.w;

            Quaternion pd1 = new Quaternion(dq1.qtrans.x, dq1.qtrans.y, dq1.qtrans.z, dq1.qtrans.w);
            Quaternion pd2 = new Quaternion(dq2.qtrans.x, dq2.qtrans.y, dq2.qtrans.z, dq2.qtrans.w);
            // Dual part follows (r1 + e d1)(r2 + e d2) = r1 r2 + e (r1 d2 + d1 r2), where the e
            // squared term is zero.
            Quaternion qd1 = pr1 * pd2;
            Quaternion qd2 = pd1 * pr2;

            d.qtrans.x = qd1.x + qd2.x;
            d.qtrans.y = qd1.y + qd2.y;
            d.qtrans.z = qd1.z + qd2.z;
            d.qtrans.w = qd1.w + qd2.w;

            d.Normalize();

            return d;
        }

        /// <summary>
        /// Normalization
        /// </summary>
        public void Normalize()
        {
            // Dividing both parts by the same factor leaves t = 2 * qtrans * qrot^-1 unchanged
            // while making qrot unit length, so Transform's conjugate equals that inverse; a
            // zero-length qrot makes d infinite.
            float d = 1.0f / qrot.magnitude;

            qrot *= d;
            qtrans *= d;
        }

        /// <summary>
        /// Point transformation
        /// </summary>
        /// <param name="pt">Points</param>
        public Vector3 Transform(Vector3 pt)
        {
            Vector3 D;
            // Recovers t as twice the vector part of qtrans times the conjugate of qrot. Example:
            // qrot (0, 0, 0, 1) and qtrans (1, 0, 0, 0) give D = (2, 0, 0).
            D.x = (qtrans.x * qrot.w - qrot.x * qtrans.w + qrot.y * qtrans.z - qrot.z * qtrans.y) * 2; //t.x
            D.y = (qtrans.y * qrot.w - qrot.y * qtrans.w + qrot.z * qtrans.x - qrot.x * qtrans.z) * 2; //t.y
            D.z = (qtrans.z * qrot.w - qrot.z * qtrans.w + qrot.x * qtrans.y - qrot.y * qtrans.x) * 2;

            Quaternion rot = new Quaternion(qrot.x, qrot.y, qrot.z, qrot.w);

            // Rotation is applied before translation, matching the 0.5 * t * r encoding.
            return rot * pt + D;
        }

        /// <summary>
        /// Rotation of point
        /// </summary>
        /// <param name="vector">Vector</param>
        public Vector3 Rotate(Vector3 vector)
        {
            // Applies only the rotation and ignores qtrans, so translation has no effect on the
            // result.
            Quaternion rot = new Quaternion(qrot.x, qrot.y, qrot.z, qrot.w);
            return rot * vector;
        }
    }
}
