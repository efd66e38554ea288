/*
 * Checks each of the plugin's jobs end to end. Each test starts with World.New, calls the patched
 * game methods and the example's commands, then reads the bindings, the settings and save files,
 * and the text World.Take returns. Time moves only through "wait" commands in 0.1 s frames, so the
 * timing asserts bracket the moment the HUD shows something.
 */
using System;
using System.IO;
using System.Linq;
using LethalKeys.Example;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace LethalKeys.Tests
{
    // One test a job, through the game's events that the plugin patches.
    public class JobTests
    {
        [Fact]
        public void Loading_WritesTheConfigWithEachGroupsKeys()
        {
            World.New();
            string cfg = File.ReadAllText(Path.Combine(World.Root, "lethalkeys.cfg"));
            Assert.Contains("Actions = Move, Jump, Sprint, Crouch, Interact, Discard,", cfg);
            // Each group's description line is followed directly by its key set to "True", the
            // text Convert.ToString gives for a bool.
            foreach (var (group, keys) in KeyPool.DefaultKeyGroups)
                Assert.Contains($"## Touches cibles : {string.Join(" ", keys)}\n{group} = True\n", cfg);
            Assert.Contains("ExtraKeys = \n", cfg);
        }

        [Fact]
        public void EndOfDay_MovesOneKeyToAFreeTargetShowsAndSavesIt()
        {
            World.New();
            var before = World.Bindings();
            StartOfRound.Instance.PassTimeToNextDay();

            // Pairs each binding after the day with its state before. Every changed pair must
            // share one source and one target, so all bindings on the moved key go together. The
            // target must have been free, compared ignoring case because paths mix "<Keyboard>"
            // and "<keyboard>".
            var moved = World.Bindings().Zip(before).Where(p => p.First.Path != p.Second.Path).ToList();
            Assert.NotEmpty(moved);
            string from = moved[0].Second.Path, to = moved[0].First.Path;
            Assert.All(moved, p => Assert.Equal((from, to), (p.Second.Path, p.First.Path)));
            Assert.DoesNotContain(before, b => string.Equals(b.Path, to, StringComparison.OrdinalIgnoreCase));
            Assert.Equal(World.Lines(KeyScrambler.Export()), World.Lines(Persistence.Load()));
            Game.Run("wait 2");
            Assert.Contains("[HUD /!\\] Nouvelle touche\n", World.Take());
        }

        [Fact]
        public void Hud_ShowsNumberedPagesOfFourOnceFreeAndSixSecondsApart()
        {
            World.New();
            // Nine lines make three numbered pages of four, four and one line. Accents come out
            // stripped, as in "Ligne 1 e".
            for (int i = 1; i <= 9; i++) Hud.Enqueue("Touches déplacées", $"Ligne {i} é");
            HUDManager.Instance.DisplayDaysLeft(2);
            // The days-left display keeps the HUD busy: nothing has shown at 9.3 s and page 1
            // shows by 9.7 s. Page 2 has not shown at 15.4 s but shows by 15.9 s, and page 3 shows
            // by 22.1 s.
            Game.Run("wait 9.3");
            Assert.DoesNotContain("[HUD /!\\]", World.Take());
            Game.Run("wait 0.4");
            Assert.Contains("[HUD /!\\] Touches deplacees 1/3\n    Ligne 1 e\n    Ligne 2 e\n    Ligne 3 e\n    Ligne 4 e\n[", World.Take());
            Game.Run("wait 5.7");
            Assert.DoesNotContain("[HUD /!\\]", World.Take());
            Game.Run("wait 0.5");
            Assert.Contains("Touches deplacees 2/3\n    Ligne 5 e", World.Take());
            Game.Run("wait 6.2");
            Assert.Contains("Touches deplacees 3/3\n    Ligne 9 e\n[", World.Take());
        }

        [Fact]
        public void Hud_HoldsBackWhileThePlayerIsDeadOrTheHudIsTaken()
        {
            World.New();
            Hud.Enqueue("Nouvelle touche", "Sauter : Space -> K");
            // The message waits through 1 s, then 3 s each of death, hidden HUD and new-quota
            // display. It still waits 1.3 s after the last block and shows by 1.7 s.
            Game.Run("wait 1");
            Game.Run("dead");
            Game.Run("wait 3");
            Game.Run("alive");
            HUDManager.Instance.hudHidden = true;
            Game.Run("wait 3");
            HUDManager.Instance.hudHidden = false;
            HUDManager.Instance.displayingNewQuota = true;
            Game.Run("wait 3");
            HUDManager.Instance.displayingNewQuota = false;
            Game.Run("wait 1.3");
            Assert.DoesNotContain("[HUD", World.Take());
            Game.Run("wait 0.4");
            Assert.Contains("[HUD /!\\] Nouvelle touche\n    Sauter : Space -> K", World.Take());
        }

        [Theory]
        [InlineData("host S1", "host S2")]
        [InlineData("client 42", "client 43")]
        [InlineData("lan", "client 43")]
        public void Join_AppliesTheMovesSavedForThatSaveFileOrHost(string who, string other)
        {
            World.New(who);
            StartOfRound.Instance.PassTimeToNextDay();
            var saved = World.Lines(KeyScrambler.Export()).ToList();
            SceneManager.LoadScene("MainMenu");
            // Another save file or lobby owner leaves nothing moved. In the lan row, the other
            // side is a client with owner 43.
            Game.Run(other);
            StartOfRound.Instance.Start();
            Assert.False(KeyScrambler.HasChanges);

            Game.Run(who);
            StartOfRound.Instance.Start();
            Assert.Equal(saved, World.Lines(KeyScrambler.Export()));
            Assert.All(KeyScrambler.Export(), b => Assert.Equal(b.ToPath, World.PathOf(b.ActionName, b.BindingIndex)));
            Game.Run("wait 2");
            Assert.Contains("[HUD /!\\] Touches deplacees\n", World.Take());
        }

        [Fact]
        public void SavingSettings_LeavesThePluginsMovesOutAndDropsThePlayersRebind()
        {
            World.New();
            KeyScrambler.RemapKey("<keyboard>/space", "<keyboard>/k");
            KeyScrambler.RemapKey("<keyboard>/e", "<keyboard>/l");
            // The plugin writes "<keyboard>" and the command writes "<Keyboard>", which tells them
            // apart below. The player's J on Jump replaces the plugin's K, so only Interact's move
            // stays saved.
            Game.Run("rebind Jump 0 j");
            IngamePlayerSettings.Instance.SaveChangesToPlayerPrefs();

            Assert.Equal("Jump|0|<Keyboard>/j", ES3.Load(IngamePlayerSettings.BindingsKey, IngamePlayerSettings.SettingsFile, ""));
            Assert.Equal("<keyboard>/l", World.PathOf("Interact"));
            Assert.Equal("<Keyboard>/j", World.PathOf("Jump"));
            Assert.Equal(new[] { "Interact|0|<keyboard>/l" }, World.Lines(Persistence.Load()));
        }

        [Fact]
        public void ReloadingSettings_AppliesTheMovesAgain()
        {
            World.New();
            ES3.Save(IngamePlayerSettings.BindingsKey, "Interact|0|<Keyboard>/f", IngamePlayerSettings.SettingsFile);
            KeyScrambler.RemapKey("<keyboard>/space", "<keyboard>/k");
            // Loading drops every override and applies the saved F on Interact. The plugin's K on
            // Jump comes back through the reload postfix.
            IngamePlayerSettings.Instance.LoadSettingsFromPrefs();
            Assert.Equal("<keyboard>/k", World.PathOf("Jump"));
            Assert.Equal("<Keyboard>/f", World.PathOf("Interact"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FiredOrMainMenu_UndoesEveryMoveAndEmptiesTheQueue(bool fired)
        {
            World.New();
            StartOfRound.Instance.PassTimeToNextDay();
            if (fired) StartOfRound.Instance.ResetShip();
            else SceneManager.LoadScene("MainMenu");

            Assert.All(InputSystem.actions, a => Assert.All(a.bindings, b => Assert.Null(b.overridePath)));
            // Both paths clear every override and the queue, so 20 s pass with no HUD output. Only
            // being fired also empties the saved moves.
            Assert.Equal(fired, Persistence.Load().Count == 0);
            Game.Run("wait 20");
            Assert.DoesNotContain("[HUD", World.Take());
        }

        [Fact]
        public void Config_MovesOnlyListedActionsOntoEnabledGroupsAndExtraKeys()
        {
            World.New();
            // Only Jump may move, and only onto K. The unknown extra key is reported as ignored.
            World.OnlyTargets("jump", "k, nosuchkey");
            StartOfRound.Instance.PassTimeToNextDay();
            Assert.Equal("<keyboard>/k", World.PathOf("Jump"));
            Assert.Contains("ExtraKeys : 'nosuchkey' ignorée", World.Take());

            World.New();
            World.OnlyTargets("Jump", "", "Touches - Chiffres");
            StartOfRound.Instance.PassTimeToNextDay();
            // With only the digit group enabled, Jump lands on a digit other than 1, which Emote1
            // already holds.
            Assert.Matches("^<keyboard>/[02-9]$", World.PathOf("Jump"));
            Assert.Contains("Message en attente : Sauter : Space -> Touche ", World.Take());
            Assert.All(InputSystem.actions.Where(a => a.name != "Jump"), a => Assert.All(a.bindings, b => Assert.Null(b.overridePath)));
        }
    }
}
