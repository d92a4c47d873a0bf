/*
 * Installs Harmony hooks on game decal, gun-ejection, cartridge, fragment and pool methods, and
 * forwards each hit to the owning QuestGraphicsMod, which decides whether to act. Every target is
 * recorded before it is patched, so Dispose can undo a partial install. The static mod reference
 * is set only after all patches succeed, so the hooks do nothing until then. Spent-case detection
 * spans three hooks on one thread: a prefix on the gun's eject call opens a window, the
 * cartridge-launch postfix captures what is thrown inside it, and a finalizer closes the window
 * and reports the case.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VFX;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace QuestGraphics;

internal sealed class ClutterHooks : IDisposable {
	private readonly Harmony harmony;
	private readonly List<MethodBase> installed = new();
	private static QuestGraphicsMod? mod;
	/// <summary>
	/// These are thread-static because the eject window belongs to the call stack that opened it.
	/// BeginEjection and EndEjection save and restore them so a nested eject call does not
	/// overwrite an outer one.
	/// </summary>
	[ThreadStatic] private static bool ejectingSpent;
	[ThreadStatic] private static FirearmCartridge? thrownCartridge;

	internal ClutterHooks(Harmony harmony) {
		this.harmony = harmony;
	}

	internal void Install(QuestGraphicsMod owner) {
		try {
			Patch(typeof(DecalProjector), "SetColliderColorAndCreate", new[] { typeof(Collider), typeof(Color) }, postfix: "DecalHit");
			Patch(typeof(DecalProjector), "SetVariablesAndCreate", new[] { typeof(Il2CppSLZ.Data.SurfaceData.MaterialLevel), typeof(Collider), typeof(Color) },
				postfix: "MaterialDecalHit");
			Patch(typeof(DecalProjector), "OnDisable", Type.EmptyTypes, "DecalDisabled");
			// The finalizer runs even when EjectCartridge throws, so the thread-static window is
			// always closed.
			Patch(typeof(Gun), "EjectCartridge", Type.EmptyTypes, "BeginEjection", finalizer: "EndEjection");
			Patch(typeof(FirearmCartridge), "ForceInDirection",
				new[] { typeof(Vector3), typeof(Vector3), typeof(Rigidbody) }, postfix: "LaunchedCartridge");
			Patch(typeof(SpawnFragment), "UpdateFragmentPhysics",
				new[] { typeof(Il2CppSystem.Nullable<Vector3>), typeof(Il2CppSystem.Nullable<Vector3>), typeof(Il2CppSystem.Nullable<float>),
					typeof(Il2CppSystem.Nullable<Vector3>), typeof(Il2CppSystem.Nullable<float>) }, postfix: "SpawnedFragment");
			foreach (string n in new[] { "OnSpawn", "OnRecycleEvent", "OnDespawnEvent", "OnDestroy" })
				Patch(typeof(Il2CppSLZ.Marrow.Pool.Poolee), n, Type.EmptyTypes, "PoolChanged");
			mod = owner;
		} catch {
			Dispose();
			throw;
		}
	}

	private void Patch(Type type, string name, Type[] arguments,
		string? prefix = null, string? postfix = null, string? finalizer = null) {
		MethodInfo original = AccessTools.DeclaredMethod(type, name, arguments)
			?? throw new MissingMethodException(type.FullName, name);
		// The method is recorded before patching, so if harmony.Patch throws, Dispose still
		// unpatches it.
		installed.Add(original);
		harmony.Patch(original, GetHook(prefix), GetHook(postfix), finalizer: GetHook(finalizer));
	}
	private static HarmonyMethod? GetHook(string? name) => name is null ? null : new HarmonyMethod(typeof(ClutterHooks), name);

	public void Dispose() {
		mod = null;
		// Passing harmony.Id removes only the patches this Harmony instance owns, leaving other
		// patches on the same methods in place.
		foreach (MethodBase method in installed) harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
		installed.Clear();
	}

	private static void DecalHit(DecalProjector __instance, Collider __0) => mod?.DecalHit(__instance, __0);
	/// <summary>
	/// __1 is the second original argument, because the collider follows the material level here.
	/// DecalHit's __0 takes the first.
	/// </summary>
	private static void MaterialDecalHit(DecalProjector __instance, Collider __1) => mod?.DecalHit(__instance, __1);
	private static void DecalDisabled(DecalProjector __instance) => mod?.ForgetDecal(__instance);
	private static void PoolChanged(Il2CppSLZ.Marrow.Pool.Poolee __instance) => mod?.ForgetPool(__instance);
	private static void SpawnedFragment(SpawnFragment __instance) => mod?.FragmentSpawned(__instance);

	private static void BeginEjection(Gun __instance, out EjectionState __state) {
		bool previousSpent = ejectingSpent;
		FirearmCartridge? previousThrown = thrownCartridge;
		ejectingSpent = false;
		thrownCartridge = null;
		FirearmCartridge? caseArt = null;
		try {
			// A spent case is expected only when the gun reports ReadyToEject. The chambered case
			// art is kept as a fallback for when no launch is observed.
			ejectingSpent = (mod?.Tracking ?? false) && NativeLife.Alive(__instance)
				&& __instance.cartridgeState == Gun.CartridgeStates.ReadyToEject;
			if (ejectingSpent) caseArt = __instance._chamberedCartridgeCaseArt;
		} catch (Exception exception) {
			mod?.ReportClutterFault(exception);
		}
		__state = new EjectionState(previousSpent, previousThrown, caseArt);
	}

	private static void LaunchedCartridge(FirearmCartridge __instance) {
		if (mod?.Tracking != true) return;
		// Inside an eject window the launch is only remembered, and EndEjection reports it after
		// its checks. Outside a window, the cartridge is reported at once as not spent.
		if (ejectingSpent) thrownCartridge = __instance;
		else mod.CartridgeEjected(__instance, false);
	}

	private static void EndEjection(Gun __instance, EjectionState __state, Exception? __exception) {
		FirearmCartridge? cartridge = thrownCartridge ?? __state.CaseArt;
		bool spent = ejectingSpent;
		ejectingSpent = __state.PreviousSpent;
		thrownCartridge = __state.PreviousThrown;
		// This returns only after the outer state is restored, and makes no report when ejection
		// threw or no spent case was expected.
		if (__exception is not null || !spent || mod?.Tracking != true) return;
		try {
			// A cartridge still parented under the gun's transform did not come free, so it is not
			// reported.
			if (NativeLife.Alive(cartridge) && NativeLife.Alive(__instance)
				&& !cartridge.transform.IsChildOf(__instance.transform)) {
				mod.CartridgeEjected(cartridge, true);
			}
		} catch (Exception exception) {
			mod.ReportClutterFault(exception);
		}
	}

	private readonly record struct EjectionState(bool PreviousSpent, FirearmCartridge? PreviousThrown, FirearmCartridge? CaseArt);
}
