/*
 * Connects the plugin's static helpers to game methods through Harmony. Each HUD frame drives
 * Hud.Tick, and a days-left display marks the HUD busy. Joining imports saved moves and queues a
 * summary, each new day tries one move and then shows and saves it, and being fired clears the
 * moves, the save and the queue. Around the game's settings save, moves are suspended in a prefix,
 * then resumed and saved again in the postfix, so only the player's own rebinds reach the settings
 * file.
 */
using HarmonyLib;

namespace LethalKeys
{
    // Joins the plugin's jobs to the game's events.
    [HarmonyPatch(typeof(HUDManager))]
    internal static class HudPatches
    {
        [HarmonyPostfix, HarmonyPatch(nameof(HUDManager.Update))]
        private static void Update() => Hud.Tick(GameNetworkManager.Instance?.localPlayerController);

        [HarmonyPostfix, HarmonyPatch(nameof(HUDManager.DisplayDaysLeft))]
        private static void DisplayDaysLeft() => Hud.MarkBusy("jours restants");
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal static class RoundPatches
    {
        [HarmonyPostfix, HarmonyPatch(nameof(StartOfRound.Start))]
        private static void Start()
        {
            KeyScrambler.Import(Persistence.Load());
            // An import that leaves nothing moved queues no summary.
            if (!KeyScrambler.HasChanges) return;
            foreach (string line in KeyScrambler.Summary(Plugin.EligibleActions()))
                Hud.Enqueue("Touches déplacées", line);
        }

        [HarmonyPostfix, HarmonyPatch(nameof(StartOfRound.PassTimeToNextDay))]
        private static void PassTimeToNextDay()
        {
            var result = KeyScrambler.Scramble(Plugin.EligibleActions(), Plugin.TargetKeys());
            // A null result means nothing moved, so there is nothing to show or save.
            if (result == null) return;
            Hud.Enqueue("Nouvelle touche", result.Describe());
            Persistence.Save(KeyScrambler.Export());
        }

        [HarmonyPostfix, HarmonyPatch(nameof(StartOfRound.ResetShip))]
        private static void ResetShip()
        {
            KeyScrambler.ResetAll();
            Persistence.Clear();
            Hud.ClearQueue();
        }
    }

    // The plugin's moves stay out of the settings that the player saves.
    [HarmonyPatch(typeof(IngamePlayerSettings))]
    internal static class SettingsPatches
    {
        [HarmonyPrefix, HarmonyPatch(nameof(IngamePlayerSettings.SaveChangesToPlayerPrefs))]
        private static void BeforeSave() => KeyScrambler.Suspend(true);

        [HarmonyPostfix, HarmonyPatch(nameof(IngamePlayerSettings.SaveChangesToPlayerPrefs))]
        private static void AfterSave()
        {
            KeyScrambler.Resume();
            Persistence.Save(KeyScrambler.Export());
        }

        [HarmonyPostfix, HarmonyPatch(nameof(IngamePlayerSettings.LoadSettingsFromPrefs))]
        private static void AfterLoad() => KeyScrambler.Reapply("réglages rechargés");
    }
}
