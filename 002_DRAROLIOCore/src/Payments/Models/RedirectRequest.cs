/*
 * Full redirect request built on AuthenticatedModel: locale, payer and buyer Persons, the
 * PaymentRequest, extra fields, payment method, expiration time, return and cancel URLs, and the
 * client's user agent and IP address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class RedirectRequest : AuthenticatedModel
    {
        public new string Locale { get; set; }
        public Person Payer { get; set; }
        public Person Buyer { get; set; }
        public PaymentRequest Payment { get; set; }
        public List<Field> Fields { get; set; }
        public string PaymentMethod { get; set; }
        public DateTime Expiration { get; set; }
        public string ReturnUrl { get; set; }
        public string CancelUrl { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }
    }
}
