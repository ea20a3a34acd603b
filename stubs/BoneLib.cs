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

    // A toggle (bool) or a text field (string): the value it shows and the action that takes a new one.
    public sealed class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;

        public ValueElement(string name, T value, Action<T> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public T Value { get; private set; }

        public void Set(T value)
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

        public ValueElement<bool> CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new ValueElement<bool>(name, value, callback));

        public ValueElement<string> CreateString(string name, Color color, string value, Action<string> callback) => Add(new ValueElement<string>(name, value, callback));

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
