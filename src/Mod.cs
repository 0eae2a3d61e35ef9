using System;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Rewired;

namespace SoDQuickMenu
{
    [BepInPlugin("alnotra.sod.quickmenu", "Quick Menu", VER)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// The version, as the BepInPlugin attribute above gives it.
        /// </summary>
        public const string VER = "1.1.0";
        internal static BepInEx.Logging.ManualLogSource L;

        internal static ConfigEntry<KeyCode> OpenKey;
        internal static ConfigEntry<bool> UsePad, BoardChord;
        internal static ConfigEntry<string> Style, Pages;
        internal static ConfigEntry<int> MaxPerRing, TestEntries;

        public override void Load()
        {
            // Log is an instance member of the plugin, so it is kept in a static for other classes
            // to write through.
            L = Log;
            // Section and key names are what saved config files match on, so renaming one drops
            // the player's stored value.
            OpenKey    = Config.Bind("Controls", "OpenKey", KeyCode.G, "Opens and closes the quick menu.");
            UsePad     = Config.Bind("Controls", "DPadDown", true, "D-pad Down on a controller opens and closes the quick menu.");
            BoardChord = Config.Bind("Controls", "XYOnCaseBoard", true,
                "On the case board, where D-pad Down moves around the board, pressing X and Y together (Square and Triangle on PlayStation) opens and closes the quick menu.");
            Style      = Config.Bind("Look", "Style", "Red",
                "Red: deep red with a pink edge. Game: the navy and maroon colours of the game's case board tabs. Both use the game's menu font.");
            Pages      = Config.Bind("Pages", "Pages", "Auto",
                "Auto: one ring while everything fits, split into pages by mod once it is crowded (and for mods that ask for their own page). Off: always one ring. OnePerMod: every mod on its own page.");
            MaxPerRing = Config.Bind("Pages", "MaxPerRing", 12,
                "In Auto, how many entries fit in one ring before it is split into pages (6 to 20).");
            TestEntries = Config.Bind("Debug", "TestEntries", 0,
                "Adds this many dummy entries from a pretend mod, plus three on a pretend mod's own page, to try the pages. The dummies only write a log line. 0 = none.");
            // Comes after every Bind so the Menu component never reads a null setting.
            AddComponent<Menu>();
            L.LogInfo($"Quick Menu {VER} loaded");
        }
    }

    // One entry in the menu, as another mod asked for it. Page is null for a
    // normal entry, or the name of a page of its own.
    internal sealed class Entry
    {
        public string Id = "";
        /// <summary>
        /// The defaults let a caller invoke Label and Run without null checks.
        /// </summary>
        public Func<string> Label = () => null;
        public Action Run = () => { };
        public string Page;
        // The mod that registered it, for pages to be laid out by.
        public string Mod = "";
    }

    // The keyboard as the menu reads it.
    internal static class Keys
    {
        // True in the frame the key is pressed.
        public static bool Down(KeyCode key) => Input.GetKeyDown(key);
        // True while the key is held.
        public static bool Held(KeyCode key) => Input.GetKey(key);
    }
}
