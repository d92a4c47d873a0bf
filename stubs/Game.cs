// Stand-in for the game's own types that the mod hooks. A method that the mod patches is a real
// method that is never inlined, so the patch always runs.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Data {
	public sealed class SurfaceData {
		public enum MaterialLevel { }
	}
}

namespace Il2CppSLZ.VFX {
	public sealed class DecalProjector : MonoBehaviour {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetColliderColorAndCreate(Collider collider, Color color) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetVariablesAndCreate(Data.SurfaceData.MaterialLevel level, Collider collider, Color color) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnDisable() { }
	}
}

namespace Il2CppSLZ.VRMK {
	public sealed class Avatar : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow {
	public sealed class Gun : MonoBehaviour {
		public enum CartridgeStates { Unspent, ReadyToEject }
		public CartridgeStates cartridgeState;
		public FirearmCartridge? _chamberedCartridgeCaseArt;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EjectCartridge() => _chamberedCartridgeCaseArt!.ForceInDirection(new Vector3(1f, 0f, 0f), transform.position, null);
	}
	public sealed class FirearmCartridge : MonoBehaviour {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ForceInDirection(Vector3 direction, Vector3 position, Rigidbody? rigidbody) {
			transform.parent = null;
			transform.position = position;
		}
	}
	public sealed class SpawnFragment : MonoBehaviour {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdateFragmentPhysics(Il2CppSystem.Nullable<Vector3>? velocity, Il2CppSystem.Nullable<Vector3>? angularVelocity,
			Il2CppSystem.Nullable<float>? mass, Il2CppSystem.Nullable<Vector3>? scale, Il2CppSystem.Nullable<float>? drag) { }
	}
}

namespace Il2CppSLZ.Marrow.Pool {
	public sealed class Poolee : MonoBehaviour {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnSpawn() { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnRecycleEvent() { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnDespawnEvent() { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnDestroy() { }
		public void Despawn() {
			OnDespawnEvent();
			gameObject.SetActive(false);
		}
	}
}
