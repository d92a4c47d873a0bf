/*
 * Reports whether an Il2Cpp-wrapped Unity object can still be used, and treats exceptions that
 * mark a collected or destroyed object as "not alive" instead of letting them propagate.
 */
using Il2CppInterop.Runtime;
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace QuestGraphics;

internal static class NativeLife {
	internal static bool Alive([NotNullWhen(true)] UnityEngine.Object? obj) {
		try {
			return obj is not null && !obj.WasCollected && obj != null;
		} catch (Exception ex) when (Lost(ex)) {
			return false;
		}
	}

	internal static bool Lost(Exception ex) {
		Exception exception = ex.GetBaseException();
		return exception is ObjectCollectedException
			|| (exception.GetType().Name == "Il2CppException"
				&& exception.Message.Contains("MissingReferenceException", StringComparison.Ordinal));
	}
}
