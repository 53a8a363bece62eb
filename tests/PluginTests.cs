/*
 * Tests the plugin against the stubs, where every test gets a fresh copy of the same setup. The
 * constructor deletes the BepInEx folder so the stub ConfigFile finds no saved settings and binds
 * defaults. It then loads the plugin and builds a host game with 4 slots. Each test calls the
 * game's methods the way the game would and asserts what the plugin changed. Dispose destroys both
 * objects, which sends OnDestroy to their components. The first test shows that afterwards the
 * game's methods run unpatched.
 */
using System;
using System.IO;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using ZenviNex.LateJoinAllInOne;

namespace LateJoinAllInOne.Tests
{
    // Harmony's patches and the plugin's statics are process-wide: one class, so that the tests run one after another.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The stub BaseUnityPlugin builds this path from the plugin's GUID, and the stub
        /// ConfigFile rewrites it whenever a setting's Value is set.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/ZenviNex.LateJoinAllInOne.cfg";

        /// <summary>
        /// Not readonly because the last test swaps in a reloaded plugin, and Dispose must destroy
        /// whichever one is live.
        /// </summary>
        private GameObject _loader;
        private readonly GameObject _game;
        private readonly NetworkManager _host;
        private readonly GameNetworkManager _network;
        private readonly StartOfRound _round;
        private readonly QuickMenuManager _menu;

        // The plugin loaded as BepInEx does, then the game as host: 4 player slots, 1 player besides the host.
        public PluginTests()
        {
            // A file saved by an earlier test would otherwise be read back at load and replace the
            // defaults.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            _loader = LoadPlugin();
            _game = new GameObject("Game");
            _host = _game.AddComponent<NetworkManager>();
            _host.IsHost = true;
            _network = _game.AddComponent<GameNetworkManager>();
            _network.inLobby = true;
            _round = _game.AddComponent<StartOfRound>();
            _round.allPlayerScripts = new object[4];
            // With 4 slots and 1 player, the stub's approval check 1 + 1 >= 4 is false, so only a
            // started game can make it refuse.
            _round.connectedPlayersAmount = 1;
            _menu = _game.AddComponent<QuickMenuManager>();
        }

        public void Dispose()
        {
            // Destroying the loader again after a test already did is harmless: Live.Remove
            // returns false and no OnDestroy is sent twice.
            UnityEngine.Object.Destroy(_loader);
            UnityEngine.Object.Destroy(_game);
            // EventSystem.current is static and set in Awake, so a selected field left from one
            // test would otherwise block the hotkey in the next.
            EventSystem.current = null;
        }

        private static GameObject LoadPlugin()
        {
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<LateJoinAllInOnePlugin>();
            return loader;
        }

        private NetworkManager.ConnectionApprovalResponse Approve(ulong clientId)
        {
            var response = new NetworkManager.ConnectionApprovalResponse();
            _network.ConnectionApproval(new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = clientId }, response);
            return response;
        }

        /// <summary>
        /// The key counts as pressed only during this one frame, because RunFrame clears
        /// Keyboard.current.Pressed at its end.
        /// </summary>
        private static void Frame(Key pressed)
        {
            Keyboard.current.Press(pressed);
            Engine.RunFrame();
        }

        [Fact]
        public void LoadingBindsDefaultsAndPatchesTheGameUntilDestroyed()
        {
            Assert.True(Configs.Enabled.Value);
            Assert.True(Configs.AllowLateJoinAlways.Value);
            Assert.True(Configs.KeepLobbyJoinableAlways.Value);
            Assert.Equal(Key.F6, Configs.UiHotkey.Value);
            // The stub's body sets the flag to false, so a true here means a patch kept the button
            // enabled.
            _menu.DisableInviteFriendsButton();
            Assert.True(_menu.inviteFriendsButtonEnabled);

            // Once the plugin object is destroyed, the same call takes effect, which shows the
            // patches were removed.
            UnityEngine.Object.Destroy(_loader);
            _menu.DisableInviteFriendsButton();
            Assert.False(_menu.inviteFriendsButtonEnabled);
        }

        [Fact]
        public void HostStaysInLobbyAtGameStartWhileEnabled()
        {
            // The stub's StartGame calls LeaveLobbyAtGameStart, which clears inLobby, so true
            // means that step was skipped.
            _round.StartGame();
            Assert.True(_network.inLobby);

            // Setting Value takes effect at once, without reloading the plugin.
            Configs.Enabled.Value = false;
            _round.StartGame();
            Assert.False(_network.inLobby);
        }

        [Fact]
        public void LatePlayerIsApprovedAfterTheRoundStarted()
        {
            _round.StartGame();
            // By itself the stub would refuse with "Game has already started!", so approval with
            // an empty reason comes from the plugin.
            var response = Approve(2);
            Assert.True(response.Approved);
            Assert.Equal("", response.Reason);
        }

        [Fact]
        public void LateJoinLeavesOtherRejectionsAlone()
        {
            _round.StartGame();
            // A request with the host's own client id, 0 by default, keeps the game's refusal.
            Assert.Equal("Game has already started!", Approve(_host.LocalClientId).Reason);

            // 3 + 1 >= 4 makes the stub answer "Lobby is full!", and the plugin leaves that
            // refusal as it is.
            _round.connectedPlayersAmount = 3;
            Assert.Equal("Lobby is full!", Approve(2).Reason);
            _round.connectedPlayersAmount = 1;

            _host.IsHost = false;
            Assert.False(Approve(2).Approved);
            _host.IsHost = true;

            Configs.AllowLateJoinAlways.Value = false;
            Assert.False(Approve(2).Approved);
            Configs.AllowLateJoinAlways.Value = true;

            Configs.Enabled.Value = false;
            Assert.False(Approve(2).Approved);
        }

        [Fact]
        public void LobbyJoinableFollowsFreeSlots()
        {
            _round.StartGame();
            // lobbyJoinable stays null until something sets it. After the start, 2 of the 4 slots
            // are still free.
            Assert.True(_network.lobbyJoinable);

            // Three players plus the host fill all 4 slots, so the lobby closes and the invite
            // text dims to 0.2.
            _round.OnPlayerConnectedClientRpc(3, 3);
            Assert.False(_network.lobbyJoinable);
            Assert.Equal(0.2f, _menu.inviteFriendsTextAlpha.alpha);

            // OnPlayerDC drops the count to 2, freeing a slot.
            _round.OnPlayerDC(3, 3);
            Assert.True(_network.lobbyJoinable);
            Assert.Equal(1f, _menu.inviteFriendsTextAlpha.alpha);
        }

        [Fact]
        public void LobbyJoinableOnlyInShipPhaseOrWithSlotsKnownOrAsHost()
        {
            // Before StartGame the round is still in the ship phase, which is enough even with
            // late join off.
            Configs.AllowLateJoinAlways.Value = false;
            _menu.InviteFriendsButton();
            Assert.True(_network.lobbyJoinable);
            Configs.AllowLateJoinAlways.Value = true;

            Configs.KeepLobbyJoinableAlways.Value = false;
            // StartGame leaves the ship phase, and with KeepLobbyJoinableAlways off nothing else
            // keeps the lobby open.
            _round.StartGame();
            Assert.False(_network.lobbyJoinable);
            // SetShipReadyToLand sets inShipPhase back to true.
            _round.SetShipReadyToLand();
            Assert.True(_network.lobbyJoinable);

            // Without allPlayerScripts the slots cannot be counted, and the lobby is reported not
            // joinable even in the ship phase.
            _round.allPlayerScripts = null;
            _round.SetShipReadyToLand();
            Assert.False(_network.lobbyJoinable);

            // Resetting to null shows whether a guest's call sets the flag at all.
            _network.lobbyJoinable = null;
            _host.IsHost = false;
            _round.SetShipReadyToLand();
            Assert.Null(_network.lobbyJoinable);
        }

        [Fact]
        public void InviteButtonStaysUsableAndOpensTheOverlay()
        {
            _menu.DisableInviteFriendsButton();
            _menu.InviteFriendsButton();
            Assert.True(_menu.inviteFriendsButtonEnabled);
            Assert.True(_network.lobbyJoinable);
            Assert.Equal(1, _network.inviteOverlayOpened);
        }

        [Fact]
        public void InviteButtonOpensNothingForAGuestOrWithoutSteamAndIsVanillaWhenDisabled()
        {
            // The stub's own body would open the overlay here, since the button is enabled and
            // Steam is on, so 0 means the guest was stopped.
            _host.IsHost = false;
            _menu.InviteFriendsButton();
            Assert.Equal(0, _network.inviteOverlayOpened);
            _host.IsHost = true;

            _network.disableSteam = true;
            _menu.InviteFriendsButton();
            Assert.Equal(0, _network.inviteOverlayOpened);
            _network.disableSteam = false;

            // With the plugin disabled, the stub's DisableInviteFriendsButton turns the button
            // off, and its own check then opens nothing.
            Configs.Enabled.Value = false;
            _menu.DisableInviteFriendsButton();
            _menu.InviteFriendsButton();
            Assert.Equal(0, _network.inviteOverlayOpened);
        }

        [Fact]
        public void WindowOpensWithTheHotkeyAndSavesSettings()
        {
            // The stub GUILayout writes the window title as "== title ==", toggles as "[x]" or "[
            // ]" and buttons in brackets.
            Frame(Key.F6);
            Assert.Equal(new[]
            {
                "== LateJoinAllInOne ==",
                "Host-only behavior. If you're not host, nothing should happen.",
                "[x] Enabled",
                "[x] Allow late join (always)",
                "[x] Keep lobby joinable always (if slots)",
                "[Apply / Refresh lobby joinable]",
            }, GUILayout.Screen);

            // The stub's Toggle returns the flipped value for the clicked label in this frame. The
            // saved bool is written by ToString, hence "False".
            GUILayout.Click = "Allow late join (always)";
            Engine.RunFrame();
            Assert.Contains("Saved.", GUILayout.Screen);
            Assert.Contains("LateJoin.AllowLateJoinAlways = False", File.ReadAllLines(ConfigPath));

            GUILayout.Click = "Apply / Refresh lobby joinable";
            Engine.RunFrame();
            Assert.Contains("Refreshed.", GUILayout.Screen);
            Assert.True(_network.lobbyJoinable);

            // Screen is cleared at the start of each frame, so an empty one means the second F6
            // closed the window.
            Frame(Key.F6);
            Assert.Empty(GUILayout.Screen);
        }

        [Fact]
        public void HotkeyDoesNothingWhileTypingOrDisabled()
        {
            var field = new GameObject("Field");
            field.AddComponent<InputField>();
            var tmpField = new GameObject("TMP Field");
            tmpField.AddComponent<TMP_InputField>();
            // AddComponent runs Awake, which makes this EventSystem current.
            var events = new GameObject("EventSystem").AddComponent<EventSystem>();

            events.currentSelectedGameObject = field;
            Frame(Key.F6);
            Assert.Empty(GUILayout.Screen);

            events.currentSelectedGameObject = tmpField;
            Frame(Key.F6);
            Assert.Empty(GUILayout.Screen);

            events.currentSelectedGameObject = null;
            Configs.Enabled.Value = false;
            Frame(Key.F6);
            Assert.Empty(GUILayout.Screen);
        }

        [Fact]
        public void SettingsInTheConfigFileAreUsedAtTheNextLoad()
        {
            UnityEngine.Object.Destroy(_loader);
            Directory.CreateDirectory("BepInEx/config");
            // The stub reads "Section.Key = Value" lines and converts "F7" to the Key enum and
            // "False" to bool when the plugin binds.
            File.WriteAllText(ConfigPath, "UI.Hotkey = F7\nLobby.KeepLobbyJoinableAlways = False\n");
            _loader = LoadPlugin();

            Frame(Key.F6);
            Assert.Empty(GUILayout.Screen);
            // F6 no longer opens anything, and the window now follows F7 and shows the loaded
            // setting.
            Frame(Key.F7);
            Assert.Contains("[ ] Keep lobby joinable always (if slots)", GUILayout.Screen);
            Frame(Key.F7);
            Assert.Empty(GUILayout.Screen);
        }
    }
}
