/*
 * A stand-in for MelonLoader, which no package registry serves, holding only the members that
 * EvriBex and the example host call. The host reads MelonInfoAttribute from a mod's assembly,
 * creates the type it names, hands the mod that Info and a logger, and calls OnInitializeMelon.
 * MelonLogger.Instance.Msg writes "[name] text" to standard output.
 */
using System;

namespace MelonLoader
{
    /// <summary>Names a mod's type, display name, version and author on its assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            ModType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type ModType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Base of every mod; the host sets Info and LoggerInstance before it initialises it.</summary>
    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance { get; set; }

        public virtual void OnInitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>A logger named after its mod.</summary>
        public sealed class Instance
        {
            readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);
        }
    }
}
