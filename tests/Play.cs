using System;
using System.IO;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestGraphics;

/// <summary>
/// Starts the example's host in a fresh folder, with the game's own values set, and records the log.
/// </summary>
internal static class Play {
	internal static StringWriter Log = new();
	internal static Host Start(bool android = false, string preferences = "") {
		Folder(preferences);
		Console.SetOut(Log = new StringWriter());
		XRSettings.eyeTextureResolutionScale = 0.9f;
		QualitySettings.shadowDistance = 40f;
		QualitySettings.antiAliasing = 8;
		return new Host(android);
	}
	internal static void Folder(string preferences) {
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
		Directory.CreateDirectory("UserData");
		File.WriteAllText("UserData/MelonPreferences.cfg", "[QuestGraphics]\n" + preferences);
	}
	internal static void Run(this Host host, params string[] lines) {
		foreach (string line in lines) host.Run(line);
	}
}
