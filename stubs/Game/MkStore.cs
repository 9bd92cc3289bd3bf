// Stand-in for the game server's store service (Mk.Common.Server.MkStore): the receipt check refuses
// unless a test sets the answer. A refusal, like an error reply, names no product.
using System.Collections.Generic;

namespace Mk.Common.Server
{
    public static class MkStore
    {
        public delegate void OnBuyCurrency(MkServerStatus status, string productIdMaster);

        private static MkServerStatus answerNext = MkServerStatus.Error;

        /// <summary>The transaction ids sent for checking, oldest first.</summary>
        public static readonly List<string> CheckedTransactionIds = new List<string>();

        /// <summary>Test only: the next check answers status (BuyCurrencySuccess or BuyCurrencyAlreadyOwned).</summary>
        public static void StandInAnswerNext(MkServerStatus status)
        {
            answerNext = status;
        }

        /// <summary>Checks the receipt and gives the gold; the answer comes on a later frame.</summary>
        public static void BuyCurrency(MkProductIAP product, string transactionId, string receipt, OnBuyCurrency callback)
        {
            MkServerStatus status = answerNext;
            answerNext = MkServerStatus.Error;
            CheckedTransactionIds.Add(transactionId);
            string productIdMaster = status == MkServerStatus.Error ? null : product.ProductIdMaster;
            GveGameController.QueueUnityMainThreadActionStatic(delegate { callback(status, productIdMaster); });
        }
    }
}
