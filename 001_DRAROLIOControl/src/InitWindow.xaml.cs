/*
 * Starts the application. Once the window has rendered, it creates the SQLite database and its
 * tables, then checks the connection up to three times, two seconds apart. On success, or later
 * when the connection view raises OK, InitApplication reads baseUrl and InstID from app settings
 * and builds the REST handler and data service. It then loads the institution info, schedules the
 * background jobs with Quartz and pushes the login window. If all three checks fail, the main
 * panel is hidden and the connection view is shown. Closing the window ends the process.
 */
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Utils.Communication;
using Quartz;
using Quartz.Impl;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SQLite.Net.Async;
using DRAROLIO.Control.Jobs;
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;
using DRAROLIO.Control.Utils.Configuration;
using SQLite.Net;
using SQLite.Net.Platform.Win32;
using SQLite.Net.Interop;

namespace DRAROLIO.Control
{
    /// <summary>
    /// Interaction logic for InitWindow.xaml
    /// </summary>
    public partial class InitWindow : Window
    {
        private readonly BackgroundWorker worker = new BackgroundWorker();
        public InitWindow()
        {
            InitializeComponent();                       
            SetTitle();
            connectionView.SetParent(LayoutRoot);
            // Subscribed here so that a later confirmation from the connection view continues
            // startup without repeating the database setup.
            connectionView.OK += connectionView_OK;
        }

        private async void connectionView_OK(object sender, EventArgs e)
        {
            await InitApplication();
        }

        private void SetTitle()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemblyInfo = assembly.GetName();
            AssemblyTitleAttribute attribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
            this.Title = attribute.Title + " v" + assemblyInfo.Version.ToString();            
        }

        private async Task InitializeJobs()
        {
            lblCargando.Content = "Configurando sincronización...";
            ISchedulerFactory factory = new StdSchedulerFactory();
            var scheduler = await factory.GetScheduler();
            // The scheduler is started before the jobs are added, so each trigger begins firing as
            // soon as its job is scheduled.
            await scheduler.Start();
            IJobDetail sendLogsjob = JobBuilder.Create<SendLogsJob>().WithIdentity("SendLogsJob").Build();
            IJobDetail jobSync = JobBuilder.Create<SynchronizationJob>().WithIdentity("SynchronizationJob").Build();
            // SendLogsJob runs every minute and SynchronizationJob every ten minutes, both with no
            // end.
            ITrigger minuteTrigger = TriggerBuilder.Create().WithIdentity("MinuteTrigger").WithSimpleSchedule(s => s.WithIntervalInMinutes(1).RepeatForever()).Build();
            ITrigger syncTrigger = TriggerBuilder.Create().WithIdentity("SyncTrigger").WithSimpleSchedule(s => s.WithIntervalInMinutes(10).RepeatForever()).Build();
            await scheduler.ScheduleJob(sendLogsjob, minuteTrigger);
            await scheduler.ScheduleJob(jobSync, syncTrigger);
        }

        private async Task InitDatabase()
        {
            lblCargando.Content = "Iniciando base de datos...";
            // Opens, or creates, the q10control database file read-write with the full-mutex and
            // shared-cache flags.
            var connString = new SQLiteConnectionString("q10control", false, null, null, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.SharedCache);
            var sqlConn = new SQLiteConnectionWithLock(new SQLitePlatformWin32(), connString);
            // App.db wraps this single locked connection, and the other windows query through it.
            App.db = new SQLiteAsyncConnection(() => sqlConn);
            // Each table is created only when it does not exist yet, so this runs on every start
            // and keeps the stored rows.
            await App.db.CreateTableAsync<Settings>();
            await App.db.CreateTableAsync<Persona>();
            await App.db.CreateTableAsync<InfoMora>();
            await App.db.CreateTableAsync<UltimasAsistencias>();
            await App.db.CreateTableAsync<TempAsistencia>();
            await App.db.CreateTableAsync<TempIngresoServicio>();
            await App.db.CreateTableAsync<UltimosAccesosServicios>();
            await App.db.CreateTableAsync<ServiciosInstitucionalesMiverio>();
            await App.db.CreateTableAsync<ServiciosInstitucionalesPersonasMiverio>();
            await App.db.CreateTableAsync<CarnesInvitadosMiverio>();
            await App.db.CreateTableAsync<InvitadosMiverio>();
            await App.db.CreateTableAsync<Models.Permisos>();
            await App.db.CreateTableAsync<PhotosProgressSync>();
        }

        private async Task InitApplication()
        {
            string baseUrl = ConfigurationManager.AppSettings["baseUrl"];
            string aplentId = ConfigurationManager.AppSettings["InstID"];
            connectionView.Visibility = Visibility.Hidden;
            MainPanel.Visibility = Visibility.Visible;
            App.RestHandler = new RestRequestHandler(baseUrl, aplentId);
            App.Servicio = new ServicioDatos();            
            // The institution has to be loaded before LoginWindow is created, because its
            // constructor reads the theme color and logo URL from App.Institucion.
            App.Institucion = await App.Servicio.ObtenerInformacionInstitucion(aplentId);
            await InitializeJobs();
            App.PushForm(new LoginWindow());
        }
        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            bool result = false;
            // The database is set up before the connection check, so it exists even when startup
            // stops at the connection view.
            await InitDatabase();            
            // Each failed attempt waits 2000 ms, including the third, so giving up takes about 6
            // seconds of waiting.
            for (int i = 1; i <= 3; i++)
            {
                lblCargando.Content = "Revisando conexión (" + i.ToString() + ")...";
                if (connectionView.IsOk())
                {
                    result = true;
                    break;
                }
                else
                    await Task.Delay(2000);
            }
            if (result)
                await InitApplication();
            else
            {
                MainPanel.Visibility = Visibility.Hidden;
                // From here startup resumes only through the connection view's OK event.
                connectionView.Show();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled and the process exits through App.Close instead.
            e.Cancel = true;
            App.Close(0);            
        }
    }
}
