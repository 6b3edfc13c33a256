/*
 * Tests the parameter types of a user's ControllablesSet, using one set that holds a param of
 * every kind. AddSet adds that set to a fresh TestScene under the player, so its paths start with
 * "Scene/Player/Params". The tests then read values, event counts and group placement back through
 * the public members. Check is a shared generic routine that each value type is run through. The
 * other tests cover one type's limits or one part of the framework each: locks, visibility, tags,
 * the Active group and lookup in the container tree.
 */
using System.Collections.Generic;
using System.Linq;
using CalvoMex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Action = CalvoMex.Action;

/// <summary>A user's set with one param of every type, some of them in nested groups, and the Active group.</summary>
public class AllParamsSet : ControllablesSet
{
	/// <summary>
	/// The fields are filled in InitControllables, so the tests can reach each param by name once
	/// the set has woken.
	/// </summary>
	public ParamBool b; public ParamInt i; public ParamFloat f; public ParamAngle angle; public ParamString s;
	public ParamStringChooser chooser; public ParamFilePath file; public ParamColor color; public ParamVector2 v2;
	public ParamVector3 v3; public ParamVector3Relative v3r; public ParamVector4 v4; public ParamQuaternion q;
	public ParamTexture tex; public ParamFloatAdjuster adj; public Action act;
	public ParamBoolOverride bo; public ParamIntOverride io; public ParamFloatOverride fo; public ParamStringOverride so;
	public ParamStringChooserOverride co; public ParamColorOverride colo; public ParamTextureOverride texo;
	/// <summary>
	/// The same texture instance goes to tex and texo, so the tests can check identity with
	/// Assert.Same.
	/// </summary>
	public static readonly Texture texture = new Texture();

	/// <summary>
	/// Turns on the Active group for this set, which the Active-group test finds at the path
	/// "Active"; the scene's movement set has no such group.
	/// </summary>
	protected override bool ShouldCreateActiveParamsGroup => true;

	protected override List<Controllable> InitControllables()
	{
		// chooser and co share this one list of choices.
		var choices = new List<string> { "a", "b", "c" };
		b = new ParamBool(this, "b", "b", "B", false);
		// The last argument names a group, so i lands in group "A".
		i = new ParamInt(this, "i", "i", "I", 5, "A");
		// With the group path "A/B", f lands in group B nested in A; the 2 is the precision the
		// rounding test relies on (0.125 becomes 0.13).
		f = new ParamFloat(this, "f", "f", "F", 0.5f, 2, "A/B");
		angle = new ParamAngle(this, "angle", "angle", "Angle", 10f);
		s = new ParamString(this, "s", "s", "S", "x");
		chooser = new ParamStringChooser(this, "chooser", "chooser", "Chooser", "a", choices);
		file = new ParamFilePath(this, "file", "file", "File", "/base", "f.txt");
		color = new ParamColor(this, "color", "color", "Color", new Color(1f, 1f, 1f, 1f));
		v2 = new ParamVector2(this, "v2", "v2", "V2", new Vector2(1f, 2f));
		v3 = new ParamVector3(this, "v3", "v3", "V3", new Vector3(1f, 2f, 3f));
		q = new ParamQuaternion(this, "q", "q", "Q", Quaternion.identity);
		// v3r is given q as its second argument.
		v3r = new ParamVector3Relative(this, "v3r", "v3r", "V3r", q, new Vector3(1f, 2f, 3f));
		v4 = new ParamVector4(this, "v4", "v4", "V4", new Vector4(1f, 2f, 3f, 4f));
		tex = new ParamTexture(this, "tex", "tex", "Tex", texture);
		adj = new ParamFloatAdjuster(this, "adj", "adj", "Adj");
		act = new Action(this, "act", "act", "Act", "A");
		bo = new ParamBoolOverride(this, "bo", "bo", "Bo", false);
		io = new ParamIntOverride(this, "io", "io", "Io", 5);
		fo = new ParamFloatOverride(this, "fo", "fo", "Fo", 0.5f);
		so = new ParamStringOverride(this, "so", "so", "So", "x");
		co = new ParamStringChooserOverride(this, "co", "co", "Co", "a", choices);
		colo = new ParamColorOverride(this, "colo", "colo", "Colo", new Color(1f, 1f, 1f, 1f));
		texo = new ParamTextureOverride(this, "texo", "texo", "Texo", texture);
		// Only the controllables in this list belong to the set; the order here is the order they
		// are given to the set.
		return new List<Controllable> { b, i, f, angle, s, chooser, file, color, v2, v3, v3r, v4, q, tex, adj, act, bo, io, fo, so, co, colo, texo };
	}
}

public class ParamTests
{
	/// <summary>
	/// Scene.Child makes a "Params" object under the player, which is why full paths read
	/// "Scene/Player/Params/...".
	/// </summary>
	static AllParamsSet AddSet(TestScene scene) => Scene.Child(scene.player, "Params").AddComponent<AllParamsSet>();

	/// <summary>
	/// The seven override params; texo is among them even though Check does not cover texture
	/// params.
	/// </summary>
	static IEnumerable<Param> OverrideParams(AllParamsSet s) => new Param[] { s.bo, s.io, s.fo, s.so, s.co, s.colo, s.texo };

	/// <summary>
	/// Value and ValueInteractive each change the value and raise OnChanged and the typed
	/// OnValueChanged once; the same value again raises nothing. Interactive edits switch an
	/// override on. SetDefaultFromCurrent and SetValueToDefault move and restore the default.
	/// </summary>
	static void Check<P, T>(P p, UnityEvent<P> onValue, System.Func<P, T> get, System.Action<P, T> set, System.Action<P, T> setInteractive, T a, T b) where P : Param
	{
		// changed counts the general OnChanged event and typed counts the typed OnValueChanged
		// event, so each can be checked on its own.
		int changed = 0, typed = 0;
		p.OnChanged.AddListener(_ => changed++);
		onValue.AddListener(_ => typed++);
		set(p, a); set(p, a);
		// Setting a twice must count as one change: a must differ from the default. A plain Value
		// set leaves the override off.
		Assert.Equal((a, 1, 1, true, false), (get(p), changed, typed, p.NotDefaultValue, p.OverrideEnabled));
		// b must differ from a, so the interactive edit is a real change.
		setInteractive(p, b); setInteractive(p, b);
		// The override comes on only for override types; for the others OverrideEnabled stays
		// false.
		Assert.Equal((b, 2, 2, p.IsOverrideType), (get(p), changed, typed, p.OverrideEnabled));
		// b becomes the default, so NotDefaultValue goes false without the value moving.
		p.SetDefaultFromCurrent();
		Assert.False(p.NotDefaultValue);
		set(p, a);
		// Restoring the default brings back b, not the constructor's default, and switches the
		// override off again.
		p.SetValueToDefault();
		Assert.Equal((b, false, false), (get(p), p.NotDefaultValue, p.OverrideEnabled));
	}

	[Fact]
	public void EveryParamTypeSetsItsValueRaisesItsEventsOnceAndKeepsItsDefault()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		Color red = new Color(1f, 0f, 0f, 1f), blue = new Color(0f, 0f, 1f, 1f);
		// The two values passed to each call must differ from each other and from that param's
		// constructor default, or the counts of 1 and 2 in Check fail.
		Check(s.b, s.b.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, true, false);
		Check(s.i, s.i.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, 7, 9);
		Check(s.f, s.f.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, 0.25f, 0.75f);
		Check(s.angle, s.angle.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, 20f, -30f);
		Check(s.s, s.s.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, "y", "z");
		Check(s.chooser, s.chooser.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, "b", "c");
		// The explicit type arguments name the type whose OnValueChanged event and Value this
		// param uses, since file is not itself a ParamString field.
		Check<ParamString, string>(s.file, s.file.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, "g.txt", "h.txt");
		Check(s.color, s.color.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, red, blue);
		Check(s.v2, s.v2.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, new Vector2(3f, 4f), new Vector2(5f, 6f));
		Check(s.v3, s.v3.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, new Vector3(3f, 4f, 5f), new Vector3(6f, 7f, 8f));
		// v3r is checked through ParamVector3's event and Value.
		Check<ParamVector3, Vector3>(s.v3r, s.v3r.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, new Vector3(3f, 4f, 5f), new Vector3(6f, 7f, 8f));
		Check(s.v4, s.v4.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, new Vector4(3f, 4f, 5f, 6f), new Vector4(7f, 8f, 9f, 1f));
		Check(s.q, s.q.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, Quaternion.Euler(0f, 90f, 0f), Quaternion.Euler(90f, 0f, 0f));
		// Each override param runs through Check as its base type, and Check then expects
		// OverrideEnabled to turn true after the interactive edit.
		Check<ParamBool, bool>(s.bo, s.bo.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, true, false);
		Check<ParamInt, int>(s.io, s.io.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, 7, 9);
		Check<ParamFloat, float>(s.fo, s.fo.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, 0.25f, 0.75f);
		Check<ParamString, string>(s.so, s.so.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, "y", "z");
		Check<ParamStringChooser, string>(s.co, s.co.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, "b", "c");
		Check<ParamColor, Color>(s.colo, s.colo.OnValueChanged, x => x.Value, (x, v) => x.Value = v, (x, v) => x.ValueInteractive = v, red, blue);
	}

	[Fact]
	public void OverrideValueInteractiveWithoutUndoSwitchesTheOverrideOnAndSetsTheValue()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		// Undo is turned off here so the interactive edits below run without it.
		foreach (var p in OverrideParams(s)) p.undoEnabled = false;
		// Each value differs from that param's default, so each edit is a real change.
		s.bo.ValueInteractive = true; s.io.ValueInteractive = 7; s.fo.ValueInteractive = 0.25f; s.so.ValueInteractive = "y";
		s.co.ValueInteractive = "b"; s.colo.ValueInteractive = new Color(1f, 0f, 0f, 1f);
		Assert.Equal((true, 7, 0.25f, "y", "b", new Color(1f, 0f, 0f, 1f)), (s.bo.Value, s.io.Value, s.fo.Value, s.so.Value, s.co.Value, s.colo.Value));
		// Even without undo, an interactive edit switches each override on.
		Assert.All(new Param[] { s.bo, s.io, s.fo, s.so, s.co, s.colo }, p => Assert.True(p.OverrideEnabled));
	}

	[Fact]
	public void OverrideEnabledRaisesItsEventOnceAndReturnsToItsDefault()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		foreach (var p in OverrideParams(s))
		{
			int raised = 0;
			p.OnOverrideEnabledChanged.AddListener(_ => raised++);
			// The second set to true is a repeat, so the event is still raised only once.
			p.OverrideEnabled = true; p.OverrideEnabled = true;
			Assert.Equal((true, 1, true), (p.IsOverrideType, raised, p.OverrideEnabled));
			// Once the default override state is true, switching off (raise 2) and restoring the
			// default (raise 3) brings the override back on.
			p.DefaultOverrideEnabled = true;
			p.OverrideEnabled = false;
			p.SetValueToDefault();
			Assert.Equal((true, 3), (p.OverrideEnabled, raised));
		}
		// tex is not an override type, so asking it to switch on leaves it off.
		s.tex.OverrideEnabled = true;
		Assert.False(s.tex.OverrideEnabled);
		Assert.Same(AllParamsSet.texture, s.texo.Texture);
	}

	[Fact]
	public void LimitsClampAndPrecisionRoundsWhereTheTypeHasThem()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		// i starts at 5 and is not constrained, so 150 is accepted.
		s.i.Value = 150;
		Assert.Equal((150, 150), (s.i.Value, s.i.Max)); // unconstrained: the range widens to the value
		// Once constrained to 0..10, the value 150 already held is pulled to 10.
		s.i.Constrained = true; s.i.Min = 0; s.i.Max = 10;
		Assert.Equal(10, s.i.Value);
		// -3 is below Min, so it is stored as 0.
		s.i.Value = -3;
		Assert.Equal(0, s.i.Value);
		int raised = 0;
		s.f.OnValueChanged.AddListener(_ => raised++);
		// f starts at 0.5, so 0.125 is a change and raises once.
		s.f.Value = 0.125f;
		s.f.Value = 0.1251f; // rounds to the same value: nothing is raised
		Assert.Equal((0.13f, 1), (s.f.Value, raised));
		// After constraining f to 0..1, 1.5 clamps to 1.
		s.f.Constrained = true; s.f.Min = 0f; s.f.Max = 1f;
		s.f.Value = 1.5f;
		Assert.Equal(1f, s.f.Value);
		// Angles wrap by whole turns: 270 becomes -90.
		s.angle.Value = 270f;
		Assert.Equal(-90f, s.angle.Value);
		// 1e10 is exact as a float and leaves 280 after whole turns, which wraps to the -80
		// asserted below.
		s.angle.Value = 1e10f; // too large for a turn of 360 to change the float
		Assert.Equal(-80f, s.angle.Value);
		// With Min 0, the held -80 is clamped to 0 once the angle is constrained.
		s.angle.Constrained = true; s.angle.Min = 0f;
		Assert.Equal(0f, s.angle.Value);
		// At the vectors' default precision, 1.0004 becomes 1, 2.0006 becomes 2.001 and 0.0005
		// becomes 0.001.
		s.v2.Value = new Vector2(1.0004f, 2.0006f); s.v3.Value = new Vector3(0.0005f, 1f, 1f);
		// Precision is lowered after the value is set, and the held value is rounded again: 1.4
		// becomes 1 and 2.6 becomes 3.
		s.v4.Value = new Vector4(1.4f, 2.6f, 3f, 4f); s.v4.Precision = 0;
		Assert.Equal((new Vector2(1f, 2.001f), new Vector3(0.001f, 1f, 1f), new Vector4(1f, 3f, 3f, 4f)), (s.v2.Value, s.v3.Value, s.v4.Value));
		int rotated = 0;
		s.q.OnValueChanged.AddListener(_ => rotated++);
		// A quaternion this close to identity counts as no change, so no event is raised.
		s.q.Value = new Quaternion(0f, 0f, 0.0000001f, 1f); // within the tolerance
		Assert.Equal((Quaternion.identity, 0), (s.q.Value, rotated));
	}

	[Fact]
	public void FloatAdjusterClampsToPlusMinusOneAndItsDefaultIsZero()
	{
		using var scene = new TestScene();
		var a = AddSet(scene).adj;
		int changed = 0, typed = 0;
		a.OnChanged.AddListener(_ => changed++);
		a.OnValueChanged.AddListener(_ => typed++);
		// 1.7 clamps to 1 and raises once; the interactive set of 1 then finds no change.
		a.Value = 1.7f; a.ValueInteractive = 1f;
		Assert.Equal((1f, 1, 1, true), (a.Value, changed, typed, a.NotDefaultValue));
		// -0.004 rounds to zero with its sign kept and still counts as a second change.
		a.ValueInteractive = -0.004f;
		Assert.Equal((-0f, 2, 2), (a.Value, changed, typed));
		a.Value = 0.5f;
		// Even after the current value is taken as the default, restoring gives 0, so the
		// adjuster's default stays zero.
		a.SetDefaultFromCurrent();
		a.SetValueToDefault();
		Assert.Equal((0f, false), (a.Value, a.NotDefaultValue));
	}

	[Fact]
	public void StringChooserTakesOnlyItsChoices()
	{
		using var scene = new TestScene();
		var c = AddSet(scene).chooser;
		int raised = 0;
		c.OnValueChanged.AddListener(_ => raised++);
		// "z" is not a choice, so the value stays "a" and nothing is raised.
		c.Value = "z";
		Assert.Equal(("a", 0, 0), (c.Value, c.ValueIndex, raised));
		// Index 2 selects "c"; index 5 is out of range and is ignored.
		c.ValueIndex = 2; c.ValueIndex = 5;
		Assert.Equal(("c", 1), (c.Value, raised));
		// A repeated "d" is added once and an empty string not at all.
		c.AddChoice("d"); c.AddChoice("d"); c.AddChoice("");
		// Removing "a" moves "c" from index 2 to index 1 without changing the value or raising the
		// event.
		c.RemoveChoice("a");
		Assert.Equal(new[] { "b", "c", "d" }, c.Choices);
		Assert.Equal(("c", 1, 1), (c.Value, c.ValueIndex, raised));
		// With its current choice removed, the chooser falls back to the first choice, "b", which
		// raises the second event.
		c.RemoveChoice("c");
		Assert.Equal(("b", 0, 2), (c.Value, c.ValueIndex, raised));
		// "b" is still a choice in the new list, so it stays selected at its new index 1 and
		// nothing is raised.
		c.SetChoices(new List<string> { "x", "b" });
		Assert.Equal(("b", 1, 2), (c.Value, c.ValueIndex, raised));
		// With "b" gone, the first new choice is taken.
		c.SetChoices(new List<string> { "y" });
		Assert.Equal(("y", 0), (c.Value, c.ValueIndex));
		// With no choices left, the value is the empty string and the index is -1.
		c.ClearChoices();
		Assert.Equal(("", -1), (c.Value, c.ValueIndex));
	}

	[Fact]
	public void FilePathJoinsItsBasePathAndRejectsInvalidCharacters()
	{
		using var scene = new TestScene();
		var p = AddSet(scene).file;
		Assert.Equal(("/base", "/base/f.txt"), (p.BasePath, p.FilePath));
		// A name holding a null character is refused and the old name is kept.
		p.Value = "a\0b";
		Assert.Equal("f.txt", p.Value);
		// An empty name still gets a separator after the base path.
		p.Value = "";
		Assert.Equal("/base/", p.FilePath);
	}

	[Fact]
	public void ActionTriggerAndTriggerInteractiveCallTheirListeners()
	{
		using var scene = new TestScene();
		var reset = scene.movement.reset;
		var calls = new List<string>();
		reset.OnTriggered.AddListener(_ => calls.Add("t"));
		reset.OnTriggeredNonInteractive.AddListener(_ => calls.Add("n"));
		reset.OnTriggeredInteractive.AddListener(_ => calls.Add("i"));
		reset.OnBeginInteractiveTrigger.AddListener(_ => calls.Add("b"));
		reset.OnEndInteractiveTrigger.AddListener(_ => calls.Add("e"));
		// Triggering the movement set's reset action brings speed back to 1.
		scene.movement.speed.Value = 3f;
		reset.Trigger();
		Assert.Equal(1f, scene.movement.speed.Value);
		scene.movement.speed.Value = 3f;
		// The same result comes from an interactive trigger.
		reset.TriggerInteractive();
		Assert.Equal(1f, scene.movement.speed.Value);
		// Trigger raises OnTriggered and then the non-interactive event; TriggerInteractive
		// brackets OnTriggered and the interactive event between begin and end.
		Assert.Equal("tnbtie", string.Concat(calls));
	}

	[Fact]
	public void GroupNamePutsParamsInNestedGroupsFoundByPath()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		// Group "A" exists only because params named it; "B" exists only nested inside "A", as the
		// null for path "B" shows.
		var a = s.GetGroupAtPath("A");
		var ab = s.GetGroupAtPath("A/B");
		Assert.Same(ab, s.f.Group);
		Assert.Same(a, ab.ContainerGroup);
		Assert.Same(a, s.i.Group);
		Assert.Null(s.GetGroupAtPath("B"));
		// Path is "B/f": it does not include the top group "A", whereas GroupPath does and
		// FullPath adds the container chain.
		Assert.Equal(("B/f", "A/B/f", "Scene/Player/Params/A/B/f"), (s.f.Path, s.f.GroupPath, s.f.FullPath));
		Assert.Same(s.f, s.GetControllableAtPath("A/B/f"));
		Assert.Same(s.act, s.GetControllableAtPath("A/act"));
		Assert.Same(s.b, s.GetControllableAtPath("b"));
		// A param inside a group is not found by its bare id at the top level.
		Assert.Null(s.GetControllableAtPath("f"));
		Assert.Null(s.GetControllableAtPath("A/C/f"));
		// The static lookups resolve full paths across every container.
		Assert.Same(s.f, ControllablesSetContainer.FindControllableAtPath(s.f.FullPath));
		Assert.Same(ab, ControllablesSetContainer.FindControllablesSetGroupAtPath("Scene/Player/Params/A/B"));
	}

	[Fact]
	public void ActiveGroupListsTheParamsOffTheirDefault()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		var active = s.GetGroupAtPath("Active");
		// f and s move off their defaults, but s is then made non-storable.
		s.f.Value = 0.3f; s.s.Value = "changed";
		s.s.isStorable = false;
		// Only after this refresh is the group's list rebuilt.
		active.GlobalSelect(); // selecting the group refreshes it
		// The Active group also holds its own actions, so only members of other groups are kept
		// here; of the two changed params only f is listed, because s is not storable.
		var listed = active.GetControllables().OfType<Param>().Where(p => p.Group != active).ToList();
		Assert.Equal(new Param[] { s.f }, listed);
		Assert.Same(s.GetGroupAtPath("A/B"), s.f.Group); // listed, not moved
		// b was changed after the last refresh and is not listed, yet the reset action below also
		// brings it back to false.
		s.b.Value = true;
		((Action)s.GetControllableAtPath("Active/ResetAllActiveParams")).Trigger();
		Assert.Equal((0.5f, false), (s.f.Value, s.b.Value));
		Assert.DoesNotContain(s.f, active.GetControllables());
		// Moving f off its default again does not list it until RefreshActiveParams runs.
		s.f.Value = 0.2f;
		((Action)s.GetControllableAtPath("Active/RefreshActiveParams")).Trigger();
		Assert.Contains(s.f, active.GetControllables());
		var kept = active.GetControllables().ToList(); // every refresh rebuilds the group and counts it anew
		Assert.Equal((kept.OfType<Param>().Count(), kept.OfType<Action>().Count()), (active.GetTotalParamCount(), active.GetTotalActionCount()));
		Assert.Null(scene.movement.GetGroupAtPath("Active")); // only a set that asks for it
	}

	[Fact]
	public void ContainerTreeGivesPathsAndFindsSetsAndControllables()
	{
		using var scene = new TestScene();
		// The folder is made inactive first, so the components added to it do not wake before
		// organizationalName is set.
		var org = Scene.Child(scene.player, "Folder");
		org.SetActive(false);
		var orgContainer = org.AddComponent<OrganizationalControllablesSetContainer>();
		orgContainer.organizationalName = "Tools";
		var set = Scene.Child(org, "Params").AddComponent<AllParamsSet>();
		org.SetActive(true);
		// The organizational name "Tools" stands in the paths in place of the object name
		// "Folder".
		Assert.Equal(("Scene/Player/Tools", "Scene/Player/Tools/Params", "Tools/Params"), (orgContainer.FullPath, set.FullPath, set.Path));
		// The set's real container is Player, since the organizational container is passed over.
		Assert.Equal("Player", set.RealContainerUid);
		Assert.Same(set, ControllablesSetContainer.FindControllablesSetAtPath("Scene/Player/Tools/Params"));
		// A leading slash in a path is accepted.
		Assert.Same(scene.movement, ControllablesSetContainer.FindControllablesSetAtPath("/Scene/Player/Movement"));
		Assert.Same(set.b, ControllablesSetContainer.FindControllableAtPath("Scene/Player/Tools/Params/b"));
		// The player container's delete action lies directly on the container path, not inside a
		// set.
		Assert.Equal(("Player/Delete", "Scene/Player/Delete"), (scene.playerContainer.DeleteAction.Path, scene.playerContainer.DeleteAction.FullPath));
		Assert.Same(scene.playerContainer.DeleteAction, ControllablesSetContainer.FindControllableAtPath("Scene/Player/Delete"));
		Assert.Same(scene.preferences, ControllablesSetContainer.FindControllablesSetAtPath("System/Preferences"));
		Assert.Null(ControllablesSetContainer.FindControllablesSetAtPath("Scene/Nowhere/Params"));
		Assert.Null(ControllablesSetContainer.FindControllableAtPath("Other/Player/Movement/speed"));
		// An organizational container has no delete action.
		Assert.Null(orgContainer.DeleteAction);
		// With no physics object below it, a container's enabled param is a plain one.
		Assert.IsType<ParamBool>(ControllablesSetContainer.FindControllableAtPath("Scene/Player/enabled"));
	}

	[Fact]
	public void ModifiableContainersDeleteActionDestroysIt()
	{
		using var scene = new TestScene();
		scene.playerContainer.DeleteAction.Trigger();
		// Destruction happens a frame later, so a frame is advanced before checking.
		scene.AdvanceFrames(1);
		// The == comparison is used because a destroyed Unity object compares equal to null.
		Assert.True(scene.playerContainer == null);
		Assert.DoesNotContain(scene.movement, ControllablesSet.AllControllablesSets);
		Assert.Null(ControllablesSetContainer.FindControllableAtPath("Scene/Player/Movement/speed"));
	}

	[Fact]
	public void LocksKeepTheValueUntilEveryLockIsCleared()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		int raised = 0;
		s.i.OnChanged.AddListener(_ => raised++);
		s.act.OnTriggered.AddListener(_ => raised++);
		// i holds two locks, x and y, and the action is locked directly.
		s.i.SetLock("x"); s.i.SetLock("y"); s.act.DirectLock = true;
		s.i.Value = 1; s.act.Trigger(); s.act.TriggerInteractive();
		// With lock y still held, i stays locked, so neither its value changes nor the action's
		// listeners run.
		s.i.ClearLock("x");
		s.i.Value = 2;
		Assert.Equal((5, 0, true), (s.i.Value, raised, s.i.Locked));
		s.i.ClearLock("y"); s.act.DirectLock = false;
		s.i.Value = 3; s.act.Trigger();
		// Once every lock is cleared, the value change and the trigger each raise once.
		Assert.Equal((3, 2), (s.i.Value, raised));
		var lockToggle = Scene.Child(scene.root, "Lock").AddComponent<Toggle>();
		s.io.RegisterDirectLockToggle(lockToggle);
		// An always-locked param turns its lock toggle on and makes it non-interactable, and its
		// override cannot be switched on.
		s.io.SetAlwaysLocked();
		s.io.OverrideEnabled = true;
		Assert.Equal((true, true, false, false), (s.io.Locked, lockToggle.isOn, lockToggle.interactable, s.io.OverrideEnabled));
	}

	[Fact]
	public void InteractableAndVisibleReachTheirWidgetsAndTheSet()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		var toggle = Scene.Child(scene.root, "Toggle").AddComponent<Toggle>();
		var panel = Scene.Child(scene.root, "Panel");
		// The widgets are registered first, so the Interactable and Visible changes below reach
		// them.
		s.b.RegisterValueToggle(toggle);
		s.b.RegisterUIContainer(panel);
		s.b.Interactable = false;
		Assert.False(toggle.interactable);
		s.b.Interactable = true;
		Assert.True(toggle.interactable);
		// After SetNeverInteractable the toggle stays off, which is why this comes last among the
		// interactable checks.
		s.b.SetNeverInteractable();
		Assert.False(toggle.interactable);
		int changed = 0;
		s.OnControllablesChanged.AddListener(_ => changed++);
		// Hiding twice tells the set only once and deactivates the registered panel.
		s.b.Visible = false; s.b.Visible = false;
		Assert.Equal((1, false), (changed, panel.activeSelf));
		s.b.Visible = true;
		Assert.True(panel.activeSelf);
	}

	[Fact]
	public void TagsAddUpAlongTheClassChainAndAddTagRaisesOnce()
	{
		using var scene = new TestScene();
		var s = AddSet(scene);
		// The top level and both nested groups are walked, so every controllable of the set is
		// checked.
		foreach (var c in s.GetControllables().Concat(s.GetGroupAtPath("A").GetControllables()).Concat(s.GetGroupAtPath("A/B").GetControllables()))
		{
			var type = c.GetType();
			Assert.True(c.HasTag(c is Param ? "Param" : "Action"), c.Id);
			// When a controllable carries its own class name as a tag and its base class is itself
			// a Param subclass, it must also carry the base class's name.
			if (c.HasTag(type.Name) && type.BaseType.IsSubclassOf(typeof(Param)))
				Assert.True(c.HasTag(type.BaseType.Name), c.Id);
		}
		int raised = 0;
		s.b.TagsChanged.AddListener(_ => raised++);
		// A repeated tag is added once and raises TagsChanged once.
		s.b.AddTag("mine"); s.b.AddTag("mine");
		Assert.Equal((true, 1), (s.b.HasTag("mine"), raised));
		// Removing twice raises only once more, for a total of 2.
		s.b.RemoveTag("mine"); s.b.RemoveTag("mine");
		Assert.Equal((false, 2), (s.b.HasTag("mine"), raised));
	}
}
