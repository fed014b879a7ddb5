/*
 * Describes one payment transaction in two shapes. TransactionIVR uses lower-case names, a
 * ReqStatusIVR and FieldIVR processor fields, and also has reference and refunde. Transaction uses
 * PascalCase names, ReqStatus and Field lists, and is the type RedirectInformation lists as
 * payments. Both hold the amount as an AmountConversion and the internal reference as an int,
 * while RedirectInformationIVR and AuthenticatedModelIVR keep that reference as a string.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class TransactionIVR
    {

        public ReqStatusIVR status { get; set; }
        public int internalReference { get; set; }
        public string paymentMethod { get; set; }
        public string paymentMethodName { get; set; }
        public string issuerName { get; set; }
        public AmountConversion amount { get; set; }
        public string authorization { get; set; }
        public string reference { get; set; }
        public string receipt { get; set; }
        public string franchise { get; set; }
        public bool refunde { get; set; }
        public List<FieldIVR> processorFields { get; set; }
    }
    public class Transaction
    {

        public ReqStatus Status { get; set; }
        public int InternalReference { get; set; }
        public string PaymentMethod { get; set; }
        public string PaymentMethodName { get; set; }
        public string IssuerName { get; set; }
        public AmountConversion Amount { get; set; }
        public string Authorization { get; set; }
        public string Franchise { get; set; }
        public string Receipt { get; set; }
        public List<Field> ProcessorFields { get; set; }
    }
}
