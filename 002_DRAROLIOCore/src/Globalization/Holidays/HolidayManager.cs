/*
 * Fetches a country's public holidays for a year from a REST API and returns them as Holiday
 * objects. Transport failures, incomplete responses and out-of-range HTTP statuses all end in an
 * exception, so callers get either data or a throw.
 */
using DRAROLIO.Core.Logging;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DRAROLIO.Core.Globalization.Holidays
{
    public static class HolidayManager
    {
        public static async Task<List<Holiday>> GetHoliDaysByCountry(int year, string country)
        {
            // When the "Holidays"/"UrlBase" setting returns null, the public nager.at address is
            // used instead.
            var apiClient = new RestClient(Config.GetValue("Holidays", "UrlBase") ?? "https://date.nager.at");

            var request = new RestRequest("api/v3/PublicHolidays/{year}/{codeCountry}", Method.GET);
            // The two UrlSegment parameters fill the {year} and {codeCountry} placeholders, e.g.
            // 2024 and "CO" give api/v3/PublicHolidays/2024/CO.
            request.AddParameter("year", year, ParameterType.UrlSegment);
            request.AddParameter("codeCountry", country, ParameterType.UrlSegment);

            var response = await apiClient.ExecuteAsync<List<Holiday>>(request);
            // Only transport-level errors are logged before rethrowing; the later checks throw
            // without logging.
            if (response.ErrorException != null)
            {
                Logger.Instance.Debug($"Ocurrió un error al momento de consumir la api para el año: {year} y el país {country}. Excepción: {response.ErrorMessage}", Enums.CategoryEnum.JOB_INGRESAR_FESTIVOS.ToString());
                throw response.ErrorException;
            }

            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                throw new Exception(response.Content);
            }

            // Statuses 200 to 399 pass, so a redirect is accepted; a 404 throws an Exception whose
            // message is the response body.
            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 399)
            {
                throw new Exception(response.Content);
            }

            return response.Data;
        }
    }
}
