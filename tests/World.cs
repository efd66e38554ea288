using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LethalKeys.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The plugin's state is static and Harmony's patches are per process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalKeys.Tests
{
    // The example's game with the plugin loaded once, as the mod loader does.
    internal static class World
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "lethalkeys-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string DefaultActions;
        private static readonly StringWriter Output = new StringWriter();

        static World()
        {
            Console.SetOut(Output);
            Game.Start(Root);
            DefaultActions = Plugin.Actions.Value;
        }

        // A new game in a new folder, the plugin's moves and config back to where they start.
        internal static void New(string who = "host S1")
        {
            KeyScrambler.ResetAll();
            Hud.ClearQueue();
            Game.Build();
            Paths.ConfigPath = Application.persistentDataPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Time.time += 100f;
            Plugin.Actions.Value = DefaultActions;
            Plugin.ExtraKeys.Value = "";
            foreach (var group in Plugin.Groups.Values) group.Value = true;
            Game.Run(who);
            Take();
        }

        // What the game printed since the last call.
        internal static string Take()
        {
            string text = Output.ToString();
            Output.GetStringBuilder().Clear();
            return text;
        }

        internal static void OnlyTargets(string actions, string extraKeys, string group = null)
        {
            Plugin.Actions.Value = actions;
            Plugin.ExtraKeys.Value = extraKeys;
            foreach (var entry in Plugin.Groups) entry.Value.Value = entry.Key == group;
        }

        internal static string PathOf(string action, int index = 0) => InputSystem.actions.FindAction(action).bindings[index].effectivePath;

        internal static List<(string Action, string Path)> Bindings()
            => InputSystem.actions.SelectMany(a => a.bindings.Where(b => !b.isComposite).Select(b => (a.name, b.effectivePath))).ToList();

        internal static IEnumerable<string> Lines(IEnumerable<StoredBinding> stored)
            => stored.Select(b => $"{b.ActionName}|{b.BindingIndex}|{b.ToPath}");
    }
}
