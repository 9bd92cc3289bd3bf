// Stand-in for Photon PUN (PhotonNetwork): never connected, so no ping has been measured.
public static class PhotonNetwork
{
    /// <summary>The round trip to the server in ms; 0 while none is measured.</summary>
    public static int GetPing() => 0;
}
