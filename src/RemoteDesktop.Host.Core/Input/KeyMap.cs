/*
 * Translates web keyboard key codes such as "KeyA" or "ArrowUp" into Win32 virtual-key codes, plus
 * a flag saying whether the key counts as extended. The lookup table is built once when the type
 * is first used, and TryMap only reads it.
 */
using System;
using System.Collections.Generic;

namespace RemoteDesktop.Host.Core.Input;

/// <summary>
/// Peta kode tombol web ke kode tombol maya Win32.
/// </summary>
public static class KeyMap
{
    /// <summary>
    /// Keys that must be reported with the extended flag. Every entry here is also in Map, so a
    /// code missing from Map is never marked extended.
    /// </summary>
    private static readonly HashSet<string> Extended = new()
    {
        "ArrowUp", "ArrowDown", "ArrowLeft", "ArrowRight",
        "Insert", "Delete", "Home", "End", "PageUp", "PageDown",
        "NumLock", "NumpadDivide", "NumpadEnter",
        "ControlRight", "AltRight", "PrintScreen",
        "MetaLeft", "MetaRight", "ContextMenu",
    };

    /// <summary>
    /// Built once during type initialisation; later calls only read it.
    /// </summary>
    private static readonly Dictionary<string, ushort> Map = Build();

    /// <summary>
    /// Fails with key 0 and no extended flag on null or empty input. Otherwise the flag comes from
    /// Extended and the key from Map. Unknown or wrongly cased codes such as "keya" fail, because
    /// the lookup is ordinal and case-sensitive.
    /// </summary>
    public static bool TryMap(string? code, out ushort virtualKey, out bool isExtended)
    {
        if (string.IsNullOrEmpty(code))
        {
            virtualKey = 0;
            isExtended = false;
            return false;
        }

        isExtended = Extended.Contains(code);
        return Map.TryGetValue(code, out virtualKey);
    }

    private static Dictionary<string, ushort> Build()
    {
        var map = new Dictionary<string, ushort>(StringComparer.Ordinal);

        // Letters map to their uppercase character code, so "KeyA" gives 65. Digits start at 48,
        // so "Digit7" gives 55. Function keys start at 112: 111 + 1 gives F1 = 112 and F12 = 123.
        // Numpad digits start at 96, so "Numpad3" gives 99.
        for (var huruf = 'A'; huruf <= 'Z'; huruf++) map[$"Key{huruf}"] = huruf;
        for (var i = 0; i <= 9; i++) map[$"Digit{i}"] = (ushort)(48 + i);
        for (var i = 1; i <= 12; i++) map[$"F{i}"] = (ushort)(111 + i);
        for (var i = 0; i <= 9; i++) map[$"Numpad{i}"] = (ushort)(96 + i);

        map["Escape"] = 27;
        map["Tab"] = 9;
        map["CapsLock"] = 20;
        map["Space"] = 32;
        map["Enter"] = 13;
        map["Backspace"] = 8;
        map["ShiftLeft"] = 160;
        map["ShiftRight"] = 161;
        map["ControlLeft"] = 162;
        map["ControlRight"] = 163;
        map["AltLeft"] = 164;
        map["AltRight"] = 165;
        map["MetaLeft"] = 91;
        map["MetaRight"] = 92;
        map["ContextMenu"] = 93;
        map["ArrowLeft"] = 37;
        map["ArrowUp"] = 38;
        map["ArrowRight"] = 39;
        map["ArrowDown"] = 40;
        map["Insert"] = 45;
        map["Delete"] = 46;
        map["Home"] = 36;
        map["End"] = 35;
        map["PageUp"] = 33;
        map["PageDown"] = 34;
        map["Minus"] = 189;
        map["Equal"] = 187;
        map["BracketLeft"] = 219;
        map["BracketRight"] = 221;
        map["Backslash"] = 220;
        map["Semicolon"] = 186;
        map["Quote"] = 222;
        map["Backquote"] = 192;
        map["Comma"] = 188;
        map["Period"] = 190;
        map["Slash"] = 191;
        map["IntlBackslash"] = 226;
        map["NumpadMultiply"] = 106;
        map["NumpadAdd"] = 107;
        map["NumpadSubtract"] = 109;
        map["NumpadDecimal"] = 110;
        map["NumpadDivide"] = 111;
        // Shares 13 with Enter; only the extended flag from TryMap tells the two keys apart.
        map["NumpadEnter"] = 13;
        map["NumLock"] = 144;
        map["ScrollLock"] = 145;
        map["Pause"] = 19;
        map["PrintScreen"] = 44;

        return map;
    }
}
