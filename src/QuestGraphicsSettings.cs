/*
 * Holds the mod's MelonPreferences entries, exposes them to the rest of the mod as range-checked
 * values, and builds the BoneMenu page that edits them. Every menu change writes its entry and
 * saves preferences at once. TryInstall builds the page lazily once the menu root exists. Dispose
 * removes the page and its links, then clears the fields so the page can be built again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace QuestGraphics;

internal sealed class QuestGraphicsSettings : IDisposable {
	private readonly MelonPreferences_Entry<bool> enabled, guard, decals, casings, shadows;
	private readonly MelonPreferences_Entry<int> preset, budget, msaa;
	private readonly MelonPreferences_Entry<float> scale, lifetime;
	private Page? page, questPage;
	private FunctionElement? presetPicker;
	private FloatElement? scalePicker;
	private enum Preset { Crisp = 0, Ultra = 1, MaxFps = 2, Custom = 3 }
	private enum Msaa { GameDefault = 0, X2 = 2, X4 = 4 }
	/// <summary>
	/// A stored value outside 0..3 is clamped, so 7 reads as Custom and -1 reads as Crisp.
	/// </summary>
	private Preset CurrentPreset => (Preset)Math.Clamp(preset.Value, 0, 3);
	internal bool Enabled => enabled.Value;
	internal bool Guard => guard.Value;
	internal bool CleanDecals => decals.Value;
	internal bool CleanCasings => casings.Value;
	internal bool ClampShadows => shadows.Value;
	/// <summary>
	/// Any stored value other than 2 or 4 reads as 0, the game default.
	/// </summary>
	internal int QuestMsaa => msaa.Value is 2 or 4 ? msaa.Value : 0;
	internal int DecalBudget => Math.Clamp(budget.Value, 16, 160);
	/// <summary>
	/// NaN or infinity falls back to 18 s, and finite values are clamped to 5..60.
	/// </summary>
	internal float Lifetime => float.IsFinite(lifetime.Value)
		? Math.Clamp(lifetime.Value, 5f, 60f)
		: 18f;
	/// <summary>
	/// The three presets ignore the stored scale; only Custom reads it, through ClampScale.
	/// </summary>
	internal float Target => CurrentPreset switch {
		Preset.Crisp => 1.2f,
		Preset.Ultra => 1.3f,
		Preset.MaxFps => 1.05f,
		_ => ClampScale(scale.Value)
	};

	internal QuestGraphicsSettings() {
		MelonPreferences_Category category = MelonPreferences.CreateCategory("QuestGraphics");
		enabled = category.CreateEntry("Enabled", true);
		preset = category.CreateEntry("GraphicsPreset", (int)Preset.Crisp);
		scale = category.CreateEntry("TargetResolutionScale", 1.2f);
		guard = category.CreateEntry("Dynamic90HzGuard", true);
		decals = category.CreateEntry("AutoCleanDecals", true);
		budget = category.CreateEntry("MaxActiveDecals", 64);
		lifetime = category.CreateEntry("DecalLifetimeSeconds", 18f);
		casings = category.CreateEntry("AutoCleanCasings", true);
		shadows = category.CreateEntry("QuestCombatShadowClamp", false);
		msaa = category.CreateEntry("QuestMsaa", (int)Msaa.GameDefault);
	}

	internal void TryInstall(bool isQuest, Action enabledChanged, Action sweep) {
		// Does nothing once the page is built or while BoneMenu has no root page; the caller keeps
		// polling until this succeeds.
		if (page is not null || Page.Root is null) return;
		Color color = new(0.20f, 0.95f, 0.82f);
		page = Page.Root.CreatePage("Quest Graphics", color);
		page.CreateBool("Mod Enabled", Color.white, Enabled, value => {
			enabled.Value = value;
			enabledChanged();
			MelonPreferences.Save();
		});
		presetPicker = page.CreateFunction(PresetLabel(), color, CyclePreset);
		presetPicker.ElementTooltip = "Press to cycle the graphics preset.";
		scalePicker = page.CreateFloat("Target Resolution Scale", Color.white,
			Target, 0.05f, 0.9f, 1.4f, value => {
				scale.Value = ClampScale(value);
				preset.Value = (int)Preset.Custom;
				RefreshPreset();
				MelonPreferences.Save();
			});
		page.CreateBool("Dynamic 90Hz FPS Guard", Color.white, Guard, value => Save(guard, value));
		page.CreateBool("Auto-Clean Blood & Bullet Decals", Color.white, CleanDecals, value => Save(decals, value));
		page.CreateInt("Max Active Decals", Color.white, DecalBudget, 16,
			16, 160, value => Save(budget, value));
		page.CreateFloat("Decal Lifetime (Seconds)", Color.white, Lifetime, 5f,
			5f, 60f,
			value => Save(lifetime, value)).ElementTooltip = "Also applies to casings and settled debris.";
		page.CreateBool("Auto-Clean Spent Shell Casings", Color.white, CleanCasings, value => Save(casings, value));
		page.CreateFunction("Sweep Clutter Now", color, sweep).ElementTooltip =
			"Starts a staggered pass through the clutter currently tracked.";
		// The Quest Rendering subpage is built only when the caller reports that a render tuner
		// exists.
		if (!isQuest) return;
		questPage = page.CreatePage("Quest Rendering", color);
		questPage.CreateBool("Combat Shadow Clamp", Color.white, ClampShadows, value => Save(shadows, value));
		questPage.CreateEnum("MSAA", Color.white, (Msaa)QuestMsaa, value => {
			// Only an Msaa value is saved, and the saved number is its sample count.
			if (value is Msaa m) Save(msaa, (int)m);
		});
	}

	/// <summary>
	/// Clamps to 0.9..1.4 and rounds to the nearest 0.05. For example, 1.23 × 20 = 24.6, which
	/// rounds to 25, giving 1.25. Midpoints round to even, so 1.125 × 20 = 22.5 rounds to 22,
	/// giving 1.10. Non-finite input gives 1.2.
	/// </summary>
	internal static float ClampScale(float value) => float.IsFinite(value)
		? MathF.Round(Math.Clamp(value, 0.9f, 1.4f) * 20f) / 20f
		: 1.2f;

	private void CyclePreset() {
		// Wraps from Custom back to Crisp. The slider is then set to the new target, which for
		// Custom is the stored scale.
		preset.Value = ((int)CurrentPreset + 1) % 4;
		if (scalePicker is not null) scalePicker.Value = Target;
		RefreshPreset();
		MelonPreferences.Save();
	}
	private void RefreshPreset() {
		if (presetPicker is not null) presetPicker.ElementName = PresetLabel();
	}
	private string PresetLabel() => CurrentPreset switch {
		Preset.Crisp => "Graphics Preset · Crisp 90Hz (1.20x)",
		Preset.Ultra => "Graphics Preset · Ultra Sharp (1.30x)",
		Preset.MaxFps => "Graphics Preset · Max FPS (1.05x)",
		_ => "Graphics Preset · Custom"
	};
	private static void Save<T>(MelonPreferences_Entry<T> entry, T value) {
		entry.Value = value;
		MelonPreferences.Save();
	}
	public void Dispose() {
		if (page is null) return;
		Page? parent = page.Parent;
		Page? current = Menu.CurrentPage;
		// If the menu is showing this page, the Quest subpage or any child of this page, it is
		// moved to the parent first so it is not left on a removed page.
		if (current == page || (questPage is not null && current == questPage) || current?.Parent == page)
			Menu.OpenPage(parent);
		questPage?.RemoveAll();
		page.RemoveAll();
		parent.RemovePageLinks(page);
		foreach (Page index in parent.IndexPages) index.RemovePageLinks(page);
		// Clearing the fields lets a later TryInstall build the page again.
		page = questPage = null;
		presetPicker = null;
		scalePicker = null;
	}
}
