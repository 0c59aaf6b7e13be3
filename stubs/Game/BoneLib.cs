// Stand-in for BoneLib: the player lookup, level and death hooks, the BoneMenu and notices.
// Members are only the ones the mod and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player's rig parts, set by the host.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static OpenControllerRig ControllerRig { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }

        public static GameObject GetObjectInHand(Hand hand) => hand == null ? null : hand.AttachedObject;
    }

    public class LevelInfo
    {
    }

    /// <summary>Game events; the host raises them through the Fire methods.</summary>
    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<RigManager> OnPlayerDeath;

        public static void FireLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void FireLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void FirePlayerDeath(RigManager rig) => OnPlayerDeath?.Invoke(rig);
    }
}

namespace BoneLib.BoneMenu
{
    /// <summary>A menu element the host can use with an optional value; Use returns what it did.</summary>
    public abstract class Element
    {
        public string Name { get; }

        protected Element(string name) => Name = name;

        public abstract string Use(string value);
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public bool Value { get; private set; }

        public BoolElement(string name, Color color, bool start, Action<bool> callback) : base(name)
        {
            Value = start;
            _callback = callback;
        }

        /// <summary>No value toggles; otherwise "true" or "false".</summary>
        public override string Use(string value)
        {
            Value = value == null ? !Value : bool.Parse(value);
            _callback?.Invoke(Value);
            return $"{Name} = {(Value ? "true" : "false")}";
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;
        public float Value { get; private set; }
        public float Min { get; }
        public float Max { get; }

        public FloatElement(string name, Color color, float start, float increment, float min, float max, Action<float> callback)
            : base(name)
        {
            Value = start;
            Min = min;
            Max = max;
            _callback = callback;
        }

        /// <summary>Sets the value (invariant culture), clamped to Min..Max; no value reads it.</summary>
        public override string Use(string value)
        {
            if (value == null) return $"{Name} is {Value.ToString(CultureInfo.InvariantCulture)}";
            Value = Mathf.Clamp(float.Parse(value, CultureInfo.InvariantCulture), Min, Max);
            _callback?.Invoke(Value);
            return $"{Name} = {Value.ToString(CultureInfo.InvariantCulture)}";
        }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public Enum Value { get; private set; }

        public EnumElement(string name, Color color, Enum start, Action<Enum> callback) : base(name)
        {
            Value = start;
            _callback = callback;
        }

        /// <summary>Sets the value by name (ignoring case) within the start value's enum type; no value reads it.</summary>
        public override string Use(string value)
        {
            if (value == null) return $"{Name} is {Value}";
            Value = (Enum)Enum.Parse(Value.GetType(), value, true);
            _callback?.Invoke(Value);
            return $"{Name} = {Value}";
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Color color, Action callback) : base(name) => _callback = callback;

        public override string Use(string value)
        {
            _callback?.Invoke();
            return $"{Name} called";
        }
    }

    public class Page
    {
        public static Page Root { get; } = new("Root");

        private readonly List<Page> _pages = new();
        private readonly List<Element> _elements = new();

        public string Name { get; }

        private Page(string name) => Name = name;

        public Page CreatePage(string name, Color color) => Add(_pages, new Page(name));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(_elements, new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue,
            float maxValue, Action<float> callback) =>
            Add(_elements, new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(_elements, new EnumElement(name, color, startValue, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(_elements, new FunctionElement(name, color, callback));

        /// <summary>Finds an element by a '/'-separated path of page names and the element name,
        /// relative to this page (names compared ignoring case); the element's name is the rest of the
        /// path after the pages, so it may hold '/'. Null when there is none.</summary>
        public Element Find(string path)
        {
            string[] parts = path.Split('/');
            Page page = this;
            int i = 0;
            for (Page next; i < parts.Length - 1 && (next = page._pages.Find(p => Same(p.Name, parts[i]))) != null; i++)
                page = next;
            string name = string.Join("/", parts, i, parts.Length - i);
            return page._elements.Find(e => Same(e.Name, name));
        }

        private static bool Same(string a, string b) => string.Equals(a, b.Trim(), StringComparison.OrdinalIgnoreCase);

        private static T Add<T, TBase>(List<TBase> list, T item) where T : TBase
        {
            list.Add(item);
            return item;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Success,
    }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public float PopupLength;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        public static void Send(Notification notification) =>
            Console.WriteLine($"[Notice] {notification.Title}: {notification.Message}");
    }
}
