using System;

namespace DRAROLIO.Core.Payments
{
    /// <summary>
    /// Transaction data shared between creation, the gateway session and the callback.
    /// TransactionId and RequestId are filled in later in the flow.
    /// </summary>
    [Serializable]
    public class PaymentInfo
    {
        public string Description { get; set; }
        public decimal Total { get; set; }
        public decimal Tax { get; set; }
        public DocumentType PayerDocumentType { get; set; }
        public string PayerDocumentTypeString { get; set; }
        public string PayerDocument { get; set; }
        public string PayerName { get; set; }
        public string PayerLastName { get; set; }
        public string PayerAdress { get; set; }
        public string PayerCity { get; set; }
        public string PayerCountry { get; set; }
        /// <summary>
        /// The getter joins the name and last name; the setter assigns PayerName, unless the value
        /// is the full name already held, so a value read and written back changes nothing.
        /// </summary>
        public string PayerFullName { get { return (PayerName + " " + PayerLastName).Trim(); } set { if (value != PayerFullName) PayerName = value; } }
        public string PayerEmail { get; set; }
        public string PayerMobile { get; set; }
        public int TransactionId { get; set; }
        public string Currency { get; set; }
        public string AplentId { get; set; }
        public Providers ProcessorName { get; set; }
        public string Callback { get; set; }
        /// <summary>
        /// Once true, FireCallback skips the callback.
        /// </summary>
        public bool FiredCallback { get; set; }
        /// <summary>
        /// Compared against MAX_RETRIES to decide whether a Fallida result is held back.
        /// </summary>
        public int Retries { get; set; }
        public int RequestId { get; set; }
        public string TransactionCode { get; set; }
        public Action<int> OnRetryPayment { get; set; }
        /// <summary>
        /// When true, RecheckTransaction does not persist its result.
        /// </summary>
        public bool OnlyRead { get; set; }
        public string Cultura { get; set; }
    }
}
