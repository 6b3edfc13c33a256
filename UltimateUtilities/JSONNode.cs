using System.Globalization;

namespace UltimateUtilities
{
	/// <summary>
	/// A node of an in-memory JSON tree, holding a value as text. A node read from a missing key
	/// of a JSONClass compares equal to null, and inserts itself under that key as soon as a value
	/// is assigned to it, e.g. jc["value"].AsFloat = 1f.
	/// </summary>
	public class JSONNode
	{
		#region Members

		protected string _value;

		protected JSONClass _missingParent;
		protected string _missingKey;

		#endregion

		#region Methods

		public JSONNode() { }

		/// <summary>
		/// Stands for the missing key of the given parent.
		/// </summary>
		internal JSONNode(JSONClass missingParent, string missingKey)
		{
			_missingParent = missingParent;
			_missingKey = missingKey;
		}

		/// <summary>
		/// Sets the value text and, if this node stands for a missing key, adds it to its parent.
		/// </summary>
		protected void SetValue(string value)
		{
			_value = value;
			if (_missingParent != null)
			{
				_missingParent[_missingKey] = this;
				_missingParent = null;
			}
		}

		public float AsFloat
		{
			get { return float.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f; }
			set { SetValue(value.ToString("R", CultureInfo.InvariantCulture)); }
		}

		public int AsInt
		{
			get { return int.TryParse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0; }
			set { SetValue(value.ToString(CultureInfo.InvariantCulture)); }
		}

		public bool AsBool
		{
			get { return bool.TryParse(_value, out bool b) && b; }
			set { SetValue(value ? "true" : "false"); }
		}

		/// <summary>
		/// This node as an object, or null when it is not one.
		/// </summary>
		public JSONClass AsObject
		{
			get { return this as JSONClass; }
		}

		public static implicit operator JSONNode(string value)
		{
			return new JSONNode { _value = value };
		}

		public static implicit operator string(JSONNode node)
		{
			return node == null ? null : node._value;
		}

		/// <summary>
		/// A node standing for a missing key equals null.
		/// </summary>
		public static bool operator ==(JSONNode a, object b)
		{
			bool aNull = a is null || a._missingParent != null;
			bool bNull = b is null || (b is JSONNode node && node._missingParent != null);
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(JSONNode a, object b)
		{
			return !(a == b);
		}

		#endregion
	}
}
