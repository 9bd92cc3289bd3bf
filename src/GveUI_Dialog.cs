/*
 * Shows message dialogs on the topmost canvas and reports which button closed them. A static
 * Create queues a main-thread action that instantiates the dialog prefab under the canvas and
 * stores the message, labels and callback on a new component. Start then fills the text, hides
 * Cancel when there is no cancel label, and registers a back handler. OK, Cancel or back runs the
 * callback, unregisters the handler and destroys the dialog. Context also maps a RectTransform's
 * corners into the top canvas's units.
 */
using Mk.Common;
using Mk.Common.GveInterface;
using Mk.Common.Gve;
using Mk.Common.Server;
using UnityEngine;
using UnityEngine.UI;

// GveUI_Dialog - UI Dialog Panel
public class GveUI_Dialog : MonoBehaviour
{
    private static readonly MkLog log = new MkLog(typeof(GveUI_Dialog));

    private MkUIString message;
    private object[] messageArgs;
    private MkUIString okLabel;
    private MkUIString cancelLabel;
    private OnDialogClosed onDialogClosed;

    private Text TextLabelMessage;
    private GveUI_TextButton TextButtonOK;
    private GveUI_TextButton TextButtonCancel;

    private GveGameController onBackController;
    
    public class Context
    {
        public readonly Canvas TopCanvas;
        public readonly RectTransform TopCanvasRectTransform;
        public const float DefaultCanvasScalerHeight = 800f;
        public const float DefaultCanvasScalerWidth_16_9 = 1422f;
        public const float DefaultCanvasScalerWidth_4_3 = 1066.5f;

        public Context(Canvas TopCanvas)
        {
            this.TopCanvas = TopCanvas;
            TopCanvasRectTransform = TopCanvas.GetComponent<RectTransform>();
        }

        public Context(GameObject childOfCanvas)
        {
            Canvas topCanvas = null;
            // The walk never stops at the first Canvas, so any nested canvases below the top one
            // are passed over.
            for (Transform parent = childOfCanvas.transform; !object.ReferenceEquals(parent, null); parent = parent.parent)
            {
                Canvas canvas = parent.GetComponent<Canvas>();
                if (canvas != null)
                {
                    topCanvas = canvas; // Use last = highest up node in hierarchy
                }
            }
            if (topCanvas == null) 
            {
                throw new System.InvalidOperationException("Create Dialog Context, did not find Canvas");
            }
            this.TopCanvas = topCanvas;
            TopCanvasRectTransform = this.TopCanvas.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Scratch arrays reused on every call so the conversion allocates nothing.
        /// </summary>
        private readonly Vector3[] tmpWorldCorners = new Vector3[4];
        private readonly Vector2[] tmpScreenCorners = new Vector2[4];

        /// <summary>
        /// The target's corners (bottom-left, top-left, top-right, bottom-right) and rect in the top
        /// canvas's units from its bottom-left, and that rect clipped to the canvas.
        /// </summary>
        public void OverlayRectTransformCornersToCanvasLocal(RectTransform target, Vector2[] corners, out Rect clipped, out Rect rect)
        {
            // An overlay canvas's world space is the screen in pixels.
            target.GetWorldCorners(tmpWorldCorners);
            // The caller's corners array must hold at least four entries. Converting to Vector2
            // drops z, and dividing the pixel position by scaleFactor gives canvas units.
            for (int i = 0; i < 4; i++)
            {
                tmpScreenCorners[i] = tmpWorldCorners[i];
                corners[i] = tmpScreenCorners[i] / TopCanvas.scaleFactor;
            }
            // Corner 0 is bottom-left and corner 2 is top-right, so the rect spans from one to the
            // other and may lie partly off the canvas.
            rect = new Rect(corners[0], corners[2] - corners[0]);
            Vector2 min = Vector2.Max(corners[0], Vector2.zero);
            // The max is clamped to the canvas extent taken from sizeDelta, then held at least at
            // min, so a rect lying wholly off-canvas gets zero size, not negative. With scale 2,
            // pixel corners (-20,10) and (300,200) become (-10,5) and (150,100), and on a 100x80
            // canvas the clipped rect is x 0..100, y 5..80.
            Vector2 max = Vector2.Max(Vector2.Min(corners[2], TopCanvasRectTransform.sizeDelta), min);
            clipped = new Rect(min, max - min);
        }
    }

    /// <summary>
    /// The argument is true after OK and false after Cancel, or after back while Cancel is showing.
    /// </summary>
    public delegate void OnDialogClosed(bool isOk); // Optional callback, isOk === true if only Ok button is visible             

    public static void CreateOk(Context context, MkUIString message, params object[] messageArgs)
    {
        // With a null cancel label, Start hides the Cancel button, and this overload passes no
        // callback.
        Create(context, Mks.OK, null, null, message, messageArgs);
    }

    public static void CreateOk(Context context, OnDialogClosed onDialogClosed, MkUIString message, params object[] messageArgs)
    {
        Create(context, Mks.OK, null, onDialogClosed, message, messageArgs);
    }

    public static void CreateOkCancel(Context context, OnDialogClosed onDialogClosed, MkUIString message, params object[] messageArgs)
    {
        Create(context, Mks.OK, Mks.Cancel, onDialogClosed, message, messageArgs);
    }

    public static void Create(Context context, MkUIString okLabel, MkUIString cancelLabel, 
        OnDialogClosed onDialogClosed, MkUIString message, params object[] messageArgs)
    {
        // The dialog is built inside the queued action, so Create returns before it exists, and
        // the inactive-canvas exception is thrown from that action, not from Create.
        GveGameController.QueueUnityMainThreadActionStatic(new MkLogin.MkUnityQueuedAction(
            delegate
            {
                if (!context.TopCanvas.isActiveAndEnabled)
                {
                    throw new System.InvalidOperationException("Create Dialog, Canvas is not active");
                }

                GameObject dialogPanelGO = GveGameController.GetUIInstance("Panel/PanelDialog");
                dialogPanelGO.transform.SetParent(context.TopCanvas.gameObject.transform, false);
                // Fields are assigned right after AddComponent, before this component's Start
                // runs, which is why Start can read them.
                GveUI_Dialog dlog = dialogPanelGO.AddComponent<GveUI_Dialog>();
                dlog.message = message;
                dlog.messageArgs = messageArgs;
                dlog.okLabel = okLabel;
                dlog.cancelLabel = cancelLabel;
                dlog.onDialogClosed = onDialogClosed;
                return;
            }));
    }

    void Start()
    {
        TextLabelMessage = GveUtil.FindComponent<Text>(gameObject, "TextLabelMessage");
        TextButtonOK = GveUI_TextButton.InitInstance(GveUtil.FindGameObject(gameObject, "TextButtonOK"),
            new GveUI_ImageButton.SimpleButtonHandler(OnClickOK), null);
        TextButtonCancel = GveUI_TextButton.InitInstance(GveUtil.FindGameObject(gameObject, "TextButtonCancel"),
            new GveUI_ImageButton.SimpleButtonHandler(OnClickCancel), null);

        TextLabelMessage.text = messageArgs != null && messageArgs.Length > 0 ? message.Format(messageArgs) : message.V; // avoid garbage on Unity UI setter w/no args
        TextButtonOK.SetText(okLabel);

        if (cancelLabel != null)
        {
            TextButtonCancel.SetText(cancelLabel);
        }
        else
        {
            TextButtonCancel.gameObject.SetActive(false);
        }

        onBackController = GveGameController.GetGameController(); // If null (Scene_ConfigAndStart scene), no need of onBackController
        if (onBackController != null)
        {
            onBackController.OnBackHandlerAdd(OnBack);
        }
    }

    void Update()
    {
    }

    private bool OnBack()
    {
        // Back acts as Cancel when Cancel is shown, otherwise as OK.
        if (TextButtonCancel.gameObject.activeSelf)
        {
            OnClickCancel();
        }
        else
        {
            OnClickOK();
        }
        return true; // Yes we handled it -- OK or Cancel is always a handled go-back
    }

    private void OnClickOK()
    {
        // The callback runs before the back handler is removed and the object destroyed.
        if (onDialogClosed != null)
            onDialogClosed(true);
        OnClose();
    }

    private void OnClickCancel()
    {
        if (onDialogClosed != null)
            onDialogClosed(false);
        OnClose();
    }

    private void OnClose()
    {
        if (onBackController != null)
        {
            // The handler is removed so the controller holds none for a destroyed dialog. The
            // field is cleared so a repeated close does not remove it twice.
            onBackController.OnBackHandlerRemove(OnBack);
            onBackController = null;
        }

        Destroy(gameObject);
    }
}
