/*
 * Defines the storage contract that the payments manager works through. It creates transactions
 * and their pending entries, reads each institution's processor settings, and looks up and updates
 * transaction details. It also clears pending entries, records that a callback ran and sends
 * summary emails. Most methods are keyed by the institution id string.
 */
using System;
using System.Collections.Generic;

namespace DRAROLIO.Core.Payments
{
    [Serializable]
    public abstract class BasePaymentsRepository
    {
        /// <summary>
        /// Returns the new transaction id. The manager stores it in TransactionId and later sends
        /// it to the gateway as the payment reference.
        /// </summary>
        public abstract int CreateTransaction(PaymentInfo paymentInfo);
        public abstract void CreatePendingTransaction(PaymentInfo paymentInfo);
        public abstract List<string> GetEnabledProcessors(string aplentId);
        public abstract Dictionary<string, string> GetConfigurations(string aplentId, string processorName = null);
        public abstract List<PaymentInfo> SearchTransactions(DocumentType? documentType, string document, TransactionStatus status, string aplentId, string service = null);
        public abstract List<PaymentInfo> GetAllPendingTransactions(string service = null, string pais = null);
        public abstract Tuple<PaymentInfo, TransactionDetails> GetTransactionDetails(string aplentId, int transactionId);
        public abstract List<Tuple<PaymentInfo, TransactionDetails>> GetTransactionMultipleDetails(string aplentId, string transactionId);
        public abstract void SetTransactionRequestId(string aplentId, int transactionId, int requestId);
        public abstract void UpdateTransaction(PaymentInfo paymentInfo, TransactionDetails details);
        /// <summary>
        /// The manager passes retry as true when a failed transaction still has a retry left. In
        /// that case it skips UpdateTransaction before this call.
        /// </summary>
        public abstract void DeletePendingTransaction(string aplentId, int transactionId, bool retry);
        public abstract void UpdateStatusCallback(PaymentInfo paymentInfo);
        public abstract string GetPendingMessage(TransactionDetails paymentInfo);
        public abstract void SendEmailSummaryTransaction(PaymentInfo paymentInfo, TransactionDetails details);
    }
}
