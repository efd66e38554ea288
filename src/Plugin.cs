/*
 * Plugin entry point. Awake binds the config, applies every Harmony patch in the assembly and
 * watches scene loads. The static helpers turn the current config into the action names and target
 * key paths that the patches hand to KeyScrambler.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace LethalKeys
{
    [BepInPlugin(Guid, "LethalKeys", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "lethalkeys";

        internal static ManualLogSource Log;
        internal static ConfigEntry<string> Actions;
        internal static ConfigEntry<string> ExtraKeys;
        internal static readonly Dictionary<string, ConfigEntry<bool>> Groups = new Dictionary<string, ConfigEntry<bool>>();

        private void Awake()
        {
            Log = Logger;
            // The default lists the display-name keys that hold no "/", joined by ", ", which the
            // tests read as "Move, Jump, Sprint, ...".
            Actions = Config.Bind("Général", "Actions",
                string.Join(", ", KeyScrambler.DisplayNames.Keys.Where(k => !k.Contains("/"))),
                "Actions dont les touches peuvent être déplacées, séparées par des virgules.");
            foreach (var (group, keys) in KeyPool.DefaultKeyGroups)
                Groups[group] = Config.Bind("Cibles", group, true, "Touches cibles : " + string.Join(" ", keys));
            ExtraKeys = Config.Bind("Cibles", "ExtraKeys", "",
                "Autres touches cibles, séparées par des virgules (ex. : f1, mouse/forwardButton).");

            new Harmony(Guid).PatchAll();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo("LethalKeys chargé.");
        }

        // The config is read each time it is used, so a change needs no restart.
        internal static HashSet<string> EligibleActions() => KeyPool.ParseNameList(Actions.Value);

        /// <summary>
        /// The keys of enabled groups come first, in group order and as paths, followed by the
        /// extra keys, with exact repeats dropped.
        /// </summary>
        internal static List<string> TargetKeys()
            => KeyPool.DefaultKeyGroups.Where(g => Groups[g.Group].Value)
                      .SelectMany(g => g.Keys.Select(KeyPool.ToPath))
                      .Concat(KeyPool.ParseKeyList(ExtraKeys.Value))
                      .Distinct()
                      .ToList();

        /// <summary>
        /// Returning to the main menu undoes every move and empties the queue. Unlike being fired,
        /// it keeps the saved moves, which a later join applies again.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "MainMenu") return;
            KeyScrambler.ResetAll();
            Hud.ClearQueue();
        }
    }
}
