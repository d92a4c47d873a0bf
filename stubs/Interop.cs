// Stand-in for the IL2CPP interop layer: the wrapper base, its exceptions and the wrapped
// Nullable type of the game's own runtime.
using System;

namespace Il2CppInterop.Runtime {
	public class ObjectCollectedException : Exception {
		public ObjectCollectedException(string message) : base(message) { }
	}
	public class Il2CppException : Exception {
		public Il2CppException(string message) : base(message) { }
	}
}

namespace Il2CppInterop.Runtime.InteropTypes {
	public class Il2CppObjectBase {
		// No native object is collected here.
		public bool WasCollected => false;
	}
}

namespace Il2CppSystem {
	public sealed class Nullable<T> where T : struct { }
}
