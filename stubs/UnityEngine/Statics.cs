// A stand-in for the Unity engine, written from this project's calls: Debug, Application and Time.
// The host (the example or a test) sets Application and Time as Unity would.
using System;
using System.IO;

namespace UnityEngine
{
	public enum LogType
	{
		Error,
		Warning,
		Log,
	}

	/// <summary>Writes messages to the console and raises <see cref="logged"/>, so tests can capture them.</summary>
	public static class Debug
	{
		/// <summary>Raised after each message is written, with its type and text.</summary>
		public static event Action<LogType, string> logged;

		public static void Log(object message) => Write(LogType.Log, message);
		public static void LogWarning(object message) => Write(LogType.Warning, message);
		public static void LogError(object message) => Write(LogType.Error, message);

		static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			if (type == LogType.Log)
			{
				Console.Out.WriteLine(text);
			}
			else
			{
				Console.Error.WriteLine(type + ": " + text);
			}
			logged?.Invoke(type, text);
		}
	}

	public static class Application
	{
		/// <summary>True unless the host says otherwise: the code runs as in play mode.</summary>
		public static bool isPlaying { get; set; } = true;

		/// <summary>The Assets folder; files such as Prefs.db go into its parent. Defaults to ./Assets.</summary>
		public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
	}

	/// <summary>Frame time, advanced by the host.</summary>
	public static class Time
	{
		/// <summary>Seconds of the last frame, unaffected by any time scale.</summary>
		public static float unscaledDeltaTime { get; set; }

		/// <summary>Seconds since the start, unaffected by any time scale.</summary>
		public static float unscaledTime { get; set; }
	}
}
