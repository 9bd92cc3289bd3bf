using UnityEngine;

// GveUI_Login - the sign-in panel; here only its wait cursor helper
public class GveUI_Login : MonoBehaviour
{
    public static class SpinWaitCursor
    {
        /// <summary>
        /// The view's wait cursor (PanelWaitCursor), hidden until there is something to wait for.
        /// </summary>
        public static GameObject FindAndInit(GameObject root)
        {
            GameObject cursor = GveUtil.FindGameObject(root, "PanelWaitCursor");
            cursor.SetActive(false);
            return cursor;
        }
    }
}
