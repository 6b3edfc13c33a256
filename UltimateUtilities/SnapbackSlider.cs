using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateUtilities
{
	/// <summary>
	/// A slider that returns to its centre (0) when released, so its deflection can drive a value
	/// for as long as it is held.
	/// </summary>
	public class SnapbackSlider : Slider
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

		/// <summary>
		/// Snaps back before the release is told, so listeners of the release see the slider at rest.
		/// </summary>
		public override void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);
			value = 0f;
			onPointerUp.Invoke(this);
		}

		/// <summary>
		/// A move made without the pointer is told as its own begin and end, so it is one change; it
		/// snaps back before the end is told, as a release does.
		/// </summary>
		public override void OnMove(AxisEventData eventData)
		{
			onMoveBegin.Invoke(this);
			base.OnMove(eventData);
			value = 0f;
			onMoveEnd.Invoke(this);
		}

		#endregion
	}
}
