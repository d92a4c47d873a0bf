// The host's part: loads the mod the way the loader does, runs frames, and turns typed lines into
// the game's events and the player's menu presses.
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VFX;
using Il2CppSLZ.VRMK;
using MelonLoader;
using QuestGraphics;
using UnityEngine;
using UnityEngine.XR;

using Host host = new(args.Contains("--android"));
while (Console.ReadLine() is string line && line.Trim() != "quit") Console.Write(host.Run(line));

/// <summary>
/// Turns one typed line at a time into frames, game events and menu presses for the mod loaded in
/// the constructor, and keeps every object it spawns so that status can count the active ones.
/// </summary>
internal sealed class Host : IDisposable {
	internal readonly MelonMod Mod;
	internal readonly Gun Gun = new GameObject().AddComponent<Gun>();
	/// <summary>
	/// Spawn indexes this by kind, so only these four kinds can be spawned; any other key throws.
	/// </summary>
	internal readonly Dictionary<string, List<GameObject>> Spawned = new() {
		["decals"] = new(), ["casings"] = new(), ["rounds"] = new(), ["fragments"] = new()
	};

	/// <summary>
	/// The platform, refresh rate and head are set before Load because Load runs the mod's
	/// OnInitializeMelon. Page.Root is assigned only afterwards, so it is still null while the mod
	/// initializes.
	/// </summary>
	internal Host(bool android) {
		Application.platform = android ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer;
		XRDevice.refreshRate = 90f;
		Player.Head = new GameObject().transform;
		Mod = MelonMod.Load(typeof(QuestGraphicsMod).Assembly);
		Page.Root = new Page("BoneMenu");
		Menu.OpenPage(Page.Root);
	}

	internal string Run(string line) {
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// The second word is the repeat count when it parses as an integer, otherwise 1, so
		// "frames abc" runs a single frame.
		int count = words.Length > 1 && int.TryParse(words[1], out int n) ? n : 1;
		switch (words.FirstOrDefault()) {
			case "frames":
				// The third word is the frame time in milliseconds, 11 by default. For example,
				// "frames 300 20" runs 300 updates of 0.02 s, and the clock advances 6 s in all.
				float delta = (words.Length > 2 ? float.Parse(words[2]) : 11f) / 1000f;
				for (int i = 0; i < count; i++) {
					Time.unscaledDeltaTime = delta;
					Time.unscaledTime += delta;
					Mod.OnUpdate();
				}
				break;
			case "level": Hooking.LoadLevel(new LevelInfo(words.ElementAtOrDefault(1) ?? "")); break;
			case "unload": Hooking.UnloadLevel(); break;
			case "avatar": Hooking.SwitchAvatar(new GameObject().AddComponent<Avatar>()); break;
			case "decal":
				for (int i = 0; i < count; i++) {
					GameObject decal = Spawn("decals");
					// Spawn has already added the decal, so the nth decal overall sits at x = n,
					// and later decals lie farther from the origin.
					decal.transform.position = new Vector3(Spawned["decals"].Count, 0f, 0f);
					DecalProjector projector = decal.AddComponent<DecalProjector>();
					Collider wall = new GameObject().AddComponent<Collider>();
					// Even and odd decals alternate between the two create methods, so "decal 2"
					// calls each of them once.
					if (i % 2 == 0) projector.SetColliderColorAndCreate(wall, Color.white);
					else projector.SetVariablesAndCreate(default, wall, Color.white);
				}
				break;
			case "shoot": Eject("casings", Gun.CartridgeStates.ReadyToEject, count); break;
			case "rack": Eject("rounds", Gun.CartridgeStates.Unspent, count); break;
			case "debris":
				for (int i = 0; i < count; i++)
					Spawn("fragments", false).AddComponent<SpawnFragment>().UpdateFragmentPhysics(null, null, null, null, null);
				break;
			case "menu":
				return $"{Menu.CurrentPage?.Name}\n" + string.Concat(Menu.CurrentPage?.Elements.Select(element => $"  {element}\n") ?? Array.Empty<string>());
			case "press":
				// A trailing "down" steps the element down and is not part of the name, so "press
				// Target down" looks for "Target".
				bool down = words[^1] == "down";
				string name = string.Join(' ', words.Skip(1).SkipLast(down ? 1 : 0));
				// The first element whose name starts with the words wins, case-insensitively, so
				// "press Quest" matches "Quest Graphics".
				Element? pressed = Menu.CurrentPage?.Elements.FirstOrDefault(element => element.ElementName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
				if (pressed is null) return $"No element {name} on this page.\n";
				pressed.Press(down);
				break;
			case "back": Menu.OpenPage(Menu.CurrentPage?.Parent); break;
			case "reload": MelonPreferences.Load(); break;
			case "status":
				// Only objects that are non-null and still active are counted, so despawned
				// objects drop out of the totals.
				return string.Join(", ", Spawned.Select(kind => $"{kind.Key} {kind.Value.Count(o => o != null && o.activeSelf)}"))
					+ $", scale {XRSettings.eyeTextureResolutionScale:0.00}, shadows {QualitySettings.shadowDistance}, msaa {QualitySettings.antiAliasing}\n";
			// A blank line splits into no words and does nothing.
			case null: break;
			default: return $"Unknown command {words[0]}.\n";
		}
		return "";
	}

	private GameObject Spawn(string kind, bool pooled = true) {
		GameObject spawned = new();
		// Fragments are spawned without a Poolee, so they are the only kind outside the pool.
		if (pooled) spawned.AddComponent<Poolee>();
		Spawned[kind].Add(spawned);
		return spawned;
	}

	/// <summary>
	/// Chambers a cartridge in the gun and ejects it.
	/// </summary>
	private void Eject(string kind, Gun.CartridgeStates state, int count) {
		for (int i = 0; i < count; i++) {
			FirearmCartridge cartridge = Spawn(kind).AddComponent<FirearmCartridge>();
			// The cartridge starts as a child of the gun until the ejection launches it.
			cartridge.transform.parent = Gun.transform;
			// Each pass chambers a fresh cartridge, so the gun ejects exactly one object per
			// count.
			Gun._chamberedCartridgeCaseArt = cartridge;
			Gun.cartridgeState = state;
			Gun.EjectCartridge();
		}
	}

	/// <summary>
	/// Disposing runs the mod's deinitialization only; the spawned objects stay.
	/// </summary>
	public void Dispose() => Mod.OnDeinitializeMelon();
}
