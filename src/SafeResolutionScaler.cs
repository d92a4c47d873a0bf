using System;
using MelonLoader;
using UnityEngine.XR;

namespace QuestGraphics;

/// <summary>
/// Holds the eye texture scale at the target, stepped through FrameTimeGuard while the guard is on,
/// and gives the game its own scale back on Stop.
/// </summary>
internal sealed class SafeResolutionScaler {
	private readonly MelonLogger.Instance log;
	private readonly FrameTimeGuard guard = new();
	private float? gameScale;
	private float current = float.NaN;

	internal SafeResolutionScaler(MelonLogger.Instance log) {
		this.log = log;
	}

	internal bool UnderLoad => guard.UnderLoad;

	internal void Tick(float now, float delta, float target, bool dynamic) {
		guard.Sample(delta);
		float refreshHz = XRDevice.refreshRate > 0f ? XRDevice.refreshRate : 90f;
		// NaN starts from the target. A lowered target takes effect at once.
		float scale = guard.Evaluate(now, refreshHz, float.IsNaN(current) ? target : Math.Min(current, target), target, dynamic);
		// Kept on the settings' 0.05 grid, so repeated steps do not drift.
		Apply(QuestGraphicsSettings.ClampScale(dynamic ? scale : target));
	}

	/// <summary>
	/// A level change restarts the frame window, so loading hitches are not taken for load. The
	/// scale stays.
	/// </summary>
	internal void Suspend() => guard.Reset();
	internal void Resume() => current = float.NaN;

	internal void Stop() {
		if (gameScale is float scale) Apply(scale);
		gameScale = null;
		Suspend();
		Resume();
	}

	private void Apply(float scale) {
		current = scale;
		float old = XRSettings.eyeTextureResolutionScale;
		if (old == scale) return;
		// The game's own scale is read before the first write.
		gameScale ??= old;
		XRSettings.eyeTextureResolutionScale = scale;
		log.Msg($"Resolution scale {old:0.00} -> {scale:0.00} at {guard.SmoothedFrameMs:0.0} ms a frame.");
	}
}
