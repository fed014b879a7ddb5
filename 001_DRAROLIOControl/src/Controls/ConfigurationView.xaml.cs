/*
 * Lets the user pick between access mode and services mode and, in services mode, which
 * institutional services are checked. Both choices are stored in the local SQLite database. The
 * constructor blocks while it merges the server's service list with the locally saved selections
 * and binds the result to the checkbox list. The accept button validates the choice, rewrites the
 * selection flags and the Settings row, hides the view and tells the caller through the callback
 * whether anything changed.
 */
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Utils;
using DRAROLIO.Control.Utils.Configuration;
using DRAROLIO.Core;
using SQLite.Net.Async;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace DRAROLIO.Control.Controls
{
    public partial class ConfigurationView : UserControl
    {
        public ConfigurationView()
        {
            InitializeComponent();
            Visibility = Visibility.Hidden;

            // Runs the async load synchronously, so building the control waits for both the
            // database read and the remote query.
            AsyncHelpers.RunSync(async () => await LoadServices());

            messageBox.SetParent(MainPanel);
            rdServicios.IsChecked = App.TipoDRAROLIO == TipoQ10Control.Servicios;
            rdAcceso.IsChecked = App.TipoDRAROLIO == TipoQ10Control.Acceso;

            DataContext = this;
        }

        /// <summary>
        /// If no callback is set, Button_Click still saves but nobody learns whether a reload is
        /// needed.
        /// </summary>
        public void setCallback(Action<bool> callback)
        {
            Callback = callback;
        }

        Action<bool> Callback { get; set; }

        public ObservableCollection<ServiciosInstitucionalesMiverio> Servicios { get; set; }

        private async Task LoadServices()
        {
            var services = await App.db.Table<ServiciosInstitucionalesMiverio>().ToListAsync();
            var newServices = await App.Servicio.ConsultarServiciosInstitucionales();

            foreach (var item in newServices)
            {
                // Carries over the saved checked state: if stored service 5 was selected and the
                // server still returns 5, the new item starts selected.
                if (services.Any(m => m.serins_consecutivoP == item.serins_consecutivoP))
                {
                    item.seleccionado = services.FirstOrDefault(m => m.serins_consecutivoP == item.serins_consecutivoP).seleccionado;
                }
            }

            // Deleting everything before inserting leaves the table holding exactly the server
            // list, so services the server no longer returns lose their stored selection.
            await App.db.DeleteAllAsync(typeof(ServiciosInstitucionalesMiverio));
            await App.db.InsertAllAsync(newServices);

            var ct = App.db.Table<ServiciosInstitucionalesMiverio>();
            // The bound collection is re-read from the table rather than taken from newServices.
            Servicios = new ObservableCollection<ServiciosInstitucionalesMiverio>(await ct.ToListAsync());
            lstChecks.ItemsSource = Servicios;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            bool configuracionesModificadas = false;

            var oldType = App.TipoDRAROLIO;
            var oldServices = App.ServiciosSeleccionados;

            // Taken from the on-screen checkboxes before any database write below.
            var itemsSeleccionados = Servicios.Where(m => m.seleccionado).Select(m => m.serins_consecutivoP).ToArray();

            if (rdAcceso.IsChecked.GetValueOrDefault())
            {
                App.TipoDRAROLIO = TipoQ10Control.Acceso;
            }
            else if (rdServicios.IsChecked.GetValueOrDefault())
            {
                App.TipoDRAROLIO = TipoQ10Control.Servicios;
            }

            // Stays null only when neither radio is checked and no type was set earlier.
            if (!App.TipoDRAROLIO.HasValue)
            {
                messageBox.ShowHandlerDialog("Debe seleccionar el tipo de aplicación que tendrá en el sistema.", "Seleccione el Tipo de Aplicación");
                return;
            }

            // Access mode needs no services, but services mode needs at least one.
            if (App.TipoDRAROLIO == TipoQ10Control.Servicios && itemsSeleccionados.Count() == 0)
            {
                messageBox.ShowHandlerDialog("Debe seleccionar los servicios que se verificarán en el sistema.", "Seleccione los Servicios");
                return;
            }

            // Cerrar todos los servicios seleccionados hasta el momento
            foreach (var item in oldServices)
            {
                item.seleccionado = false;
                await App.db.UpdateAsync(item);
            }
            
            if (App.TipoDRAROLIO == TipoQ10Control.Servicios)
            {
                // Seleccionar los servicios nuevamente
                foreach (var item in itemsSeleccionados)
                {
                    // Each chosen id is fetched again because the loop above just rewrote the
                    // stored rows.
                    var servicio = await App.db.FindAsync<ServiciosInstitucionalesMiverio>(m => m.serins_consecutivoP == item);
                    servicio.seleccionado = true;
                    await App.db.UpdateAsync(servicio);
                }
            } 
            else
            {
                // In access mode only the on-screen items are unchecked, because the loop over the
                // old selection already cleared the stored flags.
                foreach (var item in Servicios)
                {
                    item.seleccionado = false;
                }

                lstChecks.Items.Refresh();
            }

            // Treats the first Settings row as the only one: an Id above zero means an existing
            // row to update, otherwise a new row is inserted.
            var settings = await App.db.Table<Settings>().FirstOrDefaultAsync() ?? new Settings();
            settings.TipoQ10Control = (int)App.TipoDRAROLIO.Value;

            if (settings.Id > 0)
                await App.db.UpdateAsync(settings);
            else
                await App.db.InsertAsync(settings);

            // Verificar si los cambios producen una recarga de datos del sistema
            configuracionesModificadas = oldType != App.TipoDRAROLIO || (oldServices.Count != App.ServiciosSeleccionados.Count());
            // Catches same-size changes: with old {1,2} and current {1,3} the counts match, but 3
            // is not among the old services, so the flag becomes true.
            foreach (var item in App.ServiciosSeleccionados)
            {
                if (!oldServices.Any(m => m.serins_consecutivoP == item.serins_consecutivoP))
                {
                    configuracionesModificadas = true;
                    break;
                }
            }

            // The view is hidden before the callback runs, so the caller reacts with the panel
            // already closed.
            Hide();
            Callback?.Invoke(configuracionesModificadas);
        }

        public void Show()
        {
            Visibility = System.Windows.Visibility.Visible;
        }

        public void Hide()
        {
            Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Shared by both radios: checkboxes are enabled only while services mode is checked, and
        /// Refresh redraws the list so the new flags show.
        /// </summary>
        private void rd_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var item in lstChecks.Items)
            {
                ((ServiciosInstitucionalesMiverio)item).enabled = rdServicios.IsChecked.GetValueOrDefault();
            }

            lstChecks.Items.Refresh();
        }
    }
}
