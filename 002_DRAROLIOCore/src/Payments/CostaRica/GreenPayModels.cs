using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DRAROLIO.Core.Payments.CostaRica
{
    #region REQUEST

    /// <summary>
    /// Payment order body for GreenPay. The lowercase member names are the field names in the
    /// serialized JSON.
    /// </summary>
    internal class GreenPayRequestInfo
    {
        /// <summary>
        /// Credenciales en la forma 'a:b', donde 'a' es el ID del comercio y 'b' es la combinación Aplicación-Clave de comercio
        /// </summary>
        public string secret { get; set; }
        public string merchantId { get; set; }
        public string terminal { get; set; }
        public decimal amount { get; set; }
        public string currency { get; set; }
        /// <summary>
        /// Descripción que clarifica la operación
        /// </summary>
        public string description { get; set; }
        public string orderReference { get; set; }
        /// <summary>
        /// URL de retorno
        /// </summary>
        public string callback { get; set; }
        /// <summary>
        /// Información adicional (clientes, direcciones, productos)
        /// </summary>
        public AdditionalInformation additional { get; set; }
    }

    //Objeto con la información adicional de una orden de pago
    internal class AdditionalInformation
    {
        //Referencia de cliente
        public Customer customer { get; set; }

        //Lista de productos
        public List<object> products { get; set; }

        //Objeto opcional con detalles, no tiene un standard preestablecido
        public object details { get; set; }
    }

    //Objeto de cliente en una orden de pago
    internal class Customer
    {
        public string name { get; set; }
        public string email { get; set; }
        public string identification { get; set; }

        //Dirección de cobro
        public AddressData billingAddress { get; set; }

        //Dirección de envío
        public AddressData shippingAddress { get; set; }
    }

    internal class AddressData
    {
        public string country { get; set; }//requerido
        public string street1 { get; set; }//requerido
    }

    #endregion

    #region RESPONSE

    /// <summary>
    /// Response envelope. The result member holds the transaction details, and errors lists failure
    /// messages.
    /// </summary>
    internal class GreenPayTransaction
    {
        public int code { get; set; }
        public string status { get; set; }
        public GreenPayResultTransaction result { get; set; }
        public List<string> errors { get; set; }

        public string message { get; set; }
    }

    internal class GreenPayResultTransaction
    {
        public decimal? amount { get; set; }
        public string authorizer { get; set; }
        public DateTime? date { get; set; }
        public string referenceNumber { get; set; }
        public string retrievalNumber { get; set; }
        public string authorizationID { get; set; }
        public string state { get; set; }
        public string creditCardBin { get; set; }
        public string cardNumber { get; set; }
        public string transactionError { get; set; }
    }

    #endregion

}
