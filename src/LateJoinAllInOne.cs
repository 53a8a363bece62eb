/*
 * Lets players join a lobby after a round has started, acting only on the host. On load it binds
 * four config entries and applies every Harmony patch in the assembly. The patches keep the host
 * in the lobby at game start, turn the "Game has already started!" rejection into an approval, and
 * recompute whether the lobby is joinable after round and player-count events. A persistent IMGUI
 * window, opened and closed with a configurable key, edits the same entries and can run the
 * refresh by hand. Patches read Configs when they are called, so Bind must run before any patched
 * method fires.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace ZenviNex.LateJoinAllInOne
{
    /// <summary>
    /// These constants feed the BepInPlugin attribute and also serve as the Harmony id that
    /// OnDestroy unpatches by.
    /// </summary>
    internal static class MyPluginInfo
    {
        internal const string PLUGIN_GUID = "ZenviNex.LateJoinAllInOne";
        internal const string PLUGIN_NAME = "LateJoinAllInOne";
        internal const string PLUGIN_VERSION = "1.0.0";
    }

    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public sealed class LateJoinAllInOnePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Log is static so other classes can reach the plugin's logger once Awake has run.
            Log = Logger;

            // Bind must precede PatchAll, because the prefixes read Configs.Enabled.Value and
            // would throw on a null entry if a patched method ran first.
            Configs.Bind(Config);

            _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            // PatchAll scans this assembly for [HarmonyPatch] classes, including the private
            // nested ones inside Patches.
            _harmony.PatchAll(typeof(LateJoinAllInOnePlugin).Assembly);

            Log.LogInfo($"[{MyPluginInfo.PLUGIN_NAME}] Loaded.");
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches registered under this plugin's Harmony id, and
            // any error during shutdown is swallowed.
            try { _harmony?.UnpatchSelf(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// The patches and the UI read these entries live, so a value set from the window takes effect
    /// on the next patched call without a restart.
    /// </summary>
    internal static class Configs
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AllowLateJoinAlways;
        internal static ConfigEntry<bool> KeepLobbyJoinableAlways;
        internal static ConfigEntry<Key> UiHotkey;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(
                "General",
                "Enabled",
                true,
                "Master switch. If false, mod does nothing."
            );

            AllowLateJoinAlways = cfg.Bind(
                "LateJoin",
                "AllowLateJoinAlways",
                true,
                "Allow joining even after 'Game has already started!' (host-only)."
            );

            KeepLobbyJoinableAlways = cfg.Bind(
                "Lobby",
                "KeepLobbyJoinableAlways",
                true,
                "If true, keep lobby joinable whenever there is a free slot (even mid-round). If false, lobby joinable only in ship phase."
            );

            UiHotkey = cfg.Bind(
                "UI",
                "Hotkey",
                Key.F6, // NOTE: change if it conflicts with other mods
                "Hotkey to toggle the in-game config window."
            );
        }
    }

    internal static class Patches
    {
        /// <summary>
        /// Returns true only when the master switch is on and a NetworkManager exists and is host.
        /// Any exception yields false, so callers treat a failure as "not host", and every caller
        /// inherits the Enabled check.
        /// </summary>
        internal static bool IsHostSafe()
        {
            try
            {
                if (!Configs.Enabled.Value) return false;
                var nm = NetworkManager.Singleton;
                if (nm == null) return false;
                return nm.IsHost;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets the Steam lobby's joinable flag from the free-slot count, the two config flags and
        /// the ship phase. It is called after connects, disconnects, game start, ship landing and
        /// invite clicks, and from the UI button.
        /// </summary>
        internal static void RefreshLobbyJoinable()
        {
            if (!IsHostSafe()) return;

            var gnm = GameNetworkManager.Instance;
            if (gnm == null) return;

            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // Safe slot check: allPlayerScripts can be null early
            bool hasFree = sor.allPlayerScripts != null && (sor.connectedPlayersAmount + 1 < sor.allPlayerScripts.Length);

            // Example: allPlayerScripts.Length 4 and connectedPlayersAmount 2 gives 3 < 4, so a
            // slot is free; at 3 connected, 4 < 4 is false and the lobby closes whatever the flags
            // say.
            bool shouldBeJoinable = false;

            // With both AllowLateJoinAlways and KeepLobbyJoinableAlways on, a free slot is enough.
            // If either flag is off, the lobby opens only during the ship phase.
            if (hasFree)
            {
                // "Keep lobby joinable" (with late join on): treat as always joinable whenever slots exist
                // "Join only in ship phase": allow only when inShipPhase == true
                if (Configs.AllowLateJoinAlways.Value && Configs.KeepLobbyJoinableAlways.Value)
                    shouldBeJoinable = true;
                else
                    shouldBeJoinable = sor.inShipPhase;
            }

            // A failure here is ignored, so the refresh never breaks the patched game method that
            // called it.
            try { gnm.SetLobbyJoinable(shouldBeJoinable); } catch { /* ignore */ }

            // If the quick menu exists, also nudge its UI alpha (cosmetic only)
            try
            {
                // FindObjectOfType searches the loaded scene on each refresh, and the result only
                // changes the invite text's transparency.
                var qmm = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
                if (qmm != null)
                    qmm.inviteFriendsTextAlpha.alpha = shouldBeJoinable ? 1f : 0.2f;
            }
            catch { /* ignore */ }
        }

        // Prevent host from leaving lobby at game start
        [HarmonyPatch(typeof(GameNetworkManager), "LeaveLobbyAtGameStart")]
        private static class LeaveLobbyAtGameStart_Patch
        {
            /// <summary>
            /// Returning false skips the original method, so while Enabled is on the host never
            /// leaves the lobby at game start, even when not host or when late join is off.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // If disabled, allow vanilla
                if (!Configs.Enabled.Value) return true;

                // Skip leaving the lobby entirely
                return false;
            }
        }

        // When host approves someone, vanilla may reject late join.
        // We override the rejection only for clients when AllowLateJoinAlways is true.
        [HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
        private static class ConnectionApproval_Patch
        {
            /// <summary>
            /// Runs after the vanilla approval has filled in the response, and uses ref parameters
            /// so its changes reach the caller.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(
                ref NetworkManager.ConnectionApprovalRequest request,
                ref NetworkManager.ConnectionApprovalResponse response)
            {
                // Only meaningful on host
                if (!IsHostSafe()) return;

                var nm = NetworkManager.Singleton;
                // The host's own connection request is left exactly as vanilla decided.
                if (nm != null && request.ClientNetworkId == nm.LocalClientId) return; // never override ourselves

                // If already approved, do nothing
                if (response.Approved) return;

                // Only override if the rejection is the specific "game already started" reason
                if (Configs.AllowLateJoinAlways.Value && string.Equals(response.Reason, "Game has already started!", StringComparison.Ordinal))
                {
                    // The match is exact and ordinal, so every other rejection reason stays
                    // rejected; the reason is cleared because the client is now approved.
                    response.Reason = "";
                    response.Approved = true;
                }
            }
        }

        // Make the invite button always usable + driven by our lobby joinable logic
        [HarmonyPatch(typeof(QuickMenuManager), "DisableInviteFriendsButton")]
        private static class DisableInviteFriendsButton_Patch
        {
            /// <summary>
            /// Skipping the original keeps the invite button from being disabled while Enabled is
            /// on; RefreshLobbyJoinable only changes its text alpha.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix()
            {
                if (!Configs.Enabled.Value) return true;

                // Vanilla disables joining based on round state. We keep it enabled.
                return false;
            }
        }

        [HarmonyPatch(typeof(QuickMenuManager), "InviteFriendsButton")]
        private static class InviteFriendsButton_Patch
        {
            /// <summary>
            /// While Enabled is on, every path returns false, so vanilla never runs. Non-hosts and
            /// Steam-disabled sessions get no invite UI at all, and errors are swallowed.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix()
            {
                if (!Configs.Enabled.Value) return true;

                try
                {
                    var gnm = GameNetworkManager.Instance;
                    if (gnm == null) return false;

                    // Host-only feature: if you're not host, do nothing (not even Steam overlay)
                    if (!IsHostSafe()) return false;

                    // Vanilla checks disableSteam, so keep that behavior.
                    if (gnm.disableSteam) return false;

                    // Ensure lobby joinable is refreshed before opening invites
                    RefreshLobbyJoinable();

                    // Opens the invite UI only after the refresh, so invites go out against an
                    // up-to-date joinable flag.
                    gnm.InviteFriendsUI();
                }
                catch { /* ignore */ }

                return false; // skip vanilla
            }
        }

        // Keep lobby joinable after StartGame / state changes
        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        private static class StartGame_Patch
        {
            /// <summary>
            /// After the round starts, the lobby state is recomputed and the config window is
            /// created if it does not exist yet.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!IsHostSafe()) return;

                // Refresh again after game starts (counts may change)
                RefreshLobbyJoinable();

                // Ensure our small UI exists (host only)
                LateJoinAllInOneUI.Ensure();
            }
        }

        /// <summary>
        /// These postfixes recompute the joinable state after events that change the phase or the
        /// player count. OnPlayerConnectedClientRpc also runs on clients, where IsHostSafe stops
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
        private static class SetShipReadyToLand_Patch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!IsHostSafe()) return;
                RefreshLobbyJoinable();
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
        private static class OnPlayerDC_Patch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!IsHostSafe()) return;
                RefreshLobbyJoinable();
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
        private static class OnPlayerConnectedClientRpc_Patch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!IsHostSafe()) return;
                RefreshLobbyJoinable();
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static class GameNetworkManagerStart_Patch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Creates the window on every machine, with no host or Enabled check; only the
                // hotkey in Update depends on Enabled.
                try { LateJoinAllInOneUI.Ensure(); } catch { /* ignore */ }
            }
        }
    }

    /// <summary>
    /// Single persistent IMGUI window that toggles the three boolean config entries and can trigger
    /// RefreshLobbyJoinable.
    /// </summary>
    internal sealed class LateJoinAllInOneUI : MonoBehaviour
    {
        /// <summary>
        /// _instance guards against creating a second window, and _visible is toggled by the hotkey
        /// and read by OnGUI.
        /// </summary>
        private static LateJoinAllInOneUI _instance;
        private static bool _visible;

        /// <summary>
        /// The starting position and size are in screen pixels. GUILayout.Window returns the
        /// dragged rect, which is stored back here so the window keeps its position.
        /// </summary>
        private Rect _windowRect = new Rect(980, 20, 360, 220);
        private string _status = "";

        internal static void Ensure()
        {
            // A destroyed Unity object compares equal to null, so a window that was destroyed
            // would be created again.
            if (_instance != null) return;

            var go = new GameObject("LateJoinAllInOne_UI");
            // DontDestroyOnLoad keeps the window alive across scene loads, so Ensure being called
            // again normally returns early.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<LateJoinAllInOneUI>();
        }

        /// <summary>
        /// With Enabled off, the hotkey does nothing. A window that is already open stays open,
        /// because OnGUI checks only _visible.
        /// </summary>
        private void Update()
        {
            try
            {
                if (!Configs.Enabled.Value) return;

                // Don't toggle while typing in input fields (Unity UI or TMP)
                if (IsTypingInInputField()) return;

                var kb = Keyboard.current;
                if (kb == null) return;

                var hotkey = Configs.UiHotkey.Value;

                if (IsKeyPressedThisFrame(kb, hotkey))
                {
                    _visible = !_visible;
                    // If opening, clear status so it's fresh
                    if (_visible) _status = "";
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// The window id is a fixed number shared by every frame, which IMGUI uses to track the
        /// same window across calls.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible) return;

            _windowRect = GUILayout.Window(
                128773,
                _windowRect,
                DrawWindow,
                "LateJoinAllInOne"
            );
        }

        /// <summary>
        /// Each toggle compares its new value with the entry and writes only on change, so the
        /// status line reflects the last real edit.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            GUILayout.BeginVertical();

            GUILayout.Label("Host-only behavior. If you're not host, nothing should happen.");

            bool enabled = GUILayout.Toggle(Configs.Enabled.Value, "Enabled");
            if (enabled != Configs.Enabled.Value)
            {
                Configs.Enabled.Value = enabled;
                _status = "Saved.";
            }

            bool allowLate = GUILayout.Toggle(Configs.AllowLateJoinAlways.Value, "Allow late join (always)");
            if (allowLate != Configs.AllowLateJoinAlways.Value)
            {
                Configs.AllowLateJoinAlways.Value = allowLate;
                _status = "Saved.";
            }

            bool keepJoinable = GUILayout.Toggle(Configs.KeepLobbyJoinableAlways.Value, "Keep lobby joinable always (if slots)");
            if (keepJoinable != Configs.KeepLobbyJoinableAlways.Value)
            {
                Configs.KeepLobbyJoinableAlways.Value = keepJoinable;
                _status = "Saved.";
            }

            GUILayout.Space(8);

            if (GUILayout.Button("Apply / Refresh lobby joinable"))
            {
                try
                {
                    // When not host, RefreshLobbyJoinable returns early, yet the status still
                    // reads "Refreshed."
                    Patches.RefreshLobbyJoinable();
                    _status = "Refreshed.";
                }
                catch (Exception ex)
                {
                    _status = "Refresh failed: " + ex.GetType().Name;
                }
            }

            GUILayout.Space(8);

            if (!string.IsNullOrEmpty(_status))
                GUILayout.Label(_status);

            // DragWindow with no rect makes the whole window a drag handle. It comes after the
            // controls so they receive their clicks first.
            GUI.DragWindow();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Reports true when the UI element that has focus carries a TMP or Unity UI input field,
        /// so typing the hotkey letter in chat or a text box does not toggle the window.
        /// </summary>
        private static bool IsTypingInInputField()
        {
            try
            {
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es == null) return false;

                var go = es.currentSelectedGameObject;
                if (go == null) return false;

                // TMP / Unity UI
                if (go.GetComponent<TMP_InputField>() != null) return true;
                if (go.GetComponent<InputField>() != null) return true;
            }
            catch { /* ignore */ }

            return false;
        }

        /// <summary>
        /// Reads the key control through the Keyboard indexer. A null control or any exception
        /// counts as not pressed, and wasPressedThisFrame fires once per press.
        /// </summary>
        private static bool IsKeyPressedThisFrame(Keyboard kb, Key key)
        {
            try
            {
                var kc = kb[key];
                return kc != null && kc.wasPressedThisFrame;
            }
            catch
            {
                return false;
            }
        }
    }
}
