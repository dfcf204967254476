using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace WoodKit;

/// <summary>
/// The placed objects of the scene and the save file that keeps them. NeonSign imports this class
/// with <c>using static</c>, so no member here may share a name with one of NeonSign's own.
/// </summary>
public static class Placement
{
    public delegate bool UseFn(Placed p, out string hint);

    public sealed class Spec
    {
        public string Id { get; }
        public Func<GameObject> Model { get; }
        public UseFn Use { get; }
        public Spec(string id, Func<GameObject> model, UseFn use) { Id = id; Model = model; Use = use; }
    }

    public sealed class Placed
    {
        public GameObject? Go;
        public Spec Spec;
        public int Channel;
        public string? Text;
        public Vector3 Position;
        public Placed(Spec spec, Vector3 position) { Spec = spec; Position = position; }
    }

    private sealed record Rec(string Id, float X, float Y, float Z, int Channel, string? Text);

    private static readonly Dictionary<string, Spec> Specs = new();
    public static readonly List<Placed> All = new();

    /// <summary>Under the game's folder, where the loader keeps UserData; tests point it elsewhere.</summary>
    public static string SavePath = Path.Combine("UserData", "WoodKit.json");

    public static void Register(Spec spec) => Specs[spec.Id] = spec;

    public static Placed? Place(string id, Vector3 position)
    {
        if (!Specs.TryGetValue(id, out var spec)) return null;
        var p = Spawn(new Placed(spec, position));
        Save();
        return p;
    }

    public static void Remove(Placed p)
    {
        UnityEngine.Object.Destroy(p.Go);
        p.Go = null;
        All.Remove(p);
        Save();
    }

    public static void UpdateRecord(Placed p) => Save();

    public static void Load()
    {
        All.Clear();
        if (!File.Exists(SavePath)) return;
        foreach (var r in JsonSerializer.Deserialize<List<Rec>>(File.ReadAllText(SavePath)) ?? new())
            if (Specs.TryGetValue(r.Id, out var spec))
                Spawn(new Placed(spec, new Vector3(r.X, r.Y, r.Z)) { Channel = r.Channel, Text = r.Text });
    }

    /// <summary>The nearest placed object ahead of the eye, within reach and half a unit of its line of sight.</summary>
    public static Placed? Aimed(Transform eye, float reach)
    {
        Placed? best = null;
        float bestAlong = float.MaxValue;
        foreach (var p in All)
        {
            if (p.Go == null) continue;
            var to = p.Go.transform.position - eye.position;
            float along = Vector3.Dot(to, eye.forward);
            if (along < 0f || along > reach || along >= bestAlong) continue;
            if ((to - eye.forward * along).magnitude > 0.5f) continue;
            best = p;
            bestAlong = along;
        }
        return best;
    }

    private static Placed Spawn(Placed p)
    {
        p.Go = p.Spec.Model();
        p.Go.transform.position = p.Position;
        All.Add(p);
        return p;
    }

    private static void Save()
    {
        var dir = Path.GetDirectoryName(SavePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var recs = All.Select(p => new Rec(p.Spec.Id, p.Position.x, p.Position.y, p.Position.z, p.Channel, p.Text));
        File.WriteAllText(SavePath, JsonSerializer.Serialize(recs));
    }
}
