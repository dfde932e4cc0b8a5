// Stand-in for the FishNet networking library: the network object base class that gives the game's
// Server and Player their state, and a client's connection.
using UnityEngine;

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        public bool IsActive { get; private set; } = true;
        public void Disconnect(bool immediately) { IsActive = false; }
    }
}

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServerInitialized { get; internal set; }
        public Connection.NetworkConnection Owner { get; internal set; }
    }
}
