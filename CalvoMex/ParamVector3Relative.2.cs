/*
 * Moves a three-component parameter along the axes of a linked quaternion parameter instead of the
 * world axes, driven by snapback sliders. Each relative slider writes an offset into one of three
 * fields. The slider's value handler starts a coroutine on the owning set, and each frame that
 * coroutine rotates the matching unit axis by the quaternion and adds a scaled step to the value.
 * Pointer-down and pointer-up from every registered slider go to shared handlers that count the
 * held sliders. One undo record and one pair of begin/end events therefore cover a whole
 * interaction, even when several sliders are held at once.
 */
using UltimateUtilities;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CalvoMex;
using CalvoMex.Math;
using static CalvoMex.Math.Filter;
using static CalvoMex.Math.Filters;


namespace CalvoMex
{
    public class ParamVector3Relative : ParamVector3
    {
        /// <summary>
        /// Parameter whose rotation defines the slider axes. Its Value is read on every coroutine
        /// frame, so rotating it mid-drag redirects the motion at once. It must be non-null before
        /// any relative slider changes value.
        /// </summary>
        protected ParamQuaternion quaternionRelative;

        /// <summary>
        /// Set when a slider value change arrives before any pointer-down, meaning the begin event
        /// and undo begin state were already issued; the next pointer-down clears it instead of
        /// issuing them a second time.
        /// </summary>
        protected bool _sliderClickValueChangeRelative;
        /// <summary>
        /// Undo record shared by all three axes for one interaction. It is created at the start
        /// only when undo is enabled and no custom interactive undo is used, and it is read at the
        /// end under the same condition.
        /// </summary>
        protected ParamVector3StateChange _stateChangeRelative;
        /// <summary>
        /// Sliders currently held down; an interaction opens when this goes from empty to one entry
        /// and closes when it is empty again.
        /// </summary>
        protected HashSet<Slider> _draggingSlidersRelative = new HashSet<Slider>();

        // Slider-controlled value offsets
        protected float _xAdjustValueRelative;
        protected float _yAdjustValueRelative;
        protected float _zAdjustValueRelative;

        /// <summary>
        /// Handle of the running adjustment coroutine, null when none runs; it is checked before
        /// starting so that at most one coroutine moves the value.
        /// </summary>
        protected Coroutine _adjustValueRelativeCoroutine;

        // Adjust sliders
        protected HashSet<Slider> _valueXAdjustSnapbackSlidersRelative;
        protected HashSet<Slider> _valueYAdjustSnapbackSlidersRelative;
        protected HashSet<Slider> _valueZAdjustSnapbackSlidersRelative;

        public override int ValueType => 61;

        public ParamQuaternion QuaternionRelative => quaternionRelative;

        /// <summary>
        /// Runs once per frame until stopped. For each axis with a nonzero offset, it rotates the
        /// unit axis by the quaternion's current value and adds that direction times CalcChange of
        /// the offset to a running total. For example, at 90 degrees about Y, Vector3.right becomes
        /// (0, 0, -1), so a positive X offset moves the value toward negative Z. The total starts
        /// from _value at the moment the coroutine begins, so each frame writes that start plus
        /// every step taken so far.
        /// </summary>
        protected IEnumerator AdjustValueRelative()
        { 
            // The parameter base value being changed
            Vector3 adjustedValue = _value;

            while (true)
            {
                // A zero offset adds nothing, so a slider at rest leaves its axis alone.
                if (_xAdjustValueRelative != 0)
                {
                    Vector3 xAxis = quaternionRelative.Value * Vector3.right;
                    float xChange = CalcChange(_xAdjustValueRelative);
                    adjustedValue = adjustedValue + xAxis * xChange;
                }

                if (_yAdjustValueRelative != 0)
                {
                    Vector3 yAxis = quaternionRelative.Value * Vector3.up;
                    float yChange = CalcChange(_yAdjustValueRelative);
                    adjustedValue = adjustedValue + yAxis * yChange;
                }

                if (_zAdjustValueRelative != 0)
                {
                    Vector3 zAxis = quaternionRelative.Value * Vector3.forward;
                    float zChange = CalcChange(_zAdjustValueRelative);
                    adjustedValue = adjustedValue + zAxis * zChange;
                }

                // The accumulated total, not an increment, is written on every frame, including
                // frames where all three offsets are zero.
                InternalSetValue(adjustedValue, true, Controllable.UndoOption.Normal, false);

                // Yielding null resumes the loop on the next frame, so the steps are applied once
                // per frame.
                yield return null;
            }
        }

        /// <summary>
        /// Pointer-down handler shared by all relative sliders; only the first held slider opens
        /// the interaction.
        /// </summary>
        protected virtual void OnBeginValueAdjustSliderDragRelative(Slider slider)
        {
            if(_draggingSlidersRelative.Count == 0)
            {
                // If a value change already opened the interaction before this pointer-down, only
                // the flag is cleared, so the begin event is not raised twice.
                if(_sliderClickValueChangeRelative)
                {
                    _sliderClickValueChangeRelative = false;
                }
                else
                {
                    if(undoEnabled && !useCustomInteractiveUndo)
                    {                        
                        _stateChangeRelative = new ParamVector3StateChange(this);
                        _stateChangeRelative.CaptureBeginState();                        
                    }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }

            // A HashSet ignores a slider already present, so a repeated pointer-down does not
            // raise the count.
            _draggingSlidersRelative.Add(slider);
        }

        /// <summary>
        /// Pointer-up handler; the interaction closes only when the last held slider is released.
        /// </summary>
        protected virtual void OnEndValueAdjustSliderDragRelative(Slider slider)
        {
            _draggingSlidersRelative.Remove(slider);
            if(_draggingSlidersRelative.Count == 0)
            {
                // Stopping the coroutine and nulling the handle lets the next value change start a
                // fresh coroutine that reads the then-current _value.
                if (_adjustValueRelativeCoroutine != null)
                {
                    Set.StopCoroutine(_adjustValueRelativeCoroutine);
                    _adjustValueRelativeCoroutine = null;
                }

                // An undo entry is registered only if the value actually moved away from the
                // captured begin value.
                if (undoEnabled && !useCustomInteractiveUndo && _stateChangeRelative.beginValue != _value)
                {
                    _stateChangeRelative.CaptureEndState();
                    UndoManager.RegisterStateChange(_stateChangeRelative);
                }

                _onEndInteractiveValueChange.Invoke(this);
            }            
        }

        /// <summary>
        /// Stores the X offset. When no slider is held, as with a change that arrives before
        /// pointer-down, it opens the interaction itself and sets the click flag.
        /// </summary>
        protected virtual void OnValueXAdjustSliderValueChangedRelative(float value)
        {
            if (_draggingSlidersRelative.Count == 0)
            {
                _sliderClickValueChangeRelative = true;

                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChangeRelative = new ParamVector3StateChange(this);
                    _stateChangeRelative.CaptureBeginState();                    
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }

            _xAdjustValueRelative = value;

            // Starts the shared coroutine on the owning set if none is running; with no set, the
            // offset is stored but the value does not move.
            if (_adjustValueRelativeCoroutine == null && Set != null)
            {
                _adjustValueRelativeCoroutine = Set.StartCoroutine(AdjustValueRelative());
            }
        }

        /// <summary>
        /// Registers the slider through UIUtils with 0, -1 and 1 and the current interactable
        /// state, then hooks its pointer events to the shared begin/end handlers so it counts
        /// toward the held set.
        /// </summary>
        public virtual void RegisterValueXRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSlidersRelative, slider, 0, -1.0f, 1.0f, _interactable,
                OnValueXAdjustSliderValueChangedRelative);

            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDragRelative);
        }

        /// <summary>
        /// Reverses the registration, removing the value handler and both pointer listeners.
        /// </summary>
        public virtual void DeregisterValueXRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueXAdjustSnapbackSlidersRelative, slider, OnValueXAdjustSliderValueChangedRelative);

            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDragRelative);
        }

        /// <summary>
        /// Works like the X handler, but for the offset along the quaternion's up axis.
        /// </summary>
        protected virtual void OnValueYAdjustSliderValueChangedRelative(float value)
        {
            if (_draggingSlidersRelative.Count == 0)
            {
                _sliderClickValueChangeRelative = true;

                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChangeRelative = new ParamVector3StateChange(this);
                    _stateChangeRelative.CaptureBeginState();                    
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }

            _yAdjustValueRelative = value;

            if (_adjustValueRelativeCoroutine == null && Set != null)
            {
                _adjustValueRelativeCoroutine = Set.StartCoroutine(AdjustValueRelative());
            }
        }

        public virtual void RegisterValueYRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueYAdjustSnapbackSlidersRelative, slider, 0, -1.0f, 1.0f, _interactable,
                OnValueYAdjustSliderValueChangedRelative);

            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDragRelative);
        }

        public virtual void DeregisterValueYRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueYAdjustSnapbackSlidersRelative, slider, OnValueYAdjustSliderValueChangedRelative);

            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDragRelative);
        }

        /// <summary>
        /// Works like the X handler, but for the offset along the quaternion's forward axis.
        /// </summary>
        protected virtual void OnValueZAdjustSliderValueChangedRelative(float value)
        {
            if (_draggingSlidersRelative.Count == 0)
            {
                _sliderClickValueChangeRelative = true;

                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    _stateChangeRelative = new ParamVector3StateChange(this);
                    _stateChangeRelative.CaptureBeginState();                    
                }
                _onBeginInteractiveValueChange.Invoke(this);
            }

            _zAdjustValueRelative = value;

            if (_adjustValueRelativeCoroutine == null && Set != null)
            {
                _adjustValueRelativeCoroutine = Set.StartCoroutine(AdjustValueRelative());
            }
        }

        public virtual void RegisterValueZRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueZAdjustSnapbackSlidersRelative, slider, 0, -1.0f, 1.0f, _interactable,
                OnValueZAdjustSliderValueChangedRelative);

            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDragRelative);
        }

        public virtual void DeregisterValueZRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueZAdjustSnapbackSlidersRelative, slider, OnValueZAdjustSliderValueChangedRelative);

            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDragRelative);
        }

        /// <summary>
        /// Applies the interactable state to the inherited input fields and sliders, and to the
        /// three relative slider sets.
        /// </summary>
        protected override void SyncInteractable()
        {
            base.SyncInteractable();

            UIUtils.SetInputFieldsInteractable(_valueXInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueYInputFields, _interactable);
            UIUtils.SetInputFieldsInteractable(_valueZInputFields, _interactable);

            UIUtils.SetSlidersInteractable(_valueXAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueYAdjustSnapbackSliders, _interactable);
            UIUtils.SetSlidersInteractable(_valueZAdjustSnapbackSliders, _interactable);

            UIUtils.SetSlidersInteractable(_valueXAdjustSnapbackSlidersRelative, _interactable);
            UIUtils.SetSlidersInteractable(_valueYAdjustSnapbackSlidersRelative, _interactable);
            UIUtils.SetSlidersInteractable(_valueZAdjustSnapbackSlidersRelative, _interactable);
        }

        /// <summary>
        /// Adds this type's tag after the base setup.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            AddTag("ParamVector3Relative");
        }


        /// <summary>
        /// Each constructor forwards to its base constructor and then stores the quaternion
        /// parameter by reference.
        /// </summary>
        public ParamVector3Relative(ControllablesSet set, string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value,
            int precision = 3, string groupName = "", Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(set, id, type, displayName, value, precision, groupName, level)
        {
            this.quaternionRelative = relativeToQuaternionParam;            
        }

        public ParamVector3Relative(ControllablesSet set, string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision, 
            string groupName, List<string> altGroupNames, bool alsoAddToSet, Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(set, id, type, displayName, value, precision, groupName, altGroupNames, alsoAddToSet, level)
        {
            this.quaternionRelative = relativeToQuaternionParam;
        }

        public ParamVector3Relative(string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision = 3, Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(id, type, displayName, value, precision, level)
        {
            this.quaternionRelative = relativeToQuaternionParam;
        }

        internal ParamVector3Relative(ControllablesSetContainer container, string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision = 3, Controllable.LevelOption level = Controllable.LevelOption.Basic)
            : base(id, type, displayName, value, precision, level)
        {
            this.quaternionRelative = relativeToQuaternionParam;
        }

    }
}
