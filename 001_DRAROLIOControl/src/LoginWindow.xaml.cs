/*
 * Signs the user in and decides what opens next. A click on Ingresar validates the fields and logs
 * in through ServicioSeguridad. It then saves or deletes the remembered credentials, stores the
 * DRAROLIO mode in Settings, replaces the local permission rows and checks the entry permission.
 * Depending on personalization 159 and the stored mode, it either calls CheckSync directly or
 * first shows the configuration view, whose callback calls CheckSync. CheckSync uses
 * Settings.LastFullUpdate to decide: run a first full sync, offer a sync once a day or more has
 * passed, or open MainWindow directly.
 */
using NLog;
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Utils.Configuration;
using DRAROLIO.Control.Utils.Security;
using DRAROLIO.Control.Utils.UI;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace DRAROLIO.Control
{
    public partial class LoginWindow : Window
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        ServicioSeguridad servicio;
        public LoginWindow()
        {
            InitializeComponent();
            SetTitle();
            syncView.SetParent(panelLogin);
            firstSyncView.SetParent(panelLogin);            
            ModalDialog.SetParent(panelLogin);
            messageBox.SetParent(panelLogin);            
            firstSyncView.OK += firstSyncView_OK;
            // App.Institucion must already be loaded; aplent_tema_color is read as a hex color
            // without the '#', so for example "1A2B3C" becomes #1A2B3C.
            string themeColor = App.Institucion.aplent_tema_color;
            btnIngresar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + themeColor));
            this.servicio = new ServicioSeguridad();
        }

        private async void Window_Initialized(object sender, EventArgs e)
        {
            // The downloaded logo is both shown and kept on App.Institucion.Logo.
            imgLogo.Source = App.Institucion.Logo = await ImageHelper.GetBitmapImageFromUrl(App.Institucion.UrlLogo);

            var creds = await CryptographyHelper.DecryptCredentials();
            // Only a two-part result is taken as username and password; Recordar is then checked,
            // so the next login saves them again.
            if (creds != null && creds.Length == 2)
            {
                txtUsername.Text = creds[0];
                txtPassword.Password = creds[1];
                chkRecordar.IsChecked = true;
            }
        }

        private void SetTitle()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemblyInfo = assembly.GetName();
            AssemblyTitleAttribute attribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
            this.Title = attribute.Title + " v" + assemblyInfo.Version.ToString();
        }

        private async void btnIngresar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty username is reported before an empty password, and the login request is
                // sent only when both are filled.
                if (string.IsNullOrEmpty(txtUsername.Text))
                    messageBox.ShowHandlerDialog("Debe especificar el nombre de usuario", "Error");
                else if (string.IsNullOrEmpty(txtPassword.Password))
                    messageBox.ShowHandlerDialog("Debe especificar la contraseña", "Error");
                else
                {
                    // The button is disabled while the request runs so it cannot be clicked again;
                    // the finally block in Authenticate re-enables it in every outcome.
                    btnIngresar.Content = "Cargando";
                    btnIngresar.IsEnabled = false;
                    string userName = txtUsername.Text;
                    string password = txtPassword.Password;
                    bool? result = await Authenticate(userName, password);
                    // Null means Authenticate has already shown an error dialog, so nothing more
                    // is shown; false means the server returned an empty token.
                    if (result != null)
                    {
                        if (!result.Value)
                            messageBox.ShowHandlerDialog("El usuario o contraseña no son válidos", "Error");
                        else
                        {
                            bool checkSync = false;
                            // Guardar las credenciales si está seleccionado el checkbox "Recordar"
                            if (chkRecordar.IsChecked.HasValue && chkRecordar.IsChecked.Value)
                            {
                                CryptographyHelper.EncryptAndSaveCredentials(userName, password);
                            }
                            else
                            {
                                // Limpiar la encriptación almacenadas previamente, en caso de que ya hubieran credenciales
                                CryptographyHelper.DeleteSavedCredentials();
                            }
                            // Eliminar valores del campo de texto y la contraseña
                            userName = string.Empty;
                            password = string.Empty;

                            //Load TipoQ10Control
                            Settings settings = await App.db.Table<Settings>().FirstOrDefaultAsync() ?? new Settings();
                            // Without a Settings row, a new Settings stands in, and its stored
                            // mode is cast into App.TipoDRAROLIO.
                            App.TipoDRAROLIO = (TipoQ10Control?)settings.TipoQ10Control;
                            // The configuration view is needed when personalization 159 exists and
                            // either no mode is stored or Servicios mode has no selected service.
                            // Then checkSync stays false and the view is shown below, once the
                            // permission is checked.
                            if(!(App.Institucion.Personalizaciones.ContainsKey(Constants.Z_PERSONALIZACION_SERVICIOS_INSTITUCIONALES)
                                && (!App.TipoDRAROLIO.HasValue || (App.TipoDRAROLIO == TipoQ10Control.Servicios && App.ServiciosSeleccionados.Count == 0)))) 
                            {
                                // Outside the configuration path, an unset mode defaults to Acceso
                                // and is saved. An Id above 0 means the row came from the database
                                // and is updated; otherwise it is inserted.
                                if (!App.TipoDRAROLIO.HasValue) 
                                {
                                    App.TipoDRAROLIO = TipoQ10Control.Acceso;
                                    settings.TipoQ10Control = (int)App.TipoDRAROLIO.Value;
                                    if (settings.Id > 0)
                                        await App.db.UpdateAsync(settings);
                                    else
                                        await App.db.InsertAsync(settings);
                                }
                                // True means no configuration is needed, so CheckSync can run
                                // right after the permission check.
                                checkSync = true;
                            }

                            //Verify Permisos                            
                            await App.db.DeleteAllAsync<Permisos>();
                            // The stored Permisos rows are cleared and replaced with this user's
                            // rows before the permission check.
                            var permisos = await servicio.PermisosUsuario();
                            await App.db.InsertAllAsync(permisos);
                            if (await AuthorizationHelper.HasPermission("IngresoQ10Control", "Q10Control", "Comunidad"))
                            {
                                if (checkSync)
                                {
                                    await CheckSync();
                                }
                                else
                                {
                                    // The configuration is answered before MainWindow opens: its
                                    // callback goes on with the sync check.
                                    panelLogin.Visibility = Visibility.Hidden;
                                    configView.setCallback(async (bool update) => await CheckSync());
                                    configView.Show();
                                }
                            }
                            else
                            {
                                messageBox.ShowHandlerDialog("El usuario no cuenta con los permisos necesarios para iniciar sesión", "Error");
                                // Without the permission, the session just opened is logged off
                                // and the login panel stays in place.
                                App.RestHandler.LogOff();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures after a successful login, such as database or permission errors, also
                // end here with a generic message.
                logger.Error(ex, ex.Message);
                messageBox.ShowHandlerDialog("Ocurrió un error desconocido", "Error");
            }
        }

        /// <summary>
        /// Returns true for a non-empty token, false for an empty one, and null when the call
        /// throws. In that last case it first shows a dialog that uses the exception message text
        /// to tell a rejected login from a connection problem.
        /// </summary>
        async Task<bool?> Authenticate(string userName, string password)
        {
            try
            {
                string token = await servicio.Login(userName, password);
                return !string.IsNullOrEmpty(token);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                if(ex.Message.Contains("El nombre de usuario o contraseña son inválidos"))
                    messageBox.ShowHandlerDialog("El nombre de usuario o contraseña son inválidos", "Error de autenticación");
                else
                    messageBox.ShowHandlerDialog("Ha ocurrido un error intentando conectarse al servidor", "Error");
                return null;
            }
            finally
            {
                btnIngresar.Content = "Ingresar";
                btnIngresar.IsEnabled = true;
            }
        }

        private async Task CheckSync()
        {
            DateTime? lastUpdate = null;
            var settings = await App.db.Table<Settings>().FirstOrDefaultAsync();
            // A missing Settings row and a missing LastFullUpdate both count as never
            // synchronized.
            if (settings != null) lastUpdate = settings.LastFullUpdate;
            string message = string.Empty;
            bool result = false;
            if (lastUpdate == null)
            {
                // First run: the first-sync view is shown, and its OK handler syncs and then opens
                // MainWindow.
                panelLogin.Visibility = Visibility.Hidden;
                firstSyncView.Show();
            }
            else if ((DateTime.Today - lastUpdate.Value).Days >= 1)
            {
                result = ModalDialog.ShowHandlerDialog(string.Format("Hace {0} días que no se ha sincronizado la información, desea realizarla en este momento?", (DateTime.Today - lastUpdate.Value).Days), "Sincronización");
                // MainWindow opens whether the user accepts or declines; accepting only runs
                // DoSync first.
                if (result)
                {
                    await DoSync();
                    App.PushForm(new MainWindow());
                }
                else
                {
                    App.PushForm(new MainWindow());
                }
            }
            else
            {
                App.PushForm(new MainWindow());
            }
        }

        /// <summary>
        /// Handed to syncView.DoSynchronization; it returns true when the user confirms cancelling
        /// the synchronization.
        /// </summary>
        private bool OnBeforeSyncCancel()
        {
            return ModalDialog.ShowHandlerDialog(string.Format("¿Está seguro que desea cancelar la sincronización?"), "Sincronización");
        }

        private async Task DoSync()
        {
            try
            {
                // The login panel is hidden during the sync and shown again in finally, whatever
                // the outcome.
                panelLogin.Visibility = Visibility.Hidden;
                await syncView.DoSynchronization(OnBeforeSyncCancel);                
            }
            catch(OperationCanceledException) { }
            catch
            {
                // A cancelled sync ends silently and other failures show a dialog; in both cases
                // the caller then opens MainWindow.
                messageBox.ShowHandlerDialog("Ha ocurrido un error al hacer la sincronización", "Error");
            }
            finally
            {
                syncView.Hide();
                panelLogin.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Ends the REST session and shows the login panel again. Remembered credentials are
        /// reloaded when Recordar is checked; otherwise the saved ones are deleted.
        /// </summary>
        public async Task LogOff()
        {
            App.RestHandler.LogOff();
            panelLogin.Visibility = Visibility.Visible;

            // Si los datos de inicio de sesión están guardados, mostrar la información en pantalla
            if (chkRecordar.IsChecked.HasValue && chkRecordar.IsChecked.Value)
            {
                var creds = await CryptographyHelper.DecryptCredentials();
                if (creds != null && creds.Length == 2)
                {
                    txtUsername.Text = creds[0];
                    txtPassword.Password = creds[1];
                }
            }
            else
            {
                // Eliminar el archivo de configuración que contiene las credenciales almacenas, o la configuración de "Recordar credenciales", en caso de que se de cerrar sesión
                CryptographyHelper.DeleteSavedCredentials();
            }
        }

        private async void firstSyncView_OK(object sender, EventArgs e)
        {
            await DoSync();
            // MainWindow opens after the first sync even if it failed or was cancelled.
            App.PushForm(new MainWindow());                
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled and the process exits through App.Close instead.
            e.Cancel = true;
            App.Close(0);
        }
    }
}
