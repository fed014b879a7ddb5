namespace DRAROLIO.Core.Payments.Peru
{

    // Información de Respuesta
    public class ResponseInfoObj
    {
        // Código de respuesta de Transacción
        public string answerCode { get; set; }

        // Mensaje de Respuesta
        public string answerMessage { get; set; }

        public string errorCode { get; set; }
        public string errorMessage { get; set; }

        // Nombre de la marca de la tarjeta ( VISA, MasterCard, Diners,etc...)
        public string brand { get; set; }

        // Código comercio que se le fue asociado
        public string commerceAssociated { get; set; }

        // Código de Autorización
        public string authorizationCode { get; set; }

        // Fecha de la operación
        public string txDateTime { get; set; }

        // Número de referencia generado por ALIGO S.A.
        public string paymentReferenceCode { get; set; }

        // Código de adquirente
        public string acquirerId { get; set; }

        // Comercio del Cliente
        public string idCommerce { get; set; }

        // Número de referencia o pedido generado por el comercio.
        public string purchaseOperationNumber { get; set; }

        // Monto total
        public string purchaseAmount { get; set; }

        // Dirección total
        public string URI { get; set; }

        // Tipo de moneda PEN o USD
        public string currencyCode
        {
            get
            {
               // Only "604" is PEN; any other code, including null, is reported as USD.
               return purchaseCurrencyCode == "604" ? "PEN" : "USD";
            }
        }

        // Código de Moneda
        public string purchaseCurrencyCode { get; set; }

        // Respuesta
        public string result { get; set; }

        // Tipo de tarjeta VISA,MASTERCARD
        public string cardType { get; set; }

        // Dirección IP del cliente.
        public string purchaseIPAddress { get; set; }

        // Session de Aplicación del Cliente.
        public string HTTPSessionId { get; set; }

        // Descripción de productos.
        public string descriptionProducts { get; set; }

        // Lenguaje de programación por defecto
        public string programmingLanguage { get; set; }

        // Documento de identidad del usuario
        public string shippingDNI { get; set; }

        // Nombre del usuario
        public string shippingFirstName { get; set; }

        // Apellido usuario
        public string shippingLastName { get; set; }

        // Correo del cliente
        public string shippingEmail { get; set; }

        // Dirección del cliente
        public string shippingAddress { get; set; }

        // Código postal del cliente
        public string shippingZIP { get; set; }

        // Ciudad del cliente
        public string shippingCity { get; set; }

        // Estado del cliente
        public string shippingState { get; set; }

        // Código de país del cliente
        public string shippingCountry { get; set; }

        // Celular/teléfono del cliente
        public string shippingPhone { get; set; }

        // Reservado
        public string reserved1 { get; set; }

        // Reservado
        public string reserved2 { get; set; }

        public string purchaseVerification { get; set; }

        /// <summary>
        /// Reduces the gateway reply to APPROVED, FAILED or PENDING. With no errorCode, the result
        /// code decides; errorCode "00" means approved and any other errorCode means failed.
        /// </summary>
        public string Status {
            get
            {
                var status = "";

                // Reading this property can overwrite answerMessage with "Incompleto" or
                // "Expirado", so read Status before answerMessage.
                if (errorCode == null || errorCode.Trim().IsNullOrEmpty())
                {
                    status = "";
                    if (result == "13")
                    {
                        status = "04";
                        answerMessage = "Incompleto";
                    }

                    // result.Trim() throws if result is null and no errorCode is present.
                    if ((result.Trim() == "3" || result.Trim() == "7") && cardType == "PAGOEFECTIVO")
                    {
                        status = "00"; //aprobado
                    }

                    if (result == "18" && cardType == "PAGOEFECTIVO")
                    {
                        status = "04";//fallido
                        answerMessage = "Expirado";
                    }
                }
                else if (errorCode.Trim() == "00")
                {
                    status = "00"; // aprobado
                }
                else
                {
                    status = "04";//fallido
                }

                switch (status)
                {
                    case "00": return "APPROVED";
                    case "04": return "FAILED";
                    default: return "PENDING";
                }
            }
        }
    }
}
