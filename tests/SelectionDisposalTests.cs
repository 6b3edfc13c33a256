/*
 * Tests selection, UI-visibility requests and disposal of controllables, sets, groups and
 * containers in a TestScene. Each test records what its listeners see in the shared log list as
 * short strings, and compares the whole sequence at the end, so the order of events is part of
 * what is checked. Static events keep their listeners beyond one test, so each test removes what
 * it added to them. JumpSet supplies a set whose two params lie in separate groups, "Jump" and
 * "Run".
 */
using System.Collections.Generic;
using System.Linq;
using CalvoMex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

/// <summary>A set with two groups of params.</summary>
public class JumpSet : ControllablesSet
{
	/// <summary>
	/// Each param is placed in its own group, so the group tests have two groups to move selection
	/// between.
	/// </summary>
	public ParamFloat height, stride;

	protected override List<Controllable> InitControllables()
	{
		height = new ParamFloat(this, "height", "height", "Height", 1f, 2, "Jump");
		stride = new ParamFloat(this, "stride", "stride", "Stride", 1f, 2, "Run");
		return new List<Controllable> { height, stride };
	}
}

public class SelectionDisposalTests
{
	/// <summary>
	/// xUnit makes a new instance of the class for each test, so every test starts with an empty
	/// log.
	/// </summary>
	readonly List<string> log = new List<string>();

	/// <summary>
	/// Log returns a listener that ignores its argument and appends the given text.
	/// </summary>
	UnityAction<T> Log<T>(string text) => x => log.Add(text);

	[Fact]
	public void ControllableGlobalSelectionMovesAndLocalSelectionToggles()
	{
		using var scene = new TestScene();
		var (speed, canJump) = (scene.movement.speed, scene.movement.canJump);
		speed.OnGlobalSelect.AddListener(Log<Controllable>("speed on"));
		speed.OnGlobalDeselect.AddListener(Log<Controllable>("speed off"));
		// These static listeners add the selected controllable's id, or nothing when no
		// controllable is selected.
		Controllable.OnGlobalSelectControllableNonInteractive.AddListener(c => log.Add("plain " + c?.Id));
		Controllable.OnGlobalSelectControllableInteractive.AddListener(c => log.Add("user " + c?.Id));
		var (globalToggle, toggle) = (new GameObject("global").AddComponent<Toggle>(), new GameObject("local").AddComponent<Toggle>());
		speed.RegisterGlobalSelectedToggle(globalToggle);
		speed.RegisterSelectedToggle(toggle);
		speed.GlobalSelect();
		speed.GlobalSelect(); // selecting again tells the listeners again, as the same kind of select
		Assert.True(globalToggle.isOn);
		// An interactive select deselects speed and reports only on the interactive event; the
		// non-interactive one logs nothing.
		canJump.GlobalSelectInteractive();
		Assert.False(speed.GlobalSelected);
		Assert.False(globalToggle.isOn);
		Assert.Same(canJump, Controllable.GlobalSelectedControllable);
		// Global deselecting reports a null selection on the non-interactive event, hence "plain "
		// with no id.
		canJump.GlobalDeselect();
		Assert.Null(Controllable.GlobalSelectedControllable);
		speed.OnSelect.AddListener(Log<Controllable>("select"));
		speed.OnDeselect.AddListener(Log<Controllable>("deselect"));
		speed.Select();
		Assert.True(toggle.isOn);
		speed.ToggleSelect();
		Assert.False(toggle.isOn);
		// The last two entries come from the local select and toggle, which leave the global
		// events untouched.
		Assert.Equal(new[] { "speed on", "plain speed", "speed on", "plain speed", "speed off", "user canJump", "plain ", "select", "deselect" }, log);
		Controllable.OnGlobalSelectControllableNonInteractive.RemoveAllListeners();
		Controllable.OnGlobalSelectControllableInteractive.RemoveAllListeners();
	}

	[Fact]
	public void SetGlobalSelectionMovesAndButtonsSelect()
	{
		using var scene = new TestScene();
		var jump = Scene.Child(scene.player, "Jump").AddComponent<JumpSet>();
		scene.movement.OnGlobalDeselect.AddListener(Log<ControllablesSet>("movement off"));
		// Only the interactive event is watched, so the non-interactive GlobalSelect on movement
		// logs nothing.
		ControllablesSet.OnGlobalSelectControllablesSetInteractive.AddListener(s => log.Add("user " + s?.Id));
		scene.movement.GlobalSelect();
		Assert.Same(scene.movement, ControllablesSet.GlobalSelectedControllablesSet);
		jump.GlobalSelectInteractive();
		Assert.False(scene.movement.GlobalSelected);
		Assert.Same(jump, ControllablesSet.GlobalSelectedControllablesSet);
		// Toggling off an interactive selection reports a null set, hence "user ".
		jump.ToggleGlobalSelectInteractive();
		Assert.Null(ControllablesSet.GlobalSelectedControllablesSet);
		var button = scene.system.AddComponent<Button>();
		jump.RegisterSelectButton(button);
		jump.OnSelect.AddListener(Log<ControllablesSet>("select"));
		// The select button makes a local selection, which logs "select".
		button.onClick.Invoke();
		Assert.True(jump.Selected);
		var globalButton = Scene.Child(scene.system, "Select").AddComponent<Button>();
		jump.RegisterGlobalSelectButton(globalButton);
		// The global select button selects interactively, which logs "user Jump" a second time.
		globalButton.onClick.Invoke();
		Assert.Same(jump, ControllablesSet.GlobalSelectedControllablesSet);
		Assert.False(UndoManager.IsCapturing); // selecting is not undone, so the click leaves no capture open
		Assert.Equal(new[] { "movement off", "user Jump", "user ", "select", "user Jump" }, log);
		ControllablesSet.OnGlobalSelectControllablesSetInteractive.RemoveAllListeners();
	}

	[Fact]
	public void GroupGlobalSelectionMovesAndLocalSelectionToggles()
	{
		using var scene = new TestScene();
		var set = Scene.Child(scene.player, "Jump").AddComponent<JumpSet>();
		var (jump, run) = (set.height.Group, set.stride.Group);
		jump.OnGlobalDeselect.AddListener(Log<ControllablesSetGroup>("jump off"));
		ControllablesSetGroup.OnGlobalSelectControllablesSetGroup.AddListener(g => log.Add("now " + g?.Id));
		jump.GlobalSelect();
		// Selecting run deselects jump before announcing run, hence "jump off" before "now Run".
		run.GlobalSelect();
		Assert.False(jump.GlobalSelected);
		Assert.Same(run, ControllablesSetGroup.GlobalSelectedControllablesSetGroup);
		run.GlobalDeselect();
		// The deselect listener is added only now, so the global deselect above logs only "now ",
		// and the local select logs nothing.
		run.OnDeselect.AddListener(Log<ControllablesSetGroup>("deselect"));
		run.Select();
		run.ToggleSelect();
		Assert.Equal(new[] { "now Jump", "jump off", "now Run", "now ", "deselect" }, log);
		ControllablesSetGroup.OnGlobalSelectControllablesSetGroup.RemoveAllListeners();
	}

	[Fact]
	public void ContainerGlobalSelectionMoves()
	{
		using var scene = new TestScene();
		var (root, player) = (scene.rootContainer, scene.playerContainer);
		root.OnGlobalDeselect.AddListener(Log<ControllablesSetContainer>("root off"));
		player.OnGlobalSelect.AddListener(Log<ControllablesSetContainer>("player on"));
		ControllablesSetContainer.OnGlobalSelectControllablesSetContainer.AddListener(c => log.Add("now " + c?.Uid));
		// A non-interactive select still raises the container's static event.
		root.GlobalSelect();
		// The new container's select listener runs before the old one's deselect listener, as the
		// expected order "player on", "root off" shows.
		player.GlobalSelectInteractive();
		Assert.False(root.GlobalSelected);
		Assert.Same(player, ControllablesSetContainer.GlobalSelectedControllablesSetContainer);
		player.GlobalDeselect();
		Assert.Null(ControllablesSetContainer.GlobalSelectedControllablesSetContainer);
		Assert.Equal(new[] { "now Scene", "player on", "root off", "now Player", "now " }, log);
		ControllablesSetContainer.OnGlobalSelectControllablesSetContainer.RemoveAllListeners();
	}

	[Fact]
	public void RequestUIVisibilityTellsListenersAndHighlights()
	{
		using var scene = new TestScene();
		var set = Scene.Child(scene.player, "Jump").AddComponent<JumpSet>();
		Controllable.OnRequestedUIVisibility.AddListener(c => log.Add(c.Id));
		ControllablesSet.OnRequestedUIVisibility.AddListener(s => log.Add(s.Id));
		ControllablesSetGroup.OnRequestedUIVisibility.AddListener(g => log.Add(g.Id));
		ControllablesSetContainer.OnRequestedUIVisibility.AddListener(c => log.Add(c.Uid));
		var setImage = scene.system.AddComponent<Image>();
		var containerImage = scene.system.AddComponent<Image>();
		set.RegisterHighlightImage(setImage);
		scene.playerContainer.RegisterHighlightImage(containerImage);
		// Each level raises its own static event with its id; the group is named "Jump" like the
		// set, so "Jump" appears twice.
		set.height.RequestUIVisibility();
		set.RequestUIVisibility();
		set.height.Group.RequestUIVisibility();
		scene.playerContainer.RequestUIVisibility();
		Assert.Equal(new[] { "height", "Jump", "Jump", "Player" }, log);
		// A request sets each registered highlight image to full alpha.
		Assert.True(setImage.color.a > 0.99f && containerImage.color.a > 0.99f);
		scene.AdvanceFrames(89); // the first step ran inside the request
		Assert.Equal(0.5f, setImage.color.a, 3);
		// After 1 + 89 + 95 frames both highlights have faded to zero.
		scene.AdvanceFrames(95);
		Assert.Equal(0f, setImage.color.a);
		Assert.Equal(0f, containerImage.color.a);
		Controllable.OnRequestedUIVisibility.RemoveAllListeners();
		ControllablesSet.OnRequestedUIVisibility.RemoveAllListeners();
		ControllablesSetGroup.OnRequestedUIVisibility.RemoveAllListeners();
		ControllablesSetContainer.OnRequestedUIVisibility.RemoveAllListeners();
	}

	[Fact]
	public void ParamAndGroupDisposeOnceAndInteractiveDisposeBracketsIt()
	{
		using var scene = new TestScene();
		var set = Scene.Child(scene.player, "Jump").AddComponent<JumpSet>();
		var speed = scene.movement.speed;
		var group = set.height.Group;
		speed.OnBeginDisposeInteractive.AddListener(Log<Controllable>("begin"));
		speed.OnDisposed.AddListener(Log<Controllable>("disposed"));
		speed.OnEndDisposeInteractive.AddListener(Log<Controllable>("end"));
		group.OnBeginDisposeInteractive.AddListener(Log<ControllablesSetGroup>("group begin"));
		group.OnDisposed.AddListener(Log<ControllablesSetGroup>("group disposed"));
		group.OnEndDisposeInteractive.AddListener(Log<ControllablesSetGroup>("group end"));
		set.stride.Group.OnDisposed.AddListener(Log<ControllablesSetGroup>("run disposed"));
		// The second DisposeInteractive and the Dispose that follows do nothing, so begin,
		// disposed and end are each logged once.
		speed.DisposeInteractive();
		speed.DisposeInteractive();
		speed.Dispose();
		// The group is likewise disposed only once.
		group.DisposeInteractive();
		group.Dispose();
		Assert.True(speed.WasDisposed && group.WasDisposed);
		// The set's end disposes the groups it still has.
		set.Dispose();
		scene.AdvanceFrames(1);
		// The height group was already disposed, so the set's end adds only "run disposed".
		Assert.Equal(new[] { "begin", "disposed", "end", "group begin", "group disposed", "group end", "run disposed" }, log);
	}

	[Fact]
	public void SetAndContainerDisposeAtTheEndOfTheFrame()
	{
		using var scene = new TestScene();
		var set = scene.movement;
		set.OnBeginDisposeInteractive.AddListener(s => log.Add("begin " + (s != null)));
		set.OnEndDisposeInteractive.AddListener(s => log.Add("end " + (s != null)));
		set.OnDisposed.AddListener(Log<ControllablesSet>("disposed"));
		// Begin and end are raised at once with the set still alive, but the set itself and its
		// params go only at the end of the frame.
		set.DisposeInteractive();
		Assert.Equal(new[] { "begin True", "end True" }, log);
		Assert.False(set.speed.WasDisposed);
		scene.AdvanceFrames(1);
		// After the frame, the set and its object compare equal to null and its params are
		// disposed.
		Assert.True(set == null && scene.movementObject == null && set.speed.WasDisposed);
		Assert.Equal("disposed", log.Last());

		// The root is not modifiable: disposing it does nothing.
		scene.rootContainer.Dispose();
		// The interactive dispose is a no-op for the root as well.
		scene.rootContainer.DisposeInteractive();
		var player = scene.playerContainer;
		player.OnBeginDisposeInteractive.AddListener(Log<ControllablesSetContainer>("player begin"));
		player.OnEndDisposeInteractive.AddListener(Log<ControllablesSetContainer>("player end"));
		player.OnDisposed.AddListener(Log<ControllablesSetContainer>("player disposed"));
		player.DisposeInteractive();
		// The player container stays listed until the frame ends.
		Assert.Contains(player, ControllablesSetContainer.AllControllablesSetContainers);
		scene.AdvanceFrames(1);
		Assert.True(player == null && scene.rootContainer != null);
		Assert.DoesNotContain(player, ControllablesSetContainer.AllControllablesSetContainers);
		// Skip(3) passes over the three entries from the set's disposal; the root added nothing,
		// so the player's three entries follow directly.
		Assert.Equal(new[] { "player begin", "player end", "player disposed" }, log.Skip(3));
	}
}
