// Stand-in for the game's own classes, each with its static Instance: the HUD, the local
// player, the network manager, the round and the player's settings. The methods that the plugin
// patches are kept from inlining.
using System;
using System.Runtime.CompilerServices;
using Steamworks.Data;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB
    {
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
    }
}

public class HUDManager
{
    public static HUDManager Instance { get; set; }

    public bool hudHidden;
    public bool displayingNewQuota;

    // Prints the tip as the screen shows it: the header, then the body's lines.
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine((isWarning ? "[HUD /!\\] " : "[HUD] ") + headerText);
        foreach (string line in bodyText.Split('\n')) Console.WriteLine("    " + line);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayDaysLeft(int daysLeft) => Console.WriteLine($"[HUD] {daysLeft} jour(s) restant(s)");
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; set; }

    public string currentSaveFileName;
    public bool isHostingGame;
    public bool disableSteam;
    public Lobby? currentLobby;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}

public class StartOfRound
{
    public static StartOfRound Instance { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Console.WriteLine("[Partie] Partie rejointe.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay() => Console.WriteLine("[Partie] Fin de la journée.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() => Console.WriteLine("[Partie] Équipage renvoyé.");
}

public class IngamePlayerSettings
{
    public static IngamePlayerSettings Instance { get; set; }

    // The settings are kept with the save library, in this file under this key.
    public const string SettingsFile = "Settings", BindingsKey = "Bindings";

    public PlayerInput playerInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveChangesToPlayerPrefs()
        => ES3.Save(BindingsKey, playerInput.actions.SaveBindingOverrides(), SettingsFile);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSettingsFromPrefs()
        => playerInput.actions.LoadBindingOverrides(ES3.Load(BindingsKey, SettingsFile, ""));
}
