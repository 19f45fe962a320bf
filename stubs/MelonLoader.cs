// Stand-in for MelonLoader, the mod loader (not served by any registry here): only the base class,
// logger and assembly attribute that the mod uses. The host sets LoggerInstance and calls the callbacks.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>Prints each line to standard output with the mod's name.</summary>
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);
            public void Warning(string text) => Console.WriteLine("[" + _name + "] [Warning] " + text);
            public void Error(string text) => Console.WriteLine("[" + _name + "] [Error] " + text);
        }
    }

    /// <summary>The loader finds a mod's class, name and version through this assembly attribute.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }
}
