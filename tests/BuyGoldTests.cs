/*
 * Exercises the gold purchase flow through the buy dialog and the purchase rules of GveIAP.
 * StandInStore scripts what the store does with the next purchase or initialization, and
 * MkStore.StandInAnswerNext sets the server's next answer. The UI tests share GveIAP.Singleton, so
 * OpenBuyGold returns it to idle before opening the dialog. The rule tests build their own
 * instance and run frames between calls, because the store's and server's replies are handled on
 * later frames.
 */
using System;
using Mk.Common;
using Mk.Common.Server;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;
using Status = GveIAP.GvePurchaseStatus;

/// <summary>GveIAP.Singleton outlives each test; the rule tests use a new GveIAP of their own.</summary>
public class BuyGoldTests : Host
{
    /// <summary>
    /// Text of the open dialog's message label; with no dialog open, Find gives null and this
    /// throws.
    /// </summary>
    private static string Message => Find("TextLabelMessage").GetComponent<Text>().text;

    /// <summary>
    /// Passing true lets Activator use a non-public parameterless constructor, giving an instance
    /// apart from the shared singleton.
    /// </summary>
    private static GveIAP NewIAP() => (GveIAP)Activator.CreateInstance(typeof(GveIAP), true);

    private static void OpenBuyGold()
    {
        // Clears a purchase status an earlier test may have left on the singleton, then two frames
        // let the dialog build.
        GveIAP.Singleton.ClearStatusToIdle();
        Click("TextButtonBuyGold");
        Frames(2);
    }

    [Fact]
    public void UnpaidPurchaseEndsInErrorAndBackCloses()
    {
        OpenBuyGold();
        string screen = StandIn.Dump();
        Assert.Contains("\"2,000\"", screen);
        Assert.Contains("\"800 Extra!\"", screen);
        Assert.Contains("\"$2.99\"", screen);
        // Nothing was paid in advance, so the store declines and the error shows within four
        // frames.
        Click("TextButtonBuy");
        Frames(4);
        Assert.Equal(Mks.ErrorTryAgainLater.V, Message);
        Click("TextButtonOK");
        Assert.Null(Find("PanelDialog"));
        Assert.Null(Find("PanelDialogBuyGold"));

        OpenBuyGold();
        Back();
        Assert.Null(Find("PanelDialogBuyGold"));
    }

    [Fact]
    public void PaidPurchaseTheServerAcceptsIsConfirmed()
    {
        OpenBuyGold();
        // The returned transaction id is the one the store will report, so it can be looked for
        // among confirmed transactions.
        string transaction = StandInStore.PayNextPurchase();
        MkStore.StandInAnswerNext(MkServerStatus.BuyCurrencySuccess);
        Click("TextButtonBuy");
        // The wait cursor appears at once, before any frame runs, and is gone once the server's
        // answer has been handled.
        Assert.NotNull(Find("PanelWaitCursor"));
        Frames(4);
        Assert.Equal(Mks.BuyGoldSuccess.V, Message);
        Assert.Null(Find("PanelWaitCursor"));
        Assert.Contains(transaction, StandInStore.Confirmed);
        Assert.Equal("AcquireGold", Controller.SoundManagerGeneral.Played[^1]);
        Click("TextButtonOK");
        Assert.Null(Find("PanelDialogBuyGold"));
    }

    [Fact]
    public void CancelStaysWithoutDialogAndNoAnswerTimesOutAfter90s()
    {
        OpenBuyGold();
        StandInStore.CancelNextPurchase();
        Click("TextButtonBuy");
        Frames(4);
        Assert.Null(Find("PanelDialog"));
        Assert.NotNull(Find("PanelDialogBuyGold"));

        // The server refuses the receipt with a reply that names no product, so nothing ends the purchase.
        StandInStore.PayNextPurchase();
        Click("TextButtonBuy");
        // At 30 frames a second, 30 * 89 = 2670 frames are 89 seconds, just short of the 90-second
        // timeout; the 30 + 2 frames after it pass 90 seconds.
        Frames(30 * 89);
        Assert.NotNull(Find("PanelWaitCursor"));
        Assert.Null(Find("PanelDialog"));
        Frames(30 + 2);
        Assert.Equal(Mks.ErrorTryAgainLater.V, Message);
        Assert.Equal(Status.Idle, GveIAP.Singleton.CurrentPurchaseRequestStatus.Status);
    }

    [Fact]
    public void BuyNeedsInitializationRetriedAfterFailureAndAProductOnSale()
    {
        GveIAP iap = NewIAP();
        MkProductIAP pack = MkProductIAP.AllGoldProducts[1];
        // Before any initialization, Buy fails at once.
        Assert.Equal(Status.Fail, iap.Buy(pack).Status);
        StandInStore.FailNextInitialize();
        iap.InitializePurchasing();
        Frames(1);
        Assert.Equal(Status.Fail, iap.InitializationStatus);
        Assert.Equal(InitializationFailureReason.PurchasingUnavailable, iap.InitFailureReason);

        // InitializePurchasing may be called again on the same instance after a failure; this time
        // the store reports the pack as not on sale.
        StandInStore.UnavailableAtNextInitialize(pack.ProductIdMaster);
        iap.InitializePurchasing();
        Frames(1);
        Assert.Equal(Status.Success, iap.InitializationStatus);
        Assert.False(pack.IsAvailableToPurchase);
        Assert.Equal(Status.Fail, iap.Buy(pack).Status);
        // A product the store never listed cannot be bought either, while a listed pack that is on
        // sale starts.
        Assert.Equal(Status.Fail, iap.Buy(new MkProductIAP("Unknown", "ios.unknown", "android.unknown", 1, 0)).Status);
        Assert.Equal(Status.InProgress, iap.Buy(MkProductIAP.AllGoldProducts[0]).Status);

        // Availability is kept on the shared product rather than on a GveIAP, so a new instance's
        // initialization makes the pack purchasable again.
        NewIAP().InitializePurchasing();
        Frames(1);
        Assert.True(pack.IsAvailableToPurchase);
    }

    [Fact]
    public void PurchaseRulesOneAtATimeBlankReceiptLateAndRepeatedAnswers()
    {
        GveIAP iap = NewIAP();
        iap.InitializePurchasing();
        Frames(1);
        MkProductIAP pack = MkProductIAP.AllGoldProducts[0];
        GveIAP.GvePurchaseRequestStatus first = iap.Buy(pack);
        // A second Buy while one is running returns null and leaves the first status current.
        Assert.Null(iap.Buy(pack));
        Assert.Same(first, iap.CurrentPurchaseRequestStatus);
        Frames(1);
        Assert.Equal(PurchaseFailureReason.PaymentDeclined, iap.CurrentPurchaseRequestStatus.FailureReason);

        // A receipt that is one space fails the purchase before MkStore ever checks the
        // transaction.
        string transaction = StandInStore.PayNextPurchase(" ");
        iap.Buy(pack);
        Frames(1);
        Assert.Equal(Status.Fail, iap.CurrentPurchaseRequestStatus.Status);
        Assert.DoesNotContain(transaction, MkStore.CheckedTransactionIds);

        transaction = StandInStore.PayNextPurchase();
        MkStore.StandInAnswerNext(MkServerStatus.BuyCurrencySuccess);
        iap.Buy(pack);
        Frames(1);
        iap.ClearStatusToIdle();
        // After success and a return to idle, the store hands the unfinished transaction over
        // again: it gets confirmed, the status stays idle, and MkStore has checked it only once.
        StandInStore.RedeliverUnfinished();
        Frames(2);
        Assert.Equal(Status.Idle, iap.CurrentPurchaseRequestStatus.Status);
        Assert.Contains(transaction, StandInStore.Confirmed);
        Assert.Single(MkStore.CheckedTransactionIds, transaction);
    }
}
