/*
 * Coordinates the mod's features across the MelonLoader lifecycle. At startup it builds the
 * settings, clutter cleaner, resolution scaler, an Android-only render tuner and the clutter
 * hooks, and subscribes to BoneLib level and avatar events. Each frame it polls the menu and,
 * while enabled and in a world, ticks the scaler, tuner and cleaner in that order. Hook callbacks
 * arrive through the internal methods, which act only when Tracking holds and send any exception
 * to a log-once reporter. Level transitions and the enable toggle clear, suspend or stop the
 * features.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VFX;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;

[assembly: MelonInfo(typeof(QuestGraphics.QuestGraphicsMod), "QuestGraphics", "1.0.0", null)]

namespace QuestGraphics;

public sealed class QuestGraphicsMod : MelonMod {
	private bool worldOpen = true;
	private QuestGraphicsSettings? settings;
	private SceneClutterCleaner? cleaner;
	private SafeResolutionScaler? scaler;
	private QuestRenderTuner? renderTuner;
	private ClutterHooks? hooks;
	private int mainThread;
	private float nextMenuPoll;
	private bool live;
	private bool clutterFaultLogged;
	private bool sweepAfterLoad;
	/// <summary>
	/// Calls from any thread other than the one that ran OnInitializeMelon are ignored, as are
	/// calls made while disabled or between levels.
	/// </summary>
	internal bool Tracking => live && worldOpen && Environment.CurrentManagedThreadId == mainThread;
	public override void OnInitializeMelon() {
		mainThread = Environment.CurrentManagedThreadId;
		settings = new QuestGraphicsSettings();
		cleaner = new SceneClutterCleaner(settings);
		scaler = new SafeResolutionScaler(LoggerInstance);
		if (Application.platform == RuntimePlatform.Android) renderTuner = new QuestRenderTuner(LoggerInstance);
		live = settings.Enabled;
		Hooking.OnLevelLoading += LevelLoading;
		Hooking.OnLevelLoaded += LevelLoaded;
		Hooking.OnLevelUnloaded += LevelUnloaded;
		Hooking.OnSwitchAvatarPostfix += AvatarChanged;
		try {
			hooks = new ClutterHooks(HarmonyInstance);
			hooks.Install(this);
			LoggerInstance.Msg("Installed Patch 6 decal, spent cartridge, fragment and Poolee callbacks.");
		} catch (Exception ex) {
			LoggerInstance.Warning("Clutter callbacks unavailable. " + ex.GetBaseException().Message);
		}
		// Logs the full name and module version id of each listed type's assembly.
		foreach (Type type in new[] {
			typeof(QuestGraphicsMod), typeof(MelonMod), typeof(Hooking),
			typeof(Poolee), typeof(XRDisplaySubsystem), typeof(Harmony)
		}) {
			Assembly assembly = type.Assembly;
			LoggerInstance.Msg($"{assembly.FullName} MVID={assembly.ManifestModule.ModuleVersionId:D}");
		}
	}

	public override void OnUpdate() {
		float now = Time.unscaledTime;
		if (now >= nextMenuPoll) {
			nextMenuPoll = now + 0.5f;
			// TryInstall returns at once after the menu page exists, so this call also retries
			// every 0.5 s until BoneMenu's root page is available.
			settings!.TryInstall(renderTuner is not null, EnabledChanged, SweepRequested);
			// Catches changes to Enabled that did not pass through the menu callback.
			if (live != settings.Enabled) EnabledChanged();
		}
		if (!live || !worldOpen) return;
		scaler!.Tick(now, Time.unscaledDeltaTime, settings!.Target, settings.Guard);
		// This runs after the scaler tick so the tuner sees this frame's UnderLoad.
		renderTuner?.Tick(now, settings!.ClampShadows, scaler.UnderLoad, settings.QuestMsaa);
		try { cleaner!.Tick(now); } catch (Exception ex) { ReportClutterFault(ex); }
	}

	private void EnabledChanged() {
		live = settings!.Enabled;
		if (!live) {
			StopFeatures();
			return;
		}
		scaler!.Resume();
	}

	private void SweepRequested() {
		if (!live) return;
		// With no world open, the sweep is deferred until the next LevelLoaded.
		if (worldOpen) cleaner!.RequestSweep(); else sweepAfterLoad = true;
	}
	/// <summary>
	/// Teardown starts when loading begins, and the worldOpen guard makes the later unload event a
	/// no-op.
	/// </summary>
	private void LevelLoading(LevelInfo level) => LevelUnloaded();
	private void LevelLoaded(LevelInfo level) {
		worldOpen = true;
		cleaner!.ForgetHead();
		scaler!.Suspend();
		if (sweepAfterLoad) cleaner.RequestSweep();
		sweepAfterLoad = false;
	}
	private void LevelUnloaded() {
		if (!worldOpen) return;
		worldOpen = false;
		sweepAfterLoad = false;
		cleaner!.Clear();
		scaler!.Suspend();
	}
	private void AvatarChanged(Il2CppSLZ.VRMK.Avatar? avatar) => cleaner!.ForgetHead();
	private void StopFeatures() {
		sweepAfterLoad = false;
		cleaner!.Clear();
		renderTuner?.Stop();
		scaler!.Stop();
	}
	public override void OnDeinitializeMelon() {
		live = false;
		Hooking.OnLevelLoading -= LevelLoading;
		Hooking.OnLevelLoaded -= LevelLoaded;
		Hooking.OnLevelUnloaded -= LevelUnloaded;
		Hooking.OnSwitchAvatarPostfix -= AvatarChanged;
		StopFeatures();
		// The finally block removes the menu page even if unpatching throws.
		try { hooks?.Dispose(); } finally { settings!.Dispose(); }
	}

	internal void DecalHit(DecalProjector? decal, Collider? collider) {
		if (!Tracking) return;
		try { cleaner!.ObserveDecal(decal, collider); } catch (Exception ex) { ReportClutterFault(ex); }
	}

	internal void CartridgeEjected(FirearmCartridge? cartridge, bool spent) {
		if (!Tracking) return;
		try { cleaner!.ObserveCartridge(cartridge, spent); } catch (Exception ex) { ReportClutterFault(ex); }
	}
	internal void FragmentSpawned(Il2CppSLZ.Marrow.SpawnFragment? fragment) {
		if (!Tracking) return;
		try { cleaner!.ObserveFragment(fragment); } catch (Exception ex) { ReportClutterFault(ex); }
	}

	internal void ForgetDecal(DecalProjector? decal) {
		if (!Tracking) return;
		try { cleaner!.ForgetSource(decal); } catch (Exception ex) { ReportClutterFault(ex); }
	}
	internal void ForgetPool(Il2CppSLZ.Marrow.Pool.Poolee? pool) {
		if (!Tracking) return;
		try { cleaner!.ForgetPool(pool); } catch (Exception ex) { ReportClutterFault(ex); }
	}
	internal void ReportClutterFault(Exception ex) {
		// Only the first fault in the session is logged, and exceptions from collected or
		// destroyed objects are never logged.
		if (clutterFaultLogged || NativeLife.Lost(ex)) return;
		clutterFaultLogged = true;
		LoggerInstance.Warning("A clutter callback failed. " + ex.GetBaseException().Message);
	}
}
