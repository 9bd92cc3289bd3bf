using UnityEngine;

// GveUI_Indicator - makes the markers shown on the map
public static class GveUI_Indicator
{
    public static GveUI_TargetSpinner CreateUnitTargetSpinner(GameObject parent, string name)
    {
        GameObject spinner = new GameObject(name);
        spinner.transform.SetParent(parent.transform, false);
        return spinner.AddComponent<GveUI_TargetSpinner>();
    }
}
