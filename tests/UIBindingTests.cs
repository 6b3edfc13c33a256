/*
 * Tests how params of a ControllablesSet bind to UI widgets and how widget input becomes param
 * changes and undo steps. Each test opens a TestScene with using, so Dispose clears the static
 * registries before the next test. The tests register a widget, then drive it the way a user
 * would, by invoking its events or setting its value. They then check the param, the widget and
 * the undo stack's count, and most tests end by deregistering and showing that neither side
 * follows the other any more. WidgetSet supplies the param kinds the scene's movement set does not
 * have.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvoMex;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>A set with one param of each kind that binds widgets; f and b sit in group "g".</summary>
public class WidgetSet : ControllablesSet
{
	public ParamFloat f;
	public ParamInt i;
	public ParamBool b;
	public ParamStringChooser chooser;
	public ParamColor color;
	public ParamTexture texture;
	public ParamFloatAdjuster adjuster;
	public ParamVector2 v2;
	public ParamVector3 v3;
	public ParamVector3Relative v3r;
	public ParamVector4 v4;
	public ParamQuaternion q;

	/// <summary>
	/// Builds every param with this set as owner and returns them in one list. q is constructed
	/// before v3r because v3r's constructor takes q.
	/// </summary>
	protected override List<Controllable> InitControllables()
	{
		f = new ParamFloat(this, "f", "f", "F", 10f, 2, "g");
		i = new ParamInt(this, "i", "i", "I", 10);
		b = new ParamBool(this, "b", "b", "B", true, "g");
		chooser = new ParamStringChooser(this, "chooser", "chooser", "Chooser", "a", new List<string> { "a", "b", "c" });
		color = new ParamColor(this, "color", "color", "Color", new Color(1f, 1f, 1f, 1f));
		// The raw image test checks that the widget receives this exact Texture instance, not a
		// copy.
		texture = new ParamTexture(this, "texture", "texture", "Texture", new Texture());
		adjuster = new ParamFloatAdjuster(this, "adjuster", "adjuster", "Adjuster");
		v2 = new ParamVector2(this, "v2", "v2", "V2", Vector2.zero);
		v3 = new ParamVector3(this, "v3", "v3", "V3", Vector3.zero);
		q = new ParamQuaternion(this, "q", "q", "Q", Quaternion.identity);
		v3r = new ParamVector3Relative(this, "v3r", "v3r", "V3r", q, Vector3.zero);
		v4 = new ParamVector4(this, "v4", "v4", "V4", Vector4.zero);
		return new List<Controllable> { f, i, b, chooser, color, texture, adjuster, v2, v3, q, v3r, v4 };
	}
}

public class UIBindingTests
{
	/// <summary>
	/// A subclass for W, whose constraint requires a type with a parameterless constructor.
	/// </summary>
	class Label : TMP_Text { }

	/// <summary>
	/// Creates a new GameObject named after T, with no parent, and adds a T to it. Each test gets a
	/// standalone widget this way.
	/// </summary>
	static T W<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

	/// <summary>
	/// Adds a WidgetSet on a new child named "Widgets" under the scene's player.
	/// </summary>
	static WidgetSet Widgets(TestScene scene) => Scene.Child(scene.player, "Widgets").AddComponent<WidgetSet>();

	/// <summary>
	/// One instance is shared by every pointer call in this class.
	/// </summary>
	static readonly PointerEventData pointer = new PointerEventData();

	[Fact]
	public void TextShowsValueAndFollowsUntilDeregistered()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		var text = W<Label>();
		speed.RegisterValueText(text);
		// The movement speed starts at 1 and shows with two decimals, so 1 gives "1.00" and 1.5
		// gives "1.50".
		Assert.Equal("1.00", text.text);
		speed.Value = 1.5f;
		Assert.Equal("1.50", text.text);
		speed.DeregisterValueText(text);
		speed.Value = 2f;
		// Deregistering clears the label instead of leaving the last value in it, and later sets
		// no longer reach it.
		Assert.Equal("", text.text);
	}

	[Fact]
	public void ButtonTriggersActionUntilDeregistered()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		var button = W<Button>();
		scene.movement.reset.RegisterTriggerButton(button);
		speed.Value = 2f;
		button.onClick.Invoke(); // the user clicks
		// Reset puts speed back to 1, so the change from 2 to 1 proves the click reached the
		// action.
		Assert.Equal(1f, speed.Value);
		scene.movement.reset.Interactable = false;
		Assert.False(button.interactable);
		scene.movement.reset.DeregisterTriggerButton(button);
		speed.Value = 2f;
		button.onClick.Invoke();
		// After deregistering, the click no longer triggers reset and speed stays at 2.
		Assert.Equal(2f, speed.Value);
	}

	[Fact]
	public void InputFieldFollowsValueAndEndedEditSetsItInteractively()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		var field = W<TMP_InputField>();
		speed.RegisterValueInputField(field);
		Assert.Equal("1.00", field.text);
		speed.Value = 1.5f;
		Assert.Equal("1.50", field.text);
		field.text = "0.25"; // the user types and ends the edit
		field.onEndEdit.Invoke(field.text);
		Assert.Equal(0.25f, speed.Value);
		// Only the ended edit records a step; the plain Value sets before it recorded none.
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		speed.Interactable = false;
		Assert.False(field.interactable);
		speed.DeregisterValueInputField(field);
		speed.Value = 2f;
		// Once deregistered, neither direction flows. The end-edit event leaves speed at 2, and
		// the field keeps "0.25" instead of showing "2.00".
		field.onEndEdit.Invoke("0.5");
		Assert.Equal(2f, speed.Value);
		Assert.Equal("0.25", field.text);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void BadNumberIsRefusedAndFieldShowsValueAgain(bool isInt)
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var field = W<TMP_InputField>();
		if (isInt) set.i.RegisterValueInputField(field); else set.f.RegisterValueInputField(field);
		// The field's text is captured instead of written out, so one check serves both the float
		// and the int format.
		string shown = field.text;
		field.text = "1x";
		field.onEndEdit.Invoke(field.text);
		// Both f and i start at 10. "1x" is not a number, so the value stays 10, the field shows
		// its earlier text again, and no step is recorded.
		Assert.Equal(10f, isInt ? set.i.Value : set.f.Value);
		Assert.Equal(shown, field.text);
		Assert.Equal(0, scene.undoManager.UndoStateChangesCount);
	}

	[Fact]
	public void ToggleFollowsBoolAndClickSetsIt()
	{
		using var scene = new TestScene();
		var canJump = scene.movement.canJump;
		var toggle = W<Toggle>();
		canJump.RegisterValueToggle(toggle);
		// canJump starts true, and the toggle takes that value on registration.
		Assert.True(toggle.isOn);
		canJump.Value = false;
		Assert.False(toggle.isOn);
		toggle.isOn = true; // the user clicks
		Assert.True(canJump.Value);
		// Setting isOn stands for the user's click: it sets the bool and records one undo step.
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		canJump.Interactable = false;
		Assert.False(toggle.interactable);
		canJump.DeregisterValueToggle(toggle);
		toggle.isOn = false;
		// After deregistering, the toggle turning off leaves canJump true.
		Assert.True(canJump.Value);
	}

	[Fact]
	public void IndicatorsShowBoolAndItsNegation()
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var on = (RectTransform)new GameObject("on", typeof(RectTransform)).transform;
		var off = (RectTransform)new GameObject("off", typeof(RectTransform)).transform;
		set.b.RegisterValueIndicator(on);
		set.b.RegisterNegativeValueIndicator(off);
		// "on" shows while b is true, and "off" shows its negation.
		Assert.True(on.gameObject.activeSelf);
		Assert.False(off.gameObject.activeSelf);
		set.b.Value = false;
		Assert.False(on.gameObject.activeSelf);
		Assert.True(off.gameObject.activeSelf);
		set.b.DeregisterNegativeValueIndicator(off);
		// Deregistering deactivates the indicator even though b is false, which had kept it shown.
		Assert.False(off.gameObject.activeSelf);
		set.b.Value = true;
		Assert.False(off.gameObject.activeSelf);
		Assert.True(on.gameObject.activeSelf);
	}

	[Fact]
	public void RawImageShowsTextureUntilDeregistered()
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var image = W<RawImage>();
		set.texture.RegisterTextureRawImage(image);
		Assert.Same(set.texture.Texture, image.texture);
		set.texture.DeregisterTextureRawImage(image);
		// Deregistering sets the image's texture back to null.
		Assert.Null(image.texture);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void ExtendedSliderDragIsOneUndoStep(bool isInt)
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var slider = W<ExtendedSlider>();
		Param param = isInt ? set.i : set.f;
		Func<float> value = () => isInt ? set.i.Value : set.f.Value;
		if (isInt) set.i.RegisterValueSlider(slider); else set.f.RegisterValueSlider(slider);
		// The slider takes f's or i's starting value of 10 on registration, and it follows later
		// plain sets such as 11.
		Assert.Equal(10f, slider.value);
		if (isInt) set.i.Value = 11; else set.f.Value = 11f;
		Assert.Equal(11f, slider.value);

		// Every value set between pointer down and up moves the param, but the whole drag records
		// one step. Undo goes back to 11, the value before the drag, and the slider follows.
		slider.OnPointerDown(pointer);
		slider.value = 12f;
		slider.value = 15f;
		slider.OnPointerUp(pointer);
		Assert.Equal(15f, value());
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		UndoManager.Undo();
		Assert.Equal(11f, value());
		Assert.Equal(11f, slider.value);

		param.DirectLock = true; // a locked param refuses the drag and puts the slider back
		slider.OnPointerDown(pointer);
		slider.value = 18f;
		slider.OnPointerUp(pointer);
		Assert.Equal(11f, value());
		Assert.Equal(11f, slider.value);
		param.DirectLock = false;

		param.Interactable = false;
		Assert.False(slider.interactable);
		if (isInt) set.i.DeregisterValueSlider(slider); else set.f.DeregisterValueSlider(slider);
		// After deregistering, the slider at 3 and the param at 5 no longer follow each other.
		slider.value = 3f;
		if (isInt) set.i.Value = 5; else set.f.Value = 5f;
		Assert.Equal(5f, value());
		Assert.Equal(3f, slider.value);
	}

	[Fact]
	public void SliderMoveWithoutThePointerIsOneChangeAndOneUndoStep()
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var slider = W<ExtendedSlider>();
		set.f.RegisterValueSlider(slider);
		// A right move with no pointer takes f from 10 to 12 and records its own step. The left
		// move takes it back to 10 with a second step, and undo restores 12.
		slider.OnMove(new AxisEventData { moveDir = MoveDirection.Right });
		Assert.Equal((12f, 1), (set.f.Value, scene.undoManager.UndoStateChangesCount));
		slider.OnMove(new AxisEventData { moveDir = MoveDirection.Left });
		Assert.Equal((10f, 2), (set.f.Value, scene.undoManager.UndoStateChangesCount));
		UndoManager.Undo();
		Assert.Equal(12f, set.f.Value);

		// A snapback slider is at rest again when its move ends.
		var snapback = W<SnapbackSlider>();
		set.adjuster.RegisterValueSlider(snapback);
		int begun = 0, ended = 0;
		set.adjuster.OnBeginInteractiveValueChange.AddListener(a => begun++);
		set.adjuster.OnEndInteractiveValueChange.AddListener(a => ended++);
		snapback.OnMove(new AxisEventData { moveDir = MoveDirection.Up });
		// One move fires the begin and end events once each, and both the slider and the adjuster
		// end at 0.
		Assert.Equal((0f, 0f, 1, 1), (snapback.value, set.adjuster.Value, begun, ended));
	}

	[Theory]
	[InlineData("adjuster")]
	[InlineData("v2")]
	[InlineData("v3")]
	[InlineData("v3r")]
	[InlineData("v4")]
	[InlineData("q")]
	public void SnapbackSliderMovesValueWhileHeldOffCentre(string kind)
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var slider = W<SnapbackSlider>();
		Func<object> value;
		switch (kind)
		{
			case "adjuster": set.adjuster.RegisterValueSlider(slider); value = () => set.adjuster.Value; break;
			case "v2": set.v2.RegisterValueYAdjustSlider(slider); value = () => set.v2.Value; break;
			case "v3": set.v3.RegisterValueZAdjustSlider(slider); value = () => set.v3.Value; break;
			case "v3r": set.v3r.RegisterValueXRelativeAdjustSlider(slider); value = () => set.v3r.Value; break;
			case "v4": set.v4.RegisterValueWAdjustSlider(slider); value = () => set.v4.Value; break;
			default: set.q.RegisterValueRotateGlobalYSlider(slider); value = () => set.q.Value; break;
		}
		// The adjuster takes the slider's deflection as its value. The vector and rotation params
		// instead keep moving while the slider is held at 0.8.
		object start = value();
		slider.OnPointerDown(pointer);
		slider.value = 0.8f;
		var seen = new List<object> { value() };
		// seen has four samples: one at 0.8 before any frame, and one after each of three frames.
		for (int frame = 0; frame < 3; frame++)
		{
			scene.AdvanceFrames(1);
			seen.Add(value());
		}
		if (kind == "adjuster") Assert.All(seen, v => Assert.Equal(0.8f, v)); // the adjuster's value is the deflection
		else Assert.Equal(seen.Count, seen.Distinct().Count());
		slider.OnPointerUp(pointer);
		// On release the slider snaps back to 0.
		Assert.Equal(0f, slider.value);
		object released = value();
		scene.AdvanceFrames(3);
		// Once released, the value stops changing over further frames.
		Assert.Equal(released, value());
		// The adjuster falls back to 0 with no step. The other kinds keep the last held value as
		// one step, and undo takes that step back to the start.
		Assert.Equal(kind == "adjuster" ? 0f : seen[^1], released);
		Assert.Equal(kind == "adjuster" ? 0 : 1, scene.undoManager.UndoStateChangesCount);
		if (kind == "adjuster") return;
		UndoManager.Undo();
		Assert.Equal(start, value());
	}

	[Fact]
	public void ColorPickerSetsColorAndDragIsOneUndoStep()
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var picker = W<ColorPicker>();
		var white = new Color(1f, 1f, 1f, 1f);
		// The picker starts black, so the next check shows that registering pushed the param's
		// white onto it.
		picker.CurrentColor = new Color(0f, 0f, 0f, 1f);
		set.color.RegisterColorPicker(picker);
		Assert.Equal(white, picker.CurrentColor);
		set.color.Value = new Color(0f, 1f, 0f, 1f);
		Assert.Equal(new Color(0f, 1f, 0f, 1f), picker.CurrentColor);

		picker.OnPointerDown(pointer); // the user drags over the picker
		picker.CurrentColor = new Color(1f, 0f, 0f, 1f);
		picker.CurrentColor = new Color(0f, 0f, 1f, 1f);
		picker.OnPointerUp(pointer);
		Assert.Equal(new Color(0f, 0f, 1f, 1f), set.color.Value);
		// Like the slider, the whole drag from pointer down to up is one step, and undo returns to
		// the green before the drag.
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		UndoManager.Undo();
		Assert.Equal(new Color(0f, 1f, 0f, 1f), set.color.Value);

		set.color.Interactable = false;
		Assert.False(picker.Interactable);
		set.color.DeregisterColorPicker(picker);
		picker.CurrentColor = white;
		// After deregistering, the picker's change leaves the param green.
		Assert.Equal(new Color(0f, 1f, 0f, 1f), set.color.Value);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void ChooserEntryChosenOnDropdownOrToggleGroupSetsValue(bool toggleGroup)
	{
		using var scene = new TestScene();
		var chooser = Widgets(scene).chooser;
		var dropdown = W<TMP_Dropdown>();
		var group = W<IndexedToggleGroup>();
		Func<int> shown = () => toggleGroup ? group.value : dropdown.value;
		Action<int> choose = index => { if (toggleGroup) group.value = index; else dropdown.value = index; };
		if (toggleGroup) chooser.RegisterIndexedToggleGroup(group); else chooser.RegisterValueDropdown(dropdown);
		chooser.Value = "b";
		// The shown index follows the choice list: "b" is index 1 in a,b,c.
		Assert.Equal(1, shown());
		choose(2); // the user picks "c"
		Assert.Equal("c", chooser.Value);
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		chooser.RemoveChoice("a");
		// Removing "a" moves "c" from index 2 to 1, and the widget's index updates so it still
		// shows "c".
		Assert.Equal(1, shown());
		chooser.Interactable = false;
		Assert.False(toggleGroup ? group.interactable : dropdown.interactable);
		if (toggleGroup) chooser.DeregisterIndexedToggleGroup(group); else chooser.DeregisterValueDropdown(dropdown);
		choose(0);
		// Once deregistered, choosing index 0 leaves the value at "c".
		Assert.Equal("c", chooser.Value);
	}

	[Fact]
	public void ChangedChoicesUpdateDropdownOptions()
	{
		using var scene = new TestScene();
		var chooser = Widgets(scene).chooser;
		var dropdown = W<TMP_Dropdown>();
		chooser.RegisterValueDropdown(dropdown);
		Func<string> options = () => string.Join(",", dropdown.options.Select(o => o.text));
		Assert.Equal("a,b,c", options());
		chooser.AddChoice("d");
		chooser.RemoveChoice("b");
		// AddChoice appends, and RemoveChoice keeps the others in their order.
		Assert.Equal("a,c,d", options());
		chooser.Value = "c";
		Assert.Equal(1, dropdown.value);
		chooser.SetChoices(new List<string> { "c", "x" });
		Assert.Equal("c,x", options());
		// SetChoices rebuilds the options, and "c", still present, is now index 0.
		Assert.Equal(0, dropdown.value);
		chooser.SetChoices(new List<string> { "x", "y", "x" }); // a repeated choice is skipped
		// "c" is not in the new list, so the value ends as "x", the new list's first entry.
		Assert.Equal(("x,y", "x"), (options(), chooser.Value));
	}

	[Theory, InlineData("set"), InlineData("group"), InlineData("container")]
	public void HighlightFadesImageOverFollowingFrames(string owner)
	{
		using var scene = new TestScene();
		var set = Widgets(scene);
		var image = W<Image>();
		var group = set.ControllablesSetGroups.First();
		System.Action highlight = owner == "set" ? set.Highlight : owner == "group" ? group.Highlight : scene.playerContainer.Highlight;
		if (owner == "set") set.RegisterHighlightImage(image);
		else if (owner == "group") group.RegisterHighlightImage(image);
		else scene.playerContainer.RegisterHighlightImage(image);
		// The image is transparent until highlighted.
		Assert.Equal(0f, image.color.a);
		highlight();
		float previous = image.color.a;
		// Right after highlight the alpha is near 1, and it falls on each of the next ten frames.
		Assert.InRange(previous, 0.99f, 1f);
		for (int frame = 0; frame < 10; frame++)
		{
			scene.AdvanceFrames(1);
			Assert.True(image.color.a < previous);
			previous = image.color.a;
		}
		// Advances highlightDuration times 60 frames, after which the test expects the fade to be
		// over at alpha 0.
		scene.AdvanceFrames((int)(ControllablesSet.highlightDuration * 60));
		Assert.Equal(0f, image.color.a);
		// Only alpha fades; the red channel stays at 1.
		Assert.Equal(1f, image.color.r);
	}
}
