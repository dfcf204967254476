/*
 * Registers the neon sign as a placeable kind once at start and reloads placed objects on every
 * scene. Each frame it updates all signs, finds the placed object the main camera aims at within
 * 2.5 units, and keeps that object's hint for OnGUI to draw. Holding right mouse on the same
 * object for half a second of unscaled time removes it. OnUpdate clears and sets the hint that
 * OnGUI reads, so it must run first in a frame.
 */
using MelonLoader;
using NeonSigns;
using UnityEngine;

[assembly: MelonInfo(typeof(WoodKit.Core), "NeonSigns", "1.0.0", "WoodKit")]

namespace WoodKit;

public class Core : MelonMod
{
    public static MelonLogger.Instance? Log;
    public static KeyCode ViewKey = KeyCode.E;

    private const float Reach = 2.5f;
    private const float HoldToPickUp = 0.5f;
    private string? _hint;
    private Placement.Placed? _held;
    private float _heldSince;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Placement.Register(new Placement.Spec("ns_neonsign", NeonSign.Model, NeonSign.TryUse));
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        NeonSign.Reset();
        Placement.Load();
    }

    public override void OnUpdate()
    {
        NeonSign.UpdateAll();
        _hint = null;
        var eye = Camera.main;
        var p = NeonSign.Open || eye == null ? null : Placement.Aimed(eye.transform, Reach);
        if (p == null) { _held = null; return; }
        if (p.Spec.Use(p, out var hint)) _hint = hint;
        // Opening the menu or releasing the button drops the hold.
        if (NeonSign.Open || !InputUtil.RawHeld(KeyCode.Mouse1)) { _held = null; return; }
        // The first held frame only starts the timer, and aiming at another object restarts it.
        if (_held != p) { _held = p; _heldSince = Time.unscaledTime; return; }
        if (Time.unscaledTime - _heldSince < HoldToPickUp) return;
        _held = null;
        Placement.Remove(p);
        Log?.Msg($"Picked up {p.Spec.Id}.");
    }

    public override void OnGUI()
    {
        NeonSign.DrawGui();
        if (_hint == null || NeonSign.Open) return;
        Ui.Text(new Rect(0f, Screen.height * 0.5f + 40f, Screen.width, 30f), _hint, 18, Color.white,
            TextAnchor.MiddleCenter, true, true);
    }
}
