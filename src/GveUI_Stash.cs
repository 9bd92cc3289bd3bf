using UnityEngine;
using UnityEngine.UI;

// GveUI_Stash - the drops this team holds
public class GveUI_Stash : MonoBehaviour
{
    public int NDrops { get; set; }

    public void UpdateRefreshUI(long tRender)
    {
        GetComponentInChildren<Text>().text = "Drops " + NDrops;
    }
}
