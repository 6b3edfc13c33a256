using UnityEngine;
using UnityEngine.Events;

namespace UltimateUtilities
{
	/// <summary>
	/// A group of toggles of which one is on, chosen by its index.
	/// </summary>
	public class IndexedToggleGroup : MonoBehaviour
	{
		#region Members

		public UnityEvent<int> onValueChanged = new UnityEvent<int>();

		public bool interactable = true;

		protected int _value;

		#endregion

		#region Methods

		/// <summary>
		/// Index of the toggle that is on. Choosing another one notifies onValueChanged.
		/// </summary>
		public int value
		{
			get { return _value; }
			set
			{
				if (_value != value)
				{
					_value = value;
					onValueChanged.Invoke(value);
				}
			}
		}

		public void SetValueWithoutNotify(int value)
		{
			_value = value;
		}

		#endregion
	}
}
