using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    /// <summary>
    /// A single tax line. Amount is the tax charged, and Base is the amount it was calculated on.
    /// </summary>
    public class TaxDetail
    {
        /// <summary>
        /// Typo de impuesto, tipo de valor IVA o INC entre otros.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Monto del impuesto
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Sobre que monto el impuesto fue calculado.
        /// </summary>
        public decimal Base { get; set; }
    }
}
