using UnityEngine;

namespace WoodKit;

public static class InputUtil
{
    /// <summary>While set, Down reports no key, so typing fires no hotkey. The raw reads ignore it.</summary>
    public static bool Suppressed;

    public static bool Down(KeyCode key) => !Suppressed && Input.GetKeyDown(key);
    public static bool RawDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool RawHeld(KeyCode key) => Input.GetKey(key);
}
