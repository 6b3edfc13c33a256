// A stand-in for the Unity engine, written from this project's calls: UnityEngine.UI widgets and
// the pointer and move events that the UI event system hands them (the host raises those).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
	public class PointerEventData { }

	public enum MoveDirection { Left, Up, Right, Down, None }

	public class AxisEventData
	{
		public MoveDirection moveDir { get; set; }
	}
}

namespace UnityEngine.UI
{
	public class Selectable : MonoBehaviour
	{
		public bool interactable { get; set; } = true;

		/// <summary>Host side: the pointer pressed on or released from the widget.</summary>
		public virtual void OnPointerDown(PointerEventData eventData) { }
		public virtual void OnPointerUp(PointerEventData eventData) { }

		/// <summary>Host side: a key or gamepad moved the widget.</summary>
		public virtual void OnMove(AxisEventData eventData) { }
	}

	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
	}

	public class Toggle : Selectable
	{
		public class ToggleEvent : UnityEvent<bool> { }

		public ToggleEvent onValueChanged = new ToggleEvent();

		bool _isOn;
		public bool isOn
		{
			get => _isOn;
			set { if (_isOn != value) { _isOn = value; onValueChanged.Invoke(value); } }
		}

		public void SetIsOnWithoutNotify(bool value) => _isOn = value;
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }

		public SliderEvent onValueChanged { get; } = new SliderEvent();

		float _minValue, _maxValue = 1f, _value;

		/// <summary>A new limit clamps the value again, which may notify.</summary>
		public float minValue { get => _minValue; set { _minValue = value; Set(_value, true); } }
		public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, true); } }

		public virtual float value { get => _value; set => Set(value, true); }

		public virtual void SetValueWithoutNotify(float input) => Set(input, false);

		/// <summary>A move steps the value by a tenth of the range: right and up forward, left and down back.</summary>
		public override void OnMove(AxisEventData eventData)
		{
			float step = (_maxValue - _minValue) / 10f;
			if (eventData.moveDir == MoveDirection.Right || eventData.moveDir == MoveDirection.Up) value = _value + step;
			else if (eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Down) value = _value - step;
		}

		void Set(float input, bool notify)
		{
			float clamped = input < _minValue ? _minValue : input > _maxValue ? _maxValue : input;
			if (clamped == _value) return;
			_value = clamped;
			if (notify) onValueChanged.Invoke(clamped);
		}
	}

	public abstract class Graphic : MonoBehaviour
	{
		public virtual Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
	}

	public class Image : Graphic { }

	public class RawImage : Graphic
	{
		public Texture texture { get; set; }
	}
}
