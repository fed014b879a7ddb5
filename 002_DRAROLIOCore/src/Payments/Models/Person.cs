/*
 * Contact data for a party in a payment: document type and number, names, company, email, Address,
 * phone and mobile. RedirectRequest uses it for Payer and Buyer, and PaymentRequest uses it for
 * Shipping.
 */
using System.ComponentModel.DataAnnotations;
using DRAROLIO.Core.Payments.Models;

namespace DRAROLIO.Core.Payments.Models
{
    public class Person
    {
        public DocumentType DocumentType { get; set; }
        public string Document { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public Address Address { get; set; }
        public string PhoneNumber { get; set; }
        public string Mobile { get; set; }
    }
}
