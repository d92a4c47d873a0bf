using System;
using MelonLoader;
using UnityEngine;

namespace QuestGraphics;

/// <summary>
/// Clamps the shadow distance under load and sets the MSAA level on the headset, reading the game's
/// own values before the first write and giving them back.
/// </summary>
internal sealed class QuestRenderTuner {
	private const float CombatShadowDistance = 15f;
	private readonly MelonLogger.Instance log;
	private float? gameShadowDistance;
	private int? gameMsaa;

	internal QuestRenderTuner(MelonLogger.Instance log) {
		this.log = log;
	}

	internal void Tick(float now, bool clampShadows, bool underLoad, int msaa) =>
		Set(clampShadows && underLoad ? CombatShadowDistance : null, msaa > 0 ? msaa : null);
	internal void Stop() => Set(null, null);

	private void Set(float? shadowDistance, int? msaa) {
		gameShadowDistance = Apply("Shadow distance", gameShadowDistance, shadowDistance,
			QualitySettings.shadowDistance, value => QualitySettings.shadowDistance = value);
		gameMsaa = Apply("MSAA", gameMsaa, msaa, QualitySettings.antiAliasing, value => QualitySettings.antiAliasing = value);
	}

	/// <summary>
	/// Writes wanted, or with null gives back the saved game value. Returns the game value to keep.
	/// </summary>
	private T? Apply<T>(string name, T? saved, T? wanted, T current, Action<T> write) where T : struct {
		T? value = wanted ?? saved;
		if (value is T set && !set.Equals(current)) {
			write(set);
			log.Msg($"{name} {current} -> {set}.");
		}
		return wanted is null ? null : saved ?? current;
	}
}
