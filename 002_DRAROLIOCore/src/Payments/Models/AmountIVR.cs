/*
 * Extends AmountBaseIVR with a list of taxes and a list of amount details.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class AmountIVR: AmountBaseIVR
    {
        public List<TaxDetail> taxes { get; set; }

        public List<AmountDetail> details { get; set; }
    }
}
