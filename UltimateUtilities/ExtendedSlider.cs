using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateUtilities
{
	/// <summary>
	/// A slider that tells when the pointer presses and releases it, so a drag can be handled as
	/// one change.
	/// </summary>
	public class ExtendedSlider : Slider
	{
		#region Members

		public UnityEvent<Slider> onPointerDown = new UnityEvent<Slider>();
		public UnityEvent<Slider> onPointerUp = new UnityEvent<Slider>();
		/// <summary>
		/// Begin and end of a move made without the pointer.
		/// </summary>
		public UnityEvent<Slider> onMoveBegin = new UnityEvent<Slider>();
		public UnityEvent<Slider> onMoveEnd = new UnityEvent<Slider>();

		#endregion

		#region Methods

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			onPointerDown.Invoke(this);
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);
			onPointerUp.Invoke(this);
		}

		/// <summary>
		/// A move made without the pointer is told as its own begin and end, so it is one change.
		/// </summary>
		public override void OnMove(AxisEventData eventData)
		{
			onMoveBegin.Invoke(this);
			base.OnMove(eventData);
			onMoveEnd.Invoke(this);
		}

		#endregion
	}
}
