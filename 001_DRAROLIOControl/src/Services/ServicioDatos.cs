/*
 * Resolves people from scanned barcodes or identification numbers against the local database
 * (App.db), records entry/exit and per-service accesses locally, and exchanges data with a REST
 * API through App.RestHandler. Local registrations write a pending row into a temp table
 * (TempAsistencia or TempIngresoServicio) and insert or update a matching "last access" row in
 * place. EnviarAccesos and EnviarAccesosServicios post lists of those temp rows and return the
 * server's last-access lists. The download methods share one shape. Each sets query parameters and
 * a 180-second timeout, wraps the returned list in PagedData, and sets DataVersion to the highest
 * row version. Those that return PagedData read totals from an X-Pagination header, and most of
 * them also accept a version query parameter.
 */
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;
using DRAROLIO.Core.Barcode;
using DRAROLIO.Control.Utils;
using DRAROLIO.Control.Utils.UI;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RestSharp;

namespace DRAROLIO.Control.Services
{
    public class ServicioDatos
    {

        public async Task<Persona> ObtenerInformacionPersonaCodigoBarras(string codigoBarras)
        {
            //Descifrar código
            string codigoPersona = "";
            // When institution customization "300" is present, the scanned text is used as the
            // person code unchanged; otherwise it must be decryptable by BarcodeGenerator.Decrypt.
            if (App.Institucion.Personalizaciones.ContainsKey("300"))
            {
                codigoPersona = codigoBarras;
            }
            else
            {
                codigoPersona = BarcodeGenerator.Decrypt(codigoBarras);
            }


            //Es un invitado miverio
            if (codigoPersona.StartsWith("77"))
            {
                // Codes starting with "77" go through guest cards. Only a card whose code matches
                // and whose car_disponible is false is accepted, so a card marked available yields
                // null.
                var carne = await App.db.Table<CarnesInvitadosMiverio>().Where(m => m.car_codigoP == codigoPersona && m.car_disponible == false).FirstOrDefaultAsync();

                if (carne == null) return null;

                // Several guest rows may reference the same card. All are loaded and LastOrDefault
                // takes the last one in the returned order, with no explicit ordering applied.
                var invitado = (await App.db.Table<InvitadosMiverio>().Where(m => m.inv_car_codigo == carne.car_codigoP).ToListAsync()).LastOrDefault();

                if (invitado == null) return null;

                // The guest is mapped onto a Persona with only consecutive, name and
                // identification set; the name is built as nombres + " " + apellidos. per_codigoP
                // and Photo stay unset, and no photo lookup is done.
                return new Persona()
                {
                    inv_consecutivoP= invitado.inv_consecutivoP,
                    per_nombre_completo = invitado.inv_nombres + " " + invitado.inv_apellidos,
                    per_numero_identificacion = invitado.inv_numero_identificacion,
                };
            }
            else
            {
                var persona = await App.db.Table<Persona>().Where(p => p.per_codigoP == codigoPersona).FirstOrDefaultAsync();
                // With customization "300", a code that matches no per_codigoP is retried as an
                // identification number. Without it, a miss passes null to ConfigurarFotoPersona,
                // which returns null.
                if (persona == null && App.Institucion.Personalizaciones.ContainsKey("300"))
                {
                    return await ObtenerInformacionPersona(codigoPersona);
                }

                persona = await ConfigurarFotoPersona(persona);

                return persona;
            }
        }

        /// <summary>
        /// Takes the first local Persona whose identification equals the argument and attaches its
        /// photo if one exists on disk; returns null when nothing matches.
        /// </summary>
        public async Task<Persona> ObtenerInformacionPersona(string identificacion)
        {
            var persona = await App.db.Table<Persona>().Where(p => p.per_numero_identificacion == identificacion).FirstOrDefaultAsync();

            persona = await ConfigurarFotoPersona(persona);

            return persona;
        }

        /// <summary>
        /// The value goes into the {identificacion} URL segment; the result is the returned
        /// person's code, or null when response.Data is null.
        /// </summary>
        public async Task<string> ConsultarCodigoPersona(string codigo, CancellationToken ct = default(CancellationToken))
        {
            var req = new RestRequest("api/q10control/personas/codigo/{identificacion}");
            req.AddParameter("identificacion", codigo, ParameterType.UrlSegment);

            var response = await App.RestHandler.Execute<Persona>(req, ct);
            return response.Data != null ? response.Data.per_codigoP : null;
        }

        public async Task<List<InfoMora>> ObtenerInformacionMora(string codigoPersona)
        {

            // An unknown person code gives an empty list, not null.
            return await App.db.Table<InfoMora>().Where(m => m.per_codigoP == codigoPersona).ToListAsync();

        }

        /// <summary>
        /// Downloads one page of people at 10000 rows per page, with numeroAnios fixed at 5;
        /// codigoPersona and version are added even when null.
        /// </summary>
        public async Task<PagedData<Persona>> ConsultarInformacionPersonas(int page, long? version = null, string codigoPersona = null, CancellationToken ct = default(CancellationToken))
        {
            var req = new RestRequest("api/q10control/personas");
            req.AddParameter("numeroAnios", 5, ParameterType.QueryString);
            req.AddParameter("codigoPersona", codigoPersona, ParameterType.QueryString);
            req.AddParameter("page", page, ParameterType.QueryString);

            req.AddParameter("pageSize", 10000, ParameterType.QueryString);
            req.AddParameter("version", version, ParameterType.QueryString);
            // RestSharp timeouts are in milliseconds, so 180000 is three minutes.
            req.Timeout = 180000;


            var response = await App.RestHandler.Execute<List<Persona>>(req, ct);
            // PagedData wraps response.Data even when it is null; DataVersion keeps its default
            // unless at least one row came back.
            var result = new PagedData<Persona>(response.Data);

            if (response.Data != null && response.Data.Count > 0)
            {
                // Highest version among the returned rows, e.g. rows with versions 5, 9 and 7 give
                // DataVersion 9.
                result.DataVersion = response.Data.Max(d => d.version);
            }

            // Totals come from the X-Pagination header parsed as JSON with TotalCount and
            // TotalPages; without the header, ItemCount and PageCount keep their defaults. The
            // dynamic binding converts the JSON values to the property types at runtime.
            var pageHeader = response.Headers.FirstOrDefault(h => h.Name == "X-Pagination");
            if (pageHeader != null && pageHeader.Value != null)
            {
                dynamic pagingInfo = JObject.Parse(pageHeader.Value.ToString());
                result.ItemCount = pagingInfo.TotalCount;
                result.PageCount = pagingInfo.TotalPages;
            }

            return result;
        }

        /// <summary>
        /// Same flow as ConsultarInformacionPersonas but for arrears, with 2000 rows per page; here
        /// codigoPersona comes before version in the parameter list.
        /// </summary>
        public async Task<PagedData<InfoMora>> ConsultarInformacionMoraPersonas(int page, string codigoPersona = null, long? version = null, CancellationToken ct = default(CancellationToken))
        {
            var req = new RestRequest("api/q10control/mora/paginado");
            req.AddParameter("numeroAnios", 5, ParameterType.QueryString);
            req.AddParameter("codigoPersona", codigoPersona, ParameterType.QueryString);
            req.AddParameter("page", page, ParameterType.QueryString);

            req.AddParameter("pageSize", 2000, ParameterType.QueryString);
            req.AddParameter("version", version, ParameterType.QueryString);
            req.Timeout = 180000;


            var response = await App.RestHandler.Execute<List<InfoMora>>(req, ct);
            var result = new PagedData<InfoMora>(response.Data);

            if (response.Data != null && response.Data.Count > 0)
            {
                result.DataVersion = response.Data.Max(d => d.version);
            }

            var pageHeader = response.Headers.FirstOrDefault(h => h.Name == "X-Pagination");
            if (pageHeader != null && pageHeader.Value != null)
            {
                dynamic pagingInfo = JObject.Parse(pageHeader.Value.ToString());
                result.ItemCount = pagingInfo.TotalCount;
                result.PageCount = pagingInfo.TotalPages;
            }

            return result;
        }

        /// <summary>
        /// Posts the pending attendance rows as a JSON body, with fechaUltima as a raw query value,
        /// and returns the server's list or null when nothing was deserialized. The temp rows are
        /// not removed here.
        /// </summary>
        public async Task<List<UltimasAsistencias>> EnviarAccesos(List<TempAsistencia> asistencias, DateTime? fechaUltima, CancellationToken ct)
        {

            var req = new RestRequest("api/q10control/accesos", Method.POST);
            req.AddHeader("Content-Type", "application/json");
            req.RequestFormat = RestSharp.DataFormat.Json;
            req.AddBody(asistencias);
            req.AddParameter("fechaUltimaActualizacion", fechaUltima, ParameterType.QueryString);

            var response = await App.RestHandler.Execute<List<UltimasAsistencias>>(req, ct);

            return response.Data;
        }

        public async Task<List<UltimosAccesosServicios>> EnviarAccesosServicios(List<TempIngresoServicio> asistencias, DateTime? fechaUltima, CancellationToken ct)
        {
            var req = new RestRequest("api/q10control/servicios/accesos", Method.POST);
            req.AddHeader("Content-Type", "application/json");
            req.RequestFormat = RestSharp.DataFormat.Json;
            req.AddBody(asistencias);
            // Unlike EnviarAccesos, the date is sent as a 14-digit year, month, day, hour (24h),
            // minute, second string; a null date gives a null parameter.
            req.AddParameter("fechaUltimaActualizacion", fechaUltima?.ToString("yyyyMMddHHmmss"), ParameterType.QueryString);

            var response = await App.RestHandler.Execute<List<UltimosAccesosServicios>>(req, ct);

            return response.Data;
        }
        public async Task<InstitutionInfo> ObtenerInformacionInstitucion(string aplentId, CancellationToken ct = default(CancellationToken))
        {
            // The institution id is placed into the {id} URL segment.
            var req = new RestRequest("api/instituciones/{id}");
            req.AddParameter("id", aplentId, ParameterType.UrlSegment);

            var response = await App.RestHandler.Execute<InstitutionInfo>(req, ct);

            return response.Data;
        }

        public async Task<List<HorarioDocente>> ObtenerHorariosActualesDocente(string aplentId, string codigoPersona, CancellationToken ct = default(CancellationToken))
        {
            // Only codigoPersona is placed into the URL; aplentId does not take part in the
            // request.
            var req = new RestRequest("api/q10control/docente/{codigoPersona}/horarios");
            req.AddParameter("codigoPersona", codigoPersona, ParameterType.UrlSegment);

            var response = await App.RestHandler.Execute<List<HorarioDocente>>(req, ct);

            return response.Data;
        }

        /// <summary>
        /// Alternates entry and exit per person: the new type is the opposite of the stored last
        /// type.
        /// </summary>
        public async Task<RegistroAcceso> RegistrarAcceso(string identificacion, string codigoPersona)
        {
            var resultado = new RegistroAcceso();
            var fechaActual = DateTime.Now;
            // Day-first, 24-hour text stored next to the DateTime in the temp row.
            var fechaActualFormatted = fechaActual.ToString("dd/MM/yyyy HH:mm:ss");
            UltimasAsistencias ultimaAsistencia = await App.db.Table<UltimasAsistencias>().Where(a => a.acc_per_codigo == codigoPersona).FirstOrDefaultAsync();
            // A person with no last-access row is treated as if the last record were Salida, so
            // the first scan is an Entrada.
            var oldTipo = ultimaAsistencia?.acc_tipo ?? TipoRegistro.Salida;
            var newTipo = oldTipo == TipoRegistro.Entrada ? TipoRegistro.Salida : TipoRegistro.Entrada;

            //Registrar accesos
            await App.db.InsertAsync(new TempAsistencia()
            {
                acc_per_codigo = codigoPersona,
                acc_fecha_hora = fechaActual,
                acc_tipo = newTipo,
                acc_fecha_hora_formatted = fechaActualFormatted
            });

            //Renovar últimos accesos
            if (ultimaAsistencia != null)
            {
                // The previous time is read before being overwritten so the caller receives it;
                // for a first-time person FechaUltimoAcceso keeps its default.
                resultado.FechaUltimoAcceso = ultimaAsistencia.acc_fecha_hora;

                ultimaAsistencia.acc_fecha_hora = fechaActual;
                ultimaAsistencia.acc_tipo = newTipo;
                // FirstOrDefault picks one row per person code, and only that row is updated in
                // place with the new time and type.
                await App.db.UpdateAsync(ultimaAsistencia);
            }
            else
            {
                
                ultimaAsistencia = new UltimasAsistencias
                {
                    acc_per_codigo = codigoPersona,
                    acc_fecha_hora = fechaActual,
                    acc_tipo = newTipo
                };

                await App.db.InsertAsync(ultimaAsistencia);
            }

            resultado.FechaRegistro = fechaActual;
            resultado.Tipo = newTipo;

            return resultado;
        }


        /// <summary>
        /// For each service, inserts a TempIngresoServicio row and inserts or updates the matching
        /// last-access row, keyed by person code or guest id, service and estado. All rows share
        /// one timestamp. With an empty list nothing is written and only FechaRegistro is set. Tipo
        /// is never set.
        /// </summary>
        public async Task<RegistroAcceso> RegistrarAccesoServicios(string codigoPersona, int? idInvitado, List<ServiciosInstitucionalesPersonasMiverio> servicios, bool estado = true)
        {
            DateTime fechaActual = DateTime.Now;
            RegistroAcceso resultado = new RegistroAcceso();
            foreach (var serv in servicios)
            {
                // The person condition applies only when codigoPersona is non-null, the guest
                // condition only when idInvitado is non-null. With both null nothing matches and a
                // new last-access row is inserted. Rows with a different estado are tracked
                // separately.
                UltimosAccesosServicios ultimaAsistencia = await App.db.Table<UltimosAccesosServicios>().Where(a => (codigoPersona != null && a.accser_per_codigo == codigoPersona || idInvitado != null && a.accser_inv_consecutivo == idInvitado) && a.accser_serins_consecutivo == serv.serins_consecutivoP && a.accser_estado == estado).FirstOrDefaultAsync();
                //Registrar accesos
                await App.db.InsertAsync(new TempIngresoServicio()
                {
                    accser_per_codigo = codigoPersona,
                    accser_fecha_hora = fechaActual,
                    accser_inv_consecutivo = idInvitado,
                    accser_serins_consecutivo = serv.serins_consecutivoP,
                    accser_estado = estado                    
                });

                //Renovar últimos accesos
                if (ultimaAsistencia != null)
                {
                    // Overwritten on each iteration, so after the loop it holds the previous time
                    // of the last service in the list that already had a row.
                    resultado.FechaUltimoAcceso = ultimaAsistencia.accser_fecha_hora;

                    ultimaAsistencia.accser_fecha_hora = fechaActual;
                    await App.db.UpdateAsync(ultimaAsistencia);
                }
                else
                {

                    ultimaAsistencia = new UltimosAccesosServicios
                    {
                        accser_inv_consecutivo = idInvitado,
                        accser_per_codigo = codigoPersona,
                        accser_fecha_hora = fechaActual,
                        accser_serins_consecutivo = serv.serins_consecutivoP,
                        accser_estado = estado
                    };

                    await App.db.InsertAsync(ultimaAsistencia);
                }
            }
            resultado.FechaRegistro = fechaActual;

            return resultado;
        }


        private async Task<Persona> ConfigurarFotoPersona(Persona persona)
        {
            if (persona != null)
            {
                // The photo file is named by the person code inside the "rsc" folder returned by
                // PathUtils.EnsureApplicationPath.
                var photoPath = Path.Combine(PathUtils.EnsureApplicationPath("rsc"), persona.per_codigoP);

                // A missing file leaves Photo unchanged; the Persona is returned in either case.
                if (File.Exists(photoPath))
                    persona.Photo = await ImageHelper.GetEncryptedImage(photoPath);
            }

            return persona;
        }

        /// <summary>
        /// Downloads guests filtered by idInvitado. No page or pageSize parameters are sent, so any
        /// X-Pagination totals are whatever the server reports for this request.
        /// </summary>
        public async Task<PagedData<InvitadosMiverio>> ConsultarInvitados(
      int? idInvitado,
      long? version = null,
      CancellationToken ct = default(CancellationToken))
        {
            var req = new RestRequest("api/q10control/invitados");
            req.AddParameter("idInvitado", idInvitado, ParameterType.QueryString);
            req.AddParameter("version", version, ParameterType.QueryString);
            req.Timeout = 180000;

            var response = await App.RestHandler.Execute<List<InvitadosMiverio>>(req, ct);
            var result = new PagedData<InvitadosMiverio>(response.Data);

            if (response.Data != null && response.Data.Count > 0)
            {
                result.DataVersion = response.Data.Max(d => d.version);
            }

            var pageHeader = response.Headers.FirstOrDefault(h => h.Name == "X-Pagination");
            if (pageHeader != null && pageHeader.Value != null)
            {
                dynamic pagingInfo = JObject.Parse(pageHeader.Value.ToString());
                result.ItemCount = pagingInfo.TotalCount;
                result.PageCount = pagingInfo.TotalPages;
            }

            return result;
        }



        /// <summary>
        /// Downloads guest cards filtered by the card code passed as the codigo query parameter,
        /// with the same versioning and header handling as the guest download.
        /// </summary>
        public async Task<PagedData<CarnesInvitadosMiverio>> ConsultarCarnesInvitados(string codigoCarne, long? version = null, CancellationToken ct = default(CancellationToken))
        {
            var req = new RestRequest("api/q10control/invitados/carnes");
            req.AddParameter("codigo", codigoCarne, ParameterType.QueryString);
            req.AddParameter("version", version, ParameterType.QueryString);
            req.Timeout = 180000;
            

            var response = await App.RestHandler.Execute<List<CarnesInvitadosMiverio>>(req, ct);
            var result = new PagedData<CarnesInvitadosMiverio>(response.Data);

            if (response.Data != null && response.Data.Count > 0)
            {
                result.DataVersion = response.Data.Max(d => d.version);
            }

            var pageHeader = response.Headers.FirstOrDefault(h => h.Name == "X-Pagination");
            if (pageHeader != null && pageHeader.Value != null)
            {
                dynamic pagingInfo = JObject.Parse(pageHeader.Value.ToString());
                result.ItemCount = pagingInfo.TotalCount;
                result.PageCount = pagingInfo.TotalPages;
            }

            return result;
        }

        /// <summary>
        /// Returns the full service catalogue with no paging, versioning or header handling; null
        /// when nothing was deserialized.
        /// </summary>
        public async Task<List<ServiciosInstitucionalesMiverio>> ConsultarServiciosInstitucionales(CancellationToken ct = default(CancellationToken))
        {
            var req = new RestRequest("api/q10control/serviciosadicionales");
            req.Timeout = 180000;


            var response = await App.RestHandler.Execute<List<ServiciosInstitucionalesMiverio>>(req, ct);

            return response.Data;
        }

        public async Task<PagedData<ServiciosInstitucionalesPersonasMiverio>> ConsultarInformacionServiciosInstitucionalesPersonas(string codigoPersona = null, int? idInvitado = null, long? version = null, CancellationToken ct = default(CancellationToken))
        {
            // Only services flagged as seleccionado in the local table are sent. Their
            // consecutives are joined with commas, e.g. selected 3 and 8 give "3,8"; with none
            // selected the parameter is an empty string.
            var serviciosInstitucionales = await App.db.Table<ServiciosInstitucionalesMiverio>().Where(m => m.seleccionado).ToListAsync();
            var serviciosSeleccionados = string.Join(",", serviciosInstitucionales.Select(m => m.serins_consecutivoP));

            var req = new RestRequest("api/q10control/personas/serviciosadicionales");
            // numeroAnios is fixed at 5, as in the people and arrears downloads; idInvitado and
            // codigoPersona are added even when null.
            req.AddParameter("numeroAnios", 5, ParameterType.QueryString);
            req.AddParameter("idInvitado", idInvitado, ParameterType.QueryString);
            req.AddParameter("codigoPersona", codigoPersona, ParameterType.QueryString);
            req.AddParameter("servicios", serviciosSeleccionados, ParameterType.QueryString);
            req.AddParameter("version", version, ParameterType.QueryString);
            req.Timeout = 180000;


            var response = await App.RestHandler.Execute<List<ServiciosInstitucionalesPersonasMiverio>>(req, ct);
            var result = new PagedData<ServiciosInstitucionalesPersonasMiverio>(response.Data);

            if (response.Data != null && response.Data.Count > 0)
            {
                result.DataVersion = response.Data.Max(d => d.version);
            }

            var pageHeader = response.Headers.FirstOrDefault(h => h.Name == "X-Pagination");
            if (pageHeader != null && pageHeader.Value != null)
            {
                dynamic pagingInfo = JObject.Parse(pageHeader.Value.ToString());
                result.ItemCount = pagingInfo.TotalCount;
                result.PageCount = pagingInfo.TotalPages;
            }

            return result;
        }
    }

}
