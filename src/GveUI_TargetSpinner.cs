using UnityEngine;

// GveUI_TargetSpinner - a marker standing on a point of the map
public class GveUI_TargetSpinner : MonoBehaviour
{
}
