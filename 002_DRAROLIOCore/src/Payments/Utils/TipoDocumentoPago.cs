/*
 * Maps country-specific document-type codes to the shared DocumentType enum, with
 * IgualarTipoDocumento dispatching by country code. It also provides a RestSharp JSON strategy
 * that writes member names in camel case and enums by name.
 */
namespace DRAROLIO.Core.Payments.Utils
{
    using System;
    using RestSharp;
    using RestSharp.Serialization.Json;
    
   
    public class TipoDocumentoPago
    {
        /// <summary>
        /// "CO" and any other country, null included, use the Colombian mapping, so an unexpected
        /// country never throws.
        /// </summary>
        public static DocumentType IgualarTipoDocumento(string pais,string tipoDocumento)
        {
            switch (pais)
            {
                case "PE": return IgualarTipoDocumentoPeru(tipoDocumento);
                case "EC": return IgualarTipoDocumentoEcuador(tipoDocumento);
                case "CO":
                default: return IgualarTipoDocumentoColombia(tipoDocumento);
            }
        }

        /// <summary>
        /// Any code not listed, null included, becomes DNI.
        /// </summary>
        public static DocumentType IgualarTipoDocumentoPeru(string tipoDocumento)
        {
            switch (tipoDocumento)
            {
                // Carné de extranjería - CE
                case "PE02":
                    return DocumentType.CE;
                case "PE03"://Pasaporte
                    return DocumentType.PPN;
                case "PE04":
                    return DocumentType.RUC;
                // Cédula DGRP - CC
                case "PE05":
                    return DocumentType.CC;
                //Tarjeta VIP / Empresarial OIM
                case "PE09":
                    return DocumentType.TI;
                //DNI Código Único de Identificación - CUI
                case "PE13":
                    return DocumentType.CI;
                default:
                    return DocumentType.DNI;
            }
        }

        /// <summary>
        /// "EC01" gives CI and "EC05" gives RUC; anything else becomes PPN.
        /// </summary>
        public static DocumentType IgualarTipoDocumentoEcuador(string tipoDocumento)
        {
            switch (tipoDocumento)
            {
                case "EC01": //CéduladeCiudadanía
                    return DocumentType.CI;
                case "EC05":
                    return DocumentType.RUC;
                default:
                    return DocumentType.PPN;
            }
        }

        /// <summary>
        /// "1" shares the default branch, so unknown codes become CC. Both "2" and "5" give TI.
        /// </summary>
        public static DocumentType IgualarTipoDocumentoColombia(string tipoDocumento)
        {
            switch (tipoDocumento)
            {
                case "1":
                default:
                    return DocumentType.CC;
                case "2":
                    return DocumentType.TI;
                case "3":
                    return DocumentType.CE;
                case "5":
                    return DocumentType.TI;
                case "13":
                    return DocumentType.NIT;
                case "14":
                    return DocumentType.PPN;
            }
        }

     
    }

    public class CamelCaseSerializerStrategy : PocoJsonSerializerStrategy
    {
        protected override string MapClrMemberNameToJsonFieldName(string clrPropertyName)
        {
            // Lower-cases only the first character, so "TransactionId" becomes "transactionId" and
            // the rest keeps its casing.
            return Char.ToLower(clrPropertyName[0]) + clrPropertyName.Substring(1);
        }

        protected override object SerializeEnum(Enum p)
        {
            // Enums are written as their names, for example DocumentType.CC as "CC", not as
            // numbers.
            return p.ToString();
        }
    }
}
