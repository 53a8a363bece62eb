// Stand-in for Lethal Company's own classes: each vanilla step reduced to state that a caller can read.
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public bool disableSteam;
    public bool gameHasStarted;
    public bool inLobby;
    public bool? lobbyJoinable;
    public int inviteOverlayOpened;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
    }

    public void SetLobbyJoinable(bool joinable)
    {
        lobbyJoinable = joinable;
    }

    public void InviteFriendsUI()
    {
        inviteOverlayOpened++;
    }

    public void LeaveLobbyAtGameStart()
    {
        inLobby = false;
    }

    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        var round = StartOfRound.Instance;
        response.Reason = round.connectedPlayersAmount + 1 >= round.allPlayerScripts.Length ? "Lobby is full!"
            : gameHasStarted ? "Game has already started!" : "";
        response.Approved = response.Reason == "";
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public object[] allPlayerScripts;
    public int connectedPlayersAmount;
    public bool inShipPhase = true;

    private void Awake()
    {
        Instance = this;
    }

    public void StartGame()
    {
        inShipPhase = false;
        GameNetworkManager.Instance.gameHasStarted = true;
        GameNetworkManager.Instance.LeaveLobbyAtGameStart();
    }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
    }

    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        connectedPlayersAmount--;
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers)
    {
        connectedPlayersAmount = connectedPlayers;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public CanvasGroup inviteFriendsTextAlpha = new CanvasGroup();
    public bool inviteFriendsButtonEnabled = true;

    public void DisableInviteFriendsButton()
    {
        inviteFriendsButtonEnabled = false;
    }

    public void InviteFriendsButton()
    {
        if (inviteFriendsButtonEnabled && !GameNetworkManager.Instance.disableSteam)
            GameNetworkManager.Instance.InviteFriendsUI();
    }
}
