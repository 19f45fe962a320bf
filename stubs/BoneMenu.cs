// Stand-in for BoneLib's BoneMenu, the game's in-game menu (not served by any registry here): it keeps
// the tree the mod builds, so the host can list it and press or set an element as a player does.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { Name = name; Color = color; }
        public string Name { get; }
        public Color Color { get; }
    }

    public sealed class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }
        public static Page Root { get; set; } = new Page("Root", Color.white);
        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        private T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; private set; }
        public void Set(bool value) { Value = value; _callback?.Invoke(value); }
    }

    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public Enum Value { get; private set; }
        public void Set(Enum value) { Value = value; _callback?.Invoke(value); }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;
        public void Press() => _callback?.Invoke();
    }
}
