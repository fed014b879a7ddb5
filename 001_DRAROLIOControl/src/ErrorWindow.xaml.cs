/*
 * Shows an exception's message and stack trace, and ends the application with exit code 0 from
 * either its close button or the window's own close.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace DRAROLIO.Control
{
    public partial class ErrorWindow : Window
    {
        public ErrorWindow()
        {
            InitializeComponent();
        }

        public ErrorWindow(Exception ex) : this()
        {
            txtError.Text = ex.Message + Environment.NewLine + ex.StackTrace.ToString() + Environment.NewLine;
        }

        private void btnCerrar_Click(object sender, RoutedEventArgs e)
        {
            try { App.Close(0); }
            catch {  }            
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled; the process exit follows instead.
            e.Cancel = true;
            App.Close(0);
        }
    }
}
