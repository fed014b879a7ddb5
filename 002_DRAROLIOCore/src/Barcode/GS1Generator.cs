/*
 * Builds a GS1-style text of labelled sections: "415" followed by a thirteen-character prefix,
 * then optionally "8020" with fixed-width digit fields, "#3900" with a zero-padded whole-number
 * amount, and "#96" with a yyyyMMdd date. With includeParenthesis the codes appear as "(415)",
 * "(8020)", "(3900)" and "(96)" instead. The long constructor, or the static Generar wrapper,
 * validates and stores every part. Generar then reads that stored state and joins the non-empty
 * sections in this fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DRAROLIO.Core.Barcode
{
    public class GS1Generator
    {
        const string FORMATO_FECHA = "yyyyMMdd";
        const string CATEGORIA_UNO = "415";
        const string CATEGORIA_DOS = "8020";
        const string CATEGORIA_TRES = "#3900";
        const string CATEGORIA_CUATRO = "#96";
        /// <summary>
        /// Each entry pairs a digit-only value with the width it occupies in the 8020 section;
        /// entries keep insertion order.
        /// </summary>
        private List<KeyValuePair<string, int>> valores8020;
        private string prefijo;
        private decimal? valor;
        private int? longitudValor;
        private DateTime? fecha;
        bool includeParenthesis;

        public GS1Generator(string prefijo)
        {
            // Only the length is checked; the prefix characters are copied into the output as
            // given.
            if (prefijo.Length != 13) throw new Exception("El prefijo debe ser de 13 caracteres");
            this.prefijo = prefijo;
            this.valor = null;
            this.longitudValor = null;
            valores8020 = new List<KeyValuePair<string, int>>();
        }

        public GS1Generator(string prefijo, string[] valores1, int[] longitudes1, decimal? valor2 = null,
            int? longitud2 = null, DateTime? date = null, bool includeParenthesis = false) : this(prefijo)
        {
            if (valores1.Length != longitudes1.Length)
                throw new Exception("Los valores y las longitudes deben ser del mismo tamaño");
            if (valor2.HasValue && !longitud2.HasValue) throw new Exception("Debe especificar la longitud del valor2");
            for (int i = 0; i < valores1.Length; i++)
            {
                Agregar8020(valores1[i], longitudes1[i]);
            }

            // The even-total rule is enforced only here, after all values are added; a later
            // Agregar8020 call can still make the total odd.
            if (valores8020.Sum(v => v.Value) % 2 != 0) throw new Exception("La suma de las longitudes debe ser par");
            if (valor2.HasValue && longitud2.HasValue) Establecer3900(valor2.Value, longitud2.Value);
            if (date.HasValue) Establecer96(date.Value);
            this.includeParenthesis = includeParenthesis;
        }

        public void Agregar8020(string valor, int longitud)
        {
            Regex regex = new Regex("[^0-9]");
            valor = regex.Replace(valor, "");
            // The limit applies to the declared widths, not the value lengths: widths 10 and 14
            // reach 24 and pass, and any further width throws.
            if (valores8020.Sum(v => v.Value) + longitud > 24) throw new Exception("Las longitudes no deben superar los 24 caracteres");
            valores8020.Add(new KeyValuePair<string, int>(valor, longitud));
        }

        public void Establecer3900(decimal valor, int longitud)
        {
            if (longitud > 14) throw new Exception("La longitud del valor2 no debe superar los 14 caracteres");
            // The amount is measured as text with no decimal places. The checks run in this order,
            // so an odd length that is wide enough still throws, for example value 1500 with
            // length 5.
            if (string.Format("{0:0}", valor).Length > longitud) throw new Exception("El valor no debe superar la longitud");
            if (longitud % 2 != 0) throw new Exception("La longitud del valor2 debe ser par");
            this.valor = valor;
            this.longitudValor = longitud;
        }

        public void Establecer96(DateTime fecha)
        {
            this.fecha = fecha;
        }

        public string Generar()
        {
            string resultado = string.Empty;
            string prefijoConstruido = GenerarPrefijo();
            resultado += prefijoConstruido;
            string cadena8020 = GenerarSeccion8020();
            if (!string.IsNullOrEmpty(cadena8020))
            {
                // With values {"42"}, width {4} and amount 1500 of length 6, the output continues
                // "80200042#3900001500", or "(8020)0042(3900)001500" with parentheses.
                resultado += (includeParenthesis ? "(8020)" : CATEGORIA_DOS) + cadena8020;
            }

            string cadena3900 = GenerarSeccion3900();
            if (!string.IsNullOrEmpty(cadena3900))
            {
                resultado += (includeParenthesis ? CATEGORIA_TRES.Replace("#", "(") + ")" : CATEGORIA_TRES) +
                             cadena3900;
            }

            string cadena96 = GenerarSeccion96();
            if (!string.IsNullOrEmpty(cadena96))
            {
                resultado += (includeParenthesis ? CATEGORIA_CUATRO.Replace("#", "(") + ")" : CATEGORIA_CUATRO) +
                             cadena96;
            }

            return resultado;
        }

        public string GenerarSeccion96()
        {
            return fecha.HasValue ? fecha.Value.ToString(FORMATO_FECHA) : string.Empty;
        }

        public string GenerarSeccion3900()
        {
            // Left-pads the whole-number text to the stored length, so 1500 with length 6 gives
            // "001500".
            return valor.HasValue ? string.Format("{0:0}", valor).PadLeft(longitudValor.Value, '0') : string.Empty;
        }

        public string GenerarSeccion8020()
        {
            string resultado = string.Empty;
            if (valores8020.Any())
            {
                foreach (var par in valores8020)
                {
                    // Longer values keep their leftmost digits and shorter ones gain leading
                    // zeros: ("123", 5) gives "00123" and ("1234567", 4) gives "1234".
                    resultado += par.Key.Length > par.Value ? par.Key.Substring(0, par.Value) : par.Key.PadLeft(par.Value, '0');
                }
            }
            return resultado;
        }

        private string GenerarPrefijo()
        {
            return (includeParenthesis ? "(415)" : CATEGORIA_UNO) + prefijo;
        }

        /// <summary>
        /// Builds a one-use instance, with the same validation as the long constructor, and returns
        /// its string.
        /// </summary>
        public static string Generar(string prefijo, string[] valores1, int[] longitudes1, decimal? valor2 = null,
            int? longitud2 = null, DateTime? date = null, bool includeParenthesis = false)
        {
            GS1Generator g = new GS1Generator(prefijo, valores1, longitudes1, valor2, longitud2, date,includeParenthesis);
            return g.Generar();
        }
    }
}
