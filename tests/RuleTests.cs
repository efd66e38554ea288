/*
 * Tests pin down the key-scrambling rules: which keys a day change may pick, how repeated remaps
 * export and reset, how one import reaches two action assets, and which saved lines a joining
 * client drops.
 */
using System.IO;
using BepInEx;
using LethalKeys.Example;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalKeys.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Scramble_TakesNoLockedKeyNoTakenKeyAndNoKeyTheHudCannotShow()
        {
            World.New();
            InputSystem.actions.FindAction("Interact").AddBinding("<Keyboard>/enter");
            // The display name "ê" makes k a key the HUD cannot show, so the scramble must skip
            // it.
            InputControlPath.TryFindControl(Keyboard.current, "<keyboard>/k").displayName = "ê";
            World.OnlyTargets("Interact", "k, g, l");
            StartOfRound.Instance.PassTimeToNextDay();
            Assert.Equal("<keyboard>/l", World.PathOf("Interact"));
            // Binding 1 keeps enter, so only binding 0 was scrambled.
            Assert.Equal("<Keyboard>/enter", World.PathOf("Interact", 1));
        }

        [Fact]
        public void BindingMovedTwice_IsSavedAtItsLastKeyAndRestoredNewestFirst()
        {
            World.New();
            KeyScrambler.RemapKey("<keyboard>/space", "<keyboard>/k");
            // This starts from k, the path the first remap set, so it moves the same Jump binding
            // again.
            KeyScrambler.RemapKey("<keyboard>/k", "<keyboard>/l");
            // The export holds one line with the last key, not one line per move.
            Assert.Equal(new[] { "Jump|0|<keyboard>/l" }, World.Lines(KeyScrambler.Export()));
            KeyScrambler.ResetAll();
            Assert.Null(InputSystem.actions.FindAction("Jump").bindings[0].overridePath);
        }

        [Fact]
        public void Import_IntoTwoDistinctAssets_AppliesBothAndCountsOnce()
        {
            World.New();
            var playerAsset = InputSystem.actions;
            Game.Build();
            IngamePlayerSettings.Instance.playerInput.actions = playerAsset;
            // Import counts 1 even though Jump changes in both assets.
            Assert.Equal(1, KeyScrambler.Import(new[] { new StoredBinding("Jump", 0, "<keyboard>/k") }));
            Assert.Equal("<keyboard>/k", playerAsset.FindAction("Jump").bindings[0].effectivePath);
            Assert.Equal("<keyboard>/k", World.PathOf("Jump"));
            Assert.Single(KeyScrambler.Export());
        }

        [Fact]
        public void Join_SkipsMalformedSavedLines()
        {
            World.New("client 42");
            string folder = Path.Combine(Paths.ConfigPath, "LethalKeys");
            Directory.CreateDirectory(folder);
            // Only the first line is valid: the others have too few fields, a fourth field, a
            // non-numeric index, or an index 7 that Discard lacks.
            File.WriteAllText(Path.Combine(folder, "host_42.txt"),
                "Jump|0|<keyboard>/k\r\nnot a line\r\nSprint|0|<keyboard>/m|x\r\nInteract|x|<keyboard>/l\r\nDiscard|7|<keyboard>/l\r\n");
            StartOfRound.Instance.Start();
            Assert.Equal(new[] { "Jump|0|<keyboard>/k" }, World.Lines(KeyScrambler.Export()));
            string log = World.Take();
            Assert.Contains("Ligne de sauvegarde ignorée : 'not a line'", log);
            Assert.Contains("Ligne de sauvegarde ignorée : 'Interact|x|<keyboard>/l'", log);
            // The Discard line parses, so it fails at import instead of being logged as an ignored
            // line.
            Assert.Contains("Import : Discard#7 introuvable", log);
        }
    }
}
