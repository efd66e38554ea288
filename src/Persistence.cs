/*
 * Stores the mod's saved bindings as text, one line per binding. A hosting player with a save file
 * name keeps them under one ES3 key inside that save file. Every other case uses a per-host file
 * under the BepInEx config folder. Save, Load and Clear each choose the location again through
 * IsHost and log failures instead of throwing, with Load returning an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace LethalKeys
{
    // Hôte : dans la sauvegarde de la partie (ES3). Client : un fichier par hôte.
    internal static class Persistence
    {
        private const string Es3Key = "LethalKeys_Bindings";

        private static string ClientDir => Path.Combine(Paths.ConfigPath, "LethalKeys");

        internal static void Save(List<StoredBinding> bindings)
        {
            string data = Serialize(bindings);
            try
            {
                // IsHost also outputs the save file name, which the host branch uses as the ES3
                // file.
                if (IsHost(out string saveFile))
                {
                    ES3.Save<string>(Es3Key, data, saveFile);
                    Plugin.Log.LogInfo($"Sauvegarde (hôte, {saveFile}) : {bindings.Count} binding(s).");
                }
                else
                {
                    string file = ClientFile();
                    // The folder is created first because WriteAllText does not create missing
                    // folders.
                    Directory.CreateDirectory(ClientDir);
                    File.WriteAllText(file, data);
                    Plugin.Log.LogInfo($"Sauvegarde (client, {Path.GetFileName(file)}) : {bindings.Count} binding(s).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Sauvegarde impossible : {e}");
            }
        }

        internal static List<StoredBinding> Load()
        {
            try
            {
                string data;
                if (IsHost(out string saveFile))
                {
                    // A missing key yields an empty string, which Deserialize turns into an empty
                    // list.
                    data = ES3.KeyExists(Es3Key, saveFile) ? ES3.Load<string>(Es3Key, saveFile, "") : "";
                    Plugin.Log.LogInfo("Chargement (hôte, " + saveFile + ") : " + (string.IsNullOrEmpty(data) ? "rien" : "données trouvées") + ".");
                }
                else
                {
                    string file = ClientFile();
                    data = File.Exists(file) ? File.ReadAllText(file) : "";
                    Plugin.Log.LogInfo("Chargement (client, " + Path.GetFileName(file) + ") : " + (string.IsNullOrEmpty(data) ? "rien" : "données trouvées") + ".");
                }
                return Deserialize(data);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Chargement impossible : {e}");
                return new List<StoredBinding>();
            }
        }

        internal static void Clear()
        {
            try
            {
                if (IsHost(out string saveFile))
                {
                    if (ES3.KeyExists(Es3Key, saveFile))
                        ES3.DeleteKey(Es3Key, saveFile);
                    Plugin.Log.LogInfo("Données effacées (hôte, " + saveFile + ").");
                }
                else
                {
                    string file = ClientFile();
                    if (File.Exists(file))
                        File.Delete(file);
                    Plugin.Log.LogInfo("Données effacées (client, " + Path.GetFileName(file) + ").");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Effacement impossible : {e}");
            }
        }

        private static bool IsHost(out string saveFile)
        {
            var manager = GameNetworkManager.Instance;
            saveFile = manager != null ? manager.currentSaveFileName : null;
            // Hosting alone is not enough: without a save file name, the client file is used
            // instead.
            return manager != null && manager.isHostingGame && !string.IsNullOrEmpty(saveFile);
        }

        // Fichier du client, nommé d'après le propriétaire du lobby ("lan" hors Steam).
        private static string ClientFile()
        {
            string owner = "lan";
            var manager = GameNetworkManager.Instance;
            // The lobby owner's Steam id names the file, so a client keeps one set of bindings per
            // host; without Steam or a lobby the file is "host_lan.txt".
            if (manager != null && !manager.disableSteam && manager.currentLobby.HasValue)
                owner = manager.currentLobby.Value.Owner.Id.Value.ToString();
            return Path.Combine(ClientDir, "host_" + owner + ".txt");
        }

        // Une ligne par binding : action|index|touche.
        private static string Serialize(IEnumerable<StoredBinding> bindings)
            => string.Join("\n", bindings.Select(b => $"{b.ActionName}|{b.BindingIndex}|{b.ToPath}"));

        private static List<StoredBinding> Deserialize(string data)
        {
            var result = new List<StoredBinding>();
            if (string.IsNullOrWhiteSpace(data)) return result;
            // Splitting on both characters with empty entries removed handles both \n and \r\n
            // line endings.
            foreach (var line in data.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('|');
                // "Jump|0|<keyboard>/k" gives action Jump, index 0 and path <keyboard>/k; lines
                // without exactly three parts or with a non-numeric index are logged and skipped.
                if (parts.Length == 3 && int.TryParse(parts[1], out int index))
                    result.Add(new StoredBinding(parts[0], index, parts[2]));
                else
                    Plugin.Log.LogWarning("Ligne de sauvegarde ignorée : '" + line + "'");
            }
            return result;
        }
    }
}
