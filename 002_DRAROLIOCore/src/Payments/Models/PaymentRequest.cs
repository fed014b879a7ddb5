/*
 * Payment part of a RedirectRequest: reference, description, Amount, whether a partial payment is
 * allowed, a shipping Person, and lists of Item and Field.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DRAROLIO.Core.Payments.Models;

namespace DRAROLIO.Core.Payments.Models
{
    public class PaymentRequest
    {
        public string Reference { get; set; }
        public string Description { get; set; }
        public Amount Amount { get; set; }
        public bool AllowPartial { get; set; }
        public Person Shipping { get; set; }
        public List<Item> Items { get; set; }
        public List<Field> Fields { get; set; }

    }
}
