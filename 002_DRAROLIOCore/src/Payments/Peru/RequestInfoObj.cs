namespace DRAROLIO.Core.Payments.Peru
{
    using System;
    using System.Web.Script.Serialization;
    using DRAROLIO.Core.Security.Encryption;
    //Información de Solicitud

    public class RequestInfoObj
    {
        // Código de Adquirente (700) esto va a ser lo proporcionado por ALIGO (Instruccivo D - Solicitud de Transacción)
        public string acquirerId { get; set; }

        // Se creo este campo para hacer referencia al id del comercio, siempre van a ser 6 campos el codigoComercio
        //(Instruccivo D - Solicitud de Transacción)(esto es para pruebas, ya se cambia esto para producción)
        public string idCommerce { get; set; }

        //Número de Operación
        [ScriptIgnore]
        public int TransactionId { get; set; }

        /// <summary>
        /// Not serialized; it enters only the operation number used in the signatures and the
        /// query.
        /// </summary>
        [ScriptIgnore]
        public string prefix { get; set; }

        //Número de Operación
        public string purchaseOperationNumber
        {
            get
            {
                // Zero-padded to at least six digits: 42 becomes "000042". Longer ids are not cut.
                return TransactionId.ToString().PadLeft(6,'0');
            }
        }

        // Monto de la compra añadiendole los ultimos dos digitos (12.00 se registraría 1200).
        // Instruccivo D - Solicitud de Transacción)
        public string purchaseAmount { get; set; }

        // URL de consulta de ALIGO (Instruccivo D - Solicitud de Transacción)
        public string URI { get; set; }

        // Código de moneda (Instruccivo D - Solicitud de Transacción)
        [ScriptIgnore]
        public string currencyCode { get; set; }

        // Dirección de redireccionamiento Web
        [ScriptIgnore]
        public string ReturnUrl { get; set; }

        public int purchaseCurrencyCode
        {
            get
            {
                // Any currency other than "PEN", including null, is sent as 840.
                return currencyCode == "PEN" ? 604 : 840;
            }
        }

        public string language
        {
            get
            {
                return "SP";
            }
        }


        // Dirección IP del cliente de donde se realiza la compra.
        public string HTTPSessionId { get; set; }

        // Descripción de productos que está comprando el cliente.
        public string descriptionProducts { get; set; }

        // Lenguaje de programación con que se está realizando la integración
        public string programmingLanguage
        {
            get { return "C#"; }
        }

        // Documento de identidad del cliente
        public string shippingDNI { get; set; }

        // Nombre del cliente
        public string shippingFirstName { get; set; }

        // Apellido del cliente
        public string shippingLastName { get; set; }

        //Correo del cliente
        public string shippingEmail{ get; set; }

        // Dirección
        public string shippingAddress { get; set; }

        // Código postal
        public string shippingZIP { get; set; }

        // Ciudad del cliente
        public string shippingCity { get; set; }

        // Estado del cliente
        public string shippingState { get; set; }

        // País del cliente
        public string shippingCountry { get; set; }

        // Celular/Telefono del cliente
        public string shippingPhone { get; set; }

        // Reservado
        public string reserved1 { get; set; }

        // Reservado
        public string reserved2 { get; set; }

        // Reservado
        public string reserved3 { get; set; }

        // Reservado
        public string reserved4 { get; set; }

        // Reservado
        public string reserved5 { get; set; }

        // Clave secreta de comercio
        [ScriptIgnore]
        public string signatureKey { get; set; }

        /// <summary>
        /// Splits ReturnUrl into 40-character pieces across reserved2 to reserved5. Anything past
        /// 160 characters is dropped. A null ReturnUrl throws.
        /// </summary>
        public void ConfigurarReturnUrl()
        {
            reserved2 = ReturnUrl.Substring(0, Math.Min(40, ReturnUrl.Length));
            reserved3 = ReturnUrl.Length > 40 ? ReturnUrl.Substring(40, Math.Min(40, ReturnUrl.Length - 40)) : null;
            reserved4 = ReturnUrl.Length > 80 ? ReturnUrl.Substring(80, Math.Min(40, ReturnUrl.Length - 80)) : null;
            reserved5 = ReturnUrl.Length > 120 ? ReturnUrl.Substring(120, Math.Min(40, ReturnUrl.Length - 120)) : null;
        }



        //Clave de Integridad
        public string purchaseVerification
        {
            get
                
                
            {
                // The order of the parts is part of the signature; changing it or any part's
                // format makes the gateway reject the request.
                String srtG = acquirerId + idCommerce + prefix + purchaseOperationNumber + purchaseAmount + purchaseCurrencyCode + signatureKey;
               string text = CryptographyHelper.SHA512(srtG) ;
                
                return text.ToLower();
            }
        }
}
}
