// Stand-in for BoneLib.BoneMenu: a tree of pages and elements, each keeping its name, colour, value, range and
// callback; the host presses and sets them by path ("Page/Sub page/Element").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public Color Color { get; set; }
        public abstract string Kind { get; }
        public virtual string ValueText => "";

        public virtual void Press() => throw new InvalidOperationException(Name + " is a " + Kind + ", it can't be pressed");
        public virtual void Set(string text) => throw new InvalidOperationException(Name + " is a " + Kind + ", it holds no value");

        public override string ToString() => "[" + Kind + "] " + Name + (ValueText.Length > 0 ? " = " + ValueText : "");

        protected static float Num(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public class FunctionElement : Element
    {
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }

        public Action Callback { get; }
        public override string Kind => "function";
        public override void Press() => Callback?.Invoke();
    }

    public class BoolElement : Element
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; Callback = callback; }

        public bool Value { get; set; }
        public Action<bool> Callback { get; }
        public override string Kind => "bool";
        public override string ValueText => Value.ToString();

        public override void Set(string text)
        {
            var t = text.Trim().ToLowerInvariant();
            Value = t == "1" || t == "on" || t == "yes" || (t != "0" && t != "off" && t != "no" && bool.Parse(t));
            Callback?.Invoke(Value);
        }
    }

    public class IntElement : Element
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; Callback = callback;
        }

        public int Value { get; set; }
        public int Increment { get; }
        public int MinValue { get; }
        public int MaxValue { get; }
        public Action<int> Callback { get; }
        public override string Kind => "int";
        public override string ValueText => Value + " (" + MinValue + ".." + MaxValue + " step " + Increment + ")";

        public override void Set(string text)
        {
            Value = Math.Clamp((int)Math.Round(Num(text)), MinValue, MaxValue);
            Callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; Callback = callback;
        }

        public float Value { get; set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public Action<float> Callback { get; }
        public override string Kind => "float";
        public override string ValueText => F(Value) + " (" + F(MinValue) + ".." + F(MaxValue) + " step " + F(Increment) + ")";

        public override void Set(string text)
        {
            Value = Math.Clamp(Num(text), MinValue, MaxValue);
            Callback?.Invoke(Value);
        }

        private static string F(float f) => f.ToString(CultureInfo.InvariantCulture);
    }

    public class EnumElement : Element
    {
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; Callback = callback; }

        public Enum Value { get; set; }
        public Action<Enum> Callback { get; }
        public override string Kind => "enum";
        public override string ValueText => Value + " (" + string.Join(", ", Enum.GetNames(Value.GetType())) + ")";

        public override void Set(string text)
        {
            Value = (Enum)Enum.Parse(Value.GetType(), text.Trim(), true);
            Callback?.Invoke(Value);
        }
    }

    public class Page : Element
    {
        public Page(string name, Color color, int maxElements = 0, Page parent = null) : base(name, color)
        {
            MaxElements = maxElements;
            Parent = parent;
        }

        public static Page Root { get; } = new Page("BoneMenu", Color.white);

        public Page Parent { get; }
        public int MaxElements { get; }
        public List<Element> Elements { get; } = new();
        public override string Kind => "page";

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, maxElements, this);
            // The page itself is listed here, where BoneLib adds a separate link element that
            // opens it.
            if (createLink) Elements.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));

        public IntElement CreateInt(string name, Color color, int value, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, value, increment, minValue, maxValue, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, minValue, maxValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));

        public void Remove(Element element) => Elements.Remove(element);
        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        // "Page/Sub page/Element" below this page; names may hold "/" themselves, so each split is tried.
        public Element Find(string path)
        {
            foreach (var e in Elements)
            {
                if (string.Equals(path, e.Name, StringComparison.OrdinalIgnoreCase)) return e;
                if (e is Page p && path.StartsWith(p.Name + "/", StringComparison.OrdinalIgnoreCase)
                    && p.Find(path.Substring(p.Name.Length + 1)) is Element found) return found;
            }
            return null;
        }

        public static Element FindPath(string path) => Root.Find(path.Trim().Trim('/'));

        public static void Press(string path) => (FindPath(path) ?? throw new ArgumentException("No menu element " + path)).Press();

        public static void Set(string path, string value) => (FindPath(path) ?? throw new ArgumentException("No menu element " + path)).Set(value);

        // The tree below this page, one element a line, indented by depth.
        public string Tree()
        {
            var b = new StringBuilder();
            Write(b, 0);
            return b.ToString();
        }

        private void Write(StringBuilder b, int depth)
        {
            foreach (var e in Elements)
            {
                b.Append(' ', depth * 2).AppendLine(e.ToString());
                if (e is Page p) p.Write(b, depth + 1);
            }
        }
    }
}
