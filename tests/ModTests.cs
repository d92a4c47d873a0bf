/*
 * Run the mod end to end through a Host started by Play.Start, feeding it the same typed lines as
 * the console host. Each test then checks the page listing, the status line, the preferences file
 * or the text captured in Play.Log. The fixtures show the settings fed in by hand, such as the 20
 * ms and 11 ms frames that push the frame-time guard under load and back. They also show the order
 * of decal despawns and how long spent casings, decals and fragments stay active.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.VFX;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace QuestGraphics;

public sealed class ModTests {
	[Fact]
	public void LoaderStartsTheModWithItsCallbacks() {
		using Host host = Play.Start();
		Assert.Contains("Installed Patch 6 decal", Play.Log.ToString());
		Assert.Contains("0Harmony", Play.Log.ToString());
	}

	[Fact]
	public void MenuPageCyclesPresetsAndSavesEachChange() {
		using Host host = Play.Start();
		// One frame comes first, then "press Quest" opens the mod's page, and "press Graphics"
		// steps the preset once.
		host.Run("frames 1", "press Quest", "press Graphics");
		string menu = host.Run("menu");
		Assert.StartsWith("Quest Graphics\n", menu);
		Assert.Contains("Ultra Sharp (1.30x)\n  Target Resolution Scale: 1.3\n", menu);
		Assert.DoesNotContain("Quest Rendering", menu);
		host.Run("press Graphics", "press Graphics", "press Graphics");
		// Three more steps of the preset enum bring the listing to Crisp.
		Assert.Contains("· Crisp", host.Run("menu"));
		host.Run("press Target down");
		// Stepping the scale by hand switches the preset to Custom: 1.2 minus one step gives 1.15.
		Assert.Contains("· Custom\n  Target Resolution Scale: 1.15\n", host.Run("menu"));
		string saved = File.ReadAllText("UserData/MelonPreferences.cfg");
		// The change is already on disk without any save command, stored as preset 3 with the new
		// scale.
		Assert.Contains("GraphicsPreset = 3\nTargetResolutionScale = 1.15\n", saved);
	}

	[Fact]
	public void StoredPreferencesLoadClampedGuardOffHoldsTheTargetAndHandEditsArePickedUp() {
		using Host host = Play.Start(preferences: "GraphicsPreset = 7\nTargetResolutionScale = 1.23\nDynamic90HzGuard = False\n");
		host.Run("level A", "frames 300 20");
		Assert.Equal(1.25f, XRSettings.eyeTextureResolutionScale);
		// After this hand edit and a reload, the mod is off and the scale settles at 0.9.
		File.WriteAllText("UserData/MelonPreferences.cfg", "[QuestGraphics]\nEnabled = False\n");
		host.Run("reload", "frames 50");
		Assert.Equal(0.9f, XRSettings.eyeTextureResolutionScale);
	}

	[Fact]
	public void ModEnabledOffGivesTheGameItsValuesBackAndOnResumes() {
		using Host host = Play.Start(android: true);
		// The "press Quest" twice and "press Combat" sequence sets up the rendering options, and
		// one MSAA press picks 2. Under 20 ms frames the status then shows shadows clamped to 15
		// and scale 1.00.
		host.Run("frames 1", "press Quest", "press Quest", "press Combat", "press MSAA", "back", "level A", "decal 2", "frames 300 20");
		Assert.Contains("decals 2, casings 0, rounds 0, fragments 0, scale 1.00, shadows 15, msaa 2", host.Run("status"));
		host.Run("press Mod Enabled", "frames 2000");
		// With the mod off, the game's own 0.90 scale, 40 shadow distance and MSAA 8 return; the
		// decals stay.
		Assert.Contains("decals 2, casings 0, rounds 0, fragments 0, scale 0.90, shadows 40, msaa 8", host.Run("status"));
		host.Run("press Mod Enabled", "frames 1");
		// Turning the mod back on restores the 1.20 target and the chosen MSAA 2 within one frame.
		Assert.Contains("scale 1.20, shadows 40, msaa 2", host.Run("status"));
	}

	[Fact]
	public void UnloadingRemovesOnlyTheModsPatchesAndItsPage() {
		Host host = Play.Start();
		host.Run("frames 1", "press Quest");
		Harmony other = new("other");
		other.Patch(AccessTools.Method(typeof(DecalProjector), "OnDisable"), new HarmonyMethod(typeof(ModTests), nameof(Nothing)));
		host.Dispose();
		// After disposal only the patch owned by "other" remains on any method.
		Assert.Equal(new[] { "other" }, Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method)!.Owners).Distinct());
		other.UnpatchAll("other");
		Assert.Same(Page.Root, Menu.CurrentPage);
		Assert.Empty(Page.Root!.Elements);
		// Every event backing field of Hooking is null again, so the mod has unsubscribed from all
		// of its events.
		Assert.All(typeof(Hooking).GetFields(BindingFlags.NonPublic | BindingFlags.Static), field => Assert.Null(field.GetValue(null)));
	}
	private static void Nothing() { }

	[Fact]
	public void OnlyTheFirstClutterFaultThatIsNoLostObjectIsLogged() {
		using Host host = Play.Start();
		QuestGraphicsMod mod = (QuestGraphicsMod)host.Mod;
		mod.ReportClutterFault(new ObjectCollectedException("gone"));
		mod.ReportClutterFault(new InvalidOperationException("first"));
		mod.ReportClutterFault(new InvalidOperationException("second"));
		// The lost-object fault is not logged; "first" is, and "second" is not.
		Assert.Equal("A clutter callback failed. first", Regex.Match(Play.Log.ToString(), @"\[Warning\] (.*)").Groups[1].Value.TrimEnd());
		Assert.Single(Regex.Matches(Play.Log.ToString(), "Warning"));
	}

	[Fact]
	public void GuardStepsTheScaleDownToTheFloorAndBackToTheTarget() {
		using Host host = Play.Start();
		host.Run("level A", "frames 300 20", "frames 1000 11");
		// The scale first jumps from 0.90 to the 1.20 target. Under 20 ms frames it steps down by
		// 0.05 to a floor of 1.00, and under 11 ms frames it climbs back to 1.20.
		Assert.Equal(new[] { "0.90 -> 1.20", "1.20 -> 1.15", "1.15 -> 1.10", "1.10 -> 1.05", "1.05 -> 1.00", "1.00 -> 1.05", "1.05 -> 1.10", "1.10 -> 1.15", "1.15 -> 1.20" },
			Regex.Matches(Play.Log.ToString(), @"scale (\S+ -> \S+)").Select(match => match.Groups[1].Value));
	}

	[Fact]
	public void DecalsOverTheBudgetGoFarthestFromTheHeadFirstAndTheRestAfterTheirLifetime() {
		using Host host = Play.Start();
		host.Run("level A", "decal 70");
		// With the head at the origin, the six decals farthest away, at x = 65 to 70, go first,
		// leaving 64 active.
		Assert.Equal(Enumerable.Range(0, 70).Select(i => i < 64), host.Spawned["decals"].Select(decal => decal.activeSelf));
		// The cached head stays until an avatar switch; with no head the oldest goes.
		Player.Head = new GameObject().transform;
		Player.Head.position = new Vector3(1000f, 0f, 0f);
		host.Run("decal 1");
		// The cached head is still at the origin, so the new decal at x = 71 is the farthest one
		// and goes.
		Assert.False(host.Spawned["decals"][70].activeSelf);
		host.Run("avatar", "decal 1");
		// After the switch the cached head is at x = 1000, so decal 0 at x = 1 is now the
		// farthest.
		Assert.False(host.Spawned["decals"][0].activeSelf);
		Player.Head = null;
		host.Run("avatar", "frames 1", "decal 1");
		// Decal 0 is already inactive, so the oldest active decal is decal 1.
		Assert.False(host.Spawned["decals"][1].activeSelf);
		host.Run("frames 1700");
		// 1700 frames of 11 ms make 18.7 s, which outlasts every remaining decal.
		Assert.Contains("decals 0,", host.Run("status"));
		Assert.DoesNotContain("Warning", Play.Log.ToString());
	}

	[Fact]
	public void SpentCasingsGoAfterTheirLifetimeAndLiveRoundsStay() {
		using Host host = Play.Start();
		host.Run("level A", "shoot 3", "rack 2", "frames 1700");
		// The three spent casings expire, while both unspent rounds stay active.
		Assert.Contains("casings 0, rounds 2,", host.Run("status"));
	}

	[Fact]
	public void FragmentsGoAfterTheirLifetimeAndDestroyedOnesAreNotTouched() {
		using Host host = Play.Start();
		host.Run("level A", "debris 3");
		UnityEngine.Object.Destroy(host.Spawned["fragments"][1]);
		host.Run("frames 1700");
		// The destroyed fragment in the middle keeps its state; the two others are despawned.
		Assert.Equal(new[] { false, true, false }, host.Spawned["fragments"].Select(fragment => fragment.activeSelf));
	}

	[Fact]
	public void SweepTakesSeveralFramesAndOneAskedBetweenLevelsWaitsForTheLoad() {
		using Host host = Play.Start();
		host.Run("frames 1", "press Quest", "level A", "decal 20", "press Sweep", "frames 1");
		// One frame after the sweep, 12 of the 20 decals remain, so the sweep continues over later
		// frames.
		Assert.Contains("decals 12,", host.Run("status"));
		host.Run("frames 2", "decal 3", "unload", "press Sweep", "frames 2000");
		// The sweep asked for after the unload leaves the three decals in place while no level is
		// loaded.
		Assert.Contains("decals 3,", host.Run("status"));
		host.Run("level B", "decal 2", "frames 3");
		Assert.Contains("decals 5,", host.Run("status"));
	}

	[Fact]
	public void QuestRenderingClampsShadowsUnderLoadAndSetsMsaa() {
		using Host host = Play.Start(android: true);
		host.Run("frames 1", "press Quest", "press Quest", "press Combat", "level A", "frames 300 20");
		// Under 20 ms frames, shadows are clamped to 15 and MSAA is set to 8.
		Assert.Contains("shadows 15, msaa 8", host.Run("status"));
		host.Run("frames 1000 11", "press MSAA", "frames 1");
		// Once the load eases, shadows return to 40, and one MSAA press sets 2.
		Assert.Contains("shadows 40, msaa 2", host.Run("status"));
		host.Run("press MSAA", "press MSAA", "frames 1");
		// Two more presses bring MSAA back to 8.
		Assert.Contains("shadows 40, msaa 8", host.Run("status"));
	}
}
