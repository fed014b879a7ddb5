/*
 * Checks three payment helpers in isolation. The first is the per-country mapping of document-type
 * codes to DocumentType. The second is the camel-case strategy used with SimpleJson. The third is
 * how RequestInfoObj derives its operation number, numeric currency code, signature and the split
 * return URL.
 */
using DRAROLIO.Core.Payments;
using DRAROLIO.Core.Payments.Peru;
using DRAROLIO.Core.Payments.Utils;
using RestSharp;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class PaymentHelpersTests
    {
        /// <summary>
        /// Payload for the serializer test; its enum property shows whether names or numbers are
        /// written.
        /// </summary>
        public class Payer
        {
            public string FullName { get; set; }
            public DocumentType DocumentType { get; set; }
        }

        [Fact]
        public void TipoDocumentoPago_MapsEachCountrysCodesWithItsFallback()
        {
            // Each country has its own table. A null Peru code still yields DNI, an unknown
            // Ecuador code yields PPN, and the MX call with code 99 yields CC.
            Assert.Equal(DocumentType.RUC, TipoDocumentoPago.IgualarTipoDocumento("PE", "PE04"));
            Assert.Equal(DocumentType.DNI, TipoDocumentoPago.IgualarTipoDocumento("PE", null));
            Assert.Equal(DocumentType.CI, TipoDocumentoPago.IgualarTipoDocumento("EC", "EC01"));
            Assert.Equal(DocumentType.PPN, TipoDocumentoPago.IgualarTipoDocumento("EC", "EC99"));
            Assert.Equal(DocumentType.NIT, TipoDocumentoPago.IgualarTipoDocumento("CO", "13"));
            Assert.Equal(DocumentType.TI, TipoDocumentoPago.IgualarTipoDocumento("CO", "5"));
            Assert.Equal(DocumentType.CC, TipoDocumentoPago.IgualarTipoDocumento("MX", "99"));
        }

        [Fact]
        public void CamelCaseSerializerStrategy_LowersFirstLetterAndWritesEnumNames()
        {
            var json = SimpleJson.SerializeObject(new Payer { FullName = "Ana", DocumentType = DocumentType.NIT }, new CamelCaseSerializerStrategy());

            Assert.Contains("\"fullName\":\"Ana\"", json);
            Assert.Contains("\"documentType\":\"NIT\"", json);
        }

        [Fact]
        public void RequestInfoObj_SignsTheOperationAndSplitsTheReturnUrl()
        {
            var request = new RequestInfoObj
            {
                acquirerId = "700",
                idCommerce = "123456",
                prefix = "P",
                TransactionId = 42,
                purchaseAmount = "1200",
                currencyCode = "PEN",
                signatureKey = "clave",
                ReturnUrl = "https://pagos.example/" + new string('r', 78),
            };

            // TransactionId 42 is zero-padded to six digits, and PEN becomes its ISO 4217 number
            // 604; both feed the signed string.
            Assert.Equal("000042", request.purchaseOperationNumber);
            Assert.Equal(604, request.purchaseCurrencyCode);
            // SHA-512 of "700123456P0000421200604clave" in lowercase hex.
            Assert.Equal("753a82c946a64cc62f6fec086a52148f33bf1503e0df625b1836d7c967c8efa19913856e760c2eb8727f7091b331e8162063d21089780c7946d31ea7c3fa4bee", request.purchaseVerification);

            // ReturnUrl here is 22 + 78 = 100 characters, cut into 40-character pieces: reserved2
            // and reserved3 take 40 each, reserved4 the last 20, and reserved5 stays null.
            request.ConfigurarReturnUrl();
            Assert.Equal(request.ReturnUrl.Substring(0, 40), request.reserved2);
            Assert.Equal(request.ReturnUrl.Substring(40, 40), request.reserved3);
            Assert.Equal(request.ReturnUrl.Substring(80), request.reserved4);
            Assert.Null(request.reserved5);
        }
    }
}
