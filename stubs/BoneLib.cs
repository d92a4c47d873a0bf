// Stand-in for BoneLib: the game's level and avatar events, the player's head and the in-game menu
// (BoneMenu). The host raises the events and presses the elements.
using System;
using System.Collections.Generic;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace BoneLib {
	public sealed record LevelInfo(string title);

	public static class Hooking {
		public static event Action<LevelInfo>? OnLevelLoading, OnLevelLoaded;
		public static event Action? OnLevelUnloaded;
		public static event Action<Avatar>? OnSwitchAvatarPostfix;
		/// <summary>
		/// Both events fire back to back here, while in the game the level loads between
		/// OnLevelLoading and OnLevelLoaded.
		/// </summary>
		public static void LoadLevel(LevelInfo level) {
			OnLevelLoading?.Invoke(level);
			OnLevelLoaded?.Invoke(level);
		}
		public static void UnloadLevel() => OnLevelUnloaded?.Invoke();
		public static void SwitchAvatar(Avatar avatar) => OnSwitchAvatarPostfix?.Invoke(avatar);
	}

	public static class Player {
		public static Transform? Head { get; set; }
	}
}

namespace BoneLib.BoneMenu {
	public sealed class Page {
		public Page(string name, Page? parent = null) {
			Name = name;
			Parent = parent;
		}
		/// <summary>
		/// Null until the menu is ready.
		/// </summary>
		public static Page? Root { get; set; }
		public string Name { get; }
		public Page? Parent { get; }
		public List<Page> IndexPages { get; } = new();
		public List<Element> Elements { get; } = new();
		/// <summary>
		/// The color arguments of the Create methods are ignored in this stub, while BoneMenu draws
		/// each element in its given color.
		/// </summary>
		public Page CreatePage(string name, Color color) {
			Page page = new(name, this);
			Add(new PageLinkElement(page));
			return page;
		}
		public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, value, callback));
		public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
		public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
			Add(new FloatElement(name, startValue, increment, minValue, maxValue, callback));
		public FloatElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback) =>
			CreateFloat(name, color, startValue, increment, minValue, maxValue, value => callback((int)value));
		public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, value, callback));
		public void RemoveAll() => Elements.Clear();
		public void RemovePageLinks(Page page) => Elements.RemoveAll(element => element is PageLinkElement link && link.Page == page);
		private T Add<T>(T element) where T : Element {
			Elements.Add(element);
			return element;
		}
	}

	public static class Menu {
		public static Page? CurrentPage { get; private set; }
		public static void OpenPage(Page? page) => CurrentPage = page;
	}

	public abstract class Element {
		protected Element(string name) => ElementName = name;
		public string ElementName { get; set; }
		public string ElementTooltip { get; set; } = "";
		/// <summary>
		/// The player's press; down steps a value down.
		/// </summary>
		public abstract void Press(bool down);
		public override string ToString() => ElementName;
	}
	public sealed class PageLinkElement : Element {
		public PageLinkElement(Page page) : base(page.Name) => Page = page;
		public Page Page { get; }
		public override void Press(bool down) => Menu.OpenPage(Page);
	}
	public sealed class FunctionElement : Element {
		private readonly Action callback;
		public FunctionElement(string name, Action callback) : base(name) => this.callback = callback;
		public override void Press(bool down) => callback();
	}
	public sealed class BoolElement : Element {
		private readonly Action<bool> callback;
		private bool value;
		public BoolElement(string name, bool value, Action<bool> callback) : base(name) => (this.value, this.callback) = (value, callback);
		public override void Press(bool down) => callback(value = !value);
		public override string ToString() => $"{ElementName}: {value}";
	}
	/// <summary>
	/// Setting Value moves the slider and calls nothing; a press steps it and calls back.
	/// </summary>
	public sealed class FloatElement : Element {
		private readonly float increment, minValue, maxValue;
		private readonly Action<float> callback;
		public FloatElement(string name, float value, float increment, float minValue, float maxValue, Action<float> callback) : base(name) {
			Value = value;
			(this.increment, this.minValue, this.maxValue, this.callback) = (increment, minValue, maxValue, callback);
		}
		public float Value { get; set; }
		public override void Press(bool down) => callback(Value = Math.Clamp(Value + (down ? -increment : increment), minValue, maxValue));
		public override string ToString() => $"{ElementName}: {Value:0.##}";
	}
	public sealed class EnumElement : Element {
		private readonly Action<Enum> callback;
		private Enum value;
		public EnumElement(string name, Enum value, Action<Enum> callback) : base(name) => (this.value, this.callback) = (value, callback);
		public override void Press(bool down) {
			Array values = Enum.GetValues(value.GetType());
			value = (Enum)values.GetValue((Array.IndexOf(values, value) + (down ? values.Length - 1 : 1)) % values.Length)!;
			callback(value);
		}
		public override string ToString() => $"{ElementName}: {value}";
	}
}
