/*
 * Keeps a local SQLite copy of persons, mora records, institutional services, guests and guest
 * cards in step with the remote service reached through App.Servicio, sends locally recorded
 * access logs upward, and downloads person photos. Sync and SyncSingle first fetch everything over
 * the network through the Consultar helpers, then apply it in one transaction: optional table
 * clearing, the Guardar methods, and for Sync the version bookkeeping in
 * ActualizarConfiguraciones. App.TipoDRAROLIO picks the extra data set: mora for Acceso, services
 * and guests for Servicios. The static flags, the single Settings row and the PhotosProgressSync
 * row (guarded by _lock) are the state these methods share.
 */
using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAROLIO.Control.Models;
using SQLite.Net;
using System.IO;
using NLog;
using DRAROLIO.Control.Utils.Communication;
using DRAROLIO.Control.Utils.UI;
using DRAROLIO.Control.Utils;
using DRAROLIO.Control.Utils.Configuration;
using Newtonsoft.Json;
using System.Threading;
using System.Diagnostics;

namespace DRAROLIO.Control.Services
{
    /// <summary>
    /// Stateless static service: every method reads and writes through App.db, App.Servicio and
    /// App.RestHandler, so callers need no instance and all callers share one set of flags.
    /// </summary>
    public class ServicioSincronizacion
    {
        /// <summary>
        /// Shared by every method here; the catch blocks log through it before rethrowing, and the
        /// photo helpers log their failures as warnings.
        /// </summary>
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Taken only in ActualizarFotos, so parallel photo workers read and write the
        /// PhotosProgressSync row one at a time.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Set to true on entry to Sync and cleared in its finally block, so it drops back to false
        /// even when the sync throws or is cancelled; the background photo thread may still be
        /// running after it clears.
        /// </summary>
        public static bool IsSyncing { get; set; }
        /// <summary>
        /// Raised by SyncAccessLogs and SyncServicesLogs and cleared in their finally blocks,
        /// covering both the upload and the local cleanup.
        /// </summary>
        public static bool IsSyncingLogs { get; set; }

        /// <summary>
        /// Refreshes the rows of one person by code without touching the stored versions. Only the
        /// first page of person data is requested, plus that person's mora or services depending on
        /// the device type. The fetched rows then replace the person's existing rows in a single
        /// transaction.
        /// </summary>
        public static async Task SyncSingle(String codigoPersona, CancellationToken ct = default(CancellationToken))
        {
            // Page 1 with no version asks for the person's current data as a whole rather than
            // changes since a version.
            var personas = await App.Servicio.ConsultarInformacionPersonas(1, null, codigoPersona, ct);
            ct.ThrowIfCancellationRequested();
            PagedData<InfoMora> mora = null;
            PagedData<DRAROLIO.Control.Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio> serviciosInstitucionales = null;
            // Only one of the two extra data sets is fetched; for any other device type both stay
            // null and only person rows are written.
            if (App.TipoDRAROLIO == DRAROLIO.Control.Utils.Configuration.TipoQ10Control.Acceso)
            {
                mora = await ConsultarInformacionMora(codigoPersona, null, ct);
                ct.ThrowIfCancellationRequested();
            }
            else if (App.TipoDRAROLIO == DRAROLIO.Control.Utils.Configuration.TipoQ10Control.Servicios)
            {
                serviciosInstitucionales = await ConsultarInformacionServiciosInstitucionalesPersonas(codigoPersona, null, ct);
                ct.ThrowIfCancellationRequested();
            }
            // The callback runs on the database's connection; throwing from it makes
            // RunInTransactionAsync roll back, so the delete and the inserts either all land or
            // none do.
            await App.db.RunInTransactionAsync((SQLiteConnection tran) =>
            {
                try
                {
                    // Deletes only this person's rows in the three tables, so the inserts that
                    // follow cannot leave stale rows behind.
                    LimpiarTablas(tran, codigoPersona);
                    // Progress goes to an empty callback because this single-person path reports
                    // nothing.
                    GuardarInfoPersonas(tran, personas, ct, (a, b) => { });

                    if (mora != null)
                    {
                        ct.ThrowIfCancellationRequested();
                        GuardarInfoMora(tran, mora, (a, b) => { });
                    }
                    if (serviciosInstitucionales != null)
                    {
                        ct.ThrowIfCancellationRequested();
                        GuardarInfoServiciosAdicionales(tran, serviciosInstitucionales, (a, b) => { });
                    }
                }
                catch (Exception ex)
                {
                    // GetType compares exact types: a plain OperationCanceledException is not
                    // logged, but subclasses such as TaskCanceledException are.
                    if (ex.GetType() != typeof(OperationCanceledException))
                    {
                        // An AggregateException is flattened so every nested inner exception is
                        // logged on its own line rather than as one wrapper message.
                        if (ex.GetType() == typeof(AggregateException))
                        {
                            foreach (var item in (ex as AggregateException).Flatten().InnerExceptions)
                            {
                                logger.Error(item, item.Message);
                            }
                        }
                        else
                        {
                            logger.Error(ex, ex.Message);
                        }
                    }
                    // Rethrowing keeps the original stack and rolls the transaction back, and the
                    // caller still sees the failure.
                    throw;
                }
            }, default(CancellationToken));
        }
        /// <summary>
        /// Runs a full or incremental sync. With no codigoPersona and a stored LastVersion, only
        /// changes since that version are requested and applied over the existing tables. With no
        /// stored version, or with a codigoPersona, the affected rows are cleared and loaded from
        /// scratch. Progress runs 0 to 40 for persons, 40 to 50 for the extra data, 50 to 80 for
        /// writes and 80 to 100 for photos. onlyServices and onlyMora only affect whether the photo
        /// step runs.
        /// </summary>
        public static async Task Sync(string codigoPersona = null, int? idInvitado = null, IProgress<ProgresoSincronizacion> progreso = null, CancellationToken ct = default(CancellationToken), bool onlyServices = false, bool onlyMora = false)
        {
            IsSyncing = true;
            try
            {
                long? newVersion;
                long? newVersionMora;
                long? newVersionServiciosInstitucionales;
                // Settings holds a single row; on a first run none exists yet, and a new unsaved
                // instance (Id 0) is later inserted by ActualizarConfiguraciones.
                var settings = await App.db.Table<Settings>().FirstOrDefaultAsync();
                settings = settings ?? new Settings();
                // Captured before this run overwrites it, so photo downloads compare remote
                // modification times against the previous full update.
                var lastFullUpdate = settings.LastFullUpdate;
                // A single-person sync always requests unversioned data, because versions track
                // the whole table. An empty string is not null, so it still uses the stored
                // version.
                var latestVersion = codigoPersona == null ? settings.LastVersion : null;
                newVersion = null;
                newVersionMora = null;
                newVersionServiciosInstitucionales = null;
                // Wraps the optional IProgress so the helpers can report without null checks.
                // Every report becomes one ProgresoSincronizacion with the given percentage and
                // text.
                Action<double, string> ReportProgress = delegate (double percentage, String text)
                {
                    if (progreso != null)
                        progreso.Report(new ProgresoSincronizacion()
                        {
                            Mensaje = text,
                            Porcentaje = percentage
                        });
                };
                PagedData<DRAROLIO.Control.Models.Personalizaciones.CarnesInvitadosMiverio> carnes = null;
                PagedData<DRAROLIO.Control.Models.Personalizaciones.InvitadosMiverio> invitados = null;
                PagedData<Persona> personas = null;
                PagedData<InfoMora> mora = null;
                PagedData<DRAROLIO.Control.Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio> serviciosInstitucionales = null;

                ReportProgress(0, "Obteniendo información de personas");
                personas = await ConsultarPersonas(codigoPersona, latestVersion, ct, ReportProgress);
                // DataVersion is the highest version seen across the fetched pages, or null when
                // none was given; it is stored only after a complete sync.
                newVersion = personas.DataVersion;
                ct.ThrowIfCancellationRequested();

                if (App.TipoDRAROLIO == DRAROLIO.Control.Utils.Configuration.TipoQ10Control.Acceso)
                {
                    ReportProgress(40, "Obteniendo información de mora");
                    // Without a person version the tables are emptied below, so mora is fetched whole.
                    var latestVersionMora = latestVersion != null ? settings.LastVersionMora : null;
                    mora = await ConsultarInformacionMora(codigoPersona, latestVersionMora, ct, ReportProgress);
                    newVersionMora = mora.DataVersion;
                    ct.ThrowIfCancellationRequested();
                }
                else if (App.TipoDRAROLIO == DRAROLIO.Control.Utils.Configuration.TipoQ10Control.Servicios)
                {
                    ReportProgress(40, "Obteniendo información de servicios institucionales");
                    // As for mora: the emptied services are fetched whole.
                    var latestVersionServicios = latestVersion != null ? settings.LastVersionServiciosInstitucionales : null;
                    serviciosInstitucionales = await ConsultarInformacionServiciosInstitucionalesPersonas(codigoPersona, latestVersionServicios, ct);
                    newVersionServiciosInstitucionales = serviciosInstitucionales.DataVersion;
                    ct.ThrowIfCancellationRequested();

                    ReportProgress(45, "Obteniendo información de invitados");
                    // Guests and cards are requested with the same version as services, since
                    // their own versions are not tracked in Settings. The card query is never
                    // filtered by code; the guest query is filtered by idInvitado when one is
                    // given.
                    carnes = await ConsultarCarnesInvitados(null, latestVersionServicios, ct);
                    ct.ThrowIfCancellationRequested();
                    invitados = await ConsultarInvitados(idInvitado, latestVersionServicios, ct);
                    ct.ThrowIfCancellationRequested();
                }

                ReportProgress(50, "Guardando información");
                // All writes, including the new versions, happen in one transaction, so a failure
                // or cancellation at any checkpoint leaves both the old data and the old versions
                // in place.
                await App.db.RunInTransactionAsync((SQLiteConnection tran) =>
                {
                    try
                    {
                        // With no version the fetched data is a full snapshot, so old rows are
                        // removed first; for an incremental run the rows are instead patched
                        // through their I/U/D markers.
                        if (latestVersion == null)
                            LimpiarTablas(tran, codigoPersona);

                        if (personas != null)
                        {
                            GuardarInfoPersonas(tran, personas, ct, ReportProgress);
                            ct.ThrowIfCancellationRequested();
                        }

                        if (mora != null)
                        {
                            GuardarInfoMora(tran, mora, ReportProgress);
                            ct.ThrowIfCancellationRequested();
                        }
                        
                        if (serviciosInstitucionales != null)
                        {
                            GuardarInfoServiciosAdicionales(tran, serviciosInstitucionales, ReportProgress);
                            ct.ThrowIfCancellationRequested();
                        }

                        if (carnes != null)
                        {
                            GuardarInfoCarnesInvitados(tran, carnes, ReportProgress);
                            ct.ThrowIfCancellationRequested();
                        }

                        if (invitados != null)
                        {
                            GuardarInfoInvitados(tran, invitados, ReportProgress);
                            ct.ThrowIfCancellationRequested();
                        }

                        // Versions advance only when no person code was given (null or empty), so
                        // a single-person refresh never moves the stored incremental position.
                        ActualizarConfiguraciones(tran, settings, newVersion, newVersionMora, newVersionServiciosInstitucionales, String.IsNullOrEmpty(codigoPersona));
                    }
                    catch (Exception ex)
                    {
                        if (ex.GetType() != typeof(OperationCanceledException))
                        {
                            if (ex.GetType() == typeof(AggregateException))
                            {
                                foreach (var item in (ex as AggregateException).Flatten().InnerExceptions)
                                {
                                    logger.Error(item, item.Message);
                                }
                            }
                            else
                            {
                                logger.Error(ex, ex.Message);
                            }
                        }
                        throw;
                    }
                }, default(CancellationToken));

                if (!onlyServices && !onlyMora)
                {
                    // Only persons with a photo URL are considered; rows marked for deletion are
                    // included too if they carry a URL.
                    var personaConFoto = personas.Where(p => !string.IsNullOrEmpty(p.UrlFoto)).ToList();
                    // Over 100 photos, the downloads run on a separate thread with a persisted
                    // progress row, so Sync returns without waiting. Otherwise they are downloaded
                    // inline with progress reporting.
                    if (personaConFoto.Count > 100)
                    {
                        // The row stores codes and URLs as JSON together with the session token
                        // and total, so the progress of the download can be read back from the
                        // database while it runs.
                        var newSync = new PhotosProgressSync
                        {
                            CantidadActual = 0,
                            Completado = false,
                            LastFullUpdate = lastFullUpdate,
                            Personas = JsonConvert.SerializeObject(personaConFoto.Select(m => new { a = m.per_codigoP, b = m.UrlFoto })),
                            Token = App.TokenSession,
                            TotalFotos = personaConFoto.Count,
                        };
                        // The row must exist before the thread starts, because ActualizarFotos
                        // looks it up by id to record progress.
                        await App.db.InsertAsync(newSync);
                        // A dedicated thread rather than an awaited task: ActualizarFotos blocks
                        // on Parallel.ForEach and synchronous database calls, and nothing here
                        // waits for it or observes its exceptions.
                        System.Threading.Thread newThread = new System.Threading.Thread(delegate ()
                        {
                            // Skip 0 starts at the first photo. The thread shares ct, so
                            // cancelling the token after Sync returns still reaches the download
                            // calls.
                            ActualizarFotos(personaConFoto, lastFullUpdate, ct, newSync.id, 0);
                        });
                        newThread.Start();
                    }
                    else
                    {
                        await ActualizarFotosAsync(personaConFoto, lastFullUpdate, ct, ReportProgress);
                    }
                }

                ReportProgress(100, "Completado");
            }
            finally
            {
                IsSyncing = false;
            }
        }

        /// <summary>
        /// Sends the pending access logs for the current device type; for any type other than
        /// Acceso or Servicios nothing happens.
        /// </summary>
        public static async Task SyncLogs(CancellationToken ct = default(CancellationToken))
        {
            if (App.TipoDRAROLIO == DRAROLIO.Control.Utils.Configuration.TipoQ10Control.Acceso)
            {
                await SyncAccessLogs(ct);
            }
            else if (App.TipoDRAROLIO == DRAROLIO.Control.Utils.Configuration.TipoQ10Control.Servicios)
            {
                await SyncServicesLogs(ct);
            }
        }

        /// <summary>
        /// Uploads pending TempAsistencia rows in batches of 500, stores the records the server
        /// returns, and then deletes the rows that were sent. Errors are logged and swallowed by
        /// the outer catch, so callers never see a failure; the pending rows then stay and are
        /// retried on the next call.
        /// </summary>
        public static async Task SyncAccessLogs(CancellationToken ct = default(CancellationToken))
        {
            IsSyncingLogs = true;

            try
            {
                try
                {
                    // Snapshot of the pending rows at this moment; rows recorded later are not
                    // part of this upload.
                    var accesos = await App.db.Table<TempAsistencia>().ToListAsync();
                    var settings = await App.db.Table<Settings>().FirstOrDefaultAsync();
                    settings = settings ?? new Settings();
                    // Asks the server for records since two minutes before the last successful log
                    // sync, so records close to the previous cutoff are requested again rather
                    // than missed. Null on the first run.
                    var lastTimeLogsSync = settings?.LastLogsSync?.AddMinutes(-2);
                    // With no pending rows, fecha stays at the current time; the delete below then
                    // does not run anyway.
                    var fecha = DateTime.Now;
                    if (accesos != null && accesos.Count > 0)
                    {
                        // The newest timestamp in the snapshot marks the upper bound of what the
                        // delete below may remove.
                        fecha = accesos.Max(a => a.acc_fecha_hora);
                    }
                    int toSkip = 0;
                    int batchSize = 500;
                    List<UltimasAsistencias> registros = null;
                    // Example with 1,200 pending rows: batches of 500, 500 and 200 go out, toSkip
                    // goes 0, 500, 1,000, 1,200, and the loop stops on the empty fourth slice.
                    var currAccesos = accesos.Skip(toSkip).Take(batchSize).ToList();
                    // A do-while, so even with no pending rows one call is made with an empty
                    // list, which still fetches the server's recent records.
                    do 
                    {
                        // Each call overwrites registros, so the records kept are the ones the
                        // final batch's call returned.
                        registros = await App.Servicio.EnviarAccesos(currAccesos, lastTimeLogsSync, ct);
                        toSkip = toSkip + currAccesos.Count;
                        currAccesos = accesos.Skip(toSkip).Take(batchSize).ToList();
                    } while (currAccesos.Count > 0);
                    

                    await App.db.RunInTransactionAsync((SQLiteConnection tran) =>
                    {
                        try
                        {
                            // A null reply leaves the sync time unchanged, so the next run asks
                            // again from the same point.
                            if (registros != null)
                            {
                                // Uses the server's clock, not the local one, so the two-minute
                                // overlap is measured in server time.
                                settings.LastLogsSync = App.RestHandler.LastServerTime;
                                if (settings.Id > 0)
                                    tran.Update(settings);
                                else
                                    tran.Insert(settings);
                                // InsertOrReplaceAll lets the overlapping window re-deliver
                                // records without duplicating them, provided the records share a
                                // primary key.
                                tran.InsertOrReplaceAll(registros);
                            }
                            if(accesos != null && accesos.Count > 0)
                            {
                                // Deletes by timestamp up to the newest sent row rather than by
                                // id; any row added after the snapshot with a later timestamp
                                // survives for the next run.
                                tran.Execute("delete from TempAsistencia where acc_fecha_hora <= ?", fecha);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.GetType() != typeof(OperationCanceledException))
                            {
                                if (ex.GetType() == typeof(AggregateException))
                                {
                                    foreach (var item in (ex as AggregateException).Flatten().InnerExceptions)
                                    {
                                        logger.Error(item, item.Message);
                                    }
                                }
                                else
                                {
                                    logger.Error(ex, ex.Message);
                                }
                            }
                            throw;
                        }
                    }, default(CancellationToken));
                }
                catch (Exception ex)
                {
                    logger.Error(ex, ex.Message);
                }
            }
            finally
            {
                IsSyncingLogs = false;
            }
        }

        /// <summary>
        /// Same flow as SyncAccessLogs for service-access logs: pending TempIngresoServicio rows
        /// are sent in batches of 500 through EnviarAccesosServicios. It uses its own sync
        /// timestamp, LastServicesLogsSync, so the two log kinds advance independently.
        /// </summary>
        public static async Task SyncServicesLogs(CancellationToken ct = default(CancellationToken))
        {
            IsSyncingLogs = true;

            try
            {
                try
                {
                    var accesos = await App.db.Table<TempIngresoServicio>().ToListAsync();
                    var settings = await App.db.Table<Settings>().FirstOrDefaultAsync();
                    settings = settings ?? new Settings();
                    // Same two-minute overlap as the access logs, measured from the last
                    // service-log sync.
                    var lastTimeLogsSync = settings?.LastServicesLogsSync?.AddMinutes(-2);
                    var fecha = DateTime.Now;
                    if (accesos != null && accesos.Count > 0)
                    {
                        fecha = accesos.Max(a => a.accser_fecha_hora);
                    }
                    int toSkip = 0;
                    int batchSize = 500;
                    List<UltimosAccesosServicios> registros = null;
                    var currAccesos = accesos.Skip(toSkip).Take(batchSize).ToList();
                    do
                    {
                        // As with access logs, only the reply to the last batch is kept in
                        // registros.
                        registros = await App.Servicio.EnviarAccesosServicios(currAccesos, lastTimeLogsSync, ct);
                        toSkip = toSkip + currAccesos.Count;
                        currAccesos = accesos.Skip(toSkip).Take(batchSize).ToList();
                    } while (currAccesos.Count > 0);


                    await App.db.RunInTransactionAsync((SQLiteConnection tran) =>
                    {
                        try
                        {
                            if (registros != null)
                            {
                                settings.LastServicesLogsSync = App.RestHandler.LastServerTime;
                                if (settings.Id > 0)
                                    tran.Update(settings);
                                else
                                    tran.Insert(settings);
                                tran.InsertOrReplaceAll(registros);
                            }
                            if (accesos != null && accesos.Count > 0)
                            {
                                // Removes sent service rows up to the snapshot's newest timestamp,
                                // so rows added during the upload stay pending.
                                tran.Execute("delete from TempIngresoServicio where accser_fecha_hora <= ?", fecha);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.GetType() != typeof(OperationCanceledException))
                            {
                                if (ex.GetType() == typeof(AggregateException))
                                {
                                    foreach (var item in (ex as AggregateException).Flatten().InnerExceptions)
                                    {
                                        logger.Error(item, item.Message);
                                    }
                                }
                                else
                                {
                                    logger.Error(ex, ex.Message);
                                }
                            }
                            throw;
                        }
                    }, default(CancellationToken));
                }
                catch (Exception ex)
                {
                    logger.Error(ex, ex.Message);
                }
            }
            finally
            {
                IsSyncingLogs = false;
            }
        }

        /// <summary>
        /// Records clock drift, sets the system clock from the server's time, and, after a complete
        /// sync, stores the new versions and the full-update time. Writes go through the caller's
        /// transaction, so they roll back together with the data.
        /// </summary>
        private static void ActualizarConfiguraciones(SQLiteConnection transaction, Settings settings, long? newVersion, long? newVersionMora, long? newVersionServicios, bool actualizacionCompleta)
        {
            double diff = 0;
            if (App.RestHandler.LastServerTime != null)
            {
                // Positive when the local clock is ahead. Example: local 10:00:30, server 10:00:00
                // gives 30 seconds. Measured before the clock is changed on the next line.
                diff = (DateTime.Now - App.RestHandler.LastServerTime.Value).TotalSeconds;
                try
                {
                    // Setting the clock may fail, for instance without the needed privilege; that
                    // is only a warning and the sync continues.
                    SystemTimeHelper.SetTime(App.RestHandler.LastServerTime.Value.ToUniversalTime());
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ocurrió un error al intentar actualizar la fecha y hora del sistema");
                }
            }

            // Written on every call; stays 0 when no server time is known.
            settings.LastTimeDifference = diff;
            if (actualizacionCompleta)
            {
                // Null server time clears LastFullUpdate, and the next photo pass then downloads
                // every photo.
                settings.LastFullUpdate = App.RestHandler.LastServerTime;
                // A null version, meaning no page reported one, keeps the stored value rather than
                // erasing it.
                if (newVersion != null)
                    settings.LastVersion = newVersion;
                if (newVersionMora != null)
                    settings.LastVersionMora = newVersionMora;
                if (newVersionServicios != null)
                    settings.LastVersionServiciosInstitucionales = newVersionServicios;
            }
            // Id 0 means the row was created in memory in Sync and has never been stored.
            if (settings.Id > 0)
                transaction.Update(settings);
            else
                transaction.Insert(settings);
        }

        /// <summary>
        /// With a person code, removes only that person's rows from the three tables; with a null
        /// or empty code, empties the three tables entirely. Guest and card tables are never
        /// cleared here.
        /// </summary>
        private static void LimpiarTablas(SQLiteConnection transaction, String codigoPersona)
        {
            if (!String.IsNullOrEmpty(codigoPersona))
            {
                transaction.Execute("delete from Persona where per_codigoP = ?", codigoPersona);
                transaction.Execute("delete from InfoMora where per_codigoP = ?", codigoPersona);
                transaction.Execute("delete from ServiciosInstitucionalesPersonasMiverio where per_codigoP = ?", codigoPersona);
            }
            else
            {
                transaction.Execute("delete from Persona");
                transaction.Execute("delete from InfoMora");
                transaction.Execute("delete from ServiciosInstitucionalesPersonasMiverio");
            }
        }

        private static async Task<PagedData<DRAROLIO.Control.Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio>> ConsultarInformacionServiciosInstitucionalesPersonas(String codigoPersona, long? version, CancellationToken ct)
        {
            // Passes null for the second argument and returns the service's answer unchanged,
            // without paging or progress.
            return await App.Servicio.ConsultarInformacionServiciosInstitucionalesPersonas(codigoPersona, null, version, ct);
        }

        /// <summary>
        /// Collects the mora pages into one list. It asks for page 1, 2 and so on until the
        /// accumulated count reaches the ItemCount the latest page reports.
        /// </summary>
        private static async Task<PagedData<InfoMora>> ConsultarInformacionMora(String codigoPersona, long? version, CancellationToken ct, Action<double, string> ReportProgress = null)
        {
            var infoMora = new PagedData<InfoMora>();
            var page = 1;

            double currentProgress = 0;
            double progressStep = 0;

            PagedData<InfoMora> result;
            do
            {
                result = await App.Servicio.ConsultarInformacionMoraPersonas(page, codigoPersona, version, ct);
                ct.ThrowIfCancellationRequested();
                infoMora.AddRange(result);
                if(result != null)
                {
                    // The merged version is the highest seen so far. Example: pages with versions
                    // 5 and 7 give 7; if no page has one, the max is 0 and is turned back into
                    // null.
                    infoMora.DataVersion = Math.Max(infoMora.DataVersion ?? 0, result.DataVersion ?? 0);
                    if (infoMora.DataVersion == 0)
                        infoMora.DataVersion = null;
                    progressStep = result.PageCount > 0 ? (50.0 / infoMora.PageCount) : 0;
                    if (ReportProgress != null)
                        ReportProgress(currentProgress, $"Consultando mora {infoMora.Count} de {result.ItemCount}");
                }
                page++;
            }
            while (infoMora.Count < result.ItemCount);

            return infoMora;
        }

        /// <summary>
        /// Thin pass-through to the remote service; a null invitado is forwarded as is.
        /// </summary>
        private static async Task<PagedData<DRAROLIO.Control.Models.Personalizaciones.InvitadosMiverio>> ConsultarInvitados(int? invitado, long? version, CancellationToken ct)
        {
            return await App.Servicio.ConsultarInvitados(invitado, version, ct);
        }

        /// <summary>
        /// Thin pass-through to the remote service; Sync passes null for the card code.
        /// </summary>
        private static async Task<PagedData<DRAROLIO.Control.Models.Personalizaciones.CarnesInvitadosMiverio>> ConsultarCarnesInvitados(String codigoCarne, long? version, CancellationToken ct)
        {
            return await App.Servicio.ConsultarCarnesInvitados(codigoCarne, version, ct);
        }

        /// <summary>
        /// Collects person pages. Unlike mora, it stops on item count per page: another page is
        /// requested only while the last one held 10,000 or more items. ReportProgress is called
        /// without a null check, and Sync always passes one.
        /// </summary>
        private static async Task<PagedData<Persona>> ConsultarPersonas(String codigoPersona, long? version, CancellationToken ct, Action<double, string> ReportProgress = null)
        {
            var personas = new PagedData<Persona>();
            var page = 1;

            double currentProgress = 0;
            double progressStep = 0;

            PagedData<Persona> result;
            do
            {
                result = await App.Servicio.ConsultarInformacionPersonas(page, version, codigoPersona, ct);
                ct.ThrowIfCancellationRequested();
                personas.AddRange(result);
                if (result != null)
                {
                    // Same version merge as for mora: the maximum across pages, with 0 turned back
                    // into null.
                    personas.DataVersion = Math.Max(personas.DataVersion ?? 0, result.DataVersion ?? 0);
                    if (personas.DataVersion == 0)
                        personas.DataVersion = null;
                    progressStep = result.PageCount > 0 ? (40.0 / personas.PageCount) : 0;
                    ReportProgress(currentProgress, $"Consultando persona {personas.Count} de {result.ItemCount}");
                }
                page++;
            }
            while (result.Count >= 10000);

            return personas;
        }

        private static void GuardarInfoMora(SQLiteConnection transaction, List<InfoMora> infoMora, Action<double, string> ReportProgress)
        {
            double currentProgress = 70;
            int currentRecord = 0;

            // Spreads 10 points over the records, moving progress from 70 toward 80. Example: 400
            // records give 0.025 points each.
            var progressStep = (infoMora.Count > 0 ? (10.0 / infoMora.Count) : 0);

            // These Where queries are lazy and are evaluated by each foreach below; an empty or
            // null marker counts as an insert, so full snapshots without markers load as new rows.
            var toInsert = infoMora.Where(p => p.tipo_modificacion == "I" || String.IsNullOrEmpty(p.tipo_modificacion));
            var toUpdate = infoMora.Where(p => p.tipo_modificacion == "U");
            var toDelete = infoMora.Where(p => p.tipo_modificacion == "D");

            ReportProgress(currentProgress, $"Guardando mora {currentRecord} de {infoMora.Count}");

            foreach (var item in toDelete)
            {
                // Delete matches on the item's primary key, so the downloaded item only needs a
                // key to remove the stored row.
                transaction.Delete(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando mora {currentRecord} de {infoMora.Count}");
            }

            foreach (var item in toUpdate)
            {
                // InsertOrReplace covers an update for a row that does not exist locally yet.
                transaction.InsertOrReplace(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando mora {currentRecord} de {infoMora.Count}");
            }

            foreach (var item in toInsert)
            {
                transaction.InsertOrReplace(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando mora {currentRecord} de {infoMora.Count}");
            }
        }

        /// <summary>
        /// Same I/U/D handling and order as the mora method, applied to persons. The ct parameter
        /// is not checked inside; cancellation is checked by the caller after this returns.
        /// </summary>
        private static void GuardarInfoPersonas(SQLiteConnection transaction, List<Persona> personas, CancellationToken ct, Action<double, string> ReportProgress)
        {
            double currentProgress = 50;
            int currentRecord = 0;

            // Covers the 50 to 70 band. Example: 200 persons give 0.1 points per record.
            var progressStep = (personas.Count > 0 ? (20.0 / personas.Count) : 0);

            var toInsert = personas.Where(p => p.tipo_modificacion == "I" || String.IsNullOrEmpty(p.tipo_modificacion));
            var toUpdate = personas.Where(p => p.tipo_modificacion == "U");
            var toDelete = personas.Where(p => p.tipo_modificacion == "D");

            ReportProgress(currentProgress, $"Guardando persona {currentRecord} de {personas.Count}");

            foreach (var item in toDelete)
            {
                transaction.Delete(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando persona {currentRecord} de {personas.Count}");
            }

            foreach (var item in toUpdate)
            {
                transaction.InsertOrReplace(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando persona {currentRecord} de {personas.Count}");
            }

            foreach (var item in toInsert)
            {
                transaction.InsertOrReplace(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando persona {currentRecord} de {personas.Count}");
            }
        }

        /// <summary>
        /// Same marker handling for institutional services, with updates and inserts written in one
        /// pass through InsertOrReplace after all deletes.
        /// </summary>
        private static void GuardarInfoServiciosAdicionales(SQLiteConnection transaction, List<DRAROLIO.Control.Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio> infoServicios, Action<double, string> ReportProgress)
        {
            double currentProgress = 70;
            int currentRecord = 0;

            // Reports in the same 70 to 80 band as mora; only one of the two runs on a given
            // device type.
            var progressStep = (infoServicios.Count > 0 ? (10.0 / infoServicios.Count) : 0);

            var toInsert = infoServicios.Where(p => p.tipo_modificacion == "I" || String.IsNullOrEmpty(p.tipo_modificacion));
            var toUpdate = infoServicios.Where(p => p.tipo_modificacion == "U");
            var toDelete = infoServicios.Where(p => p.tipo_modificacion == "D");

            ReportProgress(currentProgress, $"Guardando servicios {currentRecord} de {infoServicios.Count}");

            foreach (var item in toDelete)
            {
                transaction.Delete(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando servicios {currentRecord} de {infoServicios.Count}");
            }

            foreach (var item in toUpdate.Concat(toInsert))
            {
                transaction.InsertOrReplace(item);
                currentProgress += progressStep;
                currentRecord++;
                ReportProgress(currentProgress, $"Guardando servicios {currentRecord} de {infoServicios.Count}");
            }
        }

        /// <summary>
        /// Applies guest changes with the same marker rules, deletes first. It reports no progress,
        /// so the step and callback passed in are not used.
        /// </summary>
        private static void GuardarInfoInvitados(SQLiteConnection transaction, List<DRAROLIO.Control.Models.Personalizaciones.InvitadosMiverio> infoInvitados, Action<double, string> ReportProgress)
        {
            var progressStep = (infoInvitados.Count > 0 ? (10.0 / infoInvitados.Count) : 0);

            var toInsert = infoInvitados.Where(p => p.tipo_modificacion == "I" || String.IsNullOrEmpty(p.tipo_modificacion));
            var toUpdate = infoInvitados.Where(p => p.tipo_modificacion == "U");
            var toDelete = infoInvitados.Where(p => p.tipo_modificacion == "D");

            foreach (var item in toDelete)
            {
                transaction.Delete(item);
            }

            foreach (var item in toUpdate.Concat(toInsert))
            {
                transaction.InsertOrReplace(item);
            }
        }

        /// <summary>
        /// Same handling as the guest method, for guest cards; deletes first, then updates and
        /// inserts through InsertOrReplace, with no progress reporting.
        /// </summary>
        private static void GuardarInfoCarnesInvitados(SQLiteConnection transaction, List<DRAROLIO.Control.Models.Personalizaciones.CarnesInvitadosMiverio> infoCarnes, Action<double, string> ReportProgress)
        {
            var progressStep = (infoCarnes.Count > 0 ? (10.0 / infoCarnes.Count) : 0);

            var toInsert = infoCarnes.Where(p => p.tipo_modificacion == "I" || String.IsNullOrEmpty(p.tipo_modificacion));
            var toUpdate = infoCarnes.Where(p => p.tipo_modificacion == "U");
            var toDelete = infoCarnes.Where(p => p.tipo_modificacion == "D");

            foreach (var item in toDelete)
            {
                transaction.Delete(item);
            }

            foreach (var item in toUpdate.Concat(toInsert))
            {
                transaction.InsertOrReplace(item);
            }
        }

        /// <summary>
        /// Downloads photos one after another for the small-batch path, moving progress from 80
        /// toward 100 by 20 divided by the count. Example: 50 photos give 0.4 points each. Each
        /// message goes out before its download starts.
        /// </summary>
        private static async Task ActualizarFotosAsync(List<Persona> personas, DateTime? lastFullUpdate, CancellationToken ct, Action<double, string> ReportProgress)
        {
            double currentProgress = 80;

            var progressStep = (personas.Count() > 0 ? (20.0 / personas.Count()) : 0);

            int i = 1;
            foreach (var persona in personas)
            {
                ReportProgress(currentProgress, $"Actualizando foto {i} de {personas.Count()}");
                // ActualizarFoto catches its own errors, so one failed photo does not stop the
                // loop; only cancellation does.
                await ActualizarFoto(persona.UrlFoto, persona.per_codigoP, lastFullUpdate, ct);
                ct.ThrowIfCancellationRequested();
                i++;
                currentProgress += progressStep;
            }
        }

        /// <summary>
        /// Downloads photos in parallel on the background thread and records progress in the
        /// PhotosProgressSync row with id idSync. skip lets a run start after the first skip
        /// persons, with both counters starting from that value.
        /// </summary>
        public static void ActualizarFotos(List<Persona> personas, DateTime? lastFullUpdate, CancellationToken ct, Guid idSync, int skip)
        {
            int i = skip;
            // Ended downloads, counted apart from the claimed positions, so the row reaches the
            // total only once every download has ended.
            int terminadas = skip;
            var totalRegistros = personas.Count();
            // Example: on 8 logical processors up to 16 downloads run at once, since the work is
            // mostly waiting on the network.
            System.Threading.Tasks.Parallel.ForEach(personas.Skip(i), new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount * 2 }, item =>
            {
                // Interlocked keeps the claimed positions unique across workers; this value is
                // used only in debug output.
                var indice = Interlocked.Increment(ref i);
                try
                {
                    Debug.WriteLine("Siguiente Imagen " + indice.ToString());
                    // Passes null as lastFullUpdate, so each photo is downloaded whatever its
                    // modification time.
                    ActualizarFotoNo(item.UrlFoto, item.per_codigoP, null, ct);
                    Debug.WriteLine("Completada Imagen " + indice.ToString());
                }
                catch (Exception)
                {
                }
                // Counted after the download whether it worked or threw, so failed photos still
                // move the count toward the total.
                var terminada = Interlocked.Increment(ref terminadas);
                // The store is rewritten only when the count of ended downloads ends in 00 to 04
                // (for example 100 to 104 or 200 to 204) or has reached the total. Because workers
                // take the lock out of order, the guard below keeps CantidadActual from moving
                // backwards.
                if (terminada % 100 < 5 || terminada == totalRegistros)
                {
                    lock (_lock)
                    {
                        // The lock serializes these read-modify-write steps across the parallel
                        // workers. `.Result` and `.Wait()` block the worker thread until the row is
                        // read and written.
                        var progress = App.db.Table<PhotosProgressSync>().Where(m => m.id == idSync).FirstOrDefaultAsync().Result;
                        if (progress.CantidadActual < terminada)
                        {
                            progress.CantidadActual = terminada;
                            // Completado is set only when the count equals TotalFotos, which
                            // happens only at the final ended download.
                            if (progress.CantidadActual == progress.TotalFotos)
                            {
                                progress.Completado = true;
                            }
                            App.db.UpdateAsync(progress).Wait();
                        }
                    }
                }
                
            });
            Debug.WriteLine("Se completó el proceso");
        }

        /// <summary>
        /// Fetches one photo if it changed since the last full update and writes its bytes to a
        /// file named after the person's code in the rsc folder, replacing any earlier file. Every
        /// error, including cancellation, is logged as a warning and swallowed.
        /// </summary>
        private static async Task ActualizarFoto(string url, string codigoPersona, DateTime? lastFullUpdate, CancellationToken ct)
        {
            try
            {
                if (!string.IsNullOrEmpty(url))
                    url = url.Replace("q10desarrollo", "q10academico");
                var lastModified = await WebHelper.GetLastModified(url, ct);
                // Downloads when there has been no full update yet, or when the remote file was
                // modified at or after it; otherwise the existing local file stays.
                if (lastFullUpdate == null || lastFullUpdate.Value <= lastModified)
                {
                    var photosFolder = PathUtils.EnsureApplicationPath("rsc");
                    // An empty URL yields no image, so no file is written; the method name states
                    // the image comes back encrypted, and the bytes are written as returned.
                    var image = String.IsNullOrEmpty(url) ? null : await ImageHelper.GetEncryptedImageFromURLAsync(url, ct);

                    if (image != null)
                    {
                        string filePath = Path.Combine(photosFolder, codigoPersona);
                        // File.Create truncates an existing file, so a shorter image fully
                        // replaces a longer one.
                        using (FileStream file = File.Create(filePath))
                        {
                            file.Write(image, 0, image.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Ocurrió un error al guardar la foto");
            }
        }

        /// <summary>
        /// Blocking counterpart of ActualizarFoto for the parallel workers: same URL rewrite, date
        /// check, file target and swallowed errors, but through the synchronous helpers.
        /// </summary>
        private static void ActualizarFotoNo(string url, string codigoPersona, DateTime? lastFullUpdate, CancellationToken ct)
        {
            try
            {
                if (!string.IsNullOrEmpty(url))
                    url = url.Replace("q10desarrollo", "q10academico");
                var lastModified = WebHelper.GetLastModifiedNo(url, ct);
                if (lastFullUpdate == null || lastFullUpdate.Value <= lastModified)
                {
                    var photosFolder = PathUtils.EnsureApplicationPath("rsc");
                    var image = String.IsNullOrEmpty(url) ? null : ImageHelper.GetEncryptedImageFromURLAsyncNo(url, ct);

                    if (image != null)
                    {
                        string filePath = Path.Combine(photosFolder, codigoPersona);
                        using (FileStream file = File.Create(filePath))
                        {
                            file.Write(image, 0, image.Length);
                        }
                    }
                    // Logged after the date check passes, whether or not image bytes were written.
                    System.Diagnostics.Debug.WriteLine("Guardada Imagen");
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Ocurrió un error al guardar la foto");
            }
        }
    }
}
