// Stand-in for MelonLoader, the loader that hosts the mod in the game: only what the mod calls.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnEarlyInitializeMelon() { }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine($"[HoodRP] {text}");
        public static void Warning(string text) => Console.WriteLine($"[HoodRP] Warning: {text}");
        public static void Error(string text) => Console.WriteLine($"[HoodRP] Error: {text}");
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string? downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game's folder is the current directory.
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
