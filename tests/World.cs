using System.Reflection;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using WoodKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonSigns.Tests;

/// <summary>Drives the mod as the host does: a fresh scene on a temporary save file, then frames.</summary>
internal sealed class World
{
    public static readonly Vector2 Aqua = new(1025f, 594f), Save = new(1020f, 676f);
    public readonly Core Mod = new();
    public readonly Player Player = new();
    public readonly StringWriter Log = new();

    public World()
    {
        Placement.SavePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        Console.SetOut(Log);
        // NeonSign remembers for the process that inputString threw; each test starts as a new run.
        typeof(NeonSign).GetField("_legacyBroken", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Input.LegacyDisabled = false;
        Player.Local = Player;
        Camera.main = new GameObject("Camera").AddComponent<Camera>();
        Camera.main.transform.position = new Vector3(0f, 1.6f, 0f);
        Mod.OnInitializeMelon();
        Mod.OnSceneWasInitialized(1, "Main");
    }

    public Placement.Placed Place() => Placement.Place("ns_neonsign", new Vector3(0f, 1.6f, 2f))!;

    /// <summary>One frame: the typed string, keys pressed ("+Key" held), an optional click; returns the labels drawn.</summary>
    public List<string> Frame(string typed = "", string keys = "", Vector2? click = null)
    {
        Input.Pressed.Clear();
        Input.Held.Clear();
        Input.Typed = typed;
        foreach (var k in keys.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            (k[0] == '+' ? Input.Held : Input.Pressed).Add(Enum.Parse<KeyCode>(k.TrimStart('+')));
        if (click is Vector2 c) Event.current.mousePosition = c;
        Time.frameCount++;
        Time.unscaledTime += 0.1f;
        Mod.OnUpdate();
        GUI.Labels.Clear();
        Event.current.type = click == null ? EventType.Repaint : EventType.MouseDown;
        Mod.OnGUI();
        return GUI.Labels.ToList();
    }

    /// <summary>Opens the menu on the sign ahead and passes the frame after, which the menu skips.</summary>
    public void OpenMenu()
    {
        Frame(keys: "E");
        Frame();
    }

    public static Transform Part(Placement.Placed p, string name) => p.Go!.transform.Find(name)!;
    public static Light Glow(Placement.Placed p) => Part(p, "NeonGlow").gameObject.GetComponent<Light>()!;
}
