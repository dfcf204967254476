// Stand-in for MelonLoader, the game's mod loader, which no registry here serves: the lifecycle
// methods that the host calls and a logger that writes to standard output.
using System;
using System.Reflection;

namespace MelonLoader;

public abstract class MelonMod
{
    /// <summary>Named after the assembly's MelonInfo, as the loader names it.</summary>
    public MelonLogger.Instance LoggerInstance { get; }

    protected MelonMod() =>
        LoggerInstance = new(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnGUI() { }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;
        public Instance(string name) => _name = name;
        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public string Name { get; }
    public MelonInfoAttribute(Type type, string name, string version, string author) => Name = name;
}
