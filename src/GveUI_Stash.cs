/*
 * Shows the total number of drops carried by the team's units.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// GveUI_Stash - the drops that this team's units carry
public class GveUI_Stash : MonoBehaviour
{
    private List<GveCharacter> team;

    /// <summary>
    /// Must run before UpdateRefreshUI, which walks this list.
    /// </summary>
    public void Init(List<GveCharacter> team)
    {
        this.team = team;
    }

    public void UpdateRefreshUI(long tRender)
    {
        int nDrops = 0;
        foreach (GveCharacter unit in team)
        {
            nDrops += unit.StatSnapshot.NDropsCarried;
        }
        GetComponentInChildren<Text>().text = "Drops " + nDrops;
    }
}
