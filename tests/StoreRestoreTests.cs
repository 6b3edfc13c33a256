/*
 * Round-trips parameter state through BSON and JSON stores, and checks defaults, tags, restore
 * locks, restore passes, exclusion and container trees. StoreSet builds one param of each storable
 * type, two of them in the groups Look and Look/Eyes, and records for each a change that moves it
 * off its default. Tests change params, store, reset, restore and compare Snap strings, which
 * capture a param's whole state through a forced BSON store. The Store and Restore helpers pick
 * BSON or JSON from a flag, so each theory runs against both formats.
 */
using System.Collections.Generic;
using System.Linq;
using CalvoMex;
using LiteDB;
using UltimateUtilities;
using UnityEngine;
using Xunit;

/// <summary>A set with a param of every storable type, two of them in nested groups, and how to change each.</summary>
public class StoreSet : ControllablesSet
{
	/// <summary>
	/// Filled in list order while InitControllables runs. ChangeAll, ResetAll and Snaps therefore
	/// walk the params in the same order, and their snapshot lists line up index by index.
	/// </summary>
	public readonly List<(Param param, System.Action change)> changes = new List<(Param, System.Action)>();

	/// <summary>
	/// Records the param with a closure that applies its change, and returns the param so the call
	/// can sit inside the list initializer.
	/// </summary>
	T P<T>(T param, System.Action<T> change) where T : Param
	{
		changes.Add((param, () => change(param)));
		return param;
	}

	protected override List<Controllable> InitControllables()
	{
		var ab = new List<string> { "a", "b" };
		// The override params change only by enabling the override, except the color one, which
		// also sets a value. Look and eyes carry the group paths Look and Look/Eyes for the
		// group-path test.
		return new List<Controllable>
		{
			P(new ParamBool(this, "bool", "bool", "Bool", false), p => p.Value = true),
			P(new ParamInt(this, "int", "int", "Int", 1), p => p.Value = 7),
			P(new ParamFloat(this, "float", "float", "Float", 1f), p => p.Value = 2.5f),
			P(new ParamAngle(this, "angle", "angle", "Angle", 0f), p => p.Value = -90f),
			P(new ParamString(this, "string", "string", "String", "a"), p => p.Value = "b"),
			P(new ParamStringChooser(this, "chooser", "chooser", "Chooser", "a", ab), p => p.Value = "b"),
			P(new ParamFilePath(this, "path", "path", "Path", "", "a.txt"), p => p.Value = "b.txt"),
			P(new ParamColor(this, "color", "color", "Color", new Color(1f, 0f, 0f, 1f)), p => p.Value = new Color(0.25f, 0.5f, 0.75f, 1f)),
			P(new ParamVector2(this, "v2", "v2", "V2", Vector2.zero), p => p.Value = new Vector2(1.5f, -2f)),
			P(new ParamVector3(this, "v3", "v3", "V3", Vector3.zero), p => p.Value = new Vector3(1.5f, -2f, 3f)),
			P(new ParamVector4(this, "v4", "v4", "V4", Vector4.zero), p => p.Value = new Vector4(1.5f, -2f, 3f, 0.25f)),
			P(new ParamQuaternion(this, "quat", "quat", "Quat", Quaternion.identity), p => p.Value = new Quaternion(0f, 0.6f, 0f, 0.8f)),
			P(new ParamBoolOverride(this, "boolO", "boolO", "BoolO", false), p => p.OverrideEnabled = true),
			P(new ParamIntOverride(this, "intO", "intO", "IntO", 1), p => p.OverrideEnabled = true),
			P(new ParamFloatOverride(this, "floatO", "floatO", "FloatO", 1f), p => p.OverrideEnabled = true),
			P(new ParamStringOverride(this, "stringO", "stringO", "StringO", "a"), p => p.OverrideEnabled = true),
			P(new ParamStringChooserOverride(this, "chooserO", "chooserO", "ChooserO", "a", ab), p => p.OverrideEnabled = true),
			P(new ParamColorOverride(this, "colorO", "colorO", "ColorO", new Color(1f, 0f, 0f, 1f)), p => { p.Value = new Color(0f, 0f, 1f, 1f); p.OverrideEnabled = true; }),
			P(new ParamFloat(this, "look", "look", "Look", 0f, 2, "Look"), p => p.Value = 0.5f),
			P(new ParamInt(this, "eyes", "eyes", "Eyes", 0, "Look/Eyes"), p => p.Value = 2),
		};
	}

	public void ChangeAll() { foreach (var c in changes) c.change(); }
	public void ResetAll() { foreach (var c in changes) c.param.SetValueToDefault(); }
	public List<string> Snaps() => changes.Select(c => StoreRestoreTests.Snap(c.param)).ToList();
}

public class StoreRestoreTests
{
	/// <summary>The whole state of a param, as its forced BSON store writes it.</summary>
	public static string Snap(Param p) => p.Id + p.StoreBSON(null, true).ToString();

	/// <summary>
	/// Each call adds a StoreSet on a new child named Store under the scene's player.
	/// </summary>
	static StoreSet AddSet(TestScene scene) => Scene.Child(scene.player, "Store").AddComponent<StoreSet>();

	static object Store(Param p, bool bson, BooleanExpression tags = null, bool force = false) =>
		bson ? p.StoreBSON(tags, force) : p.StoreJSON(tags, force);

	static void Restore(Param p, bool bson, object doc, BooleanExpression tags = null, bool toDefault = true)
	{
		if (bson) p.RestoreFromBSON(doc as BsonDocument, tags, toDefault);
		else p.RestoreFromJSON(doc as JSONClass, tags, toDefault);
	}

	/// <summary>The set's own entry, or null when it stored nothing.</summary>
	static object Store(ControllablesSet s, bool bson)
	{
		if (bson)
		{
			var bd = new BsonDocument();
			bool stored = s.StoreBSON(bd);
			// The returned flag must agree with whether the set's id was written as a key, so a
			// true result with no entry fails here.
			Assert.Equal(stored, bd.ContainsKey(s.Id));
			return bd.ContainsKey(s.Id) ? bd[s.Id].AsDocument : null;
		}
		var jc = new JSONClass();
		bool storedJ = s.StoreJSON(jc);
		Assert.Equal(storedJ, jc.HasKey(s.Id));
		return jc.HasKey(s.Id) ? jc[s.Id].AsObject : null;
	}

	static void Restore(ControllablesSet s, bool bson, object doc, Param.RestoreTime time)
	{
		BsonDocument bd = doc as BsonDocument;
		JSONClass jc = doc as JSONClass;
		if (time == Param.RestoreTime.Early) { if (bson) s.EarlyRestoreFromBSON(bd); else s.EarlyRestoreFromJSON(jc); }
		else if (time == Param.RestoreTime.Late) { if (bson) s.LateRestoreFromBSON(bd); else s.LateRestoreFromJSON(jc); }
		else if (bson) s.RestoreFromBSON(bd); else s.RestoreFromJSON(jc);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void EveryParamTypeComesBackAfterReset(bool bson)
	{
		using var scene = new TestScene();
		foreach (var (p, change) in AddSet(scene).changes)
		{
			change();
			string changed = Snap(p);
			object doc = Store(p, bson);
			Assert.True(doc != null, p.Id);
			p.SetValueToDefault();
			// Guards the round trip: if a change left the param at its default, restoring it would
			// prove nothing.
			Assert.NotEqual(changed, Snap(p));
			Restore(p, bson, doc);
			Assert.Equal(changed, Snap(p));
		}
	}

	[Theory, InlineData(false), InlineData(true)]
	public void ParamAtDefaultStoresNothingUnlessForcedOrAlwaysStore(bool bson)
	{
		using var scene = new TestScene();
		foreach (var (p, _) in AddSet(scene).changes)
		{
			// alwaysStore is set only after the forced store, which shows that forcing alone
			// writes an entry without it.
			Assert.Null(Store(p, bson));
			Assert.NotNull(Store(p, bson, null, true));
			p.alwaysStore = true;
			Assert.NotNull(Store(p, bson));
		}
	}

	[Theory, InlineData(false), InlineData(true)]
	public void MissingEntryResetsToDefaultOnlyWhenAsked(bool bson)
	{
		using var scene = new TestScene();
		foreach (var (p, change) in AddSet(scene).changes)
		{
			string def = Snap(p);
			change();
			string changed = Snap(p);
			object empty = bson ? new BsonDocument() : new JSONClass();
			// With toDefault false, a null document and a document without the param's entry both
			// leave the changed value in place.
			foreach (object doc in new[] { null, empty })
			{
				Restore(p, bson, doc, null, false);
				Assert.Equal(changed, Snap(p));
			}
			// The same empty document, restored with toDefault at its default of true, resets the
			// param, so def comes back.
			Restore(p, bson, empty);
			Assert.Equal(def, Snap(p));
		}
	}

	[Theory, InlineData(false), InlineData(true)]
	public void TagExpressionAndRestoreLockLimitStoreAndRestore(bool bson)
	{
		using var scene = new TestScene();
		var none = BooleanExpression.MakeFromExpression("Other");
		var all = BooleanExpression.MakeFromExpression("Param");
		foreach (var (p, change) in AddSet(scene).changes)
		{
			string def = Snap(p);
			// Stored with force, at default, under the matching expression. Doc therefore holds
			// the default state that the later restores must or must not bring back.
			object doc = Store(p, bson, all, true);
			change();
			string changed = Snap(p);
			// Under the expression that matches no tag, even a forced store returns nothing, and a
			// restore under it leaves the change.
			Assert.Null(Store(p, bson, none, true));
			Restore(p, bson, doc, none);
			Assert.Equal(changed, Snap(p));
			// Locks are named: after a is cleared, lock b still blocks the restore. Only clearing
			// b lets the default in doc through.
			p.SetRestoreLock("a");
			p.SetRestoreLock("b");
			p.ClearRestoreLock("a");
			Restore(p, bson, doc, all);
			Assert.Equal(changed, Snap(p));
			p.ClearRestoreLock("b");
			Restore(p, bson, doc, all);
			Assert.Equal(def, Snap(p));
		}
	}

	[Theory, InlineData(false, false), InlineData(false, true), InlineData(true, false), InlineData(true, true)]
	public void SetComesBackByIdOrByGroupPath(bool bson, bool byGroupPath)
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		// storeByGroupPath decides the key of the nested group inside groups: the full path
		// Look/Eyes or just Eyes.
		set.storeByGroupPath = byGroupPath;
		set.ChangeAll();
		var changed = set.Snaps();
		object doc = Store(set, bson);
		string nested = byGroupPath ? "Look/Eyes" : "Eyes";
		if (bson)
		{
			var groups = ((BsonDocument)doc)["groups"].AsDocument;
			Assert.Equal(new[] { "Look", nested }.OrderBy(k => k), groups.Keys.OrderBy(k => k));
			// ChangeAll set eyes to 2, so this reads the stored value through the nested group's
			// params entry.
			Assert.Equal(2, groups[nested]["params"]["eyes"]["value"].AsInt32);
		}
		else
			Assert.Equal(2, ((JSONClass)doc)["groups"].AsObject[nested].AsObject["params"].AsObject["eyes"].AsObject["value"].AsInt);
		set.ResetAll();
		Restore(set, bson, doc, Param.RestoreTime.Normal);
		Assert.Equal(changed, set.Snaps());
	}

	[Theory]
	[InlineData(false, Param.RestoreTime.Early), InlineData(true, Param.RestoreTime.Early)]
	[InlineData(false, Param.RestoreTime.Late), InlineData(true, Param.RestoreTime.Late)]
	public void SetRestoresEachParamInItsOwnPass(bool bson, Param.RestoreTime time)
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		var defaults = set.Snaps();
		set.ChangeAll();
		var changed = set.Snaps();
		object doc = Store(set, bson);
		set.ResetAll();
		// Every param is moved to one pass, so the Normal pass and the other pass must leave all
		// of them at default.
		foreach (var (p, _) in set.changes) p.restoreTime = time;
		Restore(set, bson, doc, Param.RestoreTime.Normal);
		Restore(set, bson, doc, time == Param.RestoreTime.Early ? Param.RestoreTime.Late : Param.RestoreTime.Early);
		Assert.Equal(defaults, set.Snaps());
		Restore(set, bson, doc, time);
		Assert.Equal(changed, set.Snaps());
	}

	[Theory, InlineData(false), InlineData(true)]
	public void ExcludedSetNeitherStoresNorRestores(bool bson)
	{
		using var scene = new TestScene();
		var set = AddSet(scene);
		// At default the set stores nothing, so the helper returns null even before exclusion.
		Assert.Null(Store(set, bson));
		var defaults = set.Snaps();
		set.ChangeAll();
		// This document is taken before exclusion, so the restores below have real values that
		// they must ignore.
		object doc = Store(set, bson);
		set.excludeFromStore = true;
		Assert.Null(Store(set, bson));
		set.ResetAll();
		foreach (var time in new[] { Param.RestoreTime.Early, Param.RestoreTime.Normal, Param.RestoreTime.Late })
			Restore(set, bson, doc, time);
		Assert.Equal(defaults, set.Snaps());
	}

	[Theory, InlineData(false), InlineData(true)]
	public void ContainerTreeComesBackFromTheRoot(bool bson)
	{
		using var scene = new TestScene();
		// Arm is a modifiable container, and Fixed is a plain container that holds the StoreSet.
		// The player's movement speed is also changed, so several entries carry state.
		var arm = Scene.Child(scene.player, "Arm").AddComponent<ModifiableControllablesSetContainer>();
		var fixedContainer = Scene.Child(scene.player, "Fixed").AddComponent<ControllablesSetContainer>();
		var set = Scene.Child(fixedContainer.gameObject, "Store").AddComponent<StoreSet>();
		set.ChangeAll();
		var changed = set.Snaps();
		scene.movement.speed.Value = 3f;
		arm.Enabled = false;

		// Each entry's uid and the uid of the container that a modifiable one sits in
		var entries = new Dictionary<string, string>();
		object tree;
		if (bson)
		{
			var ba = scene.rootContainer.StoreBSON(null, false, true);
			foreach (BsonDocument bd in ba) entries[bd["uid"].AsString] = bd.ContainsKey("container") ? bd["container"].AsString : null;
			// This entry's uid matches no container. The restore must log exactly one error for it
			// and still restore the rest.
			ba.Add(new BsonDocument { ["uid"] = "Nowhere" });
			tree = ba;
		}
		else
		{
			var ja = scene.rootContainer.StoreJSON(null, false, true);
			foreach (JSONClass jc in ja) entries[jc["uid"]] = jc["container"];
			var unknown = new JSONClass();
			unknown["uid"] = "Nowhere";
			ja.Add(unknown);
			tree = ja;
		}
		// Expected tree: Player sits in Scene, the modifiable Arm sits in Player, and the
		// Player/Fixed entry carries no container field.
		Assert.Equal(new Dictionary<string, string> { ["Player"] = "Scene", ["Arm"] = "Player", ["Player/Fixed"] = null }, entries);

		set.ResetAll();
		scene.movement.speed.Value = 1.5f;
		scene.movement.canJump.Value = false; // no entry: back to its default
		// Arm was stored disabled, so turning it on here shows that the restore brings its enabled
		// state back.
		arm.Enabled = true;
		var errors = new List<string>();
		// Only errors are collected. The handler is removed in finally, so it cannot outlive this
		// test.
		System.Action<LogType, string> log = (type, text) => { if (type == LogType.Error) errors.Add(text); };
		Debug.logged += log;
		try
		{
			if (bson) scene.rootContainer.RestoreBSON((BsonArray)tree);
			else scene.rootContainer.RestoreJSON((JSONArray)tree);
		}
		finally { Debug.logged -= log; }
		Assert.Equal(new[] { "Could not find container with id: Nowhere" }, errors);
		Assert.Equal(changed, set.Snaps());
		Assert.Equal(3f, scene.movement.speed.Value);
		Assert.True(scene.movement.canJump.Value);
		Assert.False(arm.Enabled);
		// The restored Arm keeps its uid.
		Assert.Equal("Arm", arm.Uid);
	}
}
