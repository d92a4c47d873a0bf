using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VFX;
using UnityEngine;

namespace QuestGraphics;

/// <summary>
/// Tracks decals, spent casings and debris, and removes each once it has been tracked for the
/// lifetime, decals over the budget at once, and everything tracked when a sweep is asked for.
/// </summary>
internal sealed class SceneClutterCleaner {
	private const int SweepPerTick = 8;
	private readonly QuestGraphicsSettings settings;
	private readonly List<Item> items = new();
	private readonly Queue<Item> sweep = new();
	private Transform? head;

	internal SceneClutterCleaner(QuestGraphicsSettings settings) {
		this.settings = settings;
	}

	internal void ObserveDecal(DecalProjector? decal, Collider? collider) {
		if (!settings.CleanDecals || !NativeLife.Alive(decal)) return;
		Track(decal, true);
		Trim();
	}
	/// <summary>
	/// A live round ends any tracking of its object and stays where it is.
	/// </summary>
	internal void ObserveCartridge(FirearmCartridge? cartridge, bool spent) {
		if (!NativeLife.Alive(cartridge)) return;
		if (!spent) ForgetSource(cartridge);
		else if (settings.CleanCasings) Track(cartridge, false);
	}
	internal void ObserveFragment(SpawnFragment? fragment) {
		if (NativeLife.Alive(fragment)) Track(fragment, false);
	}

	internal void ForgetSource(Component? source) => items.RemoveAll(item => item.Source == source);
	internal void ForgetPool(Poolee? pool) => items.RemoveAll(item => item.Pool is not null && item.Pool == pool);
	internal void ForgetHead() => head = null;
	internal void Clear() {
		items.Clear();
		sweep.Clear();
	}
	/// <summary>
	/// Queues what is tracked now; Tick removes a few of them each frame.
	/// </summary>
	internal void RequestSweep() {
		foreach (Item item in items) sweep.Enqueue(item);
	}

	internal void Tick(float now) {
		Trim();
		// Read each frame, so a new lifetime applies to what is already tracked. Items are added in
		// time order, so the expired ones lead the list.
		float lifetime = settings.Lifetime;
		while (items.Count > 0 && now - items[0].Since >= lifetime) Remove(items[0]);
		for (int n = 0; n < SweepPerTick && sweep.TryDequeue(out Item? item); n++) Remove(item);
	}

	private void Track(Component source, bool decal) {
		ForgetSource(source);
		items.Add(new Item(source, source.gameObject.GetComponent<Poolee>(), decal, Time.unscaledTime));
	}

	/// <summary>
	/// Drops items whose object is gone, then removes decals over the budget, farthest from the
	/// player's head first, or oldest first with no head.
	/// </summary>
	private void Trim() {
		items.RemoveAll(item => !NativeLife.Alive(item.Source));
		while (items.Count(item => item.Decal) > settings.DecalBudget) {
			Transform? eyes = head ??= Player.Head;
			bool seen = NativeLife.Alive(eyes);
			Remove(items.Where(item => item.Decal)
				.MaxBy(item => seen ? Vector3.Distance(item.Source.transform.position, eyes!.position) : -item.Since)!);
		}
	}

	/// <summary>
	/// Despawning or deactivating calls back into ForgetPool and ForgetSource, so the item leaves the
	/// list first.
	/// </summary>
	private void Remove(Item item) {
		if (!items.Remove(item) || !NativeLife.Alive(item.Source)) return;
		if (NativeLife.Alive(item.Pool)) item.Pool.Despawn();
		else item.Source.gameObject.SetActive(false);
	}

	private sealed record Item(Component Source, Poolee? Pool, bool Decal, float Since);
}
