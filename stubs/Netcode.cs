// Stand-in for Unity Netcode's NetworkManager: who is host, and the connection approval types.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        /// <summary>
        /// Settable here, unlike Netcode, where IsHost is read-only.
        /// </summary>
        public bool IsHost { get; set; }
        public ulong LocalClientId { get; set; }

        private void Awake()
        {
            Singleton = this;
        }

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public string Reason;
        }
    }
}
