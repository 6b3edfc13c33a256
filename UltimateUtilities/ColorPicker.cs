using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UltimateUtilities
{
	/// <summary>
	/// A widget to choose a color. It tells each color change and when a drag over it begins and
	/// ends.
	/// </summary>
	public class ColorPicker : MonoBehaviour
	{
		#region Members

		public UnityEvent<Color> OnValueChanged = new UnityEvent<Color>();
		public UnityEvent<ColorPicker> OnBeginDraggingChange = new UnityEvent<ColorPicker>();
		public UnityEvent<ColorPicker> OnEndDraggingChange = new UnityEvent<ColorPicker>();

		public bool Interactable = true;

		protected Color _currentColor = new Color(1f, 1f, 1f, 1f);

		#endregion

		#region Methods

		/// <summary>
		/// Setting a different color notifies OnValueChanged.
		/// </summary>
		public Color CurrentColor
		{
			get { return _currentColor; }
			set
			{
				if (_currentColor != value)
				{
					_currentColor = value;
					OnValueChanged.Invoke(value);
				}
			}
		}

		public Color CurrentColorWithoutNotify
		{
			set { _currentColor = value; }
		}

		/// <summary>
		/// A drag over the picker begins; a non-interactable picker ignores it.
		/// </summary>
		public void OnPointerDown(PointerEventData eventData)
		{
			if (Interactable) OnBeginDraggingChange.Invoke(this);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (Interactable) OnEndDraggingChange.Invoke(this);
		}

		#endregion
	}
}
