/*
 * A start-up panel that stays hidden until Show is called. When its accept button is pressed it
 * hides itself and raises OK so the owner can go on.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DRAROLIO.Control.Controls
{
    /// <summary>
    /// Interaction logic for FirstSyncView.xaml
    /// </summary>
    public partial class FirstSyncView : UserControl
    {
        public delegate void OKHandler(Object sender, EventArgs e);
        public event EventHandler OK;

        public FirstSyncView()
        {
            InitializeComponent();
            this.Visibility = Visibility.Hidden;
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
        public void Hide()
        {
            this.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Hides before raising OK, so a handler that shows another view finds this one already
        /// gone; no event is raised without a subscriber.
        /// </summary>
        private void btnAceptar_Click(Object sender, RoutedEventArgs e)
        {
            Hide();
            if (OK != null)
                OK(this, EventArgs.Empty);
        }
    }
}
