/*
 * Lower-case form of RedirectRequest, also based on AuthenticatedModel, with a single PersonIVR
 * payer, a PaymentRequestIVR, and no buyer, cancel URL or payment method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class RedirectRequestIVR : AuthenticatedModel
    {
        public string locale { get; set; }
        public PersonIVR payer { get; set; }
        public PaymentRequestIVR payment { get; set; }
        public List<FieldIVR> fields { get; set; }
        public string returnUrl { get; set; }
        public string ipAddress { get; set; }
        public string userAgent { get; set; }
        public DateTime expiration { get; set; }
    }
}
