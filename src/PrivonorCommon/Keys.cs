using System;
using UnityEngine;

namespace BELTEBEX.PrivonorCommon;

public static class Keys
{
    /// <summary>The key with this name, or the fallback when there is none.</summary>
    public static KeyCode Parse(string text, KeyCode fallback) =>
        Enum.TryParse<KeyCode>(text?.Trim(), true, out var key) && Enum.IsDefined(key) ? key : fallback;

    /// <summary>The key went down this frame, whether or not a game is loaded.</summary>
    public static bool RawDown(KeyCode key) => Input.GetKeyDown(key);
}
