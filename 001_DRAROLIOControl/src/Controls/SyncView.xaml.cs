/*
 * Hosts a cancellable synchronization run. DoSynchronization creates a new token source, runs
 * ServicioSincronizacion.Sync, and sends its progress reports to the label and the progress bar.
 * The cancel label calls the stored OnBeforeCancel and cancels only when it returns true. The view
 * becomes visible on the first progress report and stays visible until the caller calls Hide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Models;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DRAROLIO.Control.Controls
{
    public partial class SyncView : UserControl
    {
        private UIElement _parent;

        public SyncView()
        {
            InitializeComponent();
            Visibility = System.Windows.Visibility.Collapsed;
        }

        public void SetParent(UIElement parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Called through Progress&lt;T&gt;, which posts each report to the context captured when
        /// it was created, so the UI updates run on the thread that started the sync.
        /// </summary>
        private void ReportarAvance(ProgresoSincronizacion progreso)
        {
            Visibility = System.Windows.Visibility.Visible;
            lblMessage.Content = progreso.Mensaje;
            pbProgreso.Value = progreso.Porcentaje;
        }

        public async Task DoSynchronization(Func<bool> OnBeforeCancel)
        {
            await DoSynchronization(null, null, OnBeforeCancel);
        }

        CancellationTokenSource cts;
        Func<bool> OnBeforeCancel;
        public async Task DoSynchronization(string codigoPersona, int? invitado, Func<bool> OnBeforeCancel, bool onlyMora = false, bool onlyServices = false)
        {
            // Each call replaces the callback and the token source, so the cancel label always
            // acts on the latest run.
            this.OnBeforeCancel = OnBeforeCancel;
            cts = new CancellationTokenSource();
            // Cancellation is swallowed, so a cancelled run returns normally to the caller; other
            // exceptions still propagate.
            try
            {
                await ServicioSincronizacion
                    .Sync(codigoPersona, invitado, new Progress<ProgresoSincronizacion>(ReportarAvance), cts.Token, onlyServices, onlyMora);
            }
            catch (OperationCanceledException)
            {
                
            }
        }

        public new void Hide()
        {
            Visibility = System.Windows.Visibility.Collapsed;
        }

        private void lblCancel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (OnBeforeCancel.Invoke())
                cts.Cancel();
        }
    }
}
