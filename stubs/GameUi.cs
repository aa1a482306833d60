// Stand-in for the game's input, texts and panels (Valheim's ZInput, Localization, Utils,
// StringExtensionMethods, Console, Chat, Menu, InventoryGui, Minimap, StoreGui, TextInput).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

// Keys the player holds and the wheel turned in this frame.
public static class ZInput
{
    private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    private static float _wheel;

    public static void Press(KeyCode key)
    {
        if (Held.Add(key))
        {
            Down.Add(key);
        }
    }

    public static void Release(KeyCode key) => Held.Remove(key);

    public static void Scroll(float delta) => _wheel += delta;

    // A key goes down for one frame; the wheel turns for one frame.
    public static void EndFrame()
    {
        Down.Clear();
        _wheel = 0f;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => _wheel;
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    // $tokens with a translation are replaced; others stay as they are.
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class Utils
{
    // "Beech1(Clone)" or "Beech1 (2)" → "Beech1".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

public static class StringExtensionMethods
{
    // A hash that is the same in every run and on every peer (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Console
{
    public static bool Shown;
    public static bool IsVisible() => Shown;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_focused;
}

public static class Menu
{
    public static bool Shown;
    public static bool IsVisible() => Shown;
}

public static class InventoryGui
{
    public static bool Shown;
    public static bool IsVisible() => Shown;
}

public static class Minimap
{
    public static bool Shown;
    public static bool IsOpen() => Shown;
}

public static class StoreGui
{
    public static bool Shown;
    public static bool IsVisible() => Shown;
}

public static class TextInput
{
    public static bool Shown;
    public static bool IsVisible() => Shown;
}
