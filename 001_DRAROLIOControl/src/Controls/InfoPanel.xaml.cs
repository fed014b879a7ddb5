/*
 * A WPF panel that shows a person's name, ID and photo, and checks or records their access in one
 * of two modes. Callers set Nombres, Identificacion, Genero, CodigoPersona or idInvitado and
 * Imagen, then call QueryModeInfo to fill the status labels. Genero must be set before Imagen,
 * because the Imagen setter builds the image immediately and reads Genero to pick the placeholder.
 * QueryModeInfo reads the local App.db tables, calls App.Servicio, and stores the registration
 * time in CurrentTime. The panel starts collapsed and is toggled with Show and Hide.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using System.Drawing.Imaging;
using DRAROLIO.Control.Utils.Configuration;

namespace DRAROLIO.Control.Controls
{
    public partial class InfoPanel : UserControl
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public InfoPanel()
        {
            InitializeComponent();
            // Starts hidden until Show is called.
            Visibility = System.Windows.Visibility.Collapsed;
        }

        public string Nombres
        {
            get { return txtNombres.Text; }
            set { txtNombres.Text = value; }
        }

        public string Identificacion
        {
            get { return txtIdentificacion.Text; }
            set { txtIdentificacion.Text = value; }
        }

        /// <summary>
        /// Backing field for Imagen: the System.Drawing image is kept here, while the WPF Image
        /// control gets a JPEG-encoded BitmapImage built from it.
        /// </summary>
        System.Drawing.Image photo;
        public System.Drawing.Image Imagen
        {
            get { return photo; }
            set { photo = value;
                imgPhoto.Source = GetImageSource(photo);
            }
        }

        public string CodigoPersona { get; set; }
        public int? idInvitado { get; set; }
        public string Genero { get; set; }
        public DateTime CurrentTime { get; set; }
        public bool ServicioActivo { get; set; }

        /// <summary>
        /// Turns a GDI+ image into a WPF BitmapImage by saving it as JPEG into a memory stream.
        /// With no image, it loads a placeholder PNG from this assembly's resources instead.
        /// </summary>
        private ImageSource GetImageSource(System.Drawing.Image image){
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            if (image != null)
            {
                var ms = new MemoryStream();
                image.Save(ms, ImageFormat.Jpeg);
                // Rewinds the stream after Save so the decoder reads from the start; otherwise
                // EndInit would find the stream already at its end.
                ms.Seek(0, SeekOrigin.Begin);
                bi.StreamSource = ms;
            }
            else {
                // OnLoad reads the resource fully during EndInit, and IgnoreImageCache stops an
                // earlier cached bitmap for the same URI from being reused.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // A null or empty Genero falls back to "m", giving no-photo-m.png; any other
                // Genero text goes directly into the file name.
                var archivoGenero = string.IsNullOrEmpty(Genero) ? "m" : Genero;
                bi.UriSource = new Uri(string.Format("pack://application:,,,/{0};component/Resources/Images/no-photo-{1}.png", Assembly.GetExecutingAssembly().FullName, archivoGenero), UriKind.Absolute);
            }
            bi.EndInit();
            return bi;
        }

        /// <summary>
        /// Servicios mode checks today's access and registers one if there is none. Acceso mode
        /// registers only when marcarAsistencia is true. Any exception ends the method and is
        /// logged, and labels already set stay as they are.
        /// </summary>
        public async Task QueryModeInfo(bool marcarAsistencia)
        {
            try
            {
                if (App.TipoDRAROLIO == TipoQ10Control.Servicios)
                {
                    var culture = CultureInfo.CreateSpecificCulture("es-CO");

                    // Loads the person's active (estado) service assignments, matching on
                    // CodigoPersona or, for a guest, on idInvitado; a null key turns off that half
                    // of the filter.
                    var servicios = await App.db.Table<Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio>().Where(m => ((CodigoPersona != null && m.per_codigoP == CodigoPersona) || (idInvitado != null && m.inv_consecutivoP == idInvitado)) && m.estado).ToListAsync();

                    Models.UltimosAccesosServicios ultimaAsistencia = null;
                    // Searches each service's access history for a record dated today with
                    // accser_estado set. The first service that has one ends the loop, and
                    // LastOrDefault takes the last such record in the order the query returned
                    // them.
                    foreach (var serv in servicios)
                    {
                        var items = await App.db.Table<Models.UltimosAccesosServicios>().Where(a => ((CodigoPersona != null && a.accser_per_codigo == CodigoPersona) || (idInvitado != null && a.accser_inv_consecutivo == idInvitado))
                        && a.accser_serins_consecutivo == serv.serins_consecutivoP).ToListAsync();
                        ultimaAsistencia = items.LastOrDefault(m => m.accser_fecha_hora.Date == DateTime.Today && m.accser_estado);
                        if(ultimaAsistencia != null)
                            break;
                    }

                    // An access already recorded today means nothing new is registered; the label
                    // shows that entry's time in red.
                    if (ultimaAsistencia != null)
                    {
                        lblLastTime.Text = "Última Lectura: " + ((ultimaAsistencia != null) ? ultimaAsistencia.accser_fecha_hora.ToString("dd/MM/yyyy hh:mm tt", culture) : "- No registra -") ;
                        lblTipo.Text = $"La persona ya ingresó hoy";
                        lblTipo.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 192, 0, 0));
                    }
                    else
                    {
                        // With no access today, ServicioActivo decides between a real registration
                        // with a welcome and a rejection.
                        if (ServicioActivo)
                        {
                            // Registers against the person's own services and shows the previous
                            // access the service reports, or "- No registra -" when it reports
                            // none.
                            var registro = await App.Servicio.RegistrarAccesoServicios(CodigoPersona, idInvitado, servicios);
                            CurrentTime = registro.FechaRegistro;
                            lblLastTime.Text = "Última Lectura: " + (registro.FechaUltimoAcceso.HasValue ? registro.FechaUltimoAcceso.Value.ToString("dd/MM/yyyy hh:mm tt", culture) : "- No registra -");

                            lblTipo.Text = $"Bienvenido";
                            lblTipo.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 192, 0));
                        }
                        else
                        {
                            // Builds assignment objects from the services marked seleccionado,
                            // filling only serins_consecutivoP, and passes them to the
                            // registration call with false as the fourth argument.
                            var serviciosQ10Control = (await App.db.Table<Models.Personalizaciones.ServiciosInstitucionalesMiverio>().Where(m => m.seleccionado).ToListAsync()).Select(m => new Models.Personalizaciones.ServiciosInstitucionalesPersonasMiverio {serins_consecutivoP = m.serins_consecutivoP }).ToList();

                            await App.Servicio.RegistrarAccesoServicios(CodigoPersona, idInvitado, serviciosQ10Control, false);
                            // Here CurrentTime is the local clock, not a time returned by the
                            // service.
                            CurrentTime = DateTime.Now;
                            // ultimaAsistencia is always null in this branch, so the label shows
                            // "- No registra -".
                            lblLastTime.Text = "Última Lectura: " + ((ultimaAsistencia != null) ? ultimaAsistencia.accser_fecha_hora.ToString("dd/MM/yyyy hh:mm tt", culture) : "- No registra -");

                            lblTipo.Text = $"No Tiene el Servicio Activo";
                            lblTipo.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 192, 0, 0));
                        }
                    }
                }
                else if (App.TipoDRAROLIO == TipoQ10Control.Acceso)
                {
                    // In Acceso mode nothing happens when marcarAsistencia is false, and the
                    // labels keep their earlier text.
                    if (marcarAsistencia)
                    {
                        var culture = CultureInfo.CreateSpecificCulture("es-CO");

                        var registro = await App.Servicio.RegistrarAcceso(Identificacion, CodigoPersona);
                        CurrentTime = registro.FechaRegistro;
                        lblLastTime.Text = "Última Lectura: " + (registro.FechaUltimoAcceso.HasValue ? registro.FechaUltimoAcceso.Value.ToString("dd/MM/yyyy hh:mm tt", culture) : "- No registra -");
                        // The service decides whether this is an entry or an exit: Salida is shown
                        // in blue, and anything else is shown as Entrada in green.
                        lblTipo.Text = registro.Tipo == Models.TipoRegistro.Salida ? "Salida" : "Entrada";
                        if (registro.Tipo == Models.TipoRegistro.Salida)
                        {
                            lblTipo.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 192));
                        }
                        else {
                            lblTipo.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 192, 0));
                        }
                    }
                }
            }
            catch (Exception ex) {
                logger.Error(ex, ex.Message);
            }
        }
        /// <summary>
        /// Clears only the status line; lblLastTime keeps its previous text.
        /// </summary>
        public void ClearText() {
            lblTipo.Text = "";
        }

        public new void Show()
        {
            Visibility = System.Windows.Visibility.Visible;
        }

        public new void Hide()
        {
            Visibility = System.Windows.Visibility.Collapsed;
        }
    }

}
