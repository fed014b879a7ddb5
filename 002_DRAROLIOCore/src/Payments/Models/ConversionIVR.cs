/*
 * Holds an original and a converted AmountBase, as from and to.
 */
namespace DRAROLIO.Core.Payments.Models
{
    public class ConversionIVR
    {
        public AmountBase from { get; set; }
        public AmountBase to { get; set; }
    }
}
