/*
 * Check the mod's rules one at a time. The frame-time guard is fed synthetic frame times and asked
 * for a scale at chosen clock readings. The settings are read from preference text written by
 * Play.Folder. The lost-object test runs over hand-built exceptions. The ejection test wraps
 * FirearmCartridge.ForceInDirection in a prefix and a postfix; these read the two static fields,
 * so they can nest a launch, throw, or keep the case in the gun.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Xunit;

namespace QuestGraphics;

public sealed class RuleTests {
	private static bool keepInGun;
	private static Action? duringLaunch;

	[Fact]
	public void FrameTimeGuardWindowBandsStepsFloorAndCeiling() {
		FrameTimeGuard guard = new();
		// 100 samples are not enough to warm the guard.
		Feed(guard, 100, 0.01f);
		Assert.False(guard.Warm);
		Feed(guard, 200, 0.012f);
		// After 200 frames of 12 ms the smoothed frame time reads 12 ms.
		Assert.Equal(12f, guard.SmoothedFrameMs, 3);
		// Over budget, the guard steps 1.2 down by 0.05 to 1.15, and at 10.4 s it makes no further
		// step.
		Assert.Equal(1.15f, Step(guard, 10f, 1.2f), 3);
		Assert.Equal(1.15f, Step(guard, 10.4f, 1.15f), 3);
		// At 10.5 s, 1.02 would step below 1, so the result is held at the floor of 1.
		Assert.Equal(1f, Step(guard, 10.5f, 1.02f), 3);
		// With a target of 0.9, the floor is 0.9.
		Assert.Equal(0.9f, Step(guard, 11f, 0.92f, 0.9f), 3);
		Assert.Equal(0.9f, Step(guard, 11.5f, 0.9f), 3);
		Feed(guard, 200, 0.01145f);
		// At 11.45 ms the guard holds 1 and reports that it is under load.
		Assert.Equal(1f, Step(guard, 20f, 1f), 3);
		Assert.True(guard.UnderLoad);
		Feed(guard, 200, 0.011f);
		Assert.Equal(1f, Step(guard, 30f, 1f), 3);
		Assert.Equal(1f, Step(guard, 32.9f, 1f), 3);
		// At 11 ms the scale holds until 33 s, three seconds after 30, and then rises by 0.05.
		Assert.Equal(1.05f, Step(guard, 33f, 1f), 3);
		Assert.False(guard.UnderLoad);
		Assert.Equal(1.05f, Step(guard, 33.8f, 1.05f), 3);
		// A step up from 1.18 is capped at the 1.2 target.
		Assert.Equal(1.2f, Step(guard, 33.9f, 1.18f), 3);
		// A single 0.6 s sample resets the smoothed time to 0.
		guard.Sample(0.6f);
		Assert.Equal(0f, guard.SmoothedFrameMs);
	}
	/// <summary>
	/// Every step is evaluated at 90 Hz with the guard enabled.
	/// </summary>
	private static float Step(FrameTimeGuard guard, float now, float current, float target = 1.2f) => guard.Evaluate(now, 90f, current, target, true);
	private static void Feed(FrameTimeGuard guard, int frames, float delta) {
		for (int i = 0; i < frames; i++) guard.Sample(delta);
	}

	[Fact]
	public void SettingsClampStoredValuesAndRoundTheScale() {
		// Out-of-range values are clamped: preset 7, a scale of 1.23 that rounds to 1.25, and
		// limits of 160 decals, 60 s and MSAA 0.
		Assert.Equal((1.25f, 160, 60f, 0), Read("GraphicsPreset = 7\nTargetResolutionScale = 1.23\nMaxActiveDecals = 500\nDecalLifetimeSeconds = 99\nQuestMsaa = 3\n"));
		// Below range or NaN, the values fall back to 1.2, 16 decals, 18 s and MSAA 4.
		Assert.Equal((1.2f, 16, 18f, 4), Read("GraphicsPreset = -1\nMaxActiveDecals = 1\nDecalLifetimeSeconds = NaN\nQuestMsaa = 4\n"));
		Assert.Equal(1.4f, Read("GraphicsPreset = 3\nTargetResolutionScale = 9\n").Item1);
		Assert.Equal(1.2f, Read("GraphicsPreset = 3\nTargetResolutionScale = NaN\n").Item1);
	}
	private static (float, int, float, int) Read(string preferences) {
		Play.Folder(preferences);
		QuestGraphicsSettings settings = new();
		return (settings.Target, settings.DecalBudget, settings.Lifetime, settings.QuestMsaa);
	}

	[Fact]
	public void LostMeansACollectedObjectOrAWrappedMissingReference() {
		Assert.True(NativeLife.Lost(new ObjectCollectedException("gone")));
		Assert.True(NativeLife.Lost(new TargetInvocationException(new Il2CppException("UnityEngine.MissingReferenceException: gone"))));
		Assert.False(NativeLife.Lost(new Il2CppException("System.NullReferenceException")));
		Assert.False(NativeLife.Lost(new InvalidOperationException("MissingReferenceException")));
	}

	[Fact]
	public void EjectionReportsOnlyCleanSpentCasesOutOfTheGun() {
		using Host host = Play.Start();
		Harmony tests = new("tests");
		// The postfix runs at the lowest priority, after any other postfix on the launch.
		tests.Patch(AccessTools.Method(typeof(FirearmCartridge), "ForceInDirection"), new HarmonyMethod(typeof(RuleTests), nameof(Launching)),
			new HarmonyMethod(AccessTools.Method(typeof(RuleTests), nameof(Launched)), Priority.Last));
		try {
			// A launch outside an ejection is a live round at once, and its tracking ends.
			host.Run("level A", "shoot 1");
			// Launching a case directly outside an ejection makes casing 0 a live round that stays
			// active.
			host.Spawned["casings"][0].GetComponent<FirearmCartridge>()!.ForceInDirection(default, default, null);
			// A rack nested inside the launch must not make casing 1 count as a live round; it
			// still expires.
			duringLaunch = () => host.Run("rack 1");
			host.Run("shoot 1");
			duringLaunch = () => throw new InvalidOperationException();
			Assert.Throws<InvalidOperationException>(() => host.Run("shoot 1"));
			keepInGun = true;
			host.Run("shoot 1", "frames 1700");
		} finally {
			tests.UnpatchAll("tests");
			keepInGun = false;
		}
		// Casing 1 alone expires: casing 0 became live, casing 2's launch threw, and casing 3
		// never left the gun.
		Assert.Equal(new[] { true, false, true, true }, host.Spawned["casings"].Select(casing => casing.activeSelf));
		Assert.True(host.Spawned["rounds"][0].activeSelf);
	}
	/// <summary>
	/// Returning false skips the original launch, so the case stays parented to the gun.
	/// </summary>
	private static bool Launching() => !keepInGun;
	private static void Launched() {
		Action? action = duringLaunch;
		// The field is cleared before the call, so a launch nested inside it does not run the
		// action again.
		duringLaunch = null;
		action?.Invoke();
	}
}
