/*
 * Shows whether the local network, the internet and the server can be reached, as green "OK" or
 * red "Falló" labels, and lets the user retry until the server answers. A ConnectionChecker built
 * from the baseUrl application setting holds the status. IsOk and the retry button both call
 * RefreshStatus first and then fill the labels on a background task through DisplayConnectionInfo.
 * The view starts hidden and appears through Show; after a retry that reaches the server it hides
 * itself and raises OK on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRAROLIO.Control.Utils.Communication;

namespace DRAROLIO.Control.Controls
{
    /// <summary>
    /// Interaction logic for ConnectionView.xaml
    /// </summary>
    public partial class ConnectionView : UserControl
    {
        public delegate void OKHandler(Object sender, EventArgs e);
        public event EventHandler OK;

        private readonly BackgroundWorker worker = new BackgroundWorker();

        /// <summary>
        /// Stays null if its construction in the constructor throws; the members below all call it
        /// without a check.
        /// </summary>
        private ConnectionChecker connChecker;

        public ConnectionView()
        {
            InitializeComponent();
            // Starts hidden; the owner makes it visible through Show.
            this.Visibility = Visibility.Hidden;
            // Done before the try so that the error dialog in the catch already has its panel.
            messageBox.SetParent(MainPanel);
            try
            {
                InitializeComponent();
                // Any exception here, including one from reading the setting or building the
                // checker, ends in the error dialog.
                connChecker = new ConnectionChecker(ConfigurationManager.AppSettings["baseUrl"]);
            }
            catch
            {
                messageBox.ShowHandlerDialog("Ocurrió un error desconocido", "Error");
            }
        }

        /// <summary>
        /// Refreshes the status on the caller's thread and returns the server result at once,
        /// without waiting for the labels, which a thread-pool task fills in afterwards.
        /// </summary>
        public bool IsOk()
        {
            connChecker.RefreshStatus();

            Task.Run(() =>
                     {
                         DisplayConnectionInfo();
                     });

            return connChecker.CanConnectToServer;
        }

        /// <summary>
        /// Both callers run this through Task.Run, so the two 200 ms sleeps stagger the three
        /// labels without freezing the window. Each label change goes through Dispatcher.Invoke
        /// because WPF controls may only be changed on the thread that owns them.
        /// </summary>
        private void DisplayConnectionInfo()
        {
            if (connChecker.IsNetworkEnabled)
            {
                this.Dispatcher.Invoke(() =>
                                       {
                                           lblNetwork.Text = "OK";
                                           lblNetwork.Foreground = new SolidColorBrush(Colors.Green);
                                       });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                                       {
                                           lblNetwork.Text = "Falló";
                                           lblNetwork.Foreground = new SolidColorBrush(Colors.Red);
                                       });
            }
            System.Threading.Thread.Sleep(200);
            if (connChecker.CanConnectToInternet)
            {
                this.Dispatcher.Invoke(() =>
                                       {
                                           lblInternet.Text = "OK";
                                           lblInternet.Foreground = new SolidColorBrush(Colors.Green);
                                       });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                                       {
                                           lblInternet.Text = "Falló";
                                           lblInternet.Foreground = new SolidColorBrush(Colors.Red);
                                       });
            }
            System.Threading.Thread.Sleep(200);
            if (connChecker.CanConnectToServer)
            {
                this.Dispatcher.Invoke(() =>
                                       {
                                           lblDRAROLIO.Text = "OK";
                                           lblDRAROLIO.Foreground = new SolidColorBrush(Colors.Green);
                                       });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                                       {
                                           lblDRAROLIO.Text = "Falló";
                                           lblDRAROLIO.Foreground = new SolidColorBrush(Colors.Red);
                                       });
            }
        }

        private UIElement _parent;

        public void SetParent(UIElement parent)
        {
            _parent = parent;
        }

        public void Show()
        {
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the labels and disables the button so that no second check can start while one
        /// runs. RefreshStatus runs on the UI thread before the task starts, so the labels show the
        /// fresh result.
        /// </summary>
        private void btnRetry_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                lblInternet.Text = "";
                lblNetwork.Text = "";
                lblDRAROLIO.Text = "";
                btnRetry.Content = "Cargando";
                btnRetry.IsEnabled = false;
                connChecker.RefreshStatus();
                Task.Run(() =>
                         {
                             DisplayConnectionInfo();
                         }).ContinueWith(t =>
                                         {
                                             // The continuation runs on a pool thread once the
                                             // labels are filled, so the button goes back to its
                                             // retry text and state through the dispatcher.
                                             this.Dispatcher.Invoke(() =>
                                                                    {
                                                                        btnRetry.Content = "Volver a intentar";
                                                                        btnRetry.IsEnabled = true;
                                                                    });
                             // Only a reachable server hides the view and raises OK, on the UI
                             // thread, since its handler goes on with the start. Otherwise the view
                             // stays up for another retry.
                             if (connChecker.CanConnectToServer)
                             {
                                 this.Dispatcher.Invoke(() =>
                                                        {
                                                            this.Visibility = Visibility.Hidden;
                                                        });
                                 // With no subscriber, the view only hides.
                                 if (OK != null)
                                     this.Dispatcher.Invoke(() => OK(this, EventArgs.Empty));
                             }
                         });
            }
            catch
            {
                messageBox.ShowHandlerDialog("Ocurrió un error desconocido", "Error");
            }
        }
    }
}
