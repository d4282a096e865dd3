/*
 * Brings a PostgreSQL database up to the newest script folder under a relative "Scripts"
 * directory. The installed version is read from mo_auth.db_version and folder names are parsed as
 * versions. IsNeedUpdate compares the two, and Update runs newer folders in version order, each
 * inside its own transaction. A folder named "init" always triggers a create-database attempt, but
 * its scripts run only when no version is installed. Progress and errors go to the console and to
 * an update.log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Npgsql;
using System.Data.Common;
using System.IO;

namespace MO_Cross.Update
{
    public class UpdateService
    {
        private readonly string _connectionString;

        /// <summary>
        /// The connection string should end with ';' so the version query can append a key to it,
        /// and it should contain "Database=mo;" for the init step's swap to the postgres database.
        /// </summary>
        public UpdateService(string connectionString)
        {
            _connectionString = connectionString;
        }

        public static string GetCurrentVersion(string cs)
        {
            // The appended "Timeout=1;" caps the connection wait at one second. Any failure, an
            // empty table or a missing table comes back as "", which callers treat as no installed
            // version.
            return ExecuteScalar("select max(version) from mo_auth.db_version;", cs + "Timeout=1;");
        }

        /// <summary>
        /// "Scripts" resolves against the working directory. Folder names that fail to parse are
        /// ignored, and null means there are no versioned folders.
        /// </summary>
        public static Version GetUpdateVersion()
        {
            var directory = new DirectoryInfo("Scripts");
            if (!directory.Exists)
                return null;
            var versions = new List<Version>();
            foreach (var di in directory.GetDirectories())
            {
                if (di.Name == "init")
                    continue;
                if (Version.TryParse(di.Name, out Version version))
                    versions.Add(version);
            }
            if (!versions.Any())
                return null;
            return versions.Max();
        }

        public bool IsNeedUpdate()
        {
            Version cur_version = null;
            Version up_version = null;
            string cur_version_str = GetCurrentVersion(_connectionString);
            if (!string.IsNullOrEmpty(cur_version_str))
            {
                // A stored value without dots is split after its first and second characters, so
                // "123" becomes "12.3" and then "1.2.3". A value shorter than three characters
                // throws here or in the Version constructor.
                if (cur_version_str.IndexOf(".") < 0)
                    cur_version_str = cur_version_str.Insert(2, ".").Insert(1, ".");
                cur_version = new Version(cur_version_str);
            }
            up_version = GetUpdateVersion();
            // This is true when there is no installed version, or when the newest folder is above
            // the installed version.
            if (cur_version == null || up_version != null && up_version.CompareTo(cur_version) > 0)
                return true;
            return false;
        }

        public void Update()
        {
            WriteLog($"Run Update()");
            Version cur_version = null;
            Version up_version = null;
            // The installed version is read only once and is not refreshed while folders run.
            string cur_version_str = GetCurrentVersion(_connectionString);
            if (!string.IsNullOrEmpty(cur_version_str))
            {
                if (cur_version_str.IndexOf(".") < 0)
                    cur_version_str = cur_version_str.Insert(2, ".").Insert(1, ".");
                cur_version = new Version(cur_version_str);
            }
            WriteLog($"GetCurrentVersion()");
            // Folders whose names don't parse get a null key, and null sorts first, so "init" runs
            // before every versioned folder.
            foreach (string DIR in Directory.GetDirectories("Scripts").OrderBy(d => Version.TryParse(Path.GetFileName(d), out Version v) ? v : null))
            {
                WriteLog($"Check folder {DIR}");
                up_version = null;
                if (Path.GetFileName(DIR) != "init")
                {
                    // A non-init folder whose name is not a valid version throws at this point.
                    up_version = new Version(Path.GetFileName(DIR));
                }
                else
                {
                    // This only switches databases if the exact "Database=mo;" substring is
                    // present. Its failure, for example when the database already exists, is
                    // logged and ignored.
                    ExecuteNonQuery("create database mo;", _connectionString.Replace("Database=mo;", "Database=postgres;"));
                }
                WriteLog($"Start running scripts");
                // Execute files
                if (cur_version == null && up_version == null || cur_version != null && up_version != null && up_version.CompareTo(cur_version) > 0)
                {
                    Console.WriteLine("Идёт обновлении базы данных, пожалуйста, подождите...");
                    NpgsqlConnection conn = new NpgsqlConnection(_connectionString);
                    conn.Open();
                    // Each folder gets its own transaction. A failing file rolls back that folder
                    // and is passed on to the caller, so later folders do not run.
                    NpgsqlTransaction transaction = conn.BeginTransaction();
                    try
                    {
                        // Files run in sorted name order, so file-name prefixes set the sequence
                        // within a folder.
                        foreach (string fileName in Directory.GetFiles(DIR).OrderBy(f => f))
                        {
                            WriteLog($"Run {fileName}");
                            // Read and execute file
                            using (StreamReader sr = File.OpenText(fileName))
                            {
                                string script = sr.ReadToEnd();
                                
                                // Empty files are skipped, since they have no command to send.
                                if (script == "") continue;
                                DbCommand comm = new NpgsqlCommand(script, conn, transaction);
                                // The timeout of 36000 seconds allows ten hours per script file.
                                comm.CommandTimeout = 36000;
                                comm.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        Console.WriteLine(ex.Message);
                        WriteLog($"{ex.Message}");
                        throw;
                    }
                    finally
                    {
                        conn.Close();
                        transaction.Dispose();
                    }
                }
            }
            WriteLog($"End Update()");
        }

        /// <summary>
        /// This returns false after logging any exception instead of throwing, so callers decide
        /// whether a failure matters.
        /// </summary>
        private static bool ExecuteNonQuery(string command, string cs)
        {
            bool result = false;
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(cs))
                {
                    conn.Open();
                    DbCommand comm = new NpgsqlCommand(command, conn);
                    comm.CommandTimeout = 36000;
                    comm.ExecuteNonQuery();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
            return result;
        }

        private static string ExecuteScalar(string command, string cs)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(cs))
            {
                string result = "";
                try
                {
                    conn.Open();
                    DbCommand comm = new NpgsqlCommand(command, conn);
                    // max over an empty table yields DBNull, whose ToString is "", so no rows and
                    // failures both end up as "".
                    result = comm.ExecuteScalar()?.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                return result ?? "";
            }
        }


        private static void SetMaxAllowedPacket(string cs)
        {
            string query = "SET GLOBAL max_allowed_packet=999*1024*1024;";
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(cs))
                {
                    conn.Open();
                    DbCommand comm = new NpgsqlCommand(query, conn);
                    comm.CommandTimeout = 36000;
                    comm.ExecuteNonQuery();
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Output always reaches the console first. The file line is timestamped and written as
        /// UTF-16 under the user's Documents folder. AppendAllText does not create the Logs
        /// directory, so if it is missing the error is printed and the message is lost from the
        /// file.
        /// </summary>
        private static void WriteLog(string msg)
        {
            Console.WriteLine(msg);
            try
            {
                string tab = $"{Path.DirectorySeparatorChar}";
                string autoSavePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    , "ПК Муниципальное образование");

                File.AppendAllText(Path.Combine($@"{autoSavePath}" + tab + "Logs" + tab, $"update.log"),
                         $"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()}\t: {msg}\r\n",
                         Encoding.Unicode);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
