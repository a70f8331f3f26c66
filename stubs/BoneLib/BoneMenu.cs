// Stand-in for BoneLib's BoneMenu (a mod library that cannot be had here): pages that keep their
// elements, so the host can list them and press one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public Page(string name)
        {
            Name = name;
        }

        public static Page Root { get; } = new Page("Root");

        public string Name { get; }

        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// Colours are ignored here, while BoneLib shows each element in its colour.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            Page page = new Page(name);
            if (createLink) Elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            FunctionElement element = new FunctionElement(name, callback);
            Elements.Add(element);
            return element;
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            BoolElement element = new BoolElement(name, value, callback);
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
        protected Element(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public virtual void Press()
        {
        }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name)
        {
            Page = page;
        }

        public Page Page { get; }
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        public FunctionElement(string name, Action callback) : base(name)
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

        public BoolElement(string name, bool value, Action<bool> callback) : base(name)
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
