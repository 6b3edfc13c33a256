using System.Collections;
using System.Collections.Generic;

namespace UltimateUtilities
{
	/// <summary>
	/// A JSON array: nodes in the order they were added.
	/// </summary>
	public class JSONArray : JSONNode
	{
		#region Members

		protected List<JSONNode> _nodes = new List<JSONNode>();

		#endregion

		#region Methods

		public void Add(JSONNode node)
		{
			_nodes.Add(node);
		}

		public IEnumerator GetEnumerator()
		{
			return _nodes.GetEnumerator();
		}

		#endregion
	}
}
