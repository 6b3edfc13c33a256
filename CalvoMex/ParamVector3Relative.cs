/*
 * Lets a Vector3 parameter be nudged along the axes of another parameter's rotation. Snapback
 * sliders for relative X, Y and Z each store a rate, and a coroutine run on Set adds that rate's
 * CalcChange every frame along the matching axis, rotated by quaternionRelative's current value.
 * The first slider input of a gesture, whether a value change or a pointer down, captures an undo
 * begin state and raises the begin event. Releasing the last pressed slider stops the coroutine,
 * registers an undo step if the value moved, and raises the end event. A shared set of pressed
 * sliders and a click flag keep this to one begin and one end per gesture.
 */
using System.Collections;
using System.Collections.Generic;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CalvoMex
{
    /// <summary>
    /// A ParamVector3 that is relative to another ParamQuaternion.
    /// </summary>
    public class ParamVector3Relative : ParamVector3
    {
        /// <summary>
        /// Reference rotation that turns the local right, up and forward axes into the directions
        /// the relative sliders move along; it is read afresh each frame, so rotating it mid-drag
        /// bends the path.
        /// </summary>
        protected ParamQuaternion quaternionRelative;

        public override int ValueType => ValueTypeVector3Relative;
        public ParamQuaternion QuaternionRelative => quaternionRelative;

        /// <summary>
        /// Sliders whose pointer is currently down; the gesture opens when this goes from empty to
        /// one and closes when it returns to empty, so holding two sliders at once still yields one
        /// undo step.
        /// </summary>
        protected HashSet<Slider> _draggingSlidersRelative = new HashSet<Slider>();
        /// <summary>
        /// Set when a slider value change arrives while no slider is pressed, meaning the begin
        /// state and event were already issued; the next pointer down clears it instead of issuing
        /// them again.
        /// </summary>
        protected bool _sliderClickValueChangeRelative = false;
        protected ParamVector3StateChange _stateChangeRelative;
        /// <summary>
        /// Latest value from each axis slider, fed to CalcChange each frame as that axis's rate;
        /// zero skips the axis.
        /// </summary>
        protected float _xAdjustValueRelative;
        protected float _yAdjustValueRelative;
        protected float _zAdjustValueRelative;

        /// <summary>
        /// Handle of the running AdjustValueRelative coroutine on Set, or null; checked so that
        /// value changes from several sliders share one loop.
        /// </summary>
        protected Coroutine _adjustValueRelativeCoroutine;
        protected HashSet<Slider> _valueXAdjustSnapbackSlidersRelative;
        protected HashSet<Slider> _valueYAdjustSnapbackSlidersRelative;
        protected HashSet<Slider> _valueZAdjustSnapbackSlidersRelative;


        /// <summary>
        /// Example: with quaternionRelative at 90 degrees about Y and only the X rate set to 0.5,
        /// Vector3.right becomes about (0,0,-1), so each frame moves the value by CalcChange(0.5)
        /// along -Z.
        /// </summary>
        protected IEnumerator AdjustValueRelative()
        {
            // Copied once, so each frame adds to this running total rather than rereading _value,
            // and the next frame overwrites any change made to the value elsewhere while the loop
            // runs.
            var newValue = _value;

            while (true)
            {
                if (_xAdjustValueRelative != 0f)
                {
                    var vec = quaternionRelative.Value * Vector3.right;
                    var change = CalcChange(_xAdjustValueRelative);
                    newValue += vec * change;
                }

                if (_yAdjustValueRelative != 0f)
                {
                    var vec = quaternionRelative.Value * Vector3.up;
                    var change = CalcChange(_yAdjustValueRelative);
                    newValue += vec * change;
                }

                if (_zAdjustValueRelative != 0f)
                {
                    var vec = quaternionRelative.Value * Vector3.forward;
                    var change = CalcChange(_zAdjustValueRelative);
                    newValue += vec * change;
                }
                // Applied once per frame after all three axes are summed, so input on several axes
                // moves the value in a single step.
                InternalSetValue(newValue, true);
                // Waits one frame; the loop has no exit of its own and ends only when the
                // coroutine is stopped.
                yield return null;
            }
        }

        protected virtual void OnBeginValueAdjustSliderDragRelative(Slider slider)
        {
            // On the first pressed slider, if a value change has already opened the gesture, only
            // the flag is cleared; otherwise the undo begin state is captured (unless undo is off
            // or custom) and the begin event is raised.
            if (_draggingSlidersRelative.Count == 0)
            {
                if (_sliderClickValueChangeRelative)
                {
                    _sliderClickValueChangeRelative = false;
                }
                else
                {
                    if (undoEnabled && !useCustomInteractiveUndo)
                    {
                        _stateChangeRelative = new ParamVector3StateChange(this);
                        _stateChangeRelative.CaptureBeginState();
                    }
                    _onBeginInteractiveValueChange.Invoke(this);
                }
            }
            // Added after the count check so the first press is the one that opens the gesture;
            // the HashSet ignores the same slider added twice.
            _draggingSlidersRelative.Add(slider);
        }

        protected virtual void OnEndValueAdjustSliderDragRelative(Slider slider)
        {
            _draggingSlidersRelative.Remove(slider);

            // Only releasing the last pressed slider closes the gesture, and the loop is stopped
            // before the undo check so no later frame moves the value after the step is recorded.
            if (_draggingSlidersRelative.Count == 0)
            {
                if (_adjustValueRelativeCoroutine != null)
                {
                    Set.StopCoroutine(_adjustValueRelativeCoroutine);
                    _adjustValueRelativeCoroutine = null;
                }

                if (undoEnabled && !useCustomInteractiveUndo)
                {
                    // No undo step is registered when the value ended where it began; this reads
                    // the _stateChangeRelative created at gesture start under the same undo
                    // condition.
                    if (_stateChangeRelative.beginValue != _value)
                    {
                        _stateChangeRelative.CaptureEndState();
                        UndoManager.RegisterStateChange(_stateChangeRelative);
                    }
                }
                _onEndInteractiveValueChange.Invoke(this);
            }
        }

        //For Relative X
        protected virtual void OnValueXAdjustSliderValueChangedRelative(float value)
        {
            // A value change arriving while no slider is pressed opens the gesture here and sets
            // the flag so the pointer down that may follow does not open it again.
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

            // The loop starts only if none is running and Set exists and is active and enabled;
            // otherwise the rate is kept but the value does not move until a later change starts
            // it.
            if (_adjustValueRelativeCoroutine == null && Set != null && Set.isActiveAndEnabled)
            {
                _adjustValueRelativeCoroutine = Set.StartCoroutine(AdjustValueRelative());
            }
        }

        /// <summary>
        /// Hooks one slider to the relative X axis: its value changes set the X rate, and its
        /// pointer down and up open and close the gesture shared with the Y and Z sliders.
        /// </summary>
        public virtual void RegisterValueXRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueXAdjustSnapbackSlidersRelative, slider, 0, -1, 1, _interactable, OnValueXAdjustSliderValueChangedRelative);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDragRelative);
        }

        /// <summary>
        /// Removes the same three hooks that registration added.
        /// </summary>
        public virtual void DeregisterValueXRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueXAdjustSnapbackSlidersRelative, slider, OnValueXAdjustSliderValueChangedRelative);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDragRelative);
        }
        // For Relative Y
        protected virtual void OnValueYAdjustSliderValueChangedRelative(float value)
        {
            // Same as the X handler, but drives the rate along quaternionRelative's up axis.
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

            if (_adjustValueRelativeCoroutine == null && Set != null && Set.isActiveAndEnabled)
            {
                _adjustValueRelativeCoroutine = Set.StartCoroutine(AdjustValueRelative());
            }
        }

        public virtual void RegisterValueYRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueYAdjustSnapbackSlidersRelative, slider, 0, -1, 1, _interactable, OnValueYAdjustSliderValueChangedRelative);
            slider.onPointerDown.AddListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.AddListener(OnEndValueAdjustSliderDragRelative);
        }

        public virtual void DeregisterValueYRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.DeregisterSlider(_valueYAdjustSnapbackSlidersRelative, slider, OnValueYAdjustSliderValueChangedRelative);
            slider.onPointerDown.RemoveListener(OnBeginValueAdjustSliderDragRelative);
            slider.onPointerUp.RemoveListener(OnEndValueAdjustSliderDragRelative);
        }


        // For Relative Z
        protected virtual void OnValueZAdjustSliderValueChangedRelative(float value)
        {
            // Same as the X handler, but drives the rate along quaternionRelative's forward axis.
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

            if (_adjustValueRelativeCoroutine == null && Set != null && Set.isActiveAndEnabled)
            {
                _adjustValueRelativeCoroutine = Set.StartCoroutine(AdjustValueRelative());
            }
        }

        public virtual void RegisterValueZRelativeAdjustSlider(SnapbackSlider slider)
        {
            UIUtils.RegisterSlider(ref _valueZAdjustSnapbackSlidersRelative, slider, 0, -1, 1, _interactable, OnValueZAdjustSliderValueChangedRelative);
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
        /// Pushes _interactable to the base class's input fields and sliders as well as to the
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

        protected override void Init()
        {
            base.Init();
            // Adds this type's tag on top of the tags the base Init adds.
            AddTag("ParamVector3Relative");
        }

        /// <summary>
        /// Each constructor hands everything but the reference rotation to the matching
        /// ParamVector3 constructor and stores the rotation afterwards, so quaternionRelative is
        /// set only once the base constructor has finished.
        /// </summary>
        public ParamVector3Relative(ControllablesSet set, string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision = 3, string groupName = "", LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, level)
        {
            quaternionRelative = relativeToQuaternionParam;
        }
        public ParamVector3Relative(ControllablesSet set, string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision, string groupName, List<string> altGroupNames, bool alsoAddToSet, LevelOption level = LevelOption.Basic) : base(set, id, type, displayName, value, precision, groupName, altGroupNames, alsoAddToSet, level)
        {
            quaternionRelative = relativeToQuaternionParam;

        }
        public ParamVector3Relative(string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision = 3, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, precision, level)
        {
            quaternionRelative = relativeToQuaternionParam;
        }

        internal ParamVector3Relative(ControllablesSetContainer container, string id, string type, string displayName, ParamQuaternion relativeToQuaternionParam, Vector3 value, int precision = 3, LevelOption level = LevelOption.Basic) : base(id, type, displayName, value, precision, level)
        {
            quaternionRelative = relativeToQuaternionParam;
        }
    }
}
