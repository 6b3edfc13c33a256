using System.Collections.Generic;

namespace UltimateUtilities
{
	/// <summary>
	/// A JSON object: nodes by key.
	/// </summary>
	public class JSONClass : JSONNode
	{
		#region Members

		protected Dictionary<string, JSONNode> _nodes = new Dictionary<string, JSONNode>();

		#endregion

		#region Methods

		/// <summary>
		/// Reading a missing key gives a node that equals null and that adds itself under the key
		/// when a value is assigned to it.
		/// </summary>
		public JSONNode this[string key]
		{
			get { return _nodes.TryGetValue(key, out JSONNode node) ? node : new JSONNode(this, key); }
			set { _nodes[key] = value; }
		}

		public bool HasKey(string key)
		{
			return _nodes.ContainsKey(key);
		}

		#endregion
	}
}
