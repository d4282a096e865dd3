/*
 * Appends timestamped lines to one log file per day, kept in a Logs folder under the user's
 * Documents directory. Each write method creates the folder if it is missing, then opens, appends
 * to and closes the file on every call. The two handler methods send unhandled exceptions to
 * Error.
 */
namespace MO_Cross.Services
{
    public class Logger
    {

            /// <summary>
            /// This must stay declared above Folder, because static initializers run in text order
            /// and Folder would otherwise read null.
            /// </summary>
            private static string DocumentFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "ПК Муниципальное образование");

    public static string Folder =
        $"{DocumentFolder}{Path.DirectorySeparatorChar}Logs{Path.DirectorySeparatorChar}";
        public static void Error(Exception ex)
        {


            if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
            // All levels share this file, named ex_ followed by the current date in yyyy_MM_dd
            // form.
            var errorFilePath = Path.Combine(Folder, "ex_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            // ex.ToString() writes the stack trace and any inner exceptions, while Warning and
            // Info write only the throwing method and the message.
            File.AppendAllText(errorFilePath, $"[ERROR] {DateTime.Now.ToString("T")}: {ex.ToString()}\n");

        }

        public static void Warning(Exception ex)
        {

            if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
            var errorFilePath = Path.Combine(Folder, "ex_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            File.AppendAllText(errorFilePath, $"[WARNING] {DateTime.Now.ToString("T")}: [{ex.TargetSite}] {ex.Message}\n");
        }

        public static void Info(Exception ex)
        {

            if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
            var errorFilePath = Path.Combine(Folder, "ex_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            File.AppendAllText(errorFilePath, $"[INFO] {DateTime.Now.ToString("T")}: [{ex.TargetSite}] {ex.Message}\n");
        }

        public static void Info(string message)
        {

            if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
            var errorFilePath = Path.Combine(Folder, "ex_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            File.AppendAllText(errorFilePath, $"[INFO] {DateTime.Now.ToString("T")}: {message}\n");
        }

        /// <summary>
        /// Both Debug overloads write nothing.
        /// </summary>
        public static void Debug(Exception ex)
        {
        }
        public static void Debug(string message)
        {
        }
        /// <summary>
        /// Its signature matches ThreadExceptionEventHandler, so it can be subscribed directly.
        /// </summary>
        public static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Error(e.Exception); ;
        }

        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast with as, so an object that is not an Exception reaches Error
            // as null.
            Error(e.ExceptionObject as Exception);
        }
    }
}
