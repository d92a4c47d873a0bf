// Stand-in for the Unity engine: only the members that the mod, the example and the tests call.
// Nothing is rendered; objects, components and the settings the mod writes are plain values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine {
	public class Object : Il2CppObjectBase {
		private bool destroyed;
		internal virtual bool Gone => destroyed;
		public static void Destroy(Object obj) => obj.destroyed = true;
		// Unity's == says a destroyed object equals null.
		public static bool operator ==(Object? a, Object? b) => ReferenceEquals(a, b) || ((a is null || a.Gone) && (b is null || b.Gone));
		public static bool operator !=(Object? a, Object? b) => !(a == b);
		public override bool Equals(object? obj) => base.Equals(obj);
		public override int GetHashCode() => base.GetHashCode();
	}

	public sealed class GameObject : Object {
		private readonly List<Component> components = new();
		public GameObject() => transform = AddComponent<Transform>();
		public Transform transform { get; }
		public bool activeSelf { get; private set; } = true;
		public T AddComponent<T>() where T : Component, new() {
			T component = new() { gameObject = this };
			components.Add(component);
			return component;
		}
		public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
		/// <summary>
		/// Deactivating calls OnDisable on the object's behaviours, as the engine does.
		/// </summary>
		public void SetActive(bool value) {
			if (activeSelf == value) return;
			activeSelf = value;
			if (value) return;
			foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
				behaviour.GetType().GetMethod("OnDisable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; } = null!;
		public Transform transform => gameObject.transform;
		internal override bool Gone => base.Gone || gameObject.Gone;
	}
	public sealed class Transform : Component {
		public Vector3 position { get; set; }
		public Transform? parent { get; set; }
		public bool IsChildOf(Transform ancestor) {
			for (Transform? at = this; at is not null; at = at.parent) if (at == ancestor) return true;
			return false;
		}
	}
	public class MonoBehaviour : Component { }
	public sealed class Collider : Component { }
	public sealed class Rigidbody : Component { }

	public readonly struct Vector3 {
		public readonly float x, y, z;
		public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
		public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
	}
	/// <summary>
	/// Nothing is drawn, so a color keeps no values.
	/// </summary>
	public readonly struct Color {
		public Color(float r, float g, float b) { }
		public static Color white => new(1f, 1f, 1f);
	}

	public static class Time {
		public static float unscaledTime { get; set; }
		public static float unscaledDeltaTime { get; set; }
	}
	public enum RuntimePlatform { WindowsPlayer, Android }
	public static class Application {
		public static RuntimePlatform platform { get; set; }
	}
	/// <summary>
	/// Starts with the game's own values.
	/// </summary>
	public static class QualitySettings {
		public static float shadowDistance { get; set; } = 40f;
		public static int antiAliasing { get; set; }
	}
}

namespace UnityEngine.XR {
	public sealed class XRDisplaySubsystem { }
	public static class XRDevice {
		/// <summary>
		/// 0 while no headset display reports a rate.
		/// </summary>
		public static float refreshRate { get; set; }
	}
	public static class XRSettings {
		public static float eyeTextureResolutionScale { get; set; } = 1f;
	}
}
