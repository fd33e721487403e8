/*
 * Draws an IMGUI window that lists the entries of one BepInEx config file under section headers
 * and lets the user edit them as text drafts. Initialize must run before Toggle, because opening
 * reads the file's keys, and each opening rebuilds the rows from the currently stored values.
 * Edits stay in the drafts until Apply writes the changed ones and saves the file, while Reset
 * replaces the drafts with the stored values. The window is drawn only while IsOpen is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>In-game editor of our config file.</summary>
public sealed class ConfigEditorWindow : MonoBehaviour
{
    private const int WindowId = 1380274251;
    private const float WindowWidth = 680f;
    private const float WindowHeight = 640f;
    private const float NameWidth = 200f;
    private const float ScopeWidth = 150f;
    private const float HintHeight = 54f;
    private const string Title = "Rope Carabiner — настройки";
    private const string ApplyText = "Применить";
    private const string ResetText = "Сбросить";
    private const string CloseText = "Закрыть";
    private const string Note = "Толщина и цвет — для новых верёвок. «на тебя» — силы считает твоя игра для твоего персонажа. Наведи на имя — подсказка.";
    // BepInEx stores booleans as lowercase words, and so do we feed it.
    private const string TrueText = "true";

    private readonly List<ConfigRow> _rows = new List<ConfigRow>();
    private ConfigFile _file;
    private Rect _window;
    private Vector2 _scroll;

    public bool IsOpen { get; private set; }

    private void OnGUI()
    {
        if (!IsOpen)
        {
            return;
        }

        // GUI.Window returns the rectangle after any dragging, so storing it back keeps the window
        // where the user left it.
        _window = GUI.Window(WindowId, _window, DrawWindow, Title);
    }

    public void Initialize(ConfigFile file)
    {
        _file = file;
        // Centred on the screen size at initialisation; for example, a 1920×1080 screen puts the
        // corner at ((1920−680)/2, (1080−640)/2) = (620, 220).
        _window = new Rect(
            (Screen.width - WindowWidth) / 2f,
            (Screen.height - WindowHeight) / 2f,
            WindowWidth,
            WindowHeight);
    }

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    public void Close()
    {
        IsOpen = false;
    }

    private void Open()
    {
        // Our own keys only; another mod's settings stay out of this window.
        _rows.Clear();
        // Sorting by section keeps each section's keys together, which the header logic in
        // DrawWindow relies on.
        foreach (ConfigEntryBase entry in _file.Keys
                     .OrderBy(definition => definition.Section)
                     .Select(definition => _file[definition]))
        {
            _rows.Add(new ConfigRow(entry));
        }

        IsOpen = true;
    }

    private void DrawWindow(int id)
    {
        _scroll = GUILayout.BeginScrollView(_scroll);
        string section = null;
        foreach (ConfigRow row in _rows)
        {
            // A header is printed only when the section differs from the previous row's, so it
            // appears once per run of equal sections.
            if (row.Entry.Definition.Section != section)
            {
                section = row.Entry.Definition.Section;
                GUILayout.Label($"[{section}]");
            }

            DrawRow(row);
        }

        GUILayout.EndScrollView();

        // GUI.tooltip holds the description of the name label under the mouse, taken from the
        // GUIContent built in DrawRow; when it is empty, the general note is shown.
        string hint = GUI.tooltip;
        GUILayout.Label(string.IsNullOrEmpty(hint) ? Note : hint, GUILayout.Height(HintHeight));
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(ApplyText))
        {
            Apply();
        }

        if (GUILayout.Button(ResetText))
        {
            Revert();
        }

        if (GUILayout.Button(CloseText))
        {
            Close();
        }

        GUILayout.EndHorizontal();
        GUI.DragWindow();
    }

    private void DrawRow(ConfigRow row)
    {
        ConfigEntryBase entry = row.Entry;
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent(entry.Definition.Key, entry.Description.Description), GUILayout.Width(NameWidth));
        GUILayout.Label(SettingScopes.Of(entry.Definition.Key), GUILayout.Width(ScopeWidth));
        if (entry.SettingType == typeof(bool))
        {
            // The checkbox reads the draft as true only when it equals "true", and it writes back
            // "true" or "false".
            bool value = GUILayout.Toggle(row.Draft == TrueText, string.Empty);
            row.Draft = value ? TrueText : false.ToString().ToLowerInvariant();
        }
        else if (entry.SettingType.IsEnum)
        {
            // Each click on the button advances the draft to the next enum name.
            if (GUILayout.Button(row.Draft))
            {
                row.Draft = NextEnum(entry.SettingType, row.Draft);
            }
        }
        else
        {
            // Other types are edited as raw serialized text, which reaches the entry only on
            // Apply.
            row.Draft = GUILayout.TextField(row.Draft);
        }

        GUILayout.EndHorizontal();
    }

    private void Apply()
    {
        foreach (ConfigRow row in _rows)
        {
            // Only drafts that differ from the stored text are written, so untouched entries are
            // not set again.
            if (row.Draft != row.Entry.GetSerializedValue())
            {
                row.Entry.SetSerializedValue(row.Draft);
            }
        }

        _file.Save();
        // Reloads every draft from its entry, so the fields show what each entry serializes to
        // after the write.
        Revert();
    }

    private void Revert()
    {
        foreach (ConfigRow row in _rows)
        {
            row.Draft = row.Entry.GetSerializedValue();
        }
    }

    // Cycles to the next value, back to the first after the last.
    private string NextEnum(Type type, string current)
    {
        string[] names = Enum.GetNames(type);
        // A name that is not found gives index −1, so the result is the first name. With names A,
        // B, C, current C gives (2+1) % 3 = 0, which is A.
        int index = Array.IndexOf(names, current);
        return names[(index + 1) % names.Length];
    }

    /// <summary>One editable setting and the text it holds while its window is open.</summary>
    private sealed class ConfigRow
    {
        public ConfigRow(ConfigEntryBase entry)
        {
            Entry = entry;
            Draft = entry.GetSerializedValue();
        }

        public ConfigEntryBase Entry { get; }

        public string Draft { get; set; }
    }
}
