// Stand-in for MelonLoader, the host program that loads these mods into a Unity game. Only the
// members that the mods and the example host call; log lines go to the host's writer (the console).
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            private readonly TextWriter _output;

            public Instance(string name, TextWriter output = null)
            {
                _name = name;
                _output = output ?? Console.Out;
            }

            public void Msg(string text) => Write("", text);
            public void Warning(string text) => Write("[WARNING] ", text);

            private void Write(string level, string text)
            {
                lock (_output) _output.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{_name}] {level}{text}");
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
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

    // Null developer and name: the mod runs in any game.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData");
    }
}
