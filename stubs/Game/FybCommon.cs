// Stand-in for FybCommon's menu API, another library that no registry here serves: it keeps the
// set of open menus and frees the cursor while any is open.
using System.Collections.Generic;
using UnityEngine;

namespace FybCommon;

public static class FortifyApi
{
    private static readonly HashSet<string> Open = new();

    public static void OpenMenu(string name) { Open.Add(name); Apply(); }
    public static void CloseMenu(string name) { Open.Remove(name); Apply(); }

    private static void Apply()
    {
        Cursor.visible = Open.Count > 0;
        Cursor.lockState = Open.Count > 0 ? CursorLockMode.None : CursorLockMode.Locked;
    }
}
