/*
 * Requests an access token from the token endpoint with the user's credentials, then fetches that
 * user's permissions through the same shared App.RestHandler. Login stores the token on the
 * handler before returning it.
 */
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Seguridad;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;

namespace DRAROLIO.Control.Services
{
    public class ServicioSeguridad
    {
        public async Task<string> Login(string userName, string password)
        {
            var request = new RestRequest("/token", Method.POST);
            request.AddParameter("grant_type", "password");
            request.AddParameter("username", userName);
            request.AddParameter("password", password);
            request.AddParameter("aplentId", ConfigurationManager.AppSettings["InstID"]);
            request.AddParameter("rolId", "0,3");
            // Transport failures arrive in ErrorException and are rethrown. A server-side
            // rejection instead comes back as an error field in the token body, checked next.
            IRestResponse<OAuthToken> response = await App.RestHandler.Execute<OAuthToken>(request);
            if (response.ErrorException != null)
                throw response.ErrorException;

            if (!string.IsNullOrEmpty(response.Data.error))
            {
                throw new Exception(response.Data.error_description);
            }
            else
            {
                // The token is set on the handler only when no error is reported, so a failed
                // login leaves any earlier token in place.
                App.RestHandler.AuthToken = response.Data.access_token;
                return response.Data.access_token;
            }
        }
        public async Task<List<Permisos>> PermisosUsuario()
        {
            RestRequest request = new RestRequest("/api/personas/permisos", Method.GET);
            request.AddParameter("grant_type", "password");
            request.AddParameter("aplentId", ConfigurationManager.AppSettings["InstID"]);
            IRestResponse<List<Permisos>> response = await App.RestHandler.Execute<List<Permisos>>(request);
            if (response.ErrorException != null)
                throw response.ErrorException;

            // Returns the deserialized list unchanged. Only ErrorException is checked, not the
            // status code.
            return response.Data;
        }
    }
}
