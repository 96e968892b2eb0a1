/*
 * Stand-in for the Photon networking types the game and KillCam use: the connection state, a
 * network view with its owner, and the realtime player's nickname.
 */
namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsConnected { get; set; }
        public static bool OfflineMode { get; set; }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public bool IsMine { get; set; }
        public Photon.Realtime.Player Owner { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
    }
}
