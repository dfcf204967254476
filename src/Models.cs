/*
 * Builds models from simple pieces. Mat caches one material per key for the whole session, and
 * Prim places a primitive under a parent with local position, scale and optional rotation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WoodKit;

public static class Models
{
    private static readonly Dictionary<string, Material> Mats = new();

    public static GameObject NewRoot(string name) => new(name);

    /// <summary>One material per key, made on the game's lit shader the first time the key is asked for.</summary>
    public static Material Mat(string key, Color color, float metallic, float smoothness, Color? emission)
    {
        // A cached key returns the first material unchanged, so a later call with another colour
        // or emission for the same key has no effect.
        if (Mats.TryGetValue(key, out var m)) return m;
        m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = key, color = color };
        m.SetFloat("_Metallic", metallic);
        m.SetFloat("_Smoothness", smoothness);
        if (emission is Color e)
        {
            // The _EMISSION keyword must be enabled for _EmissionColor to light the material.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", e);
        }
        return Mats[key] = m;
    }

    public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 localPosition, Vector3 scale,
        Material material, Vector3? euler, bool collider)
    {
        var g = GameObject.CreatePrimitive(type);
        // Passing false keeps the given position and scale relative to the parent.
        g.transform.SetParent(parent, false);
        g.transform.localPosition = localPosition;
        g.transform.localScale = scale;
        if (euler is Vector3 e) g.transform.localEulerAngles = e;
        g.GetComponent<MeshRenderer>()!.sharedMaterial = material;
        if (!collider) Object.Destroy(g.GetComponent<Collider>());
        return g;
    }
}
