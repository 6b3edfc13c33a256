/*
 * Exercises boolean tag expressions, the filters that pick a set's controllables with them, unique
 * id handout, and file browser items. Expressions are parsed from text, printed in prefix form and
 * evaluated against lists, sets, predicates and dictionaries. Filters built on the scene's
 * movement set follow its RegisterParam and DeregisterParam calls and report its disposal once a
 * frame has run. Global selection is checked as one static slot per filter class, with events on
 * the filters gaining and losing it and a static event naming each new holder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalvoMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UltimateUtilities;
using Xunit;

/// <summary>A text widget (TMP_Text is abstract).</summary>
public class Label : TMP_Text { }

public class FilterTests
{
	/// <summary>
	/// Printing reverses the operands of each binary operator, so (a&amp;(b|!c)) prints as
	/// AND(OR(NOT(c) b) a). With a and c true, b is false and !c is false, so the OR is false and
	/// the AND gives false.
	/// </summary>
	[Theory]
	[InlineData("(a&(b|!c))", "AND(OR(NOT(c) b) a)", "a,b", true)]
	[InlineData("(a&(b|!c))", "AND(OR(NOT(c) b) a)", "a", true)]
	[InlineData("(a&(b|!c))", "AND(OR(NOT(c) b) a)", "a,c", false)]
	[InlineData("(a&(b|!c))", "AND(OR(NOT(c) b) a)", "b", false)]
	[InlineData("(!c|b)", "OR(b NOT(c))", "b,c", true)]
	[InlineData("(!c|b)", "OR(b NOT(c))", "c", false)]
	[InlineData("!(a|b)", "NOT(OR(b a))", "", true)]
	[InlineData("!(a|b)", "NOT(OR(b a))", "b", false)]
	public void ExpressionParsesPrintsAndEvaluatesEveryWay(string text, string printed, string trueCsv, bool expected)
	{
		var expr = BooleanExpression.MakeFromExpression(text);
		Assert.Equal(printed, expr.ToString());
		// RemoveEmptyEntries turns an empty CSV into an empty list, so every literal is false and
		// !(a|b) gives true.
		var list = trueCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
		Assert.Equal(expected, expr.Eval(list));
		Assert.Equal(expected, expr.Eval(new HashSet<string>(list)));
		Assert.Equal(expected, expr.Eval(literal => list.Contains(literal)));
		// A dictionary gives each literal its value: one mapped to false is false.
		var dict = new[] { "a", "b", "c" }.ToDictionary(l => l, l => list.Contains(l));
		Assert.Equal(expected, expr.Eval(dict));
	}

	[Fact]
	public void TagExpressionChoosesTheParamsThatAreStoredAndRestored()
	{
		using var scene = new TestScene();
		var speed = scene.movement.speed;
		speed.AddTag("pref");
		var prefs = BooleanExpression.MakeFromExpression("(pref&!temp)");
		// Given an expression, StoreJSON gives null for a param that fails it; canJump has no pref
		// tag.
		Assert.NotNull(speed.StoreJSON(prefs, true));
		Assert.Null(scene.movement.canJump.StoreJSON(prefs, true));
		// A null expression stores regardless of tags, giving a node to edit and restore.
		var stored = speed.StoreJSON(null, true);
		stored["value"].AsFloat = 4f;
		speed.RestoreFromJSON(stored, prefs);
		Assert.Equal(4f, speed.Value);
		speed.AddTag("temp");
		stored["value"].AsFloat = 5f;
		// Now tagged temp, the param fails (pref&!temp), so the restore is skipped, the value
		// stays 4 and storing gives null.
		speed.RestoreFromJSON(stored, prefs);
		Assert.Equal(4f, speed.Value);
		Assert.Null(speed.StoreJSON(prefs, true));
	}

	[Fact]
	public void FilterGivesMatchingControllablesAndFollowsTheSet()
	{
		using var scene = new TestScene();
		var set = scene.movement;
		var filter = new ControllablesSetFilter(set, "Basic", "(Level.LE:0&Visible)");
		var expert = new ControllablesSetFilter(set, "Expert", "Level.Equals:2");
		int changes = 0;
		filter.OnControllablesChanged.AddListener(f => changes++);
		// Only params passing both Level.LE:0 and Visible come back, in the set's order; the
		// Expert filter keeps globalSelected but not speed.
		Assert.Equal(new Controllable[] { set.speed, set.canJump, set.reset }, filter.GetControllables());
		Assert.Contains(expert.GetControllables(), c => c.Id == "globalSelected");
		Assert.DoesNotContain(set.speed, expert.GetControllables());
		Assert.Equal(1, filter.IndexOf(set.canJump));
		Assert.Same(set.reset, filter.GetControllable(2));
		Assert.Null(filter.GetControllable(3));

		var extra = new ParamFloat(set, "extra", "extra", "Extra", 0f);
		set.RegisterParam(extra);
		// Registering a passing param raises OnControllablesChanged once and makes it findable by
		// id.
		Assert.Equal(1, changes);
		Assert.Same(extra, filter.GetControllable("extra"));
		set.canJump.Visible = false;
		set.DeregisterParam(extra);
		// Hiding canJump and deregistering extra both drop them from the result, so canJump's
		// index becomes -1.
		Assert.Equal(new Controllable[] { set.speed, set.reset }, filter.GetControllables());
		Assert.False(filter.HasControllableWithId("extra"));
		Assert.Equal(-1, filter.IndexOf(set.canJump));

		var label = scene.system.AddComponent<Label>();
		filter.RegisterBooleanExpressionText(label);
		Assert.Equal("AND(Visible Level.LE:0)", label.text);

		bool disposed = false;
		filter.OnDisposed.AddListener(f => disposed = true);
		// The set's disposal is deferred, so OnDisposed is checked only after one frame has run.
		set.Dispose();
		scene.AdvanceFrames(1);
		Assert.True(disposed);
	}

	[Fact]
	public void FilterGlobalSelectionMovesBetweenFilters()
	{
		using var scene = new TestScene();
		var a = new ControllablesSetFilter(scene.movement, "A", "Visible");
		var b = new ControllablesSetFilter(scene.movement, "B", "Visible");
		var events = new List<string>();
		a.OnGlobalDeselect.AddListener(f => events.Add("A off"));
		b.OnGlobalSelect.AddListener(f => events.Add("B on"));
		ControllablesSetFilter.OnGlobalSelectControllablesSetFilter.AddListener(f => events.Add(f?.DisplayName ?? "none"));
		var toggle = new GameObject("A selected").AddComponent<Toggle>();
		a.RegisterGlobalSelectedToggle(toggle);
		a.GlobalSelect();
		Assert.True(toggle.isOn);
		// Toggling an unselected filter selects it and takes the slot from a, which also turns a's
		// registered toggle off.
		b.ToggleGlobalSelect();
		Assert.False(a.GlobalSelected);
		Assert.False(toggle.isOn);
		Assert.Same(b, ControllablesSetFilter.GlobalSelectedControllablesSetFilter);
		b.GlobalDeselect();
		Assert.Null(ControllablesSetFilter.GlobalSelectedControllablesSetFilter);
		a.GlobalSelect();
		a.Dispose(); // a disposed filter gives the selection up
		Assert.Null(ControllablesSetFilter.GlobalSelectedControllablesSetFilter);
		// On b's selection its own select event comes first, then a's deselect, then the static
		// event: B on, A off, B. Disposing a while it holds the slot raises A off and then none.
		Assert.Equal(new[] { "A", "B on", "A off", "B", "none", "A", "A off", "none" }, events);
		// The static event keeps its listeners between tests, so this one is removed.
		ControllablesSetFilter.OnGlobalSelectControllablesSetFilter.RemoveAllListeners();
	}

	[Fact]
	public void OldFilterLogsItsDeprecationAndStillFilters()
	{
		using var scene = new TestScene();
		var logs = new List<string>();
		Action<LogType, string> log = (t, m) => logs.Add(m);
		// The handler is attached only around the two constructions, so only messages logged while
		// they run are captured.
		Debug.logged += log;
		var a = new ControllablesSetFilterOld(scene.movement, "A", "(Level.LE:0&Visible)");
		var b = new ControllablesSetFilterOld(scene.movement, "B", "Visible");
		Debug.logged -= log;
		Assert.Contains(logs, m => m.Contains("deprecated"));
		Assert.Equal(new Controllable[] { scene.movement.speed, scene.movement.canJump, scene.movement.reset }, a.GetControllables());
		a.GlobalSelect();
		b.GlobalSelect();
		Assert.False(a.GlobalSelected);
		Assert.Same(b, ControllablesSetFilterOld.GlobalSelectedControllablesSetFilter);
		b.GlobalDeselect();
		Assert.Null(ControllablesSetFilterOld.GlobalSelectedControllablesSetFilter);
		a.GlobalSelect();
		a.Dispose();
		Assert.Null(ControllablesSetFilterOld.GlobalSelectedControllablesSetFilter);
	}

	[Fact]
	public void UidsAreUniqueUntilReleased()
	{
		// Ids live in a static registry, so no scene is needed: the first request gives the base,
		// later ones _0, _1 and so on.
		Assert.Equal("uidBox", UidController.GetUid("uidBox"));
		Assert.Equal("uidBox_0", UidController.GetUid("uidBox"));
		Assert.Equal("uidBox_1", UidController.GetUid("uidBox"));
		// A taken numbered request is renumbered from its base.
		Assert.Equal("uidBox_2", UidController.GetUid("uidBox_0"));
		Assert.True(UidController.ReleaseUid("uidBox"));
		Assert.False(UidController.ReleaseUid("uidBox"));
		Assert.False(UidController.ReleaseUid(""));
		// Once the base is released, a request for the taken uidBox_1 gets the free base instead
		// of a new number.
		Assert.Equal("uidBox", UidController.GetUid("uidBox_1"));
		foreach (var uid in new[] { "uidBox", "uidBox_0", "uidBox_1", "uidBox_2" })
			Assert.True(UidController.ReleaseUid(uid));
	}

	[Fact]
	public void ModifiableContainerWithATakenNameGetsAFreeUid()
	{
		using var scene = new TestScene();
		// A second container on another Player object gets the free uid Player_0 and is renamed to
		// it; after the first object is destroyed and a frame runs, Player is free again.
		var twin = Scene.Child(scene.root, "Player").AddComponent<ModifiableControllablesSetContainer>();
		Assert.Equal("Player_0", twin.Uid);
		Assert.Equal("Player_0", twin.name);
		UnityEngine.Object.Destroy(scene.player);
		scene.AdvanceFrames(1);
		var third = Scene.Child(scene.root, "Player").AddComponent<ModifiableControllablesSetContainer>();
		Assert.Equal("Player", third.Uid);
	}

	[Fact]
	public void FileBrowserItemsShowTheirEntriesAndReportClicks()
	{
		using var scene = new TestScene();
		var dir = Directory.CreateDirectory(Path.Combine(scene.folder, "browse"));
		dir.CreateSubdirectory("b");
		dir.CreateSubdirectory("a");
		File.WriteAllText(Path.Combine(dir.FullName, "f.txt"), "hello");

		var item = new FileBrowserDirectoryItem(dir);
		var texts = Enumerable.Range(0, 4).Select(i => scene.system.AddComponent<Label>()).ToArray();
		item.RegisterNameText(texts[0]);
		item.RegisterPathText(texts[1]);
		item.RegisterLastWriteTimeText(texts[2]);
		Assert.Equal(new[] { "browse", dir.FullName, dir.LastWriteTime.ToString() }, texts.Take(3).Select(t => t.text));
		var children = item.Children;
		Assert.Equal(new[] { "a", "b" }, children.Select(c => c.Name).OrderBy(n => n));
		var selected = new List<FileBrowserDirectoryItem>();
		item.OnSelected.AddListener(selected.Add);
		var button = scene.system.AddComponent<Button>();
		children[1].RegisterOnClickButton(button);
		button.onClick.Invoke();
		// A click on a child's button reaches the parent item's OnSelected listener, with the
		// child as the argument.
		Assert.Equal(new[] { children[1] }, selected);

		var file = new FileBrowserFileItem(new FileInfo(Path.Combine(dir.FullName, "f.txt")));
		file.RegisterNameText(texts[0]);
		file.RegisterSizeText(texts[3]);
		Assert.Equal("f.txt", texts[0].text);
		Assert.Equal("5", texts[3].text);
		var files = new List<FileBrowserFileItem>();
		file.OnSelected.AddListener(files.Add);
		var fileButton = scene.system.AddComponent<Button>();
		file.RegisterOnClickButton(fileButton);
		fileButton.onClick.Invoke();
		file.DeregisterOnClickButton(fileButton);
		fileButton.onClick.Invoke();
		// The click after DeregisterOnClickButton is not reported, so the file appears once.
		Assert.Equal(new[] { file }, files);
	}
}
