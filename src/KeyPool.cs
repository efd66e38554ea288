/*
 * Turns typed key names into Input System binding paths and works out which keys a scramble may
 * move from and to. ToPath and the Is checks bring paths to one lowercase form, limited to
 * keyboard keys and five mouse buttons. SourceKeys gathers the keys bound to eligible actions
 * minus those used by locked actions, while FreeKeys keeps allowed keys that nothing is bound to
 * and whose described name is plain ASCII. The parsers read the free-text config lists, and
 * ScrambleResult and StoredBinding carry a scramble's outcome and a binding kept between games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace LethalKeys
{
    internal static class KeyPool
    {
        internal const string KeyboardPrefix = "<keyboard>/";
        internal const string MousePrefix = "<mouse>/";

        // Les seuls boutons de souris réalistes pour un bind.
        internal static readonly string[] MouseButtons =
        {
            "<mouse>/leftbutton", "<mouse>/rightbutton", "<mouse>/middlebutton",
            "<mouse>/forwardbutton", "<mouse>/backbutton",
        };

        // ── Noms saisis → binding path ──────────────────────────────────────

        internal static string ToPath(string name)
        {
            // Examples: "<Keyboard>/A" is already a path and becomes "<keyboard>/a";
            // "mouse/leftButton" becomes "<mouse>/leftbutton" because Substring(6) drops "mouse/";
            // "Space" becomes "<keyboard>/space".
            string n = name.Trim();
            if (n.StartsWith("<"))
                return Normalize(n);
            if (n.StartsWith("mouse/", StringComparison.OrdinalIgnoreCase))
                return MousePrefix + n.Substring(6).ToLowerInvariant();
            // autrement : touche clavier simple
            return KeyboardPrefix + n.ToLowerInvariant();
        }

        internal static string Normalize(string path) => path?.Trim().ToLowerInvariant() ?? "";
        internal static bool IsKeyboard(string path) => Normalize(path).StartsWith(KeyboardPrefix, StringComparison.Ordinal);
        /// <summary>
        /// Only the five listed buttons count, so any other mouse path is never bindable.
        /// </summary>
        internal static bool IsMouseButton(string path) => MouseButtons.Contains(Normalize(path));
        internal static bool IsBindable(string path) => IsKeyboard(path) || IsMouseButton(path);

        // ── Où retirer / où mettre ──────────────────────────────────────────

        // Toutes les touches déjà prises, sur tous les devices, toutes actions confondues.
        internal static HashSet<string> OccupiedKeys()
        {
            var occupied = new HashSet<string>();

            void Collect(InputAction action)
            {
                foreach (var b in action.bindings)
                {
                    // A composite parent has no key of its own; its parts are separate bindings
                    // and are collected one by one.
                    if (!b.isComposite && IsBindable(b.effectivePath))
                        occupied.Add(Normalize(b.effectivePath));
                }
            }

            if (InputSystem.actions != null)
                foreach (var a in InputSystem.actions) Collect(a);
            // Enabled actions may come from assets other than the global one, so both sources are
            // scanned and the set merges any duplicates.
            foreach (var a in InputSystem.ListEnabledActions()) Collect(a);

            return occupied;
        }

        // Action verrouillée : ses touches ne sont jamais ni sources, ni cibles.
        static readonly HashSet<string> LockedActions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "OpenMenu", "EnableChat", "SubmitChat" };

        internal static List<string> SourceKeys(ICollection<string> eligibleActions)
        {
            var keys = new HashSet<string>();   // touches d'actions déverrouillées
            var locked = new HashSet<string>(); // touches prises par une action verrouillée

            var asset = InputSystem.actions;
            if (asset == null) return new List<string>();

            foreach (var action in asset)
            {
                bool eligible = eligibleActions.Contains(action.name);
                bool isLocked = LockedActions.Contains(action.name);
                // Actions that are neither eligible nor locked neither give nor block keys.
                if (!eligible && !isLocked) continue;

                foreach (var binding in action.bindings)
                {
                    if (binding.isComposite || !IsBindable(binding.effectivePath)) continue;
                    string key = Normalize(binding.effectivePath);
                    // An action that is both eligible and locked is treated as locked only.
                    if (isLocked)
                        locked.Add(key);
                    else
                        keys.Add(key);
                }
            }

            // Removing locked keys afterwards means a key shared by an eligible action and a
            // locked action is never picked as a source.
            keys.ExceptWith(locked);
            return keys.ToList();
        }

        internal static List<string> FreeKeys(IEnumerable<string> allowedKeys)
        {
            var occupied = OccupiedKeys();
            // Allowed keys are compared exactly as given, so they must already be normalized
            // paths, as ParseKeyList produces.
            return allowedKeys.Where(IsBindable)
                              .Where(k => !occupied.Contains(k))
                              .Where(k => IsHudFriendly(KeyScrambler.Describe(k)))
                              .ToList();
        }

        // Le HUD de Lethal ne sait afficher que l'ASCII : touche media (Undefined),
        // touche internationale ou accentuee = cible invisible.
        static bool IsHudFriendly(string name)
            => !string.IsNullOrEmpty(name) && name.All(c => c >= 32 && c < 127);

        // ── Liste de touches (ExtraKeys) ────────────────────────────────────

        // Sépare une liste libre ("Z, j k;l") en binding paths dédupliqués.
        internal static List<string> ParseKeyList(string csv)
        {
            var result = new List<string>();
            var raw = (csv ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var r in raw)
            {
                string name = r.Trim();
                string path = ToPath(name);
                // The control lookup runs only when a keyboard is present; without one, any
                // keyboard name passes unchecked.
                bool unknownKey = IsKeyboard(path)
                                  && Keyboard.current is Keyboard kb
                                  && InputControlPath.TryFindControl(kb, path) == null;
                if (!IsBindable(path) || unknownKey)
                {
                    Plugin.Log.LogWarning($"ExtraKeys : '{name}' ignorée (ni une touche clavier, ni un bouton de souris).");
                    continue;
                }
                // Duplicates are checked after lowercasing, so "Z" and "z" yield a single entry.
                if (!result.Contains(path)) result.Add(path);
            }
            return result;
        }

        // Sépare une liste de noms d'actions ("Move, Jump") en set insensible à la casse.
        internal static HashSet<string> ParseNameList(string csv)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var raw = (csv ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The set ignores case, so "jump" and "Jump" collapse into one name.
            foreach (var r in raw) set.Add(r.Trim());
            return set;
        }

        // ── Groupes de touches par défaut ───────────────────────────────────

        // Sert à pré-remplir le .cfg (champ description) et la config en jeu.
        internal static readonly (string Group, string[] Keys)[] DefaultKeyGroups =
        {
            ("Touches - Lettres",   "abcdefghijklmnopqrstuvwxyz".Select(c => c.ToString()).ToArray()),
            ("Touches - Chiffres",  "0123456789".Select(c => c.ToString()).ToArray()),
            ("Touches - Speciales", new[] { "space", "shift", "ctrl", "tab", "comma", "period",
                                            "semicolon", "quote", "leftBracket", "rightBracket",
                                            "minus", "equals" }),
            ("Touches - Souris",    new[] { "mouse/leftButton", "mouse/rightButton", "mouse/middleButton",
                                            "mouse/forwardButton", "mouse/backButton" }),
        };
    }

    // Résultat d'un mélange : touche source, touche cible et actions touchées.
    internal sealed class ScrambleResult
    {
        /// <summary>
        /// Normalized path of the key the bindings were moved away from.
        /// </summary>
        public string FromPath;
        public string ToPath;
        /// <summary>
        /// Display names of the eligible actions whose bindings moved; non-eligible actions moved
        /// along with them are not listed.
        /// </summary>
        public List<string> Actions = new List<string>();

        /// <summary>
        /// For the Jump action moved from 1 to 5 this gives "Sauter : Touche 1 -&gt; Touche 5".
        /// </summary>
        public string Describe()
            => string.Join(", ", Actions) + " : " + KeyScrambler.Describe(FromPath) + " -> " + KeyScrambler.Describe(ToPath);
    }

    // Binding mémorisé d'une partie à l'autre : action, index, touche cible.
    internal readonly struct StoredBinding
    {
        public readonly string ActionName;
        /// <summary>
        /// Index into the action's bindings list; Import skips the entry when it is out of range
        /// for the action it finds.
        /// </summary>
        public readonly int BindingIndex;
        public readonly string ToPath;

        public StoredBinding(string actionName, int bindingIndex, string toPath)
        {
            ActionName = actionName;
            BindingIndex = bindingIndex;
            ToPath = toPath;
        }
    }
}
