/*
 * Gold purchase dialog listing each gold product that is available to buy and localized, each with
 * a buy button. Create queues construction on the main thread as GveUI_Dialog does, and Start
 * builds the product rows and registers the back handler. OnBuy starts one purchase through
 * GveIAP, and Update polls its status every frame. It shows a wait cursor while the purchase runs,
 * and an OK dialog on success, on failure other than a user cancel, or after a 90-second timeout.
 * Closing that OK dialog closes this one, which then reports true to its own callback.
 */
using Mk.Common;
using Mk.Common.GveInterface;
using Mk.Common.Gve;
using Mk.Common.Server;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Purchasing;

// GveUI_DialogBuyGold - Gold purchase dialog panel
public class GveUI_DialogBuyGold : MonoBehaviour
{
    /// <summary>
    /// 90,000 ms, compared against the time since the purchase request started.
    /// </summary>
    private const long MaxBuyWaitTimeoutMs = 1000 * 90;
    private const bool DbgForceAuthError = false;

    private static readonly MkLog log = new MkLog(typeof(GveUI_DialogBuyGold));

    // Create context
    private GveUI_Dialog.Context context;
    private GveUI_Dialog.OnDialogClosed onDialogClosed;

    // Instance
    private GameObject panelWaitCursor;

    // Generated
    private GveUI_TextButton TextButtonClose;
    private GameObject PanelProducts;

    private GveGameController onBackController;

    public static void Create(GveUI_Dialog.Context context, GveUI_Dialog.OnDialogClosed onDialogClosed)
    {
        GveGameController.QueueUnityMainThreadActionStatic(new MkLogin.MkUnityQueuedAction(
            delegate 
            {
                if (!context.TopCanvas.isActiveAndEnabled)
                {
                    throw new System.InvalidOperationException("Create purchase dialog, Canvas is not active");
                }

                GameObject dialog = GveGameController.GetUIInstance("Panel/PanelDialogBuyGold");
                dialog.transform.SetParent(context.TopCanvas.gameObject.transform, false);
                GveUI_DialogBuyGold dialogc = dialog.AddComponent<GveUI_DialogBuyGold>();
                dialogc.context = context;
                dialogc.onDialogClosed = onDialogClosed;
                return;
            }));
    }

    void Start()
    {
        log.Debug("Start");

        TextButtonClose = GveUI_TextButton.InitInstance(GveUtil.FindGameObject(gameObject, "TextButtonClose"), new System.Action(OnClose), null);

        PanelProducts = GveUtil.FindGameObject(gameObject, "PanelProducts");
        panelWaitCursor = GveUI_Login.SpinWaitCursor.FindAndInit(gameObject);

        // Clears whatever the prefab holds in the products panel before the rows are added.
        GveUtil.DestroyChildren(PanelProducts.transform);
        foreach (MkProductIAP product in MkProductIAP.AllGoldProducts)
        {
            if (product.IsAvailableToPurchase && product.IsLocalized)
            {
                GameObject panelProduct = GveGameController.GetUIInstance("Panel/PanelCurrencyProduct");
                panelProduct.transform.SetParent(PanelProducts.transform, false);
                Text TextProduct = GveUtil.FindComponent<Text>(panelProduct, "TextProduct");
                Text TextDiscount = GveUtil.FindComponent<Text>(panelProduct, "TextDiscount");
                Text TextPrice = GveUtil.FindComponent<Text>(panelProduct, "TextPrice");
                // A copy made inside the loop, so each button's delegate captures its own product
                // rather than the shared loop variable.
                MkProductIAP buttonProduct = product;
                GveUI_TextButton TextButtonBuy = GveUI_TextButton.InitInstance(
                    GveUtil.FindGameObject(panelProduct, "TextButtonBuy"), new System.Action(delegate {OnBuy(buttonProduct);}), null);

                TextProduct.text = GveUI.IntToUI(product.Gold);
                TextDiscount.text = product.Bonus + " Extra!";
                // The bonus line is shown only for a positive bonus.
                TextDiscount.gameObject.SetActive(product.Bonus > 0);
                TextPrice.text = product.LocalizedPrice;
            }
        }

        onBackController = GveGameController.GetGameController();
        if (onBackController != null)
        {
            onBackController.OnBackHandlerAdd(OnBack);
        }
    }

    private bool OnBack()
    {
        OnClose();
        return true;
    }

    private void OnBuy(MkProductIAP product)
    {
        // Only one purchase at a time. A second tap while one is in progress is logged and
        // ignored.
        if (GveIAP.Singleton.CurrentPurchaseRequestStatus.Status == GveIAP.GvePurchaseStatus.InProgress)
        {
            log.Error("OnBuy ", product, " buy already pending");
            return;
        }

        GveIAP.GvePurchaseRequestStatus purchaseStatus = GveIAP.Singleton.Buy(product);
        if (purchaseStatus == null)
        {
            log.Error("OnBuy start buy failed? ", product);
        }
        else
        {
            // Updates the status at once, so the wait cursor shows without waiting for the next
            // Update.
            UpdateStatus(purchaseStatus);
        }
    }

    void Update()
    {
        UpdateStatus(GveIAP.Singleton.CurrentPurchaseRequestStatus);
    }

    // Update the status tracking UI
    private void UpdateStatus(GveIAP.GvePurchaseRequestStatus status)
    {
        switch (status.Status)
        {
            case GveIAP.GvePurchaseStatus.InProgress:
                long dT = MkUtil.TimeElapsedMs - status.TElapsedStart;
                // For a request started at 10,000 ms, at 95,000 ms dT is 85,000, still under the
                // limit, so the cursor stays. At 100,000 ms dT reaches 90,000 and the timeout
                // branch runs.
                if (dT < MaxBuyWaitTimeoutMs)
                {
                    panelWaitCursor.SetActive(true);
                }
                else
                {
                    log.Error("Update buy timeout dT ", dT, " current ", status);
                    panelWaitCursor.SetActive(false);
                    // Update passes the current status every frame, so a result left in place
                    // would hit this case again on the next frame and stack another dialog.
                    // Clearing it to idle stops that.
                    GveIAP.Singleton.ClearStatusToIdle();
                    GveUI_Dialog.CreateOk(context, delegate(bool isOk) { OnClose(); }, Mks.ErrorTryAgainLater);
                }
                break;

            case GveIAP.GvePurchaseStatus.Success:
                panelWaitCursor.SetActive(false);
                GveIAP.Singleton.ClearStatusToIdle();
                GveGameController.SoundPlayGeneral("AcquireGold", 0f);
                GveUI_Dialog.CreateOk(context, delegate(bool isOk) { OnClose(); }, Mks.BuyGoldSuccess);
                break;

            case GveIAP.GvePurchaseStatus.Fail:
                panelWaitCursor.SetActive(false);
                GveIAP.Singleton.ClearStatusToIdle();

                // A user cancel shows no error dialog, and this dialog stays open for another try.
                if (status.FailureReason != PurchaseFailureReason.UserCancelled)
                {
                    GveUI_Dialog.CreateOk(context, delegate(bool isOk) { OnClose(); }, Mks.ErrorTryAgainLater);
                }
                break;

            case GveIAP.GvePurchaseStatus.Idle:
                panelWaitCursor.SetActive(false);
                break;

            default:
                log.Error("Update TODO status ", status.Status);
                panelWaitCursor.SetActive(false);
                break;
        }
    }

    private void OnClose()
    {
        // Unity's Destroy takes effect at the end of the frame, so the rest of this method still
        // runs.
        Destroy(gameObject);

        if (onDialogClosed != null)
        {
            onDialogClosed(true);
            // Nulling the callback keeps it to a single call if OnClose runs again before the
            // object is gone.
            onDialogClosed = null;
        }

        if (onBackController != null)
        {
            onBackController.OnBackHandlerRemove(OnBack);
            onBackController = null;
        }
    }
}
