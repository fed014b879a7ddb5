using DRAROLIO.Control.Models;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Utils.Configuration;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DRAROLIO.Control
{
    /// <summary>
    /// The entry point's screen: a scanned card or a typed identification shows the person with
    /// the entry/exit or service access, the person's debts and a teacher's current timetable.
    /// </summary>
    public partial class MainWindow : Window
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        bool cerrandoSesion;

        public MainWindow()
        {
            InitializeComponent();
            // Opened over the login window, whose title it keeps.
            Title = App.CurrentWindow.Title;
            imgLogo.Source = App.Institucion.Logo;
            syncView.SetParent(panelMain);
            modalDialog.SetParent(panelMain);
            messageBox.SetParent(panelMain);
        }

        /// <summary>
        /// Resumes a photo download that an earlier run of the program left unfinished. The row
        /// takes this run's token, so it is not resumed twice while this run lasts.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtCodigo.Focus();
            var pendiente = await App.db.Table<PhotosProgressSync>().Where(m => !m.Completado && m.Token != App.TokenSession).FirstOrDefaultAsync();
            if (pendiente == null)
                return;
            pendiente.Token = App.TokenSession;
            await App.db.UpdateAsync(pendiente);
            var personas = JArray.Parse(pendiente.Personas).Select(p => new Persona { per_codigoP = (string)p["a"], UrlFoto = (string)p["b"] }).ToList();
            new Thread(() => ServicioSincronizacion.ActualizarFotos(personas, pendiente.LastFullUpdate, CancellationToken.None, pendiente.id, pendiente.CantidadActual)).Start();
        }

        /// <summary>
        /// A scanner types the card's code followed by Enter.
        /// </summary>
        private async void txtCodigo_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(txtCodigo.Text))
                return;
            var codigo = txtCodigo.Text.Trim();
            txtCodigo.Clear();
            try
            {
                var persona = await BuscarPersona(codigo);
                if (persona == null)
                {
                    // Unknown here: the server gives the person's code and that person alone is
                    // synced before the second look.
                    var codigoPersona = await App.Servicio.ConsultarCodigoPersona(codigo);
                    if (codigoPersona != null)
                    {
                        await ServicioSincronizacion.SyncSingle(codigoPersona);
                        persona = await BuscarPersona(codigo);
                    }
                }
                if (persona != null)
                    await MostrarPersona(persona);
                else
                {
                    infoPanel.Hide();
                    gridMora.ItemsSource = gridHorarios.ItemsSource = null;
                    messageBox.ShowHandlerDialog("No se encontró ninguna persona con el código " + codigo, "Persona no encontrada");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                messageBox.ShowHandlerDialog("Ocurrió un error desconocido", "Error");
            }
            txtCodigo.Focus();
        }

        /// <summary>
        /// The text is read as a card's barcode first, then as an identification number.
        /// </summary>
        private async Task<Persona> BuscarPersona(string codigo)
        {
            Persona persona = null;
            try
            {
                persona = await App.Servicio.ObtenerInformacionPersonaCodigoBarras(codigo);
            }
            catch (Exception)
            {
                // A typed identification is no barcode and may not decrypt.
            }
            return persona ?? await App.Servicio.ObtenerInformacionPersona(codigo);
        }

        private async Task MostrarPersona(Persona persona)
        {
            infoPanel.ClearText();
            // Genero first: the placeholder photo is chosen when Imagen is set.
            infoPanel.Genero = persona.per_genero;
            infoPanel.Nombres = persona.per_nombre_completo;
            infoPanel.Identificacion = persona.per_numero_identificacion;
            infoPanel.CodigoPersona = persona.per_codigoP;
            infoPanel.idInvitado = persona.inv_consecutivoP;
            // Active in a service: a row synced for the services selected on this station.
            infoPanel.ServicioActivo = await App.db.Table<Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio>().Where(m => ((persona.per_codigoP != null && m.per_codigoP == persona.per_codigoP) || (persona.inv_consecutivoP != null && m.inv_consecutivoP == persona.inv_consecutivoP)) && m.estado).FirstOrDefaultAsync() != null;
            infoPanel.Imagen = persona.Photo;
            infoPanel.Show();
            await infoPanel.QueryModeInfo(true);

            // Guests have no person code and so no debts.
            var moras = persona.per_codigoP == null ? null : await App.Servicio.ObtenerInformacionMora(persona.per_codigoP);
            gridMora.ItemsSource = moras;
            if (moras?.Count > 0)
                new SoundPlayer(Application.GetResourceStream(new Uri(Constants.SONIDO_ALERTA, UriKind.Relative)).Stream).Play();

            gridHorarios.ItemsSource = null;
            if (persona.per_perfil?.IndexOf("docente", StringComparison.OrdinalIgnoreCase) >= 0)
                gridHorarios.ItemsSource = await App.Servicio.ObtenerHorariosActualesDocente(ConfigurationManager.AppSettings["InstID"], persona.per_codigoP);
        }

        private async void btnSincronizar_Click(object sender, RoutedEventArgs e)
        {
            await DoSync(false, false);
        }

        /// <summary>
        /// A new mode or service selection brings in its own data at once.
        /// </summary>
        private void btnConfiguracion_Click(object sender, RoutedEventArgs e)
        {
            configView.setCallback(async (bool update) =>
            {
                if (update)
                    await DoSync(App.TipoDRAROLIO == TipoQ10Control.Acceso, App.TipoDRAROLIO == TipoQ10Control.Servicios);
            });
            configView.Show();
        }

        private bool OnBeforeSyncCancel()
        {
            return modalDialog.ShowHandlerDialog("¿Está seguro que desea cancelar la sincronización?", "Sincronización");
        }

        private async Task DoSync(bool onlyMora, bool onlyServices)
        {
            try
            {
                panelMain.Visibility = Visibility.Hidden;
                await syncView.DoSynchronization(null, null, OnBeforeSyncCancel, onlyMora, onlyServices);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                messageBox.ShowHandlerDialog("Ha ocurrido un error al hacer la sincronización", "Error");
            }
            finally
            {
                syncView.Hide();
                panelMain.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Back to the login window, which closes the session.
        /// </summary>
        private async void btnCerrarSesion_Click(object sender, RoutedEventArgs e)
        {
            cerrandoSesion = true;
            App.PopForm();
            await ((LoginWindow)App.CurrentWindow).LogOff();
        }

        /// <summary>
        /// As in the other windows, closing ends the process; only logging off closes it alone.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (cerrandoSesion)
                return;
            e.Cancel = true;
            App.Close(0);
        }
    }
}
