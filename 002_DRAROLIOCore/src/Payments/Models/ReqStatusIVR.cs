/*
 * Defines two status shapes with the same fields (status, reason, message and date): ReqStatusIVR
 * uses lower-case names for the IVR models, and ReqStatus uses PascalCase names for the other
 * models.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class ReqStatusIVR
    {

        public string status { get; set; }
        public string reason { get; set; }
        public string message { get; set; }
        public DateTime date { get; set; }
    }
    public class ReqStatus
    {

        public string Status { get; set; }
        public string Reason { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }
    }
}
