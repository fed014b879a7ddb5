namespace DRAROLIO.Core.Payments
{
    /// <summary>
    /// Identity or tax document kinds accepted by payment providers; names must stay stable because
    /// they are used as codes.
    /// </summary>
    public enum DocumentType
    {
        CC, //Cédula de Ciudadanía
        CE, //Cédula de Extranjería. 
        TI, //Tarjeta de Identidad. 
        RC, //Registro Civil. 
        NIT, //Número de Identificación Tributaria. 
        PPN, //Passport Number. 
        SSN, //Social Security Number. 
        LIC, //Driver’s License. 
        TAX, //Tax Identification Number. 
        CIP, //Carnet de Identidad Personal
        DNI, //Documento Nacional de Identidad
        CPJ, //Cédula Jurídica
        DUI, //Documento Único de identidad
        DPI, //Documento Personal de Identificación
        CRCPF, //Cédula de Registro del Contribuyente - Persona Física
        INE, //Instituto Nacional de Elecciones
        CI, //Cédula de Identidad
        RUT, //Rol Único Tributario
        CLRUT, //Cédula de Identidad o Rol Único Tributario
        RUC, //Registro Único del Contribuyente  
        HNDNI, //Documento Nacional de Identificación
        UYRUT, //Rol Único Tributario de Uruguay
        CPF, //Cadastro de Pessoas Físicas de Brasil
        PARUC, //Registro Único del Contribuyente de Paraguay
        UYCI, //Cédula de Identidad de Urugay
        /// <summary>
        /// The following values map to a different code in MODULO, as each comment notes.
        /// </summary>
        BRN, // Business Registration Number, corresponds to the document type TIN in MODULO
        BZSSN, // Social Security Number of Belize, corresponds to the document type SOCIAL_SECURITY in MODULO
        RTN, // Taxpayer identification number of Honduras, corresponds to the document type TIN in MODULO
        HNDR, // Foreign Identification Card of Honduras, corresponds to the document type FRI in MODULO
        PERUC, // Registry of single taxpayer of Peru, corresponds to the document type RUC in MODULO
        DIDI, // Document of Dominican Id of Dominican Republic, corresponds to the document type DIDI in MODULO
        DIMEX, // Document of Identity of Migrants and Extranjeros of Costa Rica, corresponds to the document type DIMEX in MODULO
        EIN // Employer Identification Number of USA, corresponds to the document type EIN in MODULO
    }
}
