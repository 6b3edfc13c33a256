using System.Collections.Generic;
using System.IO;
using CalvoMex;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>A set as a user of the framework writes one: a few params and an action.</summary>
public class MovementSet : ControllablesSet
{
	public ParamFloat speed;
	public ParamBool canJump;
	public Action reset;

	protected override List<Controllable> InitControllables()
	{
		speed = new ParamFloat(this, "speed", "speed", "Speed", 1f);
		canJump = new ParamBool(this, "canJump", "canJump", "Can Jump", true);
		reset = new Action(this, "reset", "reset", "Reset");
		reset.OnTriggered.AddListener(action => speed.SetValueToDefault());
		return new List<Controllable> { speed, canJump, reset };
	}
}

/// <summary>
/// The scene of a game that uses CalvoMex, loaded as Unity loads one: every component is in place
/// before the objects are activated and woken.
/// </summary>
public class Scene : System.IDisposable
{
	public readonly GameObject root, player, movementObject, system, undo;
	public readonly RootControllablesSetContainer rootContainer;
	public readonly ModifiableControllablesSetContainer playerContainer;
	public readonly MovementSet movement;
	public readonly SystemRootControllablesSetContainer systemRoot;
	public readonly PreferencesSystem preferences;
	public readonly UndoManager undoManager;

	/// <summary>Prefs.db is kept in the parent folder of dataPath.</summary>
	public Scene(string dataPath)
	{
		Application.dataPath = dataPath;
		Time.unscaledDeltaTime = 1f / 60f;
		root = new GameObject("Scene");
		root.SetActive(false);
		rootContainer = root.AddComponent<RootControllablesSetContainer>();
		player = Child(root, "Player");
		playerContainer = player.AddComponent<ModifiableControllablesSetContainer>();
		movementObject = Child(player, "Movement");
		movement = movementObject.AddComponent<MovementSet>();
		system = new GameObject("System");
		system.SetActive(false);
		systemRoot = system.AddComponent<SystemRootControllablesSetContainer>();
		preferences = Child(system, "Preferences").AddComponent<PreferencesSystem>();
		undo = new GameObject("Undo");
		undo.SetActive(false);
		undoManager = undo.AddComponent<UndoManager>();
		undoManager.undoActionReference = new InputActionReference();
		undoManager.redoActionReference = new InputActionReference();
		root.SetActive(true);
		system.SetActive(true);
		undo.SetActive(true);
	}

	public static GameObject Child(GameObject parent, string name)
	{
		var child = new GameObject(name);
		child.transform.SetParent(parent.transform);
		return child;
	}

	public void AdvanceFrames(int count)
	{
		for (int i = 0; i < count; i++)
		{
			Time.unscaledTime += Time.unscaledDeltaTime;
			Object.AdvanceFrame();
		}
	}

	/// <summary>Destroys the scene at the end of a frame, which also closes Prefs.db.</summary>
	public virtual void Dispose()
	{
		Object.Destroy(root);
		Object.Destroy(system);
		Object.Destroy(undo);
		AdvanceFrames(1);
	}

	/// <summary>Loads the scene, changes a param as a user would, and undoes the change.</summary>
	public static void Run()
	{
		string folder = Directory.CreateTempSubdirectory("calvomex").FullName;
		using (var scene = new Scene(Path.Combine(folder, "Assets")))
		{
			scene.AdvanceFrames(3);
			var speed = (ParamFloat)ControllablesSetContainer.FindControllableAtPath("Scene/Player/Movement/speed");
			System.Console.WriteLine($"Loaded {scene.movement.FullPath}, speed {speed.Value}");
			speed.ValueInteractive = 2.5f;
			scene.AdvanceFrames(1);
			System.Console.WriteLine($"Changed speed to {speed.Value}, undo steps {scene.undoManager.UndoStateChangesCount}");
			scene.undoManager.undoActionReference.action.Perform(); // the user presses the undo key
			System.Console.WriteLine($"Undone: speed {speed.Value}, undo steps {scene.undoManager.UndoStateChangesCount}");
		}
		Directory.Delete(folder, true);
	}
}
