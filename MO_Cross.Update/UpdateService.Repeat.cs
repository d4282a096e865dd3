/*
 * Brings a PostgreSQL database up to the version of its script folders. The installed version is
 * read from mo_auth.db_version, and the subfolders of the relative Scripts directory are named as
 * versions, with an optional init folder. IsNeedUpdate compares the database version with the
 * highest folder and reports whether scripts are pending. Update walks every folder, runs the
 * files of each qualifying folder in one transaction, and creates the database before handling
 * init. Both read the version through GetCurrentVersion, which turns any failure into an empty
 * string, and all progress and errors go through WriteLog to the console and a log file.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;

namespace MO_Cross.Update
{
    public class UpdateService
    {
        /// <summary>
        /// Used for version reads and script runs. Update derives the server-level string from it
        /// by replacing "Database=mo;", so that exact text must be present for the init step to
        /// reach the postgres database.
        /// </summary>
        private readonly string _connectionString;
        public UpdateService(string connectionString)
        {
            _connectionString = connectionString;
        }
        public static string GetCurrentVersion(string cs)
        {
            // Appends Timeout=1; to cs, so cs must end with a separator. The one-second connect
            // timeout makes an unreachable or missing database fail fast, and ExecuteScalar turns
            // that failure, or an empty table, into "".
            return ExecuteScalar("select max(version) from mo_auth.db_version;", cs + "Timeout=1;");
        }
        /// <summary>
        /// Проверка на необходимость обновлении.
        /// </summary>
        public bool IsNeedUpdate()
        {
            System.Version dbVersion = null;
            System.Version fileVersion = null;
            var versionStr = GetCurrentVersion(_connectionString);
            //validate current version
            if (!string.IsNullOrEmpty(versionStr))
            {
                if (versionStr.IndexOf(".") < 0)
                {
                    // A version without dots is split after its first and second characters: "123"
                    // becomes "12.3" and then "1.2.3". Inserting at 2 first keeps the later insert
                    // at 1 from shifting it; the string needs at least two characters.
                    versionStr = versionStr.Insert(2, ".").Insert(1, ".");
                }
                dbVersion = new System.Version(versionStr);
            }
            //validate file hichest version
            var folders = Directory.GetDirectories("Scripts").Select(Path.GetFileName).ToList();
            // Without a database version the "init" folder is checked when present; otherwise the
            // highest numbered folder is checked. No such folder leaves the file version unknown.
            var topFolder = dbVersion == null && folders.Contains("init")
                ? "init"
                : folders.Where(n => n != "init").OrderByDescending(n => new System.Version(n)).FirstOrDefault();
            if (topFolder != null && topFolder != "init")
            {
                fileVersion = new System.Version(Path.GetFileName(topFolder));
            }
            // True in two cases. The first is when nothing is known on either side, as on a fresh
            // install with init or with no folders at all. The second is when both are known and
            // the folder is newer, e.g. folder 1.2.4 over database 1.2.3. A known database with
            // only init, or an unknown database with only numbered folders, gives false.
            if ((dbVersion == null && fileVersion == null) || ((dbVersion != null && fileVersion != null) &&
                                                               fileVersion.CompareTo(dbVersion) > 0))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Выполнить обновление
        /// </summary>
        public void Update()
        {
            WriteLog("Run Update()");
            System.Version dbVersion = null;
            System.Version fileVersion = null;
            var versionStr = GetCurrentVersion(_connectionString);
            //validate current version
            if (!string.IsNullOrEmpty(versionStr))
            {
                if (versionStr.IndexOf(".") < 0)
                {
                    versionStr = versionStr.Insert(2, ".").Insert(1, ".");
                }
                dbVersion = new System.Version(versionStr);
            }
            WriteLog("GetCurrentVersion()");
            // Folders are visited in the order Directory.GetDirectories returns them. dbVersion is
            // read once before the loop and not refreshed, so with no database version only init
            // runs, and with one, every numbered folder newer than it runs.
            foreach (var folder in Directory.GetDirectories("Scripts"))
            {
                WriteLog("Check folder " + folder);
                fileVersion = null;
                //validate file version
                if (Path.GetFileName(folder) != "init")
                {
                    fileVersion = new System.Version(Path.GetFileName(folder));
                }
                else
                {
                    // The init folder first asks the postgres maintenance database to create
                    // database mo. ExecuteNonQuery logs and swallows any error, such as the
                    // database already existing, and its result is ignored here.
                    ExecuteNonQuery("create database mo;", _connectionString.Replace("Database=mo;", "Database=postgres;"));
                }
                WriteLog("Start running scripts");
                if ((dbVersion == null && fileVersion == null) || ((dbVersion != null && fileVersion != null) && fileVersion.CompareTo(dbVersion) > 0))
                {
                    System.Console.WriteLine("Идёт обновлении базы данных, пожалуйста, подождите...");
                    NpgsqlTransaction transaction;
                    var connection = new NpgsqlConnection(_connectionString);
                    connection.Open();
                    transaction = connection.BeginTransaction();
                    try
                    {

                        // Files run sorted by full path, so their names set the execution order.
                        // Empty files are skipped, and CommandTimeout is in seconds, so 36000
                        // allows ten hours per script.
                        foreach (var file in Directory.GetFiles(folder).OrderBy(f => f))
                        {
                            WriteLog("Run " + file);
                            DbCommand command;
                            using (StreamReader sr = File.OpenText(file))
                            {
                                var s = sr.ReadToEnd();
                                if (s != "")
                                {
                                    //не компилируем если кислородная заглушка
                                    command = new NpgsqlCommand(s, connection, transaction)
                                              {
                                                  CommandTimeout = 36000
                                              };
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                        // All files of one folder commit together; any failure rolls back that
                        // folder and is passed on to the caller, so later folders do not run.
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        Console.WriteLine(e.Message);
                        WriteLog(e.Message);
                        throw;
                    }
                    finally
                    {
                        connection.Close();
                        transaction.Dispose();
                    }
                }
            }
            WriteLog("End Update()");
        }

        /// <summary>
        /// Runs one command on its own connection and returns true on success. Any exception is
        /// logged and yields false rather than propagating.
        /// </summary>
        private static bool ExecuteNonQuery(string command, string cs)
        {
            var result = false;

            try
            {
                using (var connection = new NpgsqlConnection(cs))
                {
                    connection.Open();
                    DbCommand cmd = new NpgsqlCommand(command, connection)
                                    {
                                        CommandTimeout = 36000
                                    };
                    cmd.ExecuteNonQuery();
                    result = true;
                }
            }
            catch (Exception e)
            {
                WriteLog(e.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the first column of the first row as text. Connection or query errors and a null
        /// result all become "", which callers read as no database version.
        /// </summary>
        private static string ExecuteScalar(string command, string cs)
        {
            using (var connection = new NpgsqlConnection(cs))
            {
                string result = "";
                try
                {
                    connection.Open();
                    result = new NpgsqlCommand(command, connection).ExecuteScalar()?.ToString();
                }
                catch
                {
                    return "";
                }
                return result ?? "";
            }
        }
        /// <summary>
        /// Sends the command on its own connection, and any error is logged rather than thrown.
        /// </summary>
        private static void SetMaxAllowedPacket(string cs)
        {
            string command = @"SET GLOBAL max_allowed_packet=999*1024*1024;";
            try
            {
                using (var connection = new NpgsqlConnection(cs))
                {
                    connection.Open();
                    DbCommand cmd = new NpgsqlCommand(command, connection)
                    {
                        CommandTimeout = 36000
                    };
                    cmd.ExecuteNonQuery();
                    connection.Close();
                    connection.Dispose();
                }
            }
            catch (Exception e)
            {
                WriteLog(e.Message);
            }
        }
        /// <summary>
        /// Prints msg to the console, then appends it with a long date and time stamp, in UTF-16,
        /// to Logs/update.log under the documents subfolder. AppendAllText does not create the Logs
        /// directory, and any failure there is only printed, so logging never interrupts an update.
        /// </summary>
        private static void WriteLog(string msg)
        {
            Console.WriteLine(msg);
            try
            {
                string DocumentsPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "ПК Муниципальное образование");

                File.AppendAllText(
                    Path.Combine($"{DocumentsPath}{Path.DirectorySeparatorChar}Logs{Path.DirectorySeparatorChar}",
                        "update.log"),
                    DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + "\t: " + msg + "\r\n", Encoding.Unicode);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
