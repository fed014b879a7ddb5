/*
 * Holds application-wide state in static fields and runs window navigation as a stack. Startup
 * pushes the init window; PushForm shows a new window on top and hides the one below it. PopForm
 * closes the top window and shows the one beneath it again, or exits the process when none is
 * left. The database connection, institution data, REST handler, data service and mode are static
 * fields that other windows fill in. Unhandled dispatcher exceptions are logged and shown in an
 * error window.
 */
using NLog;
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Utils.Communication;
using DRAROLIO.Control.Utils.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DRAROLIO.Control
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        static Stack<Window> openedWindows = null;
        public static SQLite.Net.Async.SQLiteAsyncConnection db = null;
        public static InstitutionInfo Institucion = null;
        public static ServicioDatos Servicio = null;
        public static RestRequestHandler RestHandler = null;        
        public static TipoQ10Control? TipoDRAROLIO = null;
        public static List<ServiciosInstitucionalesMiverio> ServiciosSeleccionados
        {
            get{
                if (db == null) return new List<ServiciosInstitucionalesMiverio>();
                // Blocks on the async query with Result and returns only rows whose seleccionado
                // flag is true. Each read runs a new query, and before the database is opened it
                // returns an empty list.
                return db.Table<ServiciosInstitucionalesMiverio>().Where(m=>m.seleccionado == true).ToListAsync().Result;
            }
        }
        public static Guid? TokenSession = null;
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            openedWindows = new Stack<Window>();
            InitWindow nuevaVentana = new InitWindow();
            nuevaVentana.Show();
            openedWindows.Push(nuevaVentana);
            TokenSession = Guid.NewGuid();
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {            
            logger.Error(e.Exception, e.Exception.Message);
            PushForm(new ErrorWindow(e.Exception));
            // Marking the exception as handled keeps the process running behind the error window.
            e.Handled = true;
        }

        public static Window CurrentWindow
        {
            get
            {
                return openedWindows.Peek();
            }
        }

        public static void PushForm(Window newWindow)
        {
            Window currentWindow = openedWindows.Count > 0 ? openedWindows.Peek() : null;
            openedWindows.Push(newWindow);
            Application.Current.MainWindow = newWindow;
            // The new window becomes MainWindow and is shown before the previous one is hidden, so
            // one window stays visible throughout.
            newWindow.Show();
            if (currentWindow != null)
                currentWindow.Hide();
        }

        public static void PopForm()
        {
            Window lastWindow = openedWindows.Pop();
            Window currentWindow = openedWindows.Count > 0 ? openedWindows.Peek() : null;
            if (currentWindow != null)
            {
                Application.Current.MainWindow = currentWindow;
                currentWindow.Show();
            }
            else
            {
                // With no window left underneath, the process exits here and the popped window's
                // Close below is never reached.
                Close();
            }
            if (lastWindow != null)
            {
                lastWindow.Close();
            }
        }

        internal static void Close(int code = 0)
        {
            if (db != null)
            {
            }                        
            Environment.Exit(code);
        }
    }
}
