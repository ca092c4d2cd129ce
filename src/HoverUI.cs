/*
 * Builds the hover text for a seed bed, turns the use interaction into seed-add requests, and
 * polls keys on each local player update to upgrade, harvest or clear the hovered bed. All
 * requests pass through Action, which turns exceptions into a warning and an on-screen message.
 * Static fields carry state between frames: focused tracks the hovered bed, clearStart times the
 * clear hold, nextHold throttles hold-to-fill, and reservedFrame marks the frame a harvest fired.
 * A Harmony postfix uses that frame and the hovered bed's pending items to hide a pressed "GP"
 * button while F is the harvest key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
namespace EverlastingSeedBed
{
    internal static class HoverUI
    {
        /// <summary>
        /// Resolved once by reflection; if the lookup yields null, InputAllowed always returns
        /// false and every control here is disabled.
        /// </summary>
        static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        /// <summary>
        /// clearStart of -1 means no clear hold is running. nextHold is the unscaled time before
        /// which another hold-fill is refused. reservedFrame is the frame number in which the
        /// harvest key issued a request.
        /// </summary>
        static BedBehaviour focused; static float clearStart = -1f, nextHold; static int reservedFrame = -1;
        /// <summary>
        /// Catches any exception so a rejected request never escapes the caller. It logs a warning
        /// and shows a center message instead.
        /// </summary>
        static void Action(Action action) { try { action(); } catch (Exception e) { Plugin.Log.LogWarning("Bed interaction rejected: " + e.Message); Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Unable to perform this action. Check the recipe settings."); } }
        internal static BedBehaviour Hovered(Player player) { var o = player ? player.GetHoverObject() : null; return o ? o.GetComponentInParent<BedBehaviour>() : null; }
        internal static bool InputAllowed(Player p) => p && Plugin.Ready && TakeInput != null && (bool)TakeInput.Invoke(p, null);
        static string Key(KeyCode code) => "<color=#EAC675>[" + code + "]</color>";
        /// <summary>
        /// Negative values clamp to 0, and seconds round up before the minutes:seconds split; 125.2
        /// becomes 126, shown as "2:06".
        /// </summary>
        static string Clock(double seconds) { if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "—"; var s = (int)Math.Min(int.MaxValue, Math.Max(0, Math.Ceiling(seconds))); return (s / 60) + ":" + (s % 60).ToString("00"); }
        /// <summary>
        /// Lines are appended in a fixed order: title and level, seed count, harvest or wait state,
        /// fill hint, upgrade cost, clear hint, clear countdown, transaction status.
        /// </summary>
        internal static string Text(BedBehaviour bed)
        {
            if (!bed.Valid) return "Everlasting SeedBed";
            if (!Plugin.Ready) return "Everlasting SeedBed\nSynchronizing…";
            var p = Player.m_localPlayer; var c = bed.Crop; var sb = new StringBuilder();
            sb.Append(c != null ? Catalog.Name(c.Output) : "Everlasting SeedBed").Append(" · Lv. ").Append(bed.Level);
            sb.Append("\nSeeds: ").Append(bed.Seeds).Append('/').Append(Settings.Capacity(bed.Level));
            if (bed.Seeds > 0) { if (bed.Pending > 0) sb.Append("\nReady: ").Append(bed.Pending).Append(" items · ").Append(Key(Settings.HarvestKey.Value)).Append(" Harvest"); else sb.Append(" · Harvest in ").Append(Clock(bed.Remaining)); if (bed.CanAdd) sb.Append("\nPlanting open for ").Append(Clock(bed.AddRemaining)); }
            else if (!string.IsNullOrEmpty(bed.Seed)) sb.Append("\nWaiting for ").Append(Catalog.Name(bed.Seed));
            else sb.Append("\n<color=#EAC675>[1–8]</color> Use seeds to plant");
            // The fill hint appears only when the player carries the crop's seed item, counted by
            // its shared name.
            if (c != null && bed.CanAdd && p && Catalog.Item(c.Seed) && p.GetInventory().CountItems(Catalog.Item(c.Seed).m_itemData.m_shared.m_name, -1, true) > 0) sb.Append("\n<color=#EAC675>[$KEY_Use]</color> +1 · <color=#EAC675>[Hold $KEY_Use]</color> Fill");
            // A malformed upgrade cost string makes ParseCost throw, which is caught so the text
            // shows "invalid recipe" instead of failing. The upgrade hint is shown only below
            // level 5.
            if (bed.Level < 5) { sb.Append("\n<color=#EAC675>[Shift + ").Append(Settings.UpgradeKey.Value).Append("]</color> Upgrade"); try { sb.Append(" · ").Append(string.Join(", ", Settings.UpgradeCost(bed.Level + 1).Select(c => c.Amount + " " + Catalog.Name(c.Item)))); } catch { sb.Append(" · invalid recipe"); } }
            if (!string.IsNullOrEmpty(bed.Seed)) sb.Append("\n<color=#EAC675>[Hold ").Append(Settings.ClearKey.Value).Append("]</color> Clear");
            // Counts down from 2 seconds for the focused bed only, matching the hold time in
            // UpdatePlayer, and never shows a negative value.
            if (focused == bed && clearStart >= 0f) sb.Append("\nClearing… ").Append(Math.Max(0f, 2f - (Time.unscaledTime - clearStart)).ToString("0.0"));
            if (Transactions.Busy) sb.Append('\n').Append(string.IsNullOrEmpty(Transactions.Status) ? "Awaiting confirmation…" : Transactions.Status);
            // Localize expands the $KEY_Use tokens into the bound key names.
            return Localization.instance.Localize(sb.ToString());
        }
        /// <summary>
        /// Returns true only when an add request was issued. A tap adds 1, while a hold fills to
        /// capacity, capped by what the player carries; capacity 20, 14 seeds and 3 in inventory
        /// gives min(6, 3) = 3.
        /// </summary>
        internal static bool Interact(BedBehaviour bed, Humanoid user, bool hold, bool alt)
        {
            var p = user as Player;
            if (p != Player.m_localPlayer || !InputAllowed(p) || Transactions.Busy || !bed.CanAdd) return false;
            if (hold && Time.unscaledTime < nextHold) return false;
            var c = bed.Crop; if (c == null) return false;
            int amount = hold ? Settings.Capacity(bed.Level) - bed.Seeds : 1;
            amount = Math.Min(amount, p.GetInventory().CountItems(Catalog.Item(c.Seed).m_itemData.m_shared.m_name, -1, true));
            if (amount < 1) return false;
            // The throttle is armed before the request, so a repeated hold within 0.5 s is refused
            // even if the request failed.
            nextHold = Time.unscaledTime + .5f; Action(() => bed.RequestAdd(c, amount)); return true;
        }
        internal static void UpdatePlayer(Player player)
        {
            var b = InputAllowed(player) ? Hovered(player) : null;
            // Moving to another bed, or losing input, cancels any clear hold in progress.
            if (b != focused) { focused = b; clearStart = -1f; }
            if (!b || !b.Valid) { clearStart = -1f; return; }
            if (Transactions.Busy) { clearStart = -1f; return; }
            if (ZInput.GetKeyDown(Settings.UpgradeKey.Value, true) && (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)) && b.Level < 5) Action(b.RequestUpgrade);
            if (ZInput.GetKeyDown(Settings.HarvestKey.Value, true) && b.Pending > 0) { reservedFrame = Time.frameCount; Action(b.RequestHarvest); }
            // The clear key must stay held for 2 unscaled seconds on a bed with a seed. Releasing
            // it, or having no seed, resets the timer.
            if (!string.IsNullOrEmpty(b.Seed) && ZInput.GetKey(Settings.ClearKey.Value, true)) { if (clearStart < 0) clearStart = Time.unscaledTime; if (Time.unscaledTime - clearStart >= 2f) { clearStart = -1f; Action(b.RequestClear); } }
            else clearStart = -1f;
        }
        /// <summary>
        /// Postfix on ZInput.GetButtonDown(string). It only acts when the harvest key is F, "GP"
        /// reported pressed and F is physically held, and then only if a harvest fired this frame
        /// or the hovered bed has pending items.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetButtonDown", new[] { typeof(string) })]
        static class ReservedInput
        {
            static void Postfix(string name, ref bool __result)
            {
                if (!__result || name != "GP" || Settings.HarvestKey.Value != KeyCode.F) return;
                var p = Player.m_localPlayer; var b = InputAllowed(p) ? Hovered(p) : null;
                if ((reservedFrame == Time.frameCount || (b && b.Pending > 0)) && ZInput.GetKey(KeyCode.F, true)) __result = false;
            }
        }
    }
}
