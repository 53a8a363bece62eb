// Plays BepInEx and the game: loads the plugin as BepInEx does, then calls the game the way the game would.
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZenviNex.LateJoinAllInOne;

// The plugin is added first, so it is already loaded when the game's components are created below.
new GameObject("BepInEx_Manager").AddComponent<LateJoinAllInOnePlugin>();

var game = new GameObject("Game");
game.AddComponent<NetworkManager>().IsHost = true;
var network = game.AddComponent<GameNetworkManager>();
network.inLobby = true;
var round = game.AddComponent<StartOfRound>();
round.allPlayerScripts = new object[4];
// Four slots with one player besides the host: the stub's approval check 1 + 1 >= 4 is false, so
// the lobby is not full.
round.connectedPlayersAmount = 1;
var menu = game.AddComponent<QuickMenuManager>();
Console.WriteLine("Hosting: 4 player slots, 1 player besides the host.");

// The stub's StartGame would clear inLobby and mark the game started, so the printout shows what
// the plugin kept.
round.StartGame();
Console.WriteLine($"Round started: host in lobby {network.inLobby}, lobby joinable {network.lobbyJoinable}");

var response = new NetworkManager.ConnectionApprovalResponse();
// Without the plugin the stub would answer "Game has already started!".
network.ConnectionApproval(new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = 2 }, response);
Console.WriteLine($"Late player asks to join: approved {response.Approved}, reason \"{response.Reason}\"");

round.OnPlayerConnectedClientRpc(2, 2);
Console.WriteLine($"Late player joined: lobby joinable {network.lobbyJoinable}");
// Three players plus the host fill all 4 slots.
round.OnPlayerConnectedClientRpc(3, 3);
Console.WriteLine($"Another joined, lobby full: lobby joinable {network.lobbyJoinable}, invite text alpha {menu.inviteFriendsTextAlpha.alpha}");
// OnPlayerDC lowers the count to 2, freeing a slot.
round.OnPlayerDC(3, 3);
Console.WriteLine($"One left: lobby joinable {network.lobbyJoinable}, invite text alpha {menu.inviteFriendsTextAlpha.alpha}");

// The game disables the invite button once the round runs.
menu.DisableInviteFriendsButton();
menu.InviteFriendsButton();
Console.WriteLine($"Invite pressed: button enabled {menu.inviteFriendsButtonEnabled}, invite overlay opened {network.inviteOverlayOpened} time(s)");

Keyboard.current.Press(Key.F6);
// RunFrame sends Update and then OnGUI to every component, then lets F6 go, so the press lasts
// this one frame.
Engine.RunFrame();
Console.WriteLine("F6 pressed, the window:");
foreach (var line in GUILayout.Screen) Console.WriteLine("  " + line);
