// A stand-in for the Unity engine, written from this project's calls: the math structs and Mathf.
// Value types hold only their public float fields, because the project fills locals field by field.
using System;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>Two floats; == is approximate.</summary>
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }

		public static Vector2 zero => new Vector2(0f, 0f);

		/// <summary>t is clamped to [0, 1].</summary>
		public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
		{
			t = Mathf.Clamp01(t);
			return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
		}

		/// <summary>Equal when the squared length of the difference is below 1e-10.</summary>
		public static bool operator ==(Vector2 a, Vector2 b)
		{
			float dx = a.x - b.x, dy = a.y - b.y;
			return dx * dx + dy * dy < 1e-10f;
		}
		public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
		public override bool Equals(object other) => other is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
		public override int GetHashCode() => HashCode.Combine(x, y);

		public override string ToString() => ToString(null);
		public string ToString(string format) => VectorText.Join(format, x, y);
	}

	/// <summary>Three floats; == is approximate.</summary>
	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 zero => new Vector3(0f, 0f, 0f);
		public static Vector3 up => new Vector3(0f, 1f, 0f);
		public static Vector3 right => new Vector3(1f, 0f, 0f);
		public static Vector3 forward => new Vector3(0f, 0f, 1f);

		/// <summary>t is clamped to [0, 1].</summary>
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
		{
			t = Mathf.Clamp01(t);
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		/// <summary>Makes the length 1; a vector of length 1e-5 or less becomes zero.</summary>
		public void Normalize()
		{
			float magnitude = Mathf.Sqrt(x * x + y * y + z * z);
			this = magnitude > 1e-5f ? this * (1f / magnitude) : zero;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);

		/// <summary>Equal when the squared length of the difference is below 1e-10.</summary>
		public static bool operator ==(Vector3 a, Vector3 b)
		{
			float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
			return dx * dx + dy * dy + dz * dz < 1e-10f;
		}
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
		public override int GetHashCode() => HashCode.Combine(x, y, z);

		public override string ToString() => ToString(null);
		public string ToString(string format) => VectorText.Join(format, x, y, z);
	}

	/// <summary>Four floats; == is approximate. Converts to and from Vector3 (w is dropped or 0).</summary>
	public struct Vector4
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

		public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);

		public float magnitude => Mathf.Sqrt(x * x + y * y + z * z + w * w);

		public static float Dot(Vector4 a, Vector4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

		/// <summary>t is clamped to [0, 1].</summary>
		public static Vector4 Lerp(Vector4 a, Vector4 b, float t)
		{
			t = Mathf.Clamp01(t);
			return new Vector4(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
		}

		public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
		public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);

		public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
		public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);

		/// <summary>Equal when the squared length of the difference is below 1e-10.</summary>
		public static bool operator ==(Vector4 a, Vector4 b)
		{
			float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z, dw = a.w - b.w;
			return dx * dx + dy * dy + dz * dz + dw * dw < 1e-10f;
		}
		public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
		public override bool Equals(object other) => other is Vector4 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z) && w.Equals(v.w);
		public override int GetHashCode() => HashCode.Combine(x, y, z, w);

		public override string ToString() => ToString(null);
		public string ToString(string format) => VectorText.Join(format, x, y, z, w);
	}

	/// <summary>A rotation (x, y, z, w), w the scalar part. Euler angles are degrees, applied Z, then X, then Y.</summary>
	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

		public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

		public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

		public static Quaternion Euler(float x, float y, float z)
		{
			double hx = x * Math.PI / 360.0, hy = y * Math.PI / 360.0, hz = z * Math.PI / 360.0;
			Quaternion qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
			Quaternion qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
			Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
			return qy * qx * qz;
		}

		/// <summary>The Z, X, Y angles that Euler turns back into this rotation, each in [0, 360).</summary>
		public Vector3 eulerAngles
		{
			get
			{
				double m12 = 2.0 * ((double)y * z - (double)w * x);
				double ax, ay, az;
				if (Math.Abs(m12) < 0.999999)
				{
					ax = Math.Asin(-m12);
					ay = Math.Atan2(2.0 * ((double)x * z + (double)w * y), 1.0 - 2.0 * ((double)x * x + (double)y * y));
					az = Math.Atan2(2.0 * ((double)x * y + (double)w * z), 1.0 - 2.0 * ((double)x * x + (double)z * z));
				}
				else
				{
					// Looking straight up or down: Y and Z turn about the same axis, so Z is 0.
					ax = m12 < 0 ? Math.PI / 2 : -Math.PI / 2;
					ay = Math.Atan2(-2.0 * ((double)x * z - (double)w * y), 1.0 - 2.0 * ((double)y * y + (double)z * z));
					az = 0.0;
				}
				return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
			}
		}

		static float Degrees(double radians)
		{
			float degrees = (float)(radians * 180.0 / Math.PI % 360.0);
			if (degrees <= 0f) degrees += 360f;
			return degrees >= 360f ? degrees - 360f : degrees;
		}

		/// <summary>The conjugate, which undoes a unit rotation.</summary>
		public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

		/// <summary>t is clamped to [0, 1]; b is negated when it lies in the other hemisphere; the result is normalized.</summary>
		public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
		{
			t = Mathf.Clamp01(t);
			float tb = Dot(a, b) < 0f ? -t : t;
			Quaternion r = new Quaternion(a.x * (1f - t) + b.x * tb, a.y * (1f - t) + b.y * tb, a.z * (1f - t) + b.z * tb, a.w * (1f - t) + b.w * tb);
			r.Normalize();
			return r;
		}

		/// <summary>Makes the length 1; a zero-length quaternion becomes identity.</summary>
		public void Normalize()
		{
			float magnitude = Mathf.Sqrt(Dot(this, this));
			if (magnitude < float.Epsilon)
			{
				this = identity;
				return;
			}
			float inverse = 1f / magnitude;
			x *= inverse; y *= inverse; z *= inverse; w *= inverse;
		}

		static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

		/// <summary>Hamilton product: rotating by a * b rotates by b first, then by a.</summary>
		public static Quaternion operator *(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
				a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		/// <summary>Rotates v: v + 2 * cross(q.xyz, cross(q.xyz, v) + w * v).</summary>
		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
			float cx = q.y * v.z - q.z * v.y + v.x * q.w;
			float cy = q.z * v.x - q.x * v.z + v.y * q.w;
			float cz = q.x * v.y - q.y * v.x + v.z * q.w;
			return new Vector3(v.x + y2 * cz - z2 * cy, v.y + z2 * cx - x2 * cz, v.z + x2 * cy - y2 * cx);
		}

		/// <summary>Equal when the dot product exceeds 1 - 1e-6, so q and -q differ.</summary>
		public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - 1e-6f;
		public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
		public override bool Equals(object other) => other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
		public override int GetHashCode() => HashCode.Combine(x, y, z, w);
	}

	/// <summary>A 4x4 matrix; mRC is row R, column C, stored column by column.</summary>
	public struct Matrix4x4
	{
		public float m00, m10, m20, m30;
		public float m01, m11, m21, m31;
		public float m02, m12, m22, m32;
		public float m03, m13, m23, m33;

		/// <summary>The rotation of the 3x3 part, its columns normalized first so a scale drops out.</summary>
		public Quaternion rotation
		{
			get
			{
				Vector3 c0 = Column(m00, m10, m20), c1 = Column(m01, m11, m21), c2 = Column(m02, m12, m22);
				float trace = c0.x + c1.y + c2.z;
				Quaternion q;
				if (trace > 0f)
				{
					float s = Mathf.Sqrt(trace + 1f) * 2f;
					q = new Quaternion((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
				}
				else if (c0.x > c1.y && c0.x > c2.z)
				{
					float s = Mathf.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
					q = new Quaternion(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
				}
				else if (c1.y > c2.z)
				{
					float s = Mathf.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
					q = new Quaternion((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
				}
				else
				{
					float s = Mathf.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
					q = new Quaternion((c2.x + c0.z) / s, (c2.y + c1.z) / s, 0.25f * s, (c0.y - c1.x) / s);
				}
				q.Normalize();
				return q;
			}
		}

		static Vector3 Column(float a, float b, float c)
		{
			Vector3 column = new Vector3(a, b, c);
			column.Normalize();
			return column;
		}

		/// <summary>The affine transform of a point: the 3x3 part, then the translation column.</summary>
		public Vector3 MultiplyPoint3x4(Vector3 point)
		{
			return new Vector3(
				point.x * m00 + point.y * m01 + point.z * m02 + m03,
				point.x * m10 + point.y * m11 + point.z * m12 + m13,
				point.x * m20 + point.y * m21 + point.z * m22 + m23);
		}

		/// <summary>The 3x3 part only, so a translation does not move a direction.</summary>
		public Vector3 MultiplyVector(Vector3 vector)
		{
			return new Vector3(
				vector.x * m00 + vector.y * m01 + vector.z * m02,
				vector.x * m10 + vector.y * m11 + vector.z * m12,
				vector.x * m20 + vector.y * m21 + vector.z * m22);
		}
	}

	/// <summary>An RGBA colour; == compares the four channels as a Vector4.</summary>
	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

		/// <summary>t is clamped to [0, 1].</summary>
		public static Color Lerp(Color a, Color b, float t)
		{
			t = Mathf.Clamp01(t);
			return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
		}

		public static bool operator ==(Color a, Color b) => new Vector4(a.r, a.g, a.b, a.a) == new Vector4(b.r, b.g, b.b, b.a);
		public static bool operator !=(Color a, Color b) => !(a == b);
		public override bool Equals(object other) => other is Color c && r.Equals(c.r) && g.Equals(c.g) && b.Equals(c.b) && a.Equals(c.a);
		public override int GetHashCode() => HashCode.Combine(r, g, b, a);

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
	}

	/// <summary>An axis-aligned box, kept as its center and half size.</summary>
	public struct Bounds
	{
		Vector3 _center;
		Vector3 _extents;

		/// <summary>size is the full width on each axis; extents are half of it.</summary>
		public Bounds(Vector3 center, Vector3 size)
		{
			_center = center;
			_extents = size * 0.5f;
		}

		public Vector3 center => _center;
		public Vector3 extents => _extents;
	}

	/// <summary>Four bone influences of one vertex.</summary>
	public struct BoneWeight
	{
		public float weight0 { get; set; }
		public float weight1 { get; set; }
		public float weight2 { get; set; }
		public float weight3 { get; set; }
		public int boneIndex0 { get; set; }
		public int boneIndex1 { get; set; }
		public int boneIndex2 { get; set; }
		public int boneIndex3 { get; set; }
	}

	/// <summary>One bone influence; a mesh lists them grouped per vertex.</summary>
	public struct BoneWeight1
	{
		public float weight { get; set; }
		public int boneIndex { get; set; }
	}

	public struct Mathf
	{
		public static float Abs(float f) => Math.Abs(f);
		public static float Sqrt(float f) => (float)Math.Sqrt(f);
		public static float Pow(float f, float p) => (float)Math.Pow(f, p);
		/// <summary>1 for zero and positive values, -1 for negative ones.</summary>
		public static float Sign(float f) => f >= 0f ? 1f : -1f;
		/// <summary>t is clamped to [0, 1].</summary>
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
		/// <summary>Halves round to the even neighbour.</summary>
		public static int RoundToInt(float f) => (int)Math.Round(f);

		internal static float Clamp01(float t) => t < 0f ? 0f : t > 1f ? 1f : t;
	}

	/// <summary>The "(x, y, ...)" text of the vectors, "F2" unless another format is given.</summary>
	static class VectorText
	{
		internal static string Join(string format, params float[] values)
		{
			if (string.IsNullOrEmpty(format)) format = "F2";
			string[] parts = Array.ConvertAll(values, v => v.ToString(format, CultureInfo.InvariantCulture));
			return "(" + string.Join(", ", parts) + ")";
		}
	}
}
