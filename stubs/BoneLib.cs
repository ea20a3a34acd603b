// Stand-in for BoneLib: BoneMenu pages the host shows and presses, and notifications on the console.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name) => Name = name;

        public string Name { get; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _action;

        public FunctionElement(string name, Action action) : base(name) => _action = action;

        public void Press() => _action();
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, bool value, Action<bool> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public void Set(bool value)
        {
            Value = value;
            _callback(value);
        }
    }

    public sealed class StringElement : Element
    {
        private readonly Action<string> _callback;

        public StringElement(string name, string value, Action<string> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public string Value { get; private set; }

        public void Set(string value)
        {
            Value = value;
            _callback(value);
        }
    }

    public sealed class Page : Element
    {
        private Page(string name) : base(name) { }

        public static Page Root { get; } = new("Root");

        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color) => Add(new Page(name));

        public FunctionElement CreateFunction(string name, Color color, Action action) => Add(new FunctionElement(name, action));

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, value, callback));

        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Add(new StringElement(name, value, callback));

        public void RemoveAll() => Elements.Clear();

        public void RemovePage(Page page) => Elements.Remove(page);

        public void RemovePages(Page[] pages) => Elements.RemoveAll(element => Array.IndexOf(pages, element) >= 0);

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information }

    public sealed class Notification
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; }
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification) => Console.WriteLine($"[Notification] {notification.Title}: {notification.Message}");
    }
}
