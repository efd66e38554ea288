// The host's part: builds the game's input actions, keyboard and objects from the stand-ins,
// loads the plugin as the mod loader does, then plays the game's events read from standard
// input, one command a line.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace LethalKeys.Example
{
    /// <summary>
    /// Runs one session from text commands. Start, or Build alone, must run before Run, because Run
    /// reads GameNetworkManager.Instance and the other singletons that Build creates.
    /// </summary>
    internal static class Game
    {
        /// <summary>
        /// Printed once at start, for an unknown or empty command, and after a command whose words
        /// are missing or malformed.
        /// </summary>
        private const string Help =
            "Commandes : host SAVEFILE | client OWNERID | lan | join | day | fired | menu | wait SECONDES\n" +
            "            dead | alive | rebind ACTION INDEX TOUCHE | save-settings | load-settings | keys";

        /// <summary>
        /// The "day" command counts this down 3, 2, 1, 0 and then wraps to 3, so the fourth day
        /// passes 3 to DisplayDaysLeft again.
        /// </summary>
        private static int _daysLeft = 3;

        private static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "lethalkeys-data");
            Console.WriteLine(Help);
            string line;
            // ReadLine gives null at the end of input, so a piped script ends the session after
            // its last line.
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Run(line);
            }
        }

        // The .cfg, the client files and the save files all go to the folder.
        internal static void Start(string folder)
        {
            // This must be set before LoadPlugins, because the plugin's base constructor reads
            // Paths.ConfigPath to place lethalkeys.cfg.
            Paths.ConfigPath = folder;
            Application.persistentDataPath = folder;
            Build();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        }

        // A new game: its input actions, the keyboard and the game's objects.
        internal static void Build()
        {
            // On a second Build, the old asset's actions are turned off first.
            // InputSystem.AllActions keeps every action ever added, so without this step
            // ListEnabledActions would still return them. On the first call no asset exists yet,
            // and the null check skips the call.
            InputSystem.actions?.Disable();
            var asset = new InputActionAsset { name = "InputActions" };
            var movement = asset.AddActionMap("Movement");
            // The composite takes binding index 0 and its parts take 1 to 4. So "rebind Move 1 i"
            // moves up from W to I.
            movement.AddAction("Move").AddCompositeBinding("2DVector")
                .With("up", "<Keyboard>/w").With("down", "<Keyboard>/s")
                .With("left", "<Keyboard>/a").With("right", "<Keyboard>/d");
            movement.AddAction("Jump", "<Keyboard>/space");
            movement.AddAction("Sprint", "<Keyboard>/leftShift");
            movement.AddAction("Crouch", "<Keyboard>/ctrl");
            movement.AddAction("Interact", "<Keyboard>/e");
            movement.AddAction("Discard", "<Keyboard>/g");
            movement.AddAction("Emote1", "<Keyboard>/1");
            movement.AddAction("ActivateItem", "<Mouse>/leftButton");
            movement.AddAction("ItemSecondaryUse", "<Mouse>/rightButton");
            var ui = asset.AddActionMap("UI");
            ui.AddAction("OpenMenu", "<Keyboard>/escape");
            ui.AddAction("EnableChat", "<Keyboard>/slash");
            ui.AddAction("SubmitChat", "<Keyboard>/enter");
            asset.Enable();

            InputSystem.actions = asset;
            Keyboard.current = new Keyboard();
            HUDManager.Instance = new HUDManager();
            GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = new PlayerControllerB() };
            StartOfRound.Instance = new StartOfRound();
            // The settings' PlayerInput shares this same asset, so rebinds and reloaded settings
            // change the bindings that "keys" lists.
            IngamePlayerSettings.Instance = new IngamePlayerSettings { playerInput = new PlayerInput { actions = asset } };
        }

        internal static void Run(string line)
        {
            // Empty entries are dropped, so extra spaces do no harm. An empty line gives no first
            // word and falls through to the help text.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var network = GameNetworkManager.Instance;
            // The filter below catches what a short or bad command throws: a missing word, a
            // number that does not parse, an unknown action name in rebind, or a binding index
            // past the end.
            try
            {
                switch (words.FirstOrDefault())
                {
                    // host, client and lan only set network fields. They take effect at the next
                    // join, whose Start postfix imports saved moves, and the tests show those
                    // moves are kept per save file or lobby owner.
                    case "host":
                        network.isHostingGame = true;
                        network.currentSaveFileName = words[1];
                        break;
                    case "client":
                        network.isHostingGame = false;
                        network.disableSteam = false;
                        network.currentLobby = new Lobby(new Friend(new SteamId(ulong.Parse(words[1]))));
                        break;
                    case "lan":
                        network.isHostingGame = false;
                        network.disableSteam = true;
                        network.currentLobby = null;
                        break;
                    case "join":
                        StartOfRound.Instance.Start();
                        break;
                    case "day":
                        StartOfRound.Instance.PassTimeToNextDay();
                        _daysLeft = _daysLeft > 0 ? _daysLeft - 1 : 3;
                        HUDManager.Instance.DisplayDaysLeft(_daysLeft);
                        break;
                    case "fired":
                        StartOfRound.Instance.ResetShip();
                        break;
                    case "menu":
                        SceneManager.LoadScene("MainMenu");
                        break;
                    // Invariant culture reads "9.3" with a dot on any locale, which gives 93
                    // frames. A negative value, or one under 0.05, gives none.
                    case "wait":
                        // Frames of 0.1 s.
                        int frames = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) * 10);
                        for (int i = 0; i < frames; i++)
                        {
                            // The clock moves before Update, so HUDManager.Update and the plugin's
                            // postfix on it run at the new time.
                            Time.time += 0.1f;
                            HUDManager.Instance.Update();
                        }
                        break;
                    case "dead":
                    case "alive":
                        network.localPlayerController.isPlayerDead = words[0] == "dead";
                        break;
                    case "rebind":
                        // FindAction ignores case, and the key gets the keyboard prefix: "rebind
                        // Jump 0 j" overrides Jump's binding 0 with "<Keyboard>/j".
                        IngamePlayerSettings.Instance.playerInput.actions.FindAction(words[1])
                            .ApplyBindingOverride(int.Parse(words[2]), "<Keyboard>/" + words[3]);
                        break;
                    case "save-settings":
                        IngamePlayerSettings.Instance.SaveChangesToPlayerPrefs();
                        // Reads back what the game's save wrote. The empty default stands for no
                        // saved overrides, and the saved lines are shown joined by commas.
                        string saved = ES3.Load(IngamePlayerSettings.BindingsKey, IngamePlayerSettings.SettingsFile, "");
                        Console.WriteLine("Réglages enregistrés : " + (saved == "" ? "aucune touche changée" : saved.Replace("\n", ", ")));
                        break;
                    case "load-settings":
                        IngamePlayerSettings.Instance.LoadSettingsFromPrefs();
                        break;
                    case "keys":
                        // Indices are counted over all bindings before composites are filtered
                        // out, so the printed number is the one rebind takes, as in "Move#1/up :
                        // <Keyboard>/w".
                        foreach (var action in InputSystem.actions)
                            foreach (var (binding, i) in action.bindings.Select((b, i) => (b, i)).Where(x => !x.b.isComposite))
                                Console.WriteLine($"  {action.name}#{i}{(binding.name == null ? "" : "/" + binding.name)} : {binding.effectivePath}"
                                                  + (binding.overridePath != null ? $" (au lieu de {binding.path})" : ""));
                        break;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException || e is ArgumentOutOfRangeException)
            {
                Console.WriteLine("Commande incomplète ou invalide : " + line + "\n" + Help);
            }
        }
    }
}
