/*
 * Tests that preferences registered with PreferencesSystem are kept in a storage file under the
 * data folder across separate starts. Start builds one scene on a folder, registers a float and a
 * string preference, runs the test body and deregisters both in a finally block. InFolder gives
 * each test its own temporary folder and deletes it afterwards. Running several starts in a row on
 * the same folder shows what was written and read back.
 */
using System.Collections.Generic;
using System.IO;
using CalvoMex;
using UnityEngine;
using Xunit;

/// <summary>
/// Preferences kept in Prefs.db across starts. Each start is a new scene on the same folder whose
/// preferences are registered anew after it has woken, as a user's code does; at its end they are
/// deregistered, since the registry is static and outlives a scene here (a real restart empties it).
/// </summary>
public class PreferencesTests
{
	/// <summary>
	/// Registration runs after the Scene constructor, so these preferences join a set that has
	/// already woken.
	/// </summary>
	static void Start(string folder, System.Action<ParamFloat, ParamString> run, bool persistent = true)
	{
		using (new Scene(Path.Combine(folder, "Assets")))
		{
			var volume = new ParamFloat("volume", "volume", "Volume", 0.5f);
			var name = new ParamString("name", "name", "Name", "Player");
			// The persistent flag decides whether changes to the value are written to storage.
			PreferencesSystem.RegisterPreference("Audio", volume, persistent);
			PreferencesSystem.RegisterPreference("Player", name, persistent);
			try { run(volume, name); }
			finally
			{
				PreferencesSystem.DeregisterPreference(volume);
				PreferencesSystem.DeregisterPreference(name);
			}
		}
	}

	static void InFolder(System.Action<string> run)
	{
		// A fresh temporary folder keeps stored preferences from leaking between tests.
		string folder = Directory.CreateTempSubdirectory("calvomex-prefs").FullName;
		try { run(folder); }
		finally { Directory.Delete(folder, true); }
	}

	[Fact]
	public void RegisteredBeforeWakeJoinsThePreferencesSetUnderSystemRoot() => InFolder(folder =>
	{
		// dataPath is set before registering, since the preference here is registered before any
		// scene exists.
		Application.dataPath = Path.Combine(folder, "Assets");
		var volume = new ParamFloat("volume", "volume", "Volume", 0.5f);
		PreferencesSystem.RegisterPreference("Audio", volume);
		try
		{
			using var scene = new Scene(Application.dataPath);
			Assert.Same(scene.systemRoot, scene.preferences.Container);
			Assert.Same(scene.preferences, volume.Set);
			Assert.Same(volume, ControllablesSetContainer.FindControllableAtPath("System/Preferences/Audio/volume"));
			Assert.Same(volume, PreferencesSystem.GetPreferenceByPathAndId("Audio", "volume"));
			Assert.Null(PreferencesSystem.GetPreferenceByPathAndId("Video", "volume"));
		}
		finally { PreferencesSystem.DeregisterPreference(volume); }
	});

	[Fact]
	public void ChangesAndResetsComeBackAfterARestart() => InFolder(folder =>
	{
		// The first start writes both changes.
		Start(folder, (volume, name) => { volume.Value = 0.8f; name.Value = "Ann"; });
		Start(folder, (volume, name) =>
		{
			Assert.Equal((0.8f, "Ann"), (volume.Value, name.Value));
			// The reset to the default is written too, so the third start reads 0.5 while name
			// keeps "Ann".
			volume.SetValueToDefault();
		});
		Start(folder, (volume, name) => Assert.Equal((0.5f, "Ann"), (volume.Value, name.Value)));
	});

	[Fact]
	public void NonPersistentAndDeregisteredPreferencesAreNotWritten() => InFolder(folder =>
	{
		// Non-persistent preferences are not written, so the next start sees the defaults.
		Start(folder, (volume, name) => { volume.Value = 0.8f; name.Value = "Ann"; }, false);
		Start(folder, (volume, name) =>
		{
			Assert.Equal((0.5f, "Player"), (volume.Value, name.Value));
			volume.Value = 0.8f;
			// 0.8 is written while volume is still registered; once it is deregistered, the 0.3
			// that follows is not, so the third start reads 0.8.
			PreferencesSystem.DeregisterPreference(volume);
			volume.Value = 0.3f;
		});
		Start(folder, (volume, name) => Assert.Equal(0.8f, volume.Value));
	});

	[Fact]
	public void SecondParamUnderTheSameKeyIsRefused() => InFolder(folder =>
	{
		var errors = new List<string>();
		System.Action<LogType, string> log = (type, text) => { if (type == LogType.Error) errors.Add(text); };
		Start(folder, (volume, name) =>
		{
			var other = new ParamFloat("volume", "volume", "Volume", 0.1f);
			// The handler is attached only around the duplicate registration, so only that call's
			// errors are counted.
			Debug.logged += log;
			PreferencesSystem.RegisterPreference("Audio", other);
			Debug.logged -= log;
			Assert.Single(errors);
			Assert.Same(volume, PreferencesSystem.GetPreferenceByPathAndId("Audio", "volume"));
			Assert.False(other.IsPreference);
			Assert.Null(other.Set);
			Assert.Equal(0.5f, volume.Value);
			// The refused param is not a preference, so this value is not written and the next
			// start still reads 0.5.
			other.Value = 0.9f;
		});
		Start(folder, (volume, name) => Assert.Equal(0.5f, volume.Value));
	});
}
