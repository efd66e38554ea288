/*
 * Shows the mod's messages as game tips, grouping queued lines into pages of up to four that
 * appear only once the HUD has stayed free for a short quiet delay. Enqueue stores each line and
 * replaces the header, and Tick is polled with the local player. Tick shows one page when the HUD
 * is free, the quiet delay has passed and the page interval has elapsed. MarkBusy holds everything
 * back while a game announcement plays, and ClearQueue resets the paging state after the last
 * page.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalKeys
{
    internal static class Hud
    {
        private const float QuietDelay = 1.5f;
        private const float GameAnnouncementDuration = 8f;
        private const int MaxLines = 4;
        private const float PageInterval = 6f;

        private static readonly List<string> QueuedLines = new List<string>();
        /// <summary>
        /// Time at which the HUD was first seen free in the current stretch; -1 means not yet, so
        /// the quiet delay starts again from zero.
        /// </summary>
        private static float _readySince = -1f;
        private static int _pageNumber;
        private static float _nextPageAt;
        private static string _queuedHeader;
        private static float _busyUntil;

        internal static void Tip(string header, string body, bool warning = false)
        {
            if (HUDManager.Instance == null) return;
            HUDManager.Instance.DisplayTip(StripAccents(header), StripAccents(body), warning, false, "LC_Tip1");
        }

        // ── File de messages ────────────────────────────────────────────────

        internal static void Enqueue(string header, string line)
        {
            // Each call overwrites the header, so the header given with the last enqueued line is
            // used for every page.
            _queuedHeader = header;
            QueuedLines.Add(line);
            Plugin.Log.LogInfo("Message en attente : " + StripAccents(line));
        }

        internal static void ClearQueue()
        {
            QueuedLines.Clear();
            _readySince = -1f;
            _pageNumber = 0;
            _nextPageAt = 0f;
        }

        // Le jeu affiche une annonce : on laisse passer avant de reprendre.
        internal static void MarkBusy(string reason)
        {
            // Resetting readiness means that after these 8 seconds the HUD must still stay free
            // for another 1.5 seconds before a page shows.
            _busyUntil = Time.time + GameAnnouncementDuration;
            _readySince = -1f;
            if (QueuedLines.Count > 0)
                Plugin.Log.LogInfo("ATH occupé (" + reason + "), message reporté.");
        }

        internal static void Tick(PlayerControllerB local)
        {
            if (QueuedLines.Count == 0) return;
            if (!IsHudFree(local))
            {
                // Any busy frame cancels the quiet countdown, so the delay counts only
                // uninterrupted free time.
                _readySince = -1f;
                return;
            }
            if (_readySince < 0f) _readySince = Time.time;
            if (Time.time - _readySince < QuietDelay) return;
            if (Time.time < _nextPageAt) return;

            var page = QueuedLines.Take(MaxLines).ToList();
            QueuedLines.RemoveRange(0, page.Count);
            string header = _queuedHeader ?? "LethalKeys";
            // The suffix is current page over total pages: with 10 queued lines, the first page
            // leaves 6 lines, which round up to 2 more pages, so it shows 1/3, then 2/3 and 3/3; a
            // single page of four lines or fewer gets no suffix.
            if (_pageNumber > 0 || QueuedLines.Count > 0)
                header += $" {_pageNumber + 1}/{_pageNumber + 1 + (QueuedLines.Count + MaxLines - 1) / MaxLines}";
            string body = string.Join("\n", page);
            Tip(header, body, true);
            Plugin.Log.LogInfo("Message affiché : " + StripAccents(header) + " - " + StripAccents(body).Replace("\n", " | "));

            if (QueuedLines.Count > 0)
            {
                _pageNumber++;
                _nextPageAt = Time.time + PageInterval;
                return;
            }
            ClearQueue();
        }

        private static bool IsHudFree(PlayerControllerB local)
        {
            var hud = HUDManager.Instance;
            if (hud == null || local == null) return false;
            if (local.isPlayerDead || !local.isPlayerControlled) return false;
            if (hud.hudHidden || hud.displayingNewQuota) return false;
            if (Time.time < _busyUntil) return false;
            return true;
        }

        // Le HUD n'affiche pas les accents : on les retire.
        internal static string StripAccents(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Form D splits an accented letter into its base letter plus combining marks, e.g. "é"
            // into "e" and an acute mark, so dropping the non-spacing marks and recomposing leaves
            // "e".
            string decomposed = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
