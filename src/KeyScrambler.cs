/*
 * Moves one random key of the eligible actions onto a free key by overriding bindings, and keeps
 * an ordered log of every override so it can be undone, paused, reapplied, saved and summarized.
 * Scramble picks the source and target through KeyPool. RemapKey then overrides every
 * non-composite binding on the source in the global asset and in the player's asset, and Apply
 * records each override in the log. RestorePrevious walks that log backwards and underlies
 * Suspend, Resume, Reapply and ResetAll; Export and Import turn the log into StoredBinding values
 * and back, and Describe and DisplayName build the labels shown on the HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace LethalKeys
{
    internal static class KeyScrambler
    {
        /// <summary>
        /// One override in the log: the binding it touched, the override that was there before it,
        /// and the path it set.
        /// </summary>
        private sealed class Change
        {
            public InputAction Action;
            public int BindingIndex;
            public string PreviousOverride;
            public string ToPath;
            /// <summary>
            /// Read live, so it reflects any player rebind made after the change.
            /// </summary>
            public string CurrentOverride => Action.bindings[BindingIndex].overridePath;
        }

        /// <summary>
        /// Kept in application order; one binding can appear in several entries when it is moved
        /// more than once.
        /// </summary>
        private static readonly List<Change> Changes = new List<Change>();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// True while the logged overrides are lifted from the bindings but still kept in the log
        /// for Resume.
        /// </summary>
        private static bool _suspended;

        /// <summary>
        /// Keys are action names, or action/part for composite parts, matching what BindingName
        /// builds.
        /// </summary>
        internal static readonly Dictionary<string, string> DisplayNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Move"] = "Deplacements",
                ["Move/up"] = "Avancer",
                ["Move/down"] = "Reculer",
                ["Move/left"] = "Gauche",
                ["Move/right"] = "Droite",
                ["Jump"] = "Sauter",
                ["Sprint"] = "Courir",
                ["Crouch"] = "S'accroupir",
                ["Interact"] = "Interagir",
                ["Discard"] = "Lacher",
                ["ItemSecondaryUse"] = "Objet (secondaire)",
                ["ReloadBatteries"] = "Recharger",
                ["InspectItem"] = "Inspecter",
                ["VoiceButton"] = "Parler",
                ["Emote1"] = "Emote 1",
                ["Emote2"] = "Emote 2",
                ["BuildMode"] = "Construction",
                ["ConfirmBuildMode"] = "Placer",
                ["Delete"] = "Ranger meuble",
                ["UseUtilitySlot"] = "Slot utilitaire",
                ["PingScan"] = "Scanner",
                ["ActivateItem"] = "Utiliser objet",
                ["Use"] = "Utiliser",
            };

        private static readonly Dictionary<string, string> MouseNames = new Dictionary<string, string>
        {
            ["<mouse>/leftbutton"] = "Clic gauche",
            ["<mouse>/rightbutton"] = "Clic droit",
            ["<mouse>/middlebutton"] = "Clic molette",
            ["<mouse>/forwardbutton"] = "Souris avant",
            ["<mouse>/backbutton"] = "Souris arriere",
        };

        // L'asset global, puis celui du PlayerInput du jeu s'il est distinct.
        internal static IEnumerable<InputActionAsset> Assets
        {
            get
            {
                var global = InputSystem.actions;
                if (global != null) yield return global;
                var player = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                    ? IngamePlayerSettings.Instance.playerInput.actions
                    : null;
                // Skipping the player's asset when it is the same object as the global one avoids
                // overriding each binding twice.
                if (player != null && player != global) yield return player;
            }
        }

        internal static bool HasChanges => Changes.Count > 0;

        // ── Mélange ─────────────────────────────────────────────────────────

        internal static ScrambleResult Scramble(ICollection<string> eligibleActions, IEnumerable<string> allowedKeys)
        {
            var sources = KeyPool.SourceKeys(eligibleActions);
            var targets = KeyPool.FreeKeys(allowedKeys);
            if (sources.Count == 0)
            {
                Plugin.Log.LogWarning("Scramble : aucune touche source (aucune action éligible sur le clavier ?).");
                return null;
            }
            if (targets.Count == 0)
            {
                Plugin.Log.LogWarning("Scramble : aucune touche libre, rien n'est changé.");
                return null;
            }

            // Both lists were checked non-empty above, so each Next call has a bound of at least
            // 1.
            string from = sources[Rng.Next(sources.Count)];
            string to = targets[Rng.Next(targets.Count)];
            Plugin.Log.LogInfo($"Scramble : {sources.Count} source(s) [{string.Join(" ", sources)}], {targets.Count} cible(s) libre(s).");

            var changed = RemapKey(from, to);
            var result = new ScrambleResult
            {
                FromPath = from,
                ToPath = to,
                Actions = changed.Where(n => eligibleActions.Contains(n.Split('/')[0]))
                                 .Select(DisplayName)
                                 .Distinct()
                                 .ToList(),
            };
            Plugin.Log.LogInfo("Scramble : " + result.Describe());
            return result;
        }

        internal static List<string> RemapKey(string fromPath, string toPath)
        {
            var changed = new List<string>();
            int assetCount = 0;
            foreach (var asset in Assets)
            {
                assetCount++;
                foreach (var action in asset)
                {
                    for (int i = 0; i < action.bindings.Count; i++)
                    {
                        var binding = action.bindings[i];
                        // Matching is on the effective path, so a binding the mod already moved is
                        // found under its current key and can be moved again.
                        if (binding.isComposite
                            || !string.Equals(binding.effectivePath, fromPath, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Every action bound to the source key is moved, eligible or not; locked
                        // actions are kept out earlier because SourceKeys never offers their keys.
                        Apply(action, i, toPath);
                        string name = BindingName(action, i);
                        if (!changed.Contains(name)) changed.Add(name);
                        Plugin.Log.LogInfo($"  [{asset.name}] {action.name}#{i} ({binding.name}) : {fromPath} -> {toPath}");
                    }
                }
            }
            if (assetCount == 0)
                Plugin.Log.LogWarning("RemapKey : aucun asset d'actions trouvé.");
            Plugin.Log.LogInfo($"RemapKey {Describe(fromPath)} -> {Describe(toPath)} : {changed.Count} action(s) modifiée(s).");
            return changed;
        }

        /// <summary>
        /// Records the existing override before replacing it, which is what lets RestorePrevious
        /// put it back.
        /// </summary>
        private static void Apply(InputAction action, int index, string toPath)
        {
            Changes.Add(new Change
            {
                Action = action,
                BindingIndex = index,
                PreviousOverride = action.bindings[index].overridePath,
                ToPath = toPath,
            });
            action.ApplyBindingOverride(index, toPath);
        }

        // ── Annulation / suspension ─────────────────────────────────────────

        internal static void ResetAll()
        {
            // While suspended the overrides are already lifted, so only the log is dropped.
            if (!_suspended) RestorePrevious(false);
            Plugin.Log.LogInfo($"ResetAll : {Changes.Count} binding(s) restauré(s).");
            Changes.Clear();
            _suspended = false;
        }

        internal static void Suspend(bool dropIfChangedByPlayer)
        {
            // Suspending twice, or with an empty log, does nothing.
            if (_suspended || Changes.Count == 0) return;
            RestorePrevious(dropIfChangedByPlayer);
            _suspended = true;
        }

        internal static void Resume()
        {
            if (!_suspended) return;
            _suspended = false;
            foreach (var change in Changes)
            {
                // Recapturing the override before reapplying keeps the log consistent: in forward
                // order, a later entry for the same binding records the path an earlier entry has
                // just set.
                change.PreviousOverride = change.CurrentOverride;
                change.Action.ApplyBindingOverride(change.BindingIndex, change.ToPath);
            }
        }

        internal static void Reapply(string reason)
        {
            if (Changes.Count == 0) return;
            // If the log is already suspended, Suspend returns at once and Resume alone puts the
            // overrides back.
            Suspend(false);
            Resume();
            Plugin.Log.LogInfo($"Reapply ({reason}) : {Changes.Count} binding(s) réappliqué(s).");
        }

        // Du plus récent au plus ancien ; un binding réassigné par le joueur n'est pas touché.
        private static void RestorePrevious(bool dropIfChangedByPlayer)
        {
            // Example: a binding with no override is moved from space to k, then from k to j;
            // going backwards first restores k, then removes the override, leaving the default.
            for (int i = Changes.Count - 1; i >= 0; i--)
            {
                var change = Changes[i];
                try
                {
                    // A binding that no longer shows the path the mod set was changed by the
                    // player and is left as it is; older entries for the same binding are skipped
                    // for the same reason.
                    if (!string.Equals(change.CurrentOverride, change.ToPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (dropIfChangedByPlayer)
                        {
                            Plugin.Log.LogInfo($"{change.Action.name}#{change.BindingIndex} réassigné par le joueur : abandonné par le mod.");
                            Changes.RemoveAt(i);
                        }
                        continue;
                    }
                    // An empty previous override means the binding was on its default, so the
                    // override is removed rather than set to an empty path.
                    if (string.IsNullOrEmpty(change.PreviousOverride))
                        change.Action.RemoveBindingOverride(change.BindingIndex);
                    else
                        change.Action.ApplyBindingOverride(change.BindingIndex, change.PreviousOverride);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Restauration impossible de {change.Action?.name}#{change.BindingIndex} : {e.Message}");
                }
            }
        }

        // ── Sauvegarde ──────────────────────────────────────────────────────

        // Dernier état de chaque binding de l'asset global, dans l'ordre d'application.
        internal static List<StoredBinding> Export()
        {
            var global = InputSystem.actions;
            var stored = new List<StoredBinding>();
            var seen = new HashSet<string>();
            // Walking backwards, the first entry seen for each action and index is its latest, so
            // only the final target of each binding is kept.
            for (int i = Changes.Count - 1; i >= 0; i--)
            {
                var change = Changes[i];
                // Only global-asset entries are saved; Import reapplies them to the player's asset
                // by action name.
                if (change.Action.actionMap?.asset != global) continue;
                string id = $"{change.Action.name}#{change.BindingIndex}";
                if (seen.Add(id))
                    stored.Add(new StoredBinding(change.Action.name, change.BindingIndex, change.ToPath));
            }
            // Reversing puts the kept entries back in application order.
            stored.Reverse();
            return stored;
        }

        internal static int Import(IEnumerable<StoredBinding> stored)
        {
            int restored = 0;
            foreach (var s in stored)
            {
                foreach (var asset in Assets)
                {
                    // Each stored binding is applied to every asset that has the action, and each
                    // Apply adds a log entry so ResetAll can undo it.
                    var action = asset.FindAction(s.ActionName);
                    if (action == null || s.BindingIndex < 0 || s.BindingIndex >= action.bindings.Count)
                    {
                        Plugin.Log.LogWarning($"Import : {s.ActionName}#{s.BindingIndex} introuvable dans {asset.name}, ignoré.");
                        continue;
                    }
                    Apply(action, s.BindingIndex, s.ToPath);
                    // Only applications to the global asset are counted, so a binding applied to
                    // both assets counts once.
                    if (asset == InputSystem.actions) restored++;
                }
            }
            Plugin.Log.LogInfo($"Import : {restored} binding(s) restauré(s) depuis la sauvegarde.");
            return restored;
        }

        // ── Affichage ───────────────────────────────────────────────────────

        internal static List<string> Summary(ICollection<string> eligibleActions)
        {
            var global = InputSystem.actions;
            var lines = new List<string>();
            var seen = new HashSet<string>();
            foreach (var change in Changes)
            {
                // Going forward, the first entry for each binding is kept, and its previous
                // override is the state before the mod's first change.
                if (change.Action.actionMap?.asset != global || !eligibleActions.Contains(change.Action.name)) continue;
                string id = $"{change.Action.name}#{change.BindingIndex}";
                if (!seen.Add(id)) continue;

                var binding = change.Action.bindings[change.BindingIndex];
                // An empty previous override means the binding started on its default path.
                string original = string.IsNullOrEmpty(change.PreviousOverride) ? binding.path : change.PreviousOverride;
                string current = binding.effectivePath;
                // A binding that is back on its starting key, for example after being moved away
                // and later back, gives no line.
                if (!string.Equals(original, current, StringComparison.OrdinalIgnoreCase))
                    lines.Add(DisplayName(BindingName(change.Action, change.BindingIndex)) + " : " + Describe(original) + " -> " + Describe(current));
            }
            return lines;
        }

        private static string BindingName(InputAction action, int index)
        {
            string part = action.bindings[index].name;
            // Composite parts give names like "Move/up"; plain bindings give just the action name.
            return string.IsNullOrEmpty(part) ? action.name : action.name + "/" + part;
        }

        internal static string DisplayName(string bindingName)
            => DisplayNames.TryGetValue(bindingName, out string name) ? name : bindingName;

        internal static string Describe(string path)
        {
            if (string.IsNullOrEmpty(path)) return "?";
            string normalized = KeyPool.Normalize(path);
            if (MouseNames.TryGetValue(normalized, out string mouse)) return mouse;
            // A single-digit key such as "<keyboard>/5" is named "Touche 5" directly instead of
            // using the layout's display name.
            if (normalized.Length == KeyPool.KeyboardPrefix.Length + 1
                && normalized.StartsWith(KeyPool.KeyboardPrefix)
                && char.IsDigit(normalized[normalized.Length - 1]))
                return "Touche " + normalized[normalized.Length - 1];
            try
            {
                // For keyboard paths, the matching control on the current keyboard supplies the
                // name for the active layout.
                var control = Keyboard.current != null && KeyPool.IsKeyboard(path)
                    ? InputControlPath.TryFindControl(Keyboard.current, path)
                    : null;
                if (control != null && !string.IsNullOrEmpty(control.displayName))
                    return control.displayName;
                return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            }
            catch
            {
                // Any failure during the lookup falls back to the raw path.
                return path;
            }
        }
    }
}
