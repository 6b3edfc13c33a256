/*
 * Tests how param changes become steps on the scene's UndoManager stack, and how Undo and Redo
 * replay them. Interactive sets record one step each, and plain sets are recorded only between
 * BeginRecord and EndRecord. BeginCapture collects changes without pushing them onto the stack.
 * GlobalPhysicsUndoManager gathers physics params' changes into a StateChangeList labelled with
 * its own name. Other tests cover the history bound, redo clearing, rebuilt or destroyed params,
 * disabled managers, key bindings and interpolation.
 */
using System;
using System.Collections.Generic;
using CalvoMex;
using TMPro;
using UltimateUtilities;
using UnityEngine;
using Xunit;

/// <summary>A set with one param of each undoable kind, and physics params on its container.</summary>
public class UndoSet : ControllablesSet
{
	public ParamString text;
	public ParamColor color;
	public ParamColorOverride tint;
	public ParamVector3 position;
	public ParamQuaternion rotation;
	public ParamBoolOverride toggle;
	public ParamBoolPhysics frozen;
	public ParamFloatPhysics mass;
	public ParamFloatAdjusterPhysics push;
	public ActionPhysics shake;

	protected override List<Controllable> InitControllables()
	{
		// Searches this object's parents, including inactive ones, for the container. The physics
		// params take that container as their body.
		var body = GetComponentInParent<ControllablesSetContainer>(true);
		text = new ParamString(this, "text", "text", "Text", "a");
		color = new ParamColor(this, "color", "color", "Color", new Color(1, 1, 1, 1));
		tint = new ParamColorOverride(this, "tint", "tint", "Tint", new Color(0, 0, 0, 1));
		position = new ParamVector3(this, "position", "position", "Position", Vector3.zero);
		rotation = new ParamQuaternion(this, "rotation", "rotation", "Rotation", Quaternion.identity);
		toggle = new ParamBoolOverride(this, "toggle", "toggle", "Toggle", false);
		frozen = new ParamBoolPhysics(body, this, "frozen", "frozen", "Frozen", false);
		mass = new ParamFloatPhysics(body, this, "mass", "mass", "Mass", 1f);
		push = new ParamFloatAdjusterPhysics(body, this, "push", "push", "Push");
		shake = new ActionPhysics(body, this, "shake", "shake", "Shake");
		// Triggering shake sets mass to 5. The physics test uses this to show that undoing the
		// action reverts what its listener changed.
		shake.OnTriggered.AddListener(a => mass.Value = 5f);
		return new List<Controllable> { text, color, tint, position, rotation, toggle, frozen, mass, push, shake };
	}
}

public class UndoTests
{
	static UndoSet AddSet(TestScene scene) => Scene.Child(scene.player, "Undo").AddComponent<UndoSet>();

	[Fact]
	public void InteractiveEditIsOneStepThatUndoAndRedoReplay()
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		// This is a unit quaternion, because 0.6² + 0.8² = 1, and it rotates about Y.
		var q = new Quaternion(0, 0.6f, 0, 0.8f);
		var cases = new (System.Action edit, Func<object> value, object before, object after)[]
		{
			(() => scene.movement.canJump.ValueInteractive = false, () => scene.movement.canJump.Value, true, false),
			(() => scene.movement.speed.ValueInteractive = 2.5f, () => scene.movement.speed.Value, 1f, 2.5f),
			(() => set.text.ValueInteractive = "b", () => set.text.Value, "a", "b"),
			(() => set.color.ValueInteractive = new Color(1, 0, 0, 1), () => set.color.Value, new Color(1, 1, 1, 1), new Color(1, 0, 0, 1)),
			(() => set.position.ValueInteractive = new Vector3(1, 2, 3), () => set.position.Value, Vector3.zero, new Vector3(1, 2, 3)),
			(() => set.rotation.ValueInteractive = q, () => set.rotation.Value, Quaternion.identity, q),
			// An override param's edit switches the override on in the same step.
			(() => set.tint.ValueInteractive = new Color(0, 1, 0, 1), () => (set.tint.Value, set.tint.OverrideEnabled), (new Color(0, 0, 0, 1), false), (new Color(0, 1, 0, 1), true)),
			(() => set.toggle.OverrideEnabledInteractive = true, () => set.toggle.OverrideEnabled, false, true),
		};
		// Each edit must make exactly one step. Undo restores the before value, redo restores the
		// after value, and ClearStateChanges empties the stack so the next case again counts from
		// zero.
		foreach (var c in cases)
		{
			c.edit();
			Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
			UndoManager.Undo();
			Assert.Equal(c.before, c.value());
			UndoManager.Redo();
			Assert.Equal(c.after, c.value());
			UndoManager.ClearStateChanges();
		}
	}

	[Fact]
	public void PlainSetIsRecordedOnlyWhileRecordingAndARecordIsOneStep()
	{
		using var scene = new TestScene();
		var m = scene.movement;
		var toggle = AddSet(scene).toggle;
		m.speed.Value = 2f;
		toggle.OverrideEnabled = true;
		// Plain sets outside a record push nothing.
		Assert.Equal(0, scene.undoManager.UndoStateChangesCount);
		UndoManager.BeginRecord();
		m.speed.Value = 3f;
		m.canJump.Value = false;
		m.speed.Value = 4f;
		toggle.Value = true;
		UndoManager.EndRecord();
		// The four plain sets inside the record make one step.
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		UndoManager.Undo(); // newest first, so the speed ends at its value before the record
		// OverrideEnabled stays true because it was set before the record, while toggle.Value goes
		// back to false.
		Assert.Equal((2f, true, false, true), (m.speed.Value, m.canJump.Value, toggle.Value, toggle.OverrideEnabled));
		UndoManager.Redo();
		Assert.Equal((4f, false, true, true), (m.speed.Value, m.canJump.Value, toggle.Value, toggle.OverrideEnabled));
	}

	[Fact]
	public void CaptureTakesOnlyTheNamedParamsAndIsNotRegistered()
	{
		using var scene = new TestScene();
		var m = scene.movement;
		UndoManager.BeginCapture(new HashSet<Param> { m.speed });
		m.speed.Value = 3f;
		m.canJump.Value = false;
		var captured = UndoManager.EndCapture();
		// Only speed was named, so the list holds one change, canJump's change is left out, and
		// nothing reaches the stack.
		Assert.Equal(1, captured.Count);
		Assert.Equal(0, scene.undoManager.UndoStateChangesCount);
		captured.Undo();
		// Undoing the capture restores speed to 1 but leaves canJump false.
		Assert.Equal((1f, false), (m.speed.Value, m.canJump.Value));
		// With no capture running, EndCapture returns null.
		Assert.Null(UndoManager.EndCapture());
	}

	[Fact]
	public void TriggerInteractiveRecordsWhatItsListenersChangeAsOneStep()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		// ValueNoUndo sets 3 without a step, so the only step counted is the trigger's.
		speed.ValueNoUndo = 3f;
		scene.movement.reset.TriggerInteractive();
		Assert.Equal(1f, speed.Value);
		Assert.Equal(1, scene.undoManager.UndoStateChangesCount);
		UndoManager.Undo();
		Assert.Equal(3f, speed.Value);
		UndoManager.Redo();
		Assert.Equal(1f, speed.Value);
	}

	[Fact]
	public void UndoLevelsBoundTheHistoryAndANewEditClearsRedo()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		scene.undoManager.UndoLevels = 2;
		foreach (var v in new[] { 2f, 3f, 4f }) speed.ValueInteractive = v;
		// Starting from 1, the three edits record 1→2, 2→3 and 3→4. With two levels, the oldest
		// one is dropped.
		Assert.Equal(2, scene.undoManager.UndoStateChangesCount);
		UndoManager.Undo();
		UndoManager.Undo();
		UndoManager.Undo();
		// Two undos go 4→3→2, and the third has nothing left to undo.
		Assert.Equal(2f, speed.Value);
		speed.ValueInteractive = 5f;
		Assert.Empty(scene.undoManager.RedoStateChanges);
		// The new edit cleared redo, so Redo does nothing and speed stays at 5.
		UndoManager.Redo();
		Assert.Equal(5f, speed.Value);
	}

	[Fact]
	public void UndoFindsARebuiltSetsParamByItsPath()
	{
		using var scene = new TestScene();
		scene.movement.speed.ValueNoUndo = 3f;
		scene.movement.speed.ValueInteractive = 2f;
		UnityEngine.Object.Destroy(scene.movementObject);
		// Destroy takes effect at the end of the frame, so a frame is advanced before the set is
		// rebuilt at the same child path.
		scene.AdvanceFrames(1);
		var rebuilt = Scene.Child(scene.player, "Movement").AddComponent<MovementSet>();
		UndoManager.Undo();
		// The rebuilt set's speed receives both undo and redo, which shows the step found the
		// param by its path.
		Assert.Equal(3f, rebuilt.speed.Value);
		UndoManager.Redo();
		Assert.Equal(2f, rebuilt.speed.Value);
	}

	[Fact]
	public void PhysicsChangesPutOneListOnTheStackThatUndoReverts()
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		var edits = new (System.Action edit, System.Action check)[]
		{
			(() => set.frozen.ValueInteractive = true, () => Assert.False(set.frozen.Value)),
			(() => set.mass.ValueInteractive = 2f, () => Assert.Equal(1f, set.mass.Value)),
			(() => set.push.ValueInteractive = 0.5f, () => { }),
			// A click on the track is one change: Unity's slider moves first, then tells of the pointer.
			(() =>
			{
				var track = new GameObject("Push").AddComponent<SnapbackSlider>();
				set.push.RegisterValueSlider(track);
				int begun = 0;
				set.push.OnBeginInteractiveValueChange.AddListener(p => begun++);
				track.value = -0.5f;
				track.OnPointerDown(null);
				track.OnPointerUp(null);
				Assert.Equal(1, begun);
			}, () => { }),
			(() => set.shake.TriggerInteractive(), () => Assert.Equal(1f, set.mass.Value)),
			(() => GlobalPhysicsUndoManager.InstantChange(scene.playerContainer, new ParamFloatStateChange(set.mass, 7f, 1f)), () => Assert.Equal(7f, set.mass.Value)),
		};
		foreach (var (edit, check) in edits)
		{
			edit();
			// Every edit, including the action's listener change and InstantChange, leaves one
			// StateChangeList labelled with the physics manager's name.
			var list = Assert.IsType<StateChangeList>(Assert.Single(scene.undoManager.UndoStateChanges));
			Assert.Equal("GlobalPhysicsUndoManager", list.label);
			UndoManager.Undo();
			check();
			UndoManager.ClearStateChanges();
		}
		// A change begun while another runs commits the first one's part as its own step.
		GlobalPhysicsUndoManager.BeginChange(scene.playerContainer);
		GlobalPhysicsUndoManager.BeginChange(scene.rootContainer);
		GlobalPhysicsUndoManager.EndChange(scene.rootContainer);
		GlobalPhysicsUndoManager.EndChange(scene.playerContainer);
		// Together the two nested changes end as three steps, and no interactor stays counted.
		Assert.Equal(3, scene.undoManager.UndoStateChangesCount);
		Assert.Equal(0, GlobalPhysicsUndoManager.interactorCount);
	}

	[Fact]
	public void DisabledPhysicsManagerRecordsNothingAndListenersFillTheParamsOwnStep()
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		var speed = scene.movement.speed;
		// A game's own physics state joins the step through the fill event.
		set.mass.BeginFillManualPhysicsStateChangeList.AddListener((mass, fill) => { fill.Add(new ParamFloatStateChange(speed, speed.Value, 3f)); speed.Value = 3f; });
		var undone = new List<StateChange>();
		UnityEngine.Events.UnityAction<UndoManager, StateChange> heard = (manager, change) => undone.Add(change);
		UndoManager.OnUndo.AddListener(heard);
		GlobalPhysicsUndoManager.Enabled = false;
		try
		{
			GlobalPhysicsUndoManager.InstantChange(scene.playerContainer, new ParamFloatStateChange(set.mass, 1f, 1f));
			GlobalPhysicsUndoManager.BeginChange(scene.playerContainer);
			GlobalPhysicsUndoManager.EndChange(scene.playerContainer);
			// While disabled, InstantChange and Begin/End push nothing.
			Assert.Equal(0, scene.undoManager.UndoStateChangesCount);
			set.mass.ValueInteractive = 2f;
			var list = Assert.IsType<StateChangeList>(Assert.Single(scene.undoManager.UndoStateChanges));
			Assert.Equal("", list.label);
			// The param's own interactive edit still records one unlabelled list. It holds two
			// changes: mass's change and the speed change added by the fill listener.
			Assert.Equal(2, list.Count);
			UndoManager.Undo();
			// Undo sets both mass and speed back to 1.
			Assert.Equal((1f, 1f), (set.mass.Value, speed.Value));
			// OnUndo hears the list once, as a single change.
			Assert.Same(list, Assert.Single(undone));
		}
		finally
		{
			// Enabled and the OnUndo listener are static, so they are restored even when an
			// assertion fails; otherwise later tests would inherit them.
			GlobalPhysicsUndoManager.Enabled = true;
			UndoManager.OnUndo.RemoveListener(heard);
		}
	}

	[Theory, InlineData(true, true), InlineData(false, true), InlineData(true, false)]
	public void PhysicsFloatValueInteractiveIsAnInteractiveChange(bool physicsUndo, bool undoEnabled)
	{
		using var scene = new TestScene();
		var mass = AddSet(scene).mass;
		mass.undoEnabled = undoEnabled;
		int interactive = 0, nonInteractive = 0;
		mass.OnValueChangedInteractive.AddListener(p => interactive++);
		mass.OnValueChangedNonInteractive.AddListener(p => nonInteractive++);
		GlobalPhysicsUndoManager.Enabled = physicsUndo;
		try { mass.ValueInteractive = 1.6f; }
		finally { GlobalPhysicsUndoManager.Enabled = true; }
		// With or without physics undo, and with the param's undoEnabled on or off,
		// ValueInteractive fires only the interactive event, once.
		Assert.Equal((1, 0), (interactive, nonInteractive));
	}

	[Fact]
	public void UndoOfParamsThatAreGoneChangesNothingAndGoesOn()
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		scene.movement.speed.ValueInteractive = 2f;
		set.text.ValueInteractive = "b";
		set.color.ValueInteractive = new Color(1, 0, 0, 1);
		set.position.ValueInteractive = new Vector3(1, 2, 3);
		set.rotation.ValueInteractive = new Quaternion(0, 0.6f, 0, 0.8f);
		set.toggle.OverrideEnabledInteractive = true;
		set.mass.ValueInteractive = 3f;
		UnityEngine.Object.Destroy(set.gameObject);
		scene.AdvanceFrames(1);
		// Undo takes the newest step first. The first six undos reach the destroyed set's params
		// and change nothing, but each is still used up, so speed stays at 2 until the seventh.
		for (int i = 0; i < 6; i++) UndoManager.Undo();
		Assert.Equal(2f, scene.movement.speed.Value);
		UndoManager.Undo();
		Assert.Equal(1f, scene.movement.speed.Value);
	}

	[Fact]
	public void DisabledManagerTakesNoStepsWhateverItsStackFlagDid()
	{
		using var scene = new TestScene();
		scene.undo.SetActive(false);
		scene.undoManager.PutOnManagerStack = false;
		scene.undoManager.PutOnManagerStack = true;
		scene.undo.SetActive(true);
		scene.undo.SetActive(false);
		// The flag is toggled while the manager's object is inactive and again around a re-enable.
		// Once the object is inactive again, an interactive edit must record nothing.
		scene.movement.speed.ValueInteractive = 2f;
		Assert.Equal(0, scene.undoManager.UndoStateChangesCount);
	}

	[Fact]
	public void KeyBindingsUndoAndRedoExceptWhileTyping()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		speed.ValueInteractive = 2f;
		speed.ValueInteractive = 3f;
		scene.undo.SetActive(false); // a re-enabled manager binds its keys once
		scene.undo.SetActive(true);
		// Performing the input action stands in for pressing the undo key.
		scene.undoManager.undoActionReference.action.Perform();
		Assert.Equal(2f, speed.Value);
		scene.undoManager.redoActionReference.action.Perform();
		Assert.Equal(3f, speed.Value);
		// A focused input field blocks the undo key, so speed stays at 3.
		Scene.Child(scene.root, "Field").AddComponent<TMP_InputField>().isFocused = true;
		scene.undoManager.undoActionReference.action.Perform();
		Assert.Equal(3f, speed.Value);
	}

	[Fact]
	public void InterpolateGivesTheInBetweenValue()
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		var q = new Quaternion(0, 1, 0, 0);
		// Each Interpolate sets its param between from and to. For speed, 2 + (4 − 2) × 0.25 =
		// 2.5.
		new ParamFloatStateChange(scene.movement.speed, 2f, 4f).Interpolate(0.25f);
		new ParamColorStateChange(set.color, new Color(0, 0, 0, 1), new Color(1, 1, 1, 1)).Interpolate(0.25f);
		new ParamVector3StateChange(set.position, Vector3.zero, new Vector3(2, 4, 0)).Interpolate(0.25f);
		new ParamQuaternionStateChange(set.rotation, Quaternion.identity, q).Interpolate(2f);
		Assert.Equal(2.5f, scene.movement.speed.Value);
		Assert.Equal(new Color(0.25f, 0.25f, 0.25f, 1), set.color.Value);
		// (0,0,0) toward (2,4,0) at 0.25 gives (0.5,1,0). The colour gives 0.25 on each channel,
		// and alpha stays at 1.
		Assert.Equal(new Vector3(0.5f, 1, 0), set.position.Value);
		// A t of 2 gives exactly q, so a t past 1 ends at the target instead of going beyond it.
		Assert.Equal(q, set.rotation.Value);
	}
}
