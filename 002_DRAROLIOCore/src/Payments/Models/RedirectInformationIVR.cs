/*
 * Flat lower-case result of a redirect request: request id, ReqStatus, the original
 * RedirectRequestIVR, converted amount, and the payment's franchise, issuer, authorization,
 * references and method. RedirectInformation keeps payments as a Transaction list, while this
 * class keeps the single payment's fields directly.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class RedirectInformationIVR
    {
        public string requestId { get; set; }
        public ReqStatus status { get; set; }
        public RedirectRequestIVR request { get; set; }
        public AmountConversionIVR amount { get; set; }
        public string franchise { get; set; }
        public string issuerName { get; set; }
        public string authorization { get; set; }
        public string internalReference { get; set; }
        /// <summary>
        /// Codigo de referencia unico relacionado a la redenccion de una transaccion.
        /// </summary>
        public string reference { get; set; }
        public string paymentMethod { get; set; }
    }
}
