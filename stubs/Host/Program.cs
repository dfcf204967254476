// Stands in for the game and its mod loader, which cannot run here: it starts the mod as the loader
// does, then runs one frame per line of standard input. The README lists the words a line takes.
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using WoodKit;

var mod = new Core();
mod.OnInitializeMelon();
var player = new Player();
Player.Local = player;
var camera = new GameObject("Main Camera").AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 1.6f, 0f);
Camera.main = camera;
mod.OnSceneWasInitialized(1, "Main");

string? line;
while ((line = Console.ReadLine()) != null)
{
    Input.Pressed.Clear();
    Input.Held.Clear();
    Input.Typed = "";
    bool click = false, show = false;
    int typeAt = (" " + line).IndexOf(" type:");
    if (typeAt >= 0)
    {
        Input.Typed = line[(typeAt + 5)..].Replace("\\n", "\n").Replace("\\b", "\b");
        line = line[..typeAt];
    }
    foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        var (verb, arg) = word.IndexOf(':') is var i and > 0 ? (word[..i], word[(i + 1)..]) : (word, "");
        switch (verb)
        {
            case "click":
                var xy = Numbers(arg);
                Event.current.mousePosition = new Vector2(xy[0], xy[1]);
                click = true;
                break;
            case "place": Placement.Place("ns_neonsign", Point(arg)); break;
            case "eye": camera.transform.position = Point(arg); break;
            case "arrest": player.IsArrested = true; break;
            case "sleep": player.IsSleeping = true; break;
            case "die": player.Health.IsAlive = false; break;
            case "wake": player.IsArrested = player.IsSleeping = false; player.Health.IsAlive = true; break;
            case "nolegacy": Input.LegacyDisabled = true; break;
            case "scene": mod.OnSceneWasInitialized(1, "Main"); break;
            case "show": show = true; break;
            default:
                bool held = verb.StartsWith('+');
                if (Enum.TryParse<KeyCode>(held ? verb[1..] : verb, out var key)) (held ? Input.Held : Input.Pressed).Add(key);
                else Console.WriteLine($"host: unknown word \"{word}\"");
                break;
        }
    }
    Time.frameCount++;
    // Time advances by a fixed 0.1 s per frame here, whereas in the game it follows real time.
    Time.unscaledTime += 0.1f;
    mod.OnUpdate();
    GUI.Labels.Clear();
    Event.current.type = click ? EventType.MouseDown : EventType.Repaint;
    // OnGUI runs once per frame with a single event here, whereas Unity calls it several times a
    // frame, once per GUI event such as layout and repaint.
    mod.OnGUI();
    if (show) foreach (var label in GUI.Labels.Distinct()) Console.WriteLine("screen: " + label.Replace("\n", "\nscreen: "));
}

foreach (var p in Placement.All)
{
    var root = p.Go!.transform;
    var plate = root.Find("NeonBack")!.localScale;
    int vertices = root.Find("NeonTubes")?.gameObject.GetComponent<MeshFilter>()?.sharedMesh?.vertices.Length ?? 0;
    var light = root.Find("NeonGlow")!.gameObject.GetComponent<Light>()!;
    Console.WriteLine($"sign \"{p.Text?.Replace('\n', '/') ?? "(default)"}\" channel {p.Channel} at {p.Position}: " +
        $"plate {plate.x:F4} x {plate.y:F4}, tubes {vertices} vertices, light {light.color} range {light.range:F2}");
}

static float[] Numbers(string s) => s.Split(',').Select(n => float.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
static Vector3 Point(string s) { var n = Numbers(s); return new Vector3(n[0], n[1], n[2]); }
