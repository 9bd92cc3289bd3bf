/*
 * An empty panel component with no behaviour of its own.
 */
using UnityEngine;

public class GveUI_Settings : MonoBehaviour
{
}
