/*
 * Logs any exception that escapes the UI dispatcher instead of letting the application close.
 * OnStartup hooks the handler, which builds the text of the exception chain, prefixes version and
 * time, appends it to a file under the user profile, and marks it handled.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace USatellitePPT
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before base.OnStartup, so UI-thread exceptions from Startup handlers are
            // logged too; exceptions on other threads never reach this event.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);

            base.OnStartup(e);
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string emessage = buildEMessage(e.Exception, "");

            emessage = "UNIVERSE v." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - " + DateTime.Now.ToLongDateString() + " | " + DateTime.Now.ToLongTimeString() + "\n\n\n" + emessage;
            // The name has minute precision, so two errors in the same minute share a file; each
            // is appended after the one before.
            string filename = "UErrorLog_" + DateTime.Now.ToShortDateString().Replace("/", "_").Replace("\\", "_") + "_" + DateTime.Now.ToShortTimeString().Replace(":", "_") + ".txt";
            filename = filename.Replace(":", "_").Replace("\\", "/");

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/USatellitePPT/Logs";
            if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);

            System.IO.File.AppendAllText(folder + "/" + filename, emessage);
            // Without this, WPF would end the process after the handler returns.
            e.Handled = true;
        }

        /// <summary>
        /// Appends one section per exception to s and recurses into InnerException, so one inner
        /// exception yields outer text, then INNER EXCEPTION, then inner text.
        /// </summary>
        private string buildEMessage(Exception e, string s)
        {
            s += e.Message + "\n" + "STACK-TRACE" + "\n\n";
            s += e.StackTrace + "\n\n\n";

            if(e.InnerException != null)
            {
                s += "INNER EXCEPTION\n";
                s = buildEMessage(e.InnerException, s);
            }

            return s;
        }

    }
}
