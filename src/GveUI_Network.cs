using UnityEngine;
using UnityEngine.UI;

// GveUI_Network - the connection status: the ping to the game server, hidden while there is none
public class GveUI_Network : MonoBehaviour
{
    public void UpdateConnectionStatus()
    {
        int ping = PhotonNetwork.GetPing();
        Text text = GetComponentInChildren<Text>();
        text.enabled = ping > 0;
        text.text = "Ping " + ping + " ms";
    }
}
