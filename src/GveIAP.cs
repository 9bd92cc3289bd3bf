/*
 * Wraps Unity IAP for consumable gold products and routes every receipt through the game server
 * before the store is told a purchase is finished. InitializePurchasing registers the products and
 * starts store setup, and OnInitialized or OnInitializeFailed settles InitializationStatus under
 * lock(this). Buy records an InProgress request snapshot under a separate lock and starts the
 * store purchase. The store's ProcessPurchase and OnPurchaseFailed callbacks, and then the server
 * reply in OnPurchaseServerUpdated, move that snapshot to Success or Fail. OnPurchaseServerUpdated
 * also confirms the pending store transaction and records its transaction id, so a later delivery
 * of the same transaction completes without another server call.
 */
using System;
using System.Collections.Generic;
using Mk.Common;
using Mk.Common.Server;
using Mk.Common.Util;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// IAP=In App Purchases, in GraveyardFortune.
/// </summary>
public class GveIAP : IStoreListener
{
    private const bool UseFakeIAP = false;

    /// <summary>Set to verbose output to Unity Console.</summary>
    private const bool Verbose = false;

    private const bool DbgForceOnInitializeFailed = false;

    private static readonly MkLog log = new MkLog(typeof(GveIAP));

    /// <summary>
    /// The constructor is private, so this is the one instance the class makes, and it is the
    /// listener handed to UnityPurchasing.Initialize.
    /// </summary>
    public static readonly GveIAP Singleton = new GveIAP();
    /// <summary>
    /// Guards CurrentPurchaseRequestStatus and is kept apart from lock(this), which guards
    /// initialization state. Code holding it may then take the dictionary lock, always in that
    /// order.
    /// </summary>
    private readonly object lockCurrentPurchaseRequestStatus = new object();
    /// <summary>
    /// Maps a store transaction id to the server status that settled it. Entries are added only for
    /// BuyCurrencySuccess or BuyCurrencyAlreadyOwned, and nothing in this class removes them.
    /// </summary>
    private readonly Dictionary<string, MkServerStatus> serverTransactionIdValidationResults = new Dictionary<string, MkServerStatus>();
    /// <summary>
    /// Stays null until OnInitialized runs. BuyProductID relies on InitializationStatus being
    /// Success before it reads this.
    /// </summary>
    private IStoreController m_StoreController;
    private IExtensionProvider m_StoreExtensionProvider;

    private GveIAP()
    {
        InitializationStatus = GvePurchaseStatus.Idle;
        // -1 is not a named member of the enum, so it marks that no failure has been reported yet.
        InitFailureReason = (InitializationFailureReason)(-1); // invalid value to start
        // Starts with a non-null Idle snapshot so that Buy and the store callbacks can read
        // .Status without a null check.
        CurrentPurchaseRequestStatus = GvePurchaseRequestStatus.CreateIdle();
    }

    public enum GvePurchaseStatus
    {
        NotSet, Idle, InProgress, Success, Fail
    }

    /// <summary>
    /// An immutable snapshot of one purchase request. Each state change builds a new instance, so a
    /// reference a caller already holds keeps consistent fields.
    /// </summary>
    public class GvePurchaseRequestStatus
    {
        public readonly int RequestNumber;
        public readonly long TElapsedStart;

        public readonly MkProductIAP Product;
        public readonly GvePurchaseStatus Status;
        public readonly PurchaseFailureReason FailureReason;

        private GvePurchaseRequestStatus(int RequestNumber, long TElapsedStart, MkProductIAP Product, GvePurchaseStatus Status, PurchaseFailureReason FailureReason)
        {
            this.RequestNumber = RequestNumber;
            this.TElapsedStart = TElapsedStart;

            this.Product = Product;
            this.Status = Status;
            this.FailureReason = FailureReason;
        }

        /// <summary>
        /// The counter is static, so it is shared by all snapshots. CreateIdle and CreateInProgress
        /// each draw a fresh number, while CreateSuccess and CreateFail reuse the number of the
        /// request they settle.
        /// </summary>
        private static readonly MkAtomicInt purchaseRequestCounter = new MkAtomicInt(0);

        public static GvePurchaseRequestStatus CreateIdle()
        {
            // An idle snapshot has no product, and Unknown is only a placeholder reason.
            return new GvePurchaseRequestStatus(purchaseRequestCounter.Increment(), MkUtil.TimeElapsedMs, null, GvePurchaseStatus.Idle, PurchaseFailureReason.Unknown);
        }

        public static GvePurchaseRequestStatus CreateInProgress(MkProductIAP Product)
        {
            // An InProgress snapshot needs a product because the store and server callbacks call
            // Product.MatchesProductId on it.
            if (Product == null)
                throw new ArgumentException("CreateInProgress null Product");
            return new GvePurchaseRequestStatus(purchaseRequestCounter.Increment(), MkUtil.TimeElapsedMs, Product, GvePurchaseStatus.InProgress, PurchaseFailureReason.Unknown);
        }
        /// <summary>
        /// Keeps the request number and start time, so the outcome stays tied to the same request.
        /// The FailureReason carried over is the placeholder from the InProgress snapshot.
        /// </summary>
        public GvePurchaseRequestStatus CreateSuccess()
        {
            return new GvePurchaseRequestStatus(this.RequestNumber, this.TElapsedStart, this.Product, GvePurchaseStatus.Success, this.FailureReason);
        }
        public GvePurchaseRequestStatus CreateFail(PurchaseFailureReason newFailureReason)
        {
            return new GvePurchaseRequestStatus(this.RequestNumber, this.TElapsedStart, this.Product, GvePurchaseStatus.Fail, newFailureReason);
        }

        public override string ToString()
        {
            // For example, a failed request prints as "#5 Fail UserCancelled" followed by the
            // product. Other states leave out the reason.
            return $"#{this.RequestNumber} {this.Status}{(this.Status == GvePurchaseStatus.Fail ? " " + this.FailureReason : string.Empty)} {this.Product}";
        }
    }

    // IAP status
    public GvePurchaseStatus InitializationStatus { get; private set; }
    public InitializationFailureReason InitFailureReason { get; private set; }

    // Buy status
    public GvePurchaseRequestStatus CurrentPurchaseRequestStatus { get; private set; }

    /// <summary>
    /// Calls made while InProgress or after Success are ignored. Starting from Idle or Fail begins
    /// a new attempt, so a failed initialization can be retried by calling this again.
    /// </summary>
    public void InitializePurchasing()
    {
        const string LogTag = "InitializePurchasing";
        lock (this)
        {
            switch (InitializationStatus)
            {
                case GvePurchaseStatus.InProgress: log.Warn(LogTag + " already InProgress, ignored"); return;
                case GvePurchaseStatus.Success: log.Debug(LogTag + " prior Success, ignored"); return;
                default:
                    log.Debug(LogTag + " start from state ", InitializationStatus);
                    InitializationStatus = GvePurchaseStatus.InProgress;
                    break;
            }

            // UnityPurchasing.Initialize
            var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
            // Each gold product is registered as a consumable under its master id, with its App
            // Store and Google Play ids mapped to it. Lookups elsewhere use that master id.
            foreach (var p in MkProductIAP.AllGoldProducts)
            {
                // Add the products to the builder.
                builder.AddProduct(
                      p.ProductIdMaster, ProductType.Consumable,
                      new IDs() { { p.ProductIdApple, AppleAppStore.Name }, { p.ProductIdGoogle, GooglePlay.Name } });
            }

            // Returns before setup finishes. The result arrives later through OnInitialized or
            // OnInitializeFailed on this instance.
            UnityPurchasing.Initialize(this, builder);
        }
    }

    /// <summary>
    /// Buys specified product to fulfill an IAP purchase for real currency, storing it and then up to the user to spend/use.
    /// Throws ArgumentException if product is null.
    /// </summary>
    public GvePurchaseRequestStatus Buy(MkProductIAP product)
    {
        const string LogTag = "Buy";

        lock (this.lockCurrentPurchaseRequestStatus)
        {
            // Only one purchase may be in progress at a time. A second call returns null instead
            // of throwing, so callers must handle a null result.
            if (this.CurrentPurchaseRequestStatus.Status == GvePurchaseStatus.InProgress)
            {
                log.Error(LogTag + " is InProgress ", this.CurrentPurchaseRequestStatus); return null; // ignored
            }
            // The snapshot is set before the store purchase starts, so a callback that arrives
            // quickly finds an InProgress request. A null product throws here, outside the try,
            // and the previous status is left in place.
            this.CurrentPurchaseRequestStatus = GvePurchaseRequestStatus.CreateInProgress(product);
            try
            {
                log.Info(LogTag + " starting buy ", this.CurrentPurchaseRequestStatus);
                this.BuyProductID(product);
            }
            catch (Exception e)
            {
                // Any synchronous failure becomes a Fail snapshot with reason Unknown, and the
                // exception is not rethrown. Such failures include not being initialized and a
                // product that is missing or unavailable.
                this.CurrentPurchaseRequestStatus = this.CurrentPurchaseRequestStatus.CreateFail(PurchaseFailureReason.Unknown);
                log.Error(LogTag + " start ", product, " threw ", e);
            }

            // Usually the InProgress snapshot, because the store decides the outcome
            // asynchronously through its callbacks.
            return this.CurrentPurchaseRequestStatus;
        }
    }

    /// <summary>
    /// Abandons the current request. If a store callback later arrives for the old product, it no
    /// longer counts as current and leaves this new Idle snapshot alone.
    /// </summary>
    public void ClearStatusToIdle()
    {
        const string LogTag = "ClearStatusToIdle";
        lock (this.lockCurrentPurchaseRequestStatus)
        {
            if (this.CurrentPurchaseRequestStatus.Status == GvePurchaseStatus.InProgress)
            {
                log.Warn(LogTag + " is clearing InProgress status: ", this.CurrentPurchaseRequestStatus);
            }
            this.CurrentPurchaseRequestStatus = GvePurchaseRequestStatus.CreateIdle();
        }
    }

    private void BuyProductID(MkProductIAP product)
    {
        // Throws instead of returning so that Buy's catch turns the problem into a Fail status.
        if (this.InitializationStatus != GvePurchaseStatus.Success) throw new InvalidOperationException("BuyProductID not initialized.");

        // Looks the product up by the same master id that InitializePurchasing registered.
        var unityProduct = this.m_StoreController.products.WithID(product.ProductIdMaster);
        if (unityProduct == null || !unityProduct.availableToPurchase)
            throw new ArgumentException("BuyProductID " + product + " is not found or not available for purchase " + unityProduct);

        // Begin to purchase the product.
        log.Debug($"BuyProductID asychronously: '{unityProduct.definition.id}'");

        // Returns at once. The purchase completes through ProcessPurchase or fails through
        // OnPurchaseFailed.
        this.m_StoreController.InitiatePurchase(unityProduct);
    }

    private void RestorePurchases()
    {
        const string LogTag = "RestorePurchases";
        if (this.InitializationStatus != GvePurchaseStatus.Success)
        {
            log.Error(LogTag + " Not initialized.");

            return;
        }

        // Restoring is attempted only on iPhone and macOS players. Other platforms just log an
        // error.
        if (Application.platform == RuntimePlatform.IPhonePlayer ||
            Application.platform == RuntimePlatform.OSXPlayer)
        {
            log.Debug(LogTag + " started ...");

            var apple = this.m_StoreExtensionProvider.GetExtension<IAppleExtensions>();

            // The callback only logs the result. Any restored transactions are delivered through
            // ProcessPurchase like new purchases.
            apple.RestoreTransactions((result) =>
            {
                log.Debug(LogTag + " continuing: " + result + ". If no further messages, no purchases available to restore.");
            });
        }
        else
        {
            log.Error(LogTag + " Not supported on this platform. Current = " + Application.platform);
        }
    }

    /// <summary>
    /// Called when Unity IAP is ready to make purchases.
    /// </summary>
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        const string LogTag = "OnInitialized";
        lock (this)
        {
            log.Info(LogTag + " success");

            // The controller and extensions are stored before InitializationStatus becomes
            // Success, so BuyProductID never passes its check while the controller is still null.
            this.m_StoreController = controller;
            this.m_StoreExtensionProvider = extensions;

            // from UnityIAP's docs: This is also the place that's appropriate to refresh wallet values. 
            foreach (var product in controller.products.all)
            {
                // Maps each store product back to its game product by id. An id with no match is
                // logged and skipped, and the rest still load.
                var gveProduct = MkProductIAP.FindByProductId(product.definition.id);
                if (gveProduct != null)
                {
                    // Availability is refreshed for every product. A price is set only when the
                    // product is available, so an unavailable product keeps whatever price it had
                    // before.
                    gveProduct.SetAvailableToPurchase(product.availableToPurchase);
                    if (product.availableToPurchase)
                    {
                        log.Info(LogTag + " ", product.definition.id, " localizedPrice ", product.metadata.localizedPriceString);
                        gveProduct.SetLocalizedPrice(product.metadata.localizedPriceString, product.metadata.isoCurrencyCode);
                    }
                    else
                    {
                        log.Warn(LogTag + " ", product.definition.id, " availableToPurchase ", product.availableToPurchase);
                    }
                }
                else
                {
                    log.Error(LogTag + " unknown product ID ", product.definition.id);
                }
            }

            // Success is set last, after every product's availability and price are updated.
            this.InitializationStatus = GvePurchaseStatus.Success;
        }
    }

    /// <summary>
    /// Called when Unity IAP encounters an unrecoverable initialization error.
    ///
    /// Note that this will not be called if Internet is unavailable; Unity IAP
    /// will attempt initialization until it becomes available.
    /// <seealso href="https://docs.unity3d.com/ScriptReference/Purchasing.InitializationFailureReason.html"/>
    /// </summary>
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        const string LogTag = "OnInitializeFailed";
        lock (this)
        {
            this.InitFailureReason = error;
            // Fail lets a later InitializePurchasing call start over.
            this.InitializationStatus = GvePurchaseStatus.Fail;
            switch (error)
            {
                // PurchasingUnavailable is logged as a warning, and every other reason as an
                // error.
                case InitializationFailureReason.PurchasingUnavailable:
                    log.Warn(LogTag + " reason ", error); break;
                default:
                    log.Error(LogTag + " reason ", error); break;
            }
        }
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    {
        const string LogTag = "OnPurchaseFailed";
        lock (this.lockCurrentPurchaseRequestStatus)
        {
            // A failure changes the status only when a request is InProgress for the same product.
            // A failure for any other product, such as one left over after ClearStatusToIdle, is
            // only logged.
            var isCurrentPurchase = this.CurrentPurchaseRequestStatus.Status == GvePurchaseStatus.InProgress && this.CurrentPurchaseRequestStatus.Product.MatchesProductId(product.definition.id);
            var message = $"{LogTag} {product.definition.id} store-specific {product.definition.storeSpecificId} failure reason {failureReason} isCurrent {isCurrentPurchase}" +
                          " CurrentPurchase " + this.CurrentPurchaseRequestStatus;
            switch (failureReason)
            {
                // Cancellations and declined payments are expected user outcomes, so they are
                // logged as warnings, not errors.
                case PurchaseFailureReason.UserCancelled:
                case PurchaseFailureReason.PaymentDeclined:
                    log.Warn(message); break;
                default:
                    log.Error(message); break;
            }
            if (isCurrentPurchase)
            {
                // purchase failed
                this.CurrentPurchaseRequestStatus = this.CurrentPurchaseRequestStatus.CreateFail(failureReason);
            }
        }
    }

    /// <summary>
    /// Returning Complete tells Unity IAP the transaction is finished. Returning Pending keeps it
    /// with the store until ConfirmPendingPurchase is called, and the store may deliver it to
    /// ProcessPurchase again later.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {
        var productIdTransferable = args.purchasedProduct.definition.id;
        var transactionId = args.purchasedProduct.transactionID;
        var updatedReceipt = args.purchasedProduct.receipt;

        const string LogTag = "ProcessPurchase";

        lock (this.lockCurrentPurchaseRequestStatus)
        {
            var isCurrentPurchase = this.CurrentPurchaseRequestStatus.Status == GvePurchaseStatus.InProgress && this.CurrentPurchaseRequestStatus.Product.MatchesProductId(productIdTransferable);
            log.Info(LogTag + " ", productIdTransferable, " isCurrent ", isCurrentPurchase, " CurrentPurchase ", this.CurrentPurchaseRequestStatus);

            // Both flags are read by the finally block to decide how the current request ends.
            var hasFailure = false;
            var handOffToServer = false; // if we actually hand it off to the server. Used for processing the end (finally).
            try
            {
                // A missing transaction id or receipt makes the transaction Complete, so it is
                // dropped and not sent to the server, and the current request is marked Fail.
                if (MkUtil.IsBlank(transactionId) || MkUtil.IsBlank(updatedReceipt))
                {
                    // for whatever reason it can happen that Unity/StoreKit shows success for a transaction,
                    // but does not deliver the Order and Receipt data as it should!
                    log.Error(LogTag + " blank transactionId/receipt ", productIdTransferable, " transactionId ", transactionId, " receipt ", updatedReceipt);

                    hasFailure = true;
                    return PurchaseProcessingResult.Complete;
                }

                var productMaster = MkProductIAP.FindByProductId(productIdTransferable);
                // An unknown product stays Pending with the store, but the current request is
                // still marked Fail.
                if (productMaster == null)
                {
                    log.Error(LogTag + " unknown ", productIdTransferable, " transactionId ", transactionId, " receipt ", updatedReceipt);
                    hasFailure = true;
                    return PurchaseProcessingResult.Pending;
                }

                lock (this.serverTransactionIdValidationResults)
                {
                    MkServerStatus veteranResponse;
                    // The server already settled this transaction, so it is completed without a
                    // second server call. Neither flag is set, so a matching current request
                    // becomes Success in the finally block.
                    if (this.serverTransactionIdValidationResults.TryGetValue(transactionId, out veteranResponse))
                    {
                        // already delivered to server
                        log.Error(LogTag + " ", productIdTransferable, " ", transactionId, " is Complete due to validation result ", veteranResponse);
                        // server told us it's Error, or notified us it's Success, or we wouldn't have put it in lookup
                        return PurchaseProcessingResult.Complete;
                    }

                    log.Info(LogTag + " start server verify ", productMaster, "  transactionId ", transactionId, " receipt ", updatedReceipt);
                    // The lambda captures transactionId because the server reply carries only a
                    // status and a product id.
                    MkStore.BuyCurrency(productMaster, transactionId, updatedReceipt, (resultStatus, resultProductIdMaster) => { this.OnPurchaseServerUpdated(resultStatus, resultProductIdMaster, transactionId); });
                    // Setting this flag leaves the current request InProgress, so
                    // OnPurchaseServerUpdated can settle it later.
                    handOffToServer = true; // at this point we handed off to the server (and it will reply via a call to OnPurchaseServerUpdated)
                    return PurchaseProcessingResult.Pending; // wait until we have gotten a transactionId response
                }
            }
            finally
            {
                // Runs on every return above. The current request is settled here only when the
                // server will not reply for this transaction.
                if (isCurrentPurchase && !handOffToServer)
                {
                    // disposition current purchase now only if server is not going to handle it.
                    if (hasFailure)
                    {
                        // purchase failed
                        this.CurrentPurchaseRequestStatus = this.CurrentPurchaseRequestStatus.CreateFail(PurchaseFailureReason.Unknown);
                    }
                    else
                    {
                        // purchase success
                        this.CurrentPurchaseRequestStatus = this.CurrentPurchaseRequestStatus.CreateSuccess();
                    }
                }
            }
        }
    }

    /// <summary>
    /// productIdMaster can be null if not enough information is available in result to associate result with client's purchase.
    /// </summary>
    private void OnPurchaseServerUpdated(MkServerStatus status, string productIdMaster, string transactionId)
    {
        const string LogTag = "OnPurchaseServerUpdated";
        lock (this.lockCurrentPurchaseRequestStatus)
        {
            var isCurrentPurchase = this.CurrentPurchaseRequestStatus.Status == GvePurchaseStatus.InProgress && this.CurrentPurchaseRequestStatus.Product.MatchesProductId(productIdMaster);
            log.Info(LogTag + " ", productIdMaster, " status ", status, " transactionId ", transactionId, " isCurrent ", isCurrentPurchase, " CurrentPurchase ", this.CurrentPurchaseRequestStatus);
            // Updates the request status only when this reply matches the request in progress.
            // Confirming the transaction below happens either way.
            if (isCurrentPurchase)
            {
                if (status == MkServerStatus.BuyCurrencySuccess)
                {
                    this.CurrentPurchaseRequestStatus = this.CurrentPurchaseRequestStatus.CreateSuccess();
                }
                else
                {
                    this.CurrentPurchaseRequestStatus = this.CurrentPurchaseRequestStatus.CreateFail(PurchaseFailureReason.Unknown);
                }
            }

            // This is where to choose Complete vs Retry...
            if (status == MkServerStatus.BuyCurrencySuccess || status == MkServerStatus.BuyCurrencyAlreadyOwned) // all other statuses imply failure
            {
                // get back in sync with IAP; this transaction is permanently finished
                var theProduct = this.m_StoreController.products.WithID(productIdMaster);
                // If no store product matches, nothing is confirmed, but the transaction id is
                // still recorded below.
                if (theProduct != null)
                {
                    // The confirm call is queued onto the Unity main thread rather than made on
                    // the thread delivering this reply.
                    GveGameController.QueueUnityMainThreadActionStatic(() =>
                    {
                        log.Info(LogTag + " ", productIdMaster, " ", status, " transactionId ", transactionId, " confirming...");
                        // https://docs.unity3d.com/ScriptReference/Purchasing.IStoreController.ConfirmPendingPurchase.html
                        this.m_StoreController.ConfirmPendingPurchase(theProduct);
                    });
                }
                else
                {
                    log.Error(LogTag + " ", productIdMaster, " not found");
                }

                // mark that we already notified the Server of this transaction and not to bother it again
                lock (this.serverTransactionIdValidationResults)
                {
                    // The indexer overwrites any earlier entry. A later ProcessPurchase for this
                    // transaction id then returns Complete at once.
                    this.serverTransactionIdValidationResults[transactionId] = status;
                }
            }
        }
    }
}
