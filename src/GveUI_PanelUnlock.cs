using UnityEngine;

// GveUI_PanelUnlock - tells that the chosen unit is locked
public class GveUI_PanelUnlock : MonoBehaviour
{
}
