// Stand-in for BoneLib's BoneMenu (a mod library that cannot be had here): pages that keep their
// elements, so the host can list them and press one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public static Page Root { get; } = new Page("Root", Color.white);

        public string Name { get; }

        public Color Color { get; }

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            Page page = new Page(name, color);
            if (createLink) Elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            FunctionElement element = new FunctionElement(name, color, callback);
            Elements.Add(element);
            return element;
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            BoolElement element = new BoolElement(name, color, value, callback);
            Elements.Add(element);
            return element;
        }

        public void RemoveAll()
        {
            Elements.Clear();
        }
    }

    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public Color Color { get; }

        public virtual void Press()
        {
        }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color)
        {
            Page = page;
        }

        public Page Page { get; }
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            this.callback = callback;
        }

        public override void Press()
        {
            callback();
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; private set; }

        public override void Press()
        {
            Value = !Value;
            callback(Value);
        }
    }
}
