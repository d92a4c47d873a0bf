/*
 * Keeps a rolling window of recent frame times about 1.5 seconds long and turns its mean into
 * decisions on a resolution scale. It steps down by 0.05 while frames run over budget and up by
 * 0.05 after a sustained healthy period.
 */
using System;

namespace QuestGraphics;

internal sealed class FrameTimeGuard {
	private const float WindowSeconds = 1.5f;
	private const float Step = 0.05f;
	private readonly float[] samples = new float[1024];
	private int first, count;
	private double sum;
	private float lastHealthyAt = float.NaN, nextStep;

	internal float SmoothedFrameMs => count == 0 ? 0f : (float)(1000d * sum / count);
	internal bool Warm => sum >= WindowSeconds;
	internal bool UnderLoad { get; private set; }

	internal void Reset() {
		first = count = 0;
		sum = 0d;
		lastHealthyAt = float.NaN;
		nextStep = 0f;
		UnderLoad = false;
	}

	internal void Sample(float delta) {
		if (!(delta > 0f)) return;
		// A single frame longer than half a second discards the whole window, so Evaluate holds
		// the current scale until the window warms again.
		if (delta > 0.5f) { Reset(); return; }
		if (count == samples.Length) Shift();
		samples[(first + count) % samples.Length] = delta;
		++count;
		sum += delta;
		while (count > 1 && sum - samples[first] >= WindowSeconds) Shift();
	}

	private void Shift() {
		sum -= samples[first];
		first = (first + 1) % samples.Length;
		--count;
	}

	internal float Evaluate(float now, float refreshHz, float current, float target, bool dynamic) {
		if (!Warm) return current;
		// At 90 Hz: 1000/90 ≈ 11.11, plus 0.49 gives a budget of about 11.6 ms, and onset is about
		// 11.3 ms. A mean between the two holds the scale and restarts the healthy timer.
		float budget = 1000f / refreshHz + 0.4888897f;
		float onset = budget - 0.3f;
		float smoothedFrameMs = SmoothedFrameMs;
		if (smoothedFrameMs > budget) {
			UnderLoad = true;
			lastHealthyAt = float.NaN;
			if (!dynamic || now < nextStep) return current;
			nextStep = now + 0.45f;
			// Steps down at most every 0.45 s, to no less than min(1, target), and never up. Steps up
			// only after 3 s below onset, at most every 0.85 s, never above target.
			return Math.Min(current, Math.Max(Math.Min(1f, target), current - Step));
		}
		if (smoothedFrameMs > onset) {
			lastHealthyAt = float.NaN;
			return current;
		}
		if (float.IsNaN(lastHealthyAt)) lastHealthyAt = now;
		if (now - lastHealthyAt < 3f) return current;
		UnderLoad = false;
		if (!dynamic || now < nextStep) return current;
		nextStep = now + 0.85f;
		return Math.Min(target, current + Step);
	}
}
