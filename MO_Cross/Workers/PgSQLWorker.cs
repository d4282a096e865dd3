/*
 * Persists and reads this application's PostgreSQL data through Npgsql: the organization record
 * and user accounts, TAXFile imports and their rows in mo_data.bc_kls, ENP records from SMEV files
 * in mo_enp, and the reference dictionaries in mo_dict with their version marks. Most public
 * methods build SQL text and pass it to one of four private helpers, ExecuteScalar,
 * ExecuteScalarInt32, ExecuteNonQuery and ExecuteQuery. Each helper probes the server with
 * CheckConnection, opens a fresh connection, and after logging turns a failure into "", 0, false
 * or an empty table. Bulk-insert methods instead keep one connection open and send multi-row
 * INSERT batches directly. The only shared state is the pair of static connection strings, which
 * RefreshConnectoins reloads from settings. A file import runs in order: ImportLog or
 * ImportSMEVLog with step 0 returns the new file id, rows are inserted under that id, then step 1
 * or step 2 closes the log.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using MO_Cross.Entity;
using MO_Cross.Registration;
using MO_Cross.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MO_Cross.Workers
{
    /// <summary>
    /// Every member is static except GetDataAsync, which needs an instance although it reads only
    /// the static connection string.
    /// </summary>
    class PgSQLWorker
    {
        /// <summary>
        /// Derived, not configured: it is the data connection string with the text "mo_data"
        /// replaced by "mo_auth", so the two differ only there. Static initializers run once, on
        /// first use of the class. Only DeleteBcKls(string) and DeleteEnp(string) read this field;
        /// user and organization queries reach mo_auth tables through _cs_data with
        /// schema-qualified names.
        /// </summary>
        private static string _cs_auth = Properties.ConnectionSettings.Default._cs_data.Replace("mo_data", "mo_auth");
        /// <summary>
        /// Connection string used by nearly every query and by all bulk inserts. It keeps whatever
        /// the settings held when the class was first touched until RefreshConnectoins runs.
        /// </summary>
        private static string _cs_data = Properties.ConnectionSettings.Default._cs_data;

        /// <summary>
        /// Call after the connection settings are changed; without it both static strings keep the
        /// values read at first use. Both are rebuilt from the same setting, so _cs_auth stays the
        /// replaced copy of _cs_data.
        /// </summary>
        public static void RefreshConnectoins()
        {
            _cs_data = Properties.ConnectionSettings.Default._cs_data;
            _cs_auth = Properties.ConnectionSettings.Default._cs_data.Replace("mo_data", "mo_auth");
        }

        #region Загрузка
        /// <summary>
        /// Probes a server by opening a connection and running a trivial query, and returns false
        /// on any exception after logging it. "Timeout=1;" is appended to cs, so cs is expected to
        /// end with a ';' separator. Both the connect timeout and the command timeout are one
        /// second, so an unreachable server does not hold each helper for the driver's longer
        /// default wait. Every private helper calls this before its real work, so each query opens
        /// two connections.
        /// </summary>
        public static bool CheckConnection(string cs)
        {
            var query = "select 1;";
            try
            {
                using (var connect = new NpgsqlConnection(cs + "Timeout=1;"))
                {
                    connect.Open();
                    using (var cmd = new NpgsqlCommand(query, connect) { CommandTimeout = 1 })
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the highest schema version stored in mo_auth.db_version through the given
        /// connection string. It returns "" when the table is empty or the query fails.
        /// </summary>
        public static string GetCurrentVersion(string cs)
        {
            // Each version is split on dots and cast to int[], so the ordering is numeric per
            // segment: "1.10" becomes {1,10} and sorts above "1.9" = {1,9}, where plain text
            // ordering would put "1.9" first. A segment that is not an integer makes the cast
            // fail, and ExecuteScalar then returns "".
            var result = ExecuteScalar($@"select version
                            from mo_auth.db_version
                            order by regexp_split_to_array(version, '\.')::int[] desc
                            limit 1;", cs);
            return result;
        }

        /// <summary>
        /// Upserts the single organization row, always with org_id 1, so saving twice replaces the
        /// JSON rather than adding a row. Apostrophes are doubled because the text is placed inside
        /// SQL quotes. A null data becomes an empty interpolation and stores an empty string.
        /// </summary>
        public static void SaveOrganization(string data)
        {
            var safeData = data?.Replace("'", "''");
            ExecuteNonQuery($"insert into mo_auth.organization(org_id, json_data) values (1,'{safeData}') on conflict (org_id) do update set json_data = '{safeData}'; ", _cs_data);
        }

        /// <summary>
        /// Returns the stored JSON of organization 1. It returns "" when no row exists, when the
        /// server is unreachable or when the query fails, and callers cannot tell these cases
        /// apart.
        /// </summary>
        public static string LoadOrganization()
        {
            var result = ExecuteScalar($"select json_data from  mo_auth.organization where org_id = 1; ", _cs_data);
            return result;
        }

        /// <summary>
        /// True only when the row with org_id 1 exists and the server answered. ExecuteScalar
        /// returns "" on any failure, which lands in the false branch.
        /// </summary>
        public static bool CheckOrganization()
        {
            string result = ExecuteScalar($"select 1 from  mo_auth.organization where org_id = 1; ", _cs_data);
            if (result == "1")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Creates an account unless the login is taken. It returns false both for a taken login
        /// and for a failed insert. The password goes through Helper.HashPassword before storage,
        /// so CkeckUser must hash the same way for a later login to match.
        /// </summary>
        public static bool AddUser(User user_data)
        {
            // A null login is looked up, and later stored, as "".
            string test_result = ExecuteScalar("select 1 from  mo_auth.users where login = @login; ", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("login", user_data.Login ?? "") });
            if (test_result == "1")
            {
                return false;
            }
            // org_id is fixed to 1, matching the single organization row. userInfo goes in as JSON
            // with apostrophes doubled. IsAdmin is interpolated as C# True or False, which
            // PostgreSQL accepts as a boolean literal, and a null Privilege becomes ''.
            return ExecuteNonQuery($"insert into  mo_auth.users(login, pwd, org_id, json_data, is_admin, privilege) values (@login,@pwd,1,'{JsonConvert.SerializeObject(user_data.userInfo).Replace("'", "''")}',{user_data.IsAdmin},'{user_data.Privilege?.Replace("'", "''")}'); ", _cs_data,
                new List<NpgsqlParameter> { new NpgsqlParameter("login", user_data.Login ?? ""), new NpgsqlParameter("pwd", Helper.HashPassword(user_data.Pwd) ?? "") });
        }

        /// <summary>
        /// Rewrites only the JSON profile and the privilege of an existing login; the password hash
        /// and the admin flag stay as stored. A login with no row updates nothing and still returns
        /// true, because ExecuteNonQuery reports only whether the statement ran.
        /// </summary>
        public static bool ChangeUser(User user_data)
        {
            return ExecuteNonQuery($"update  mo_auth.users set json_data = '{JsonConvert.SerializeObject(user_data.userInfo).Replace("'", "''")}',privilege = '{user_data.Privilege?.Replace("'", "''")}' where login = @login; ", _cs_data,
                new List<NpgsqlParameter> { new NpgsqlParameter("login", user_data.Login ?? "") });
        }

        /// <summary>
        /// Returns true whenever the statement ran, including when no row had that login.
        /// </summary>
        public static bool DeleteUser(User user_data)
        {
            return ExecuteNonQuery("delete from  mo_auth.users where login = @login; ", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("login", user_data.Login ?? "") });
        }

        /// <summary>
        /// Builds a User for a login. When no row matches, the freshly constructed empty User is
        /// returned rather than null, so callers must check its fields. Pwd is not filled from the
        /// database, so the result cannot be used to check a password.
        /// </summary>
        public static User LoadUser(string login)
        {
            User user_data = new User();
            // Two reserved logins short-circuit to fixed administrator objects built in memory,
            // without any database lookup.
            if (login == "admin")
            {
                user_data = new User { Login = "admin", Pwd = "admin", IsAdmin = true };
                return user_data;
            }
            if (login == "root")
            {
                user_data = new User { Login = "root", Pwd = "root", IsAdmin = true };
                return user_data;
            }

            // A null login is searched as "", which normally finds nothing and returns the empty
            // User.
            DataTable dt = ExecuteQuery("select * from  mo_auth.users where login = @login", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("login", login ?? "") });
            if (dt.Rows.Count > 0)
            {
                // IsAdmin starts false here. The next block replaces it only when is_admin is not
                // NULL, so a NULL column means non-admin. A NULL privilege reads as "" through
                // DBNull.ToString.
                user_data = new User { Login = dt.Rows[0]["login"].ToString(), userInfo = JsonConvert.DeserializeObject<UserInfo>(dt.Rows[0]["json_data"].ToString()), IsAdmin = false, Privilege = dt.Rows[0]["privilege"]?.ToString() };
            }
            if (dt.Rows.Count > 0 && !dt.Rows[0]["is_admin"].Equals(DBNull.Value))
            {
                user_data.IsAdmin = Convert.ToBoolean(dt.Rows[0]["is_admin"]);
            }
            return user_data;
        }

        /// <summary>
        /// Returns every account that is not an administrator; is_admin NULL counts as false
        /// through coalesce, so such rows appear here too. Rows come in whatever order the database
        /// returns them.
        /// </summary>
        public static List<User> LoadUsers()
        {
            var _users = new List<User>();
            DataTable dt = ExecuteQuery("select * from mo_auth.users where coalesce(is_admin,false) = false", _cs_data);
            foreach (DataRow dr in dt.Rows)
            {
                _users.Add(new User { Login = dr["login"].ToString(), userInfo = JsonConvert.DeserializeObject<UserInfo>(dr["json_data"].ToString()), IsAdmin = false, Privilege = dr["privilege"]?.ToString() });
            }
            return _users;
        }

        /// <summary>
        /// Authenticates by hashing the supplied password and asking for a row with that login and
        /// hash. The reserved logins recognized by LoadUser get no special treatment here, so they
        /// pass only if matching rows exist. Any connection or query failure gives "" and so false.
        /// </summary>
        public static bool CkeckUser(User user_data)
        {
            var isregistered = ExecuteScalar("select 1 from  mo_auth.users where login = @login and pwd = @pwd; ", _cs_data,
                new List<NpgsqlParameter> { new NpgsqlParameter("login", user_data.Login ?? ""), new NpgsqlParameter("pwd", Helper.HashPassword(user_data.Pwd) ?? "") });
            if (isregistered == "1")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reports whether any earlier import log entry has the same file name. Only the last path
        /// segment is compared, so a file of the same name in another folder counts as already
        /// loaded. An input whose name part is empty never matches.
        /// </summary>
        public static bool CheckBcKlsExists(string fileName)
        {
            // All logged paths are pulled to the client and compared in memory, so the cost grows
            // with the size of the log.
            DataTable files = ExecuteQuery(@"select l.file_path from mo_data.import_log l; ", _cs_data);

            foreach (DataRow file in files.Rows)
            {
                if (Path.GetFileName(file["file_path"].ToString()) == Path.GetFileName(fileName) && !string.IsNullOrEmpty(Path.GetFileName(fileName)))
                {
                    return true;
                }
            }
            return false;
        }

        public static int? ImportLog(TAXFile tax, int step)
        {
            // Snapshot of the current user that is stored with the log entry as JSON. Global.User
            // and its userInfo must be set; otherwise building it throws before any step runs.
            UserLog user = new UserLog
            {
                Login = Entity.Global.User.Login,
                Fam = Entity.Global.User.userInfo.Fam,
                Name = Entity.Global.User.userInfo.Name,
                Otch = Entity.Global.User.userInfo.Otch,
                Tel = Entity.Global.User.userInfo.Tel
            };

            // Step 0 starts an import. It removes any previous import of the same path, creates
            // the file_info row, reads back its id and opens a log entry in the loading state. The
            // caller must put the returned id on the BC_KLS rows and into tax.fileID, because
            // steps 1 and 2 read tax.fileID instead of looking it up.
            if (step == 0)
            {
                var fileID = 0;

                try
                {
                    // Backslashes are doubled both here and when the path is written, so the
                    // lookup matches stored values. A lookup failure leaves fileID at 0, which
                    // simply skips the cleanup.
                    fileID = ExecuteScalarInt32("select file_id from  mo_data.import_log where file_path = @path; ", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("path", tax.filePath.Replace("\\", "\\\\")) });

                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                }
                if (fileID != 0)
                {
                    // Re-importing the same path replaces the earlier load: its bc_kls rows, its
                    // file_info row and its log row are deleted before new ones are written.
                    DeleteBcKls(fileID);
                }

                // Size, type, year, month and document count are interpolated directly. The five
                // sender and recipient texts are quoted with apostrophes doubled, and only the
                // file name travels as a parameter. A null among those five strings throws on
                // Replace.
                ExecuteNonQuery($"insert into mo_data.file_info (file_name, file_size, file_type, file_year, file_month, recipient_name, sender_name, sender_phone, sender_position, sender_fio, docs_count) " +
                                $" VALUES( @name,{tax.fileSize}, '{tax.fileType}', {tax.fileYear}, {tax.fileMonth}, '{tax.recipientName.Replace("'", "''")}', '{tax.senderName.Replace("'", "''")}', '{tax.senderPhone.Replace("'", "''")}', '{tax.senderPosition.Replace("'", "''")}', '{tax.senderFIO.Replace("'", "''")}', '{tax.docsCount}');", _cs_data,
                                new List<NpgsqlParameter> { new NpgsqlParameter("name", tax.fileName ?? "") });
                
                // max(file_id) for the name picks the newest file_info row, which is the one just
                // inserted as long as ids grow. An earlier import of another path with the same
                // name keeps its lower id. When no row matches, the helper returns 0.
                fileID = ExecuteScalarInt32("select max(file_id) file_id from mo_data.file_info where file_name = @name; ", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("name", tax.fileName ?? "") });

                // The log row ties the file id to the path and records the start time with now()
                // and a loading status. user_info is the JSON of the snapshot taken above.
                ExecuteNonQuery($"insert into mo_data.import_log (file_id, file_path, import_data, import_status,user_info) " +
                                $" VALUES( {fileID}, @path, now(),'Загружается', @user_info);", _cs_data,
                                new List<NpgsqlParameter> { new NpgsqlParameter("path", tax.filePath.Replace("\\", "\\\\")), new NpgsqlParameter("user_info", JsonConvert.SerializeObject(user)) });

                return fileID;
            }
            // Step 1 marks the log successful and fills the totals from the rows now in bc_kls.
            // The group, success and ready counts are all the same row count, and the error count
            // is set to '0'. tax_accrued and tax_received are the sums of N30100 and N30200 for
            // this file; with no rows the counts are 0 and the sums NULL.
            if (step == 1)
            {
                ExecuteNonQuery($"update mo_data.import_log set import_end_date = now(), import_status = 'Успешно загружен' where file_id = {tax.fileID}", _cs_data);

                ExecuteNonQuery($@"update mo_data.file_info
                                    set group_count = (select count(*) from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,group_success_count = (select count(*) from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,group_error_count = '0'
	                                    ,group_ready_count = (select count(*) from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,tax_accrued = (select sum(""N30100"")  from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,tax_received = (select sum(""N30200"")  from mo_data.bc_kls where file_id = file_info.file_id)
                                    where file_id = {tax.fileID}", _cs_data);

                return tax.fileID;
            }
            // Step 2 marks the log failed and deletes only the file_info row; bc_kls rows already
            // inserted and the log row stay. Because GetDataLog joins the log to file_info, the
            // failed import no longer shows there. The method returns null, as it does for any
            // unknown step.
            if (step == 2)
            {
                ExecuteNonQuery($"update mo_data.import_log set import_end_date = now(), import_status = 'Загружен с ошибкой' where file_id = {tax.fileID}", _cs_data);
                ExecuteNonQuery($"delete from mo_data.file_info where file_id = {tax.fileID}", _cs_data);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Writes bc_kls rows over one open connection in multi-row INSERT statements. Numeric
        /// fields are inlined with the invariant culture, so a value such as 1234.5 is written with
        /// a dot whatever the user's locale, and DATADOK is inlined as yyyy.MM.dd. An empty list
        /// opens the connection and sends nothing. A failing batch throws out of the method, and
        /// the earlier batches stay in the table.
        /// </summary>
        public static void BulkInsertBcKls(List<BC_KLS> bcList)
        {
            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

                for (int i = 0; i < bcList.Count; i++)
                {
                    BC_KLS bc = bcList[i];
                    parts.Add($"({bc.FILE_ID}, @t{i}[1],'{string.Format("{0:yyyy.MM.dd}", bc.DATADOK)}', @t{i}[2], @t{i}[3], @t{i}[4], @t{i}[5], @t{i}[6], @t{i}[7], {bc.N30100.ToString(CultureInfo.InvariantCulture)}, {bc.N30110.ToString(CultureInfo.InvariantCulture)}, {bc.N30120.ToString(CultureInfo.InvariantCulture)}, {bc.N30130.ToString(CultureInfo.InvariantCulture)}, {bc.N30140.ToString(CultureInfo.InvariantCulture)}, {bc.N30200.ToString(CultureInfo.InvariantCulture)}, {bc.N30210.ToString(CultureInfo.InvariantCulture)}, {bc.N30220.ToString(CultureInfo.InvariantCulture)}, {bc.N30230.ToString(CultureInfo.InvariantCulture)}, {bc.N30240.ToString(CultureInfo.InvariantCulture)}, {bc.N30300.ToString(CultureInfo.InvariantCulture)}, {bc.N30310.ToString(CultureInfo.InvariantCulture)}, {bc.N30320.ToString(CultureInfo.InvariantCulture)}, {bc.N30330.ToString(CultureInfo.InvariantCulture)}, {bc.N30340.ToString(CultureInfo.InvariantCulture)}, {bc.N40100.ToString(CultureInfo.InvariantCulture)}, {bc.N40110.ToString(CultureInfo.InvariantCulture)}, {bc.N40120.ToString(CultureInfo.InvariantCulture)}, {bc.N40130.ToString(CultureInfo.InvariantCulture)}, {bc.N40140.ToString(CultureInfo.InvariantCulture)}, {bc.N40200.ToString(CultureInfo.InvariantCulture)}, {bc.N40300.ToString(CultureInfo.InvariantCulture)}, {bc.N40400.ToString(CultureInfo.InvariantCulture)}, {bc.N40600.ToString(CultureInfo.InvariantCulture)}, {bc.N40610.ToString(CultureInfo.InvariantCulture)}, {bc.N40620.ToString(CultureInfo.InvariantCulture)}, {bc.N40630.ToString(CultureInfo.InvariantCulture)}, {bc.N40700.ToString(CultureInfo.InvariantCulture)}, {bc.N40710.ToString(CultureInfo.InvariantCulture)}, {bc.N40720.ToString(CultureInfo.InvariantCulture)}, {bc.N40730.ToString(CultureInfo.InvariantCulture)}, {bc.N40800.ToString(CultureInfo.InvariantCulture)}, {bc.N40810.ToString(CultureInfo.InvariantCulture)}, {bc.N40820.ToString(CultureInfo.InvariantCulture)}, {bc.N40830.ToString(CultureInfo.InvariantCulture)}, {bc.N50000.ToString(CultureInfo.InvariantCulture)}, {bc.N50100.ToString(CultureInfo.InvariantCulture)}, {bc.N50200.ToString(CultureInfo.InvariantCulture)}, {bc.N50300.ToString(CultureInfo.InvariantCulture)}, {bc.N50400.ToString(CultureInfo.InvariantCulture)}, @t{i}[8], @t{i}[9], @t{i}[10], @t{i}[11], {bc.N60000.ToString(CultureInfo.InvariantCulture)}, @t{i}[12], @t{i}[13], @t{i}[14], @t{i}[15], @t{i}[16], @t{i}[17], @t{i}[18], @t{i}[19], @t{i}[20], {bc.N70000.ToString(CultureInfo.InvariantCulture)})");
                    // The text fields go as one text[] parameter a row (@t{i}[1] to @t{i}[20]), so a batch
                    // of 10000 rows stays within the parameter limit of a statement.
                    parameters.Add(new NpgsqlParameter($"t{i}", new[] { bc.DOC_ID ?? "", bc.S10100 ?? "", bc.S10200 ?? "", bc.S10300 ?? "", bc.S20100 ?? "", bc.S20200 ?? "", bc.S20300 ?? "", bc.S50500 ?? "", bc.S50700 ?? "", bc.S50800 ?? "", bc.S50900 ?? "", bc.S60100 ?? "", bc.S60200 ?? "", bc.S60300 ?? "", bc.S60400 ?? "", bc.S60500 ?? "", bc.S60600 ?? "", bc.S60700 ?? "", bc.S60800 ?? "", bc.S60900 ?? "" }));
                    // Flushes when i is a multiple of 10000 or the last index. For 25000 rows it
                    // sends row 0 alone, then rows 1..10000, rows 10001..20000 and finally rows
                    // 20001..24999. That gives 1 + 10000 + 10000 + 4999 = 25000 rows across four
                    // statements.
                    if (i % 10000 == 0 || i == bcList.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder("INSERT INTO mo_data.bc_kls(\"file_id\",\"DOC_ID\", \"DATADOK\", \"S10100\", \"S10200\", \"S10300\", \"S20100\", \"S20200\", \"S20300\", \"N30100\", \"N30110\", \"N30120\", \"N30130\", \"N30140\", \"N30200\", \"N30210\", \"N30220\", \"N30230\", \"N30240\", \"N30300\", \"N30310\", \"N30320\", \"N30330\", \"N30340\", \"N40100\", \"N40110\", \"N40120\", \"N40130\", \"N40140\", \"N40200\", \"N40300\", \"N40400\", \"N40600\", \"N40610\", \"N40620\", \"N40630\", \"N40700\", \"N40710\", \"N40720\", \"N40730\", \"N40800\", \"N40810\", \"N40820\", \"N40830\", \"N50000\", \"N50100\", \"N50200\", \"N50300\", \"N50400\", \"S50500\", \"S50700\", \"S50800\", \"S50900\", \"N60000\", \"S60100\", \"S60200\", \"S60300\", \"S60400\", \"S60500\", \"S60600\", \"S60700\", \"S60800\", \"S60900\", \"N70000\") VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        // Parameter names use the global index i, so t0, t1 and so on never
                        // collide, even though each batch starts with fresh lists.
                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.Parameters.AddRange(parameters.ToArray());
                            pgCommand.ExecuteNonQuery();
                        }
                        // Both lists are replaced after each flush, so the next statement carries
                        // only its own rows and parameters.
                        parts = new List<string>();
                        parameters = new List<NpgsqlParameter>();
                    }
                }
            }
        }

        /// <summary>
        /// Removes one import from mo_data: detail rows first, then file_info, then the log row.
        /// Each delete goes through ExecuteNonQuery on its own connection without a transaction.
        /// That helper already logs and swallows its errors, so a failure partway leaves the
        /// earlier deletes applied and is not reported to the caller.
        /// </summary>
        public static void DeleteBcKls(int fileID)
        {
            try
            {
                ExecuteNonQuery($"delete from mo_data.bc_kls where file_id = {fileID} ", _cs_data);
                ExecuteNonQuery($"delete from mo_data.file_info where file_id = {fileID}", _cs_data);
                ExecuteNonQuery($"delete from mo_data.import_log where file_id = {fileID}", _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Looks up a file by exact file_name through _cs_auth and, when it is found, deletes its
        /// data by id. An unknown name gives 0 and deletes nothing. If several file_info rows share
        /// the name, the scalar query takes whichever row the database returns first.
        /// </summary>
        public static void DeleteBcKls(string fileName)
        {
            var fileID = 0;

            fileID = ExecuteScalarInt32("select file_id from  mo_data.file_info where file_name = '" + fileName + "'; ", _cs_auth);

            if (fileID != 0)
            {
                DeleteBcKls(fileID);
            }
        }


        #endregion
        #region Основные процедуры для работы с бд
        /// <summary>
        /// Returns the first column of the first row as text, or "" on every failure. The failures
        /// are: server not reachable, open failure, query error, no row, or a NULL value, since
        /// DBNull converts to "". Callers that test for "1" therefore treat all of these as a
        /// negative answer.
        /// </summary>
        private static string? ExecuteScalar(string command, string cs, List<NpgsqlParameter>? parameters = null)
        {
            if (!CheckConnection(cs))
            {
                return "";      
            }

            using (var connect = new NpgsqlConnection(cs))
            {
                try
                {
                    connect.Open();
                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                    return "";
                }

                var cmd = new NpgsqlCommand(command, connect);
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                }

                string? result = "";
                try
                {
                    result = cmd.ExecuteScalar()?.ToString();
                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                    return "";
                }
                return result == null ? "" : result.ToString();
            }
        }

        /// <summary>
        /// Like ExecuteScalar, but converts to int and gives 0 for no connection, query error, no
        /// row or NULL. Open is outside any try, so an open failure after a successful probe
        /// propagates to the caller. A non-numeric value throws FormatException, and a value beyond
        /// int range throws OverflowException from Convert.ToInt32.
        /// </summary>
        private static int ExecuteScalarInt32(string command, string cs, List<NpgsqlParameter>? parameters = null)
        {
            if (!CheckConnection(cs))
            {
                return 0;
            }
            using (var connect = new NpgsqlConnection(cs))
            {
                connect.Open();
                var cmd = new NpgsqlCommand(command, connect);
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                }
                string result = "";
                try
                {
                    result = cmd.ExecuteScalar()?.ToString();
                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                    return 0;
                }

                if ((result == null) || (result == ""))
                {
                    return 0;
                }                
                else
                {
                    return Convert.ToInt32(result);
                }
            }
        }

        /// <summary>
        /// Runs a statement and returns true once it completes, without reporting how many rows it
        /// touched; a text with several statements runs as one command. The 36000-second command
        /// timeout allows about ten hours for large deletes and updates. No connection, or any
        /// exception during open or execution, gives false after logging.
        /// </summary>
        private static bool ExecuteNonQuery(string command, string cs, List<NpgsqlParameter>? parameters = null)
        {
            if (!CheckConnection(cs))
            {
                return false;
            }

            bool result = false;
            try
            {
                using (var connect = new NpgsqlConnection(cs))
                {
                    connect.Open();
                    using (var cmd = (new NpgsqlCommand(command, connect) { CommandTimeout = 36000 }))
                    {
                        if (parameters != null)
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }
                        cmd.ExecuteNonQuery();
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if ("Unable to connect to any of the specified PostgreSQL hosts. \r\n" + ex.Message == ex.Message)
                {
                    return false;
                }
            }
            return result;
        }

        /// <summary>
        /// Fills a DataTable from a query with optional parameters. Any failure is logged and
        /// yields an empty table instead of an exception, so an empty result can mean either no
        /// rows or an error.
        /// </summary>
        private static DataTable ExecuteQuery(string command, string cs, List<NpgsqlParameter>? parameters = null)
        {

            if (!CheckConnection(cs))
            {
                return new DataTable();
            }

            try
            {
                DataTable dt = new DataTable();

                using (var connect = new NpgsqlConnection(cs))
                {
                    using (var da = new NpgsqlDataAdapter(command, connect))
                    {
                        using (var cmd = new NpgsqlCommand(command))
                        {
                            // The connection is opened before the command is bound and filled. A
                            // DataAdapter given an open connection leaves it open, and the using
                            // block closes it.
                            connect.Open();
                            cmd.Connection = connect;
                            cmd.CommandTimeout = 36000;
                            if (parameters != null)
                            {
                                cmd.Parameters.AddRange(parameters.ToArray());
                            }
                            NpgsqlDataAdapter sda = new NpgsqlDataAdapter(cmd);
                            sda.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                // The user is warned only when the configured data connection fails, whatever cs
                // was passed. ShowAsync is not awaited, so the box appears while the method has
                // already returned the empty table.
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "Сервер не отвечает! Попросите сетевого администратора проверить работу PostgreSQL. \r\n" + ex.Message)
                         .ShowAsync();
                }
                return new DataTable();
            }

        }

        /// <summary>
        /// Despite the Task signature, this overload opens and fills synchronously, so the returned
        /// task is already complete. It has no connection probe and no catch, so an exception
        /// surfaces when the task is awaited.
        /// </summary>
        public static async Task<DataTable> ExecuteQueryAsync(string sSQL, string cs)
        {
            DataTable dt = new DataTable();
            using (var conn = new NpgsqlConnection(cs))
            {
                using (var da = new NpgsqlDataAdapter(sSQL, conn))
                {
                    using (var cmd = new NpgsqlCommand(sSQL))
                    {
                        conn.Open();
                        cmd.Connection = conn;
                        cmd.CommandTimeout = 36000;
                        NpgsqlDataAdapter sda = new NpgsqlDataAdapter(cmd);
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the connection asynchronously but fills synchronously. Parameters are attached
        /// before the open, and a null list adds none. Exceptions reach the caller through the
        /// task.
        /// </summary>
        public static async Task<DataTable> ExecuteQueryAsync(string sSQL, string cs, List<NpgsqlParameter>? parameters)
        {
            DataTable dt = new DataTable();
            using (var conn = new NpgsqlConnection(cs))
            {
                using (var cmd = new NpgsqlCommand(sSQL, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    await conn.OpenAsync();

                    // BeginLoadData and EndLoadData suspend notifications, index upkeep and
                    // constraints while rows are added, and EndLoadData checks the constraints
                    // again at the end.
                    dt.BeginLoadData();
                    using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                    dt.EndLoadData();
                    return dt;
                }
            }
        }
        #endregion
        #region Получение отдельных справочников и данных о загрузках
        /// <summary>
        /// Lists mo_data imports joined with their file details, optionally limited to an
        /// import-start date range and a file type, and maps each row to an ImportLog with every
        /// value as text. Because of the inner join, only log rows whose file_info row still exists
        /// appear.
        /// </summary>
        public static List<ImportLog> GetDataLog(DateTime? startDate = null, DateTime? endDate = null, string? fileType = null)
        {
            List<ImportLog> importLogs = new List<ImportLog>();
            // The date bounds compare the date part of import_data and include both ends, so equal
            // start and end dates return that day's imports. A null argument drops its condition.
            // The leading 1 = 1 lets each optional condition start with and.
            DataTable dt = ExecuteQuery($@"select l.file_id
                                                ,l.file_path
	                                            ,l.import_data
	                                            ,l.import_end_date 
	                                            ,l.import_status
                                                ,f.file_name
                                                ,f.file_size
	                                            ,f.file_type
	                                            ,f.file_year
	                                            ,f.file_month
	                                            ,recipient_name
	                                            ,sender_name
	                                            ,sender_phone
	                                            ,sender_position
	                                            ,sender_fio
	                                            ,docs_count
                                                ,coalesce(group_count,'')
                                                ,group_success_count
                                                ,group_error_count
                                                ,group_ready_count
                                                ,tax_accrued
                                                ,tax_received
                                            from mo_data.import_log l
                                            join mo_data.file_info f on l.file_id = f.file_id
                                            where 1 = 1
                                             {(startDate == null ? "" : " and l.import_data::date >= '" + string.Format("{0:yyyy.MM.dd}", startDate) + "' ")}
                                             {(endDate == null ? "" : " and l.import_data::date <= '" + string.Format("{0:yyyy.MM.dd}", endDate) + "' ")}
                                             {(fileType == null ? "" : " and f.file_type = '" + fileType + "' ")}
                                ", _cs_data
                               );


            // The unnamed coalesce(group_count,'') column gets PostgreSQL's default name
            // "coalesce", which is why the row is read by that key into a property of the same
            // name. A NULL group_count becomes an empty string.
            foreach (DataRow dr in dt.Rows)
            {
                // file_id is parsed from text with Convert.ToInt32. The inner join on file_id
                // keeps that column non-NULL.
                importLogs.Add(new ImportLog
                {
                    file_id = Convert.ToInt32(dr["file_id"].ToString()),
                    file_path = dr["file_path"].ToString(),
                    import_data = dr["import_data"].ToString(),
                    import_end_date = dr["import_end_date"].ToString(),
                    import_status = dr["import_status"].ToString(),
                    file_name = dr["file_name"].ToString(),
                    file_size = dr["file_size"].ToString(),
                    file_type = dr["file_type"].ToString(),
                    file_year = dr["file_year"].ToString(),
                    file_month = dr["file_month"].ToString(),
                    recipient_name = dr["recipient_name"].ToString(),
                    sender_name = dr["sender_name"].ToString(),
                    sender_phone = dr["sender_phone"].ToString(),
                    sender_position = dr["sender_position"].ToString(),
                    sender_fio = dr["sender_fio"].ToString(),
                    docs_count = dr["docs_count"].ToString(),
                    coalesce = dr["coalesce"].ToString(),
                    group_success_count = dr["group_success_count"].ToString(),
                    group_error_count = dr["group_error_count"].ToString(),
                    group_ready_count = dr["group_ready_count"].ToString(),
                    tax_accrued = dr["tax_accrued"].ToString(),
                    tax_received = dr["tax_received"].ToString()
                });
            }
            return importLogs;
        }

        /// <summary>
        /// Same query and filters as GetDataLog, returned as the raw DataTable. The two texts are
        /// separate copies, so a column change must be made in both.
        /// </summary>
        public static DataTable GetDataLogDT(DateTime? startDate = null, DateTime? endDate = null, string? fileType = null)
        {
            DataTable dt = ExecuteQuery($@"select l.file_id
                                                ,l.file_path
	                                            ,l.import_data
	                                            ,l.import_end_date 
	                                            ,l.import_status
                                                ,f.file_name
                                                ,f.file_size
	                                            ,f.file_type
	                                            ,f.file_year
	                                            ,f.file_month
	                                            ,recipient_name
	                                            ,sender_name
	                                            ,sender_phone
	                                            ,sender_position
	                                            ,sender_fio
	                                            ,docs_count
                                                ,coalesce(group_count,'')
                                                ,group_success_count
                                                ,group_error_count
                                                ,group_ready_count
                                                ,tax_accrued
                                                ,tax_received
                                            from mo_data.import_log l
                                            join mo_data.file_info f on l.file_id = f.file_id
                                            where 1 = 1
                                             {(startDate == null ? "" : " and l.import_data::date >= '" + string.Format("{0:yyyy.MM.dd}", startDate) + "' ")}
                                             {(endDate == null ? "" : " and l.import_data::date <= '" + string.Format("{0:yyyy.MM.dd}", endDate) + "' ")}
                                             {(fileType == null ? "" : " and f.file_type = '" + fileType + "' ")}
                                ", _cs_data
                               );
            return dt;
        }

        /// <summary>
        /// Returns one text column of "code - name" strings for a dictionary chosen by name, for
        /// lists and filters. An unrecognized name leaves the query text empty before it reaches
        /// ExecuteQuery. year narrows only the KBK and KBKAll variants.
        /// </summary>
        public static DataTable GetDictData(string name, int year = 2024)
        {
            var sSQL = "";

            // KBK lists only codes that occur in bc_kls field S20300 and have a dictionary entry
            // for the given year; codes without an entry are left out (see GetUndefinedDictData).
            if (name == "KBK")
            {
                sSQL = $@"select concat(d.kod,' - ', d.naim) from
                            (select ""S20300"" val from mo_data.bc_kls group by ""S20300"") k
                            join mo_dict.kbk d on d.kod = k.val and d.year = {year}";
            }

            // KBKFilter joins codes seen in bc_kls or in mo_enp.enp to the dictionary across all
            // years. union removes duplicate strings, but a code whose name differs between years
            // appears once for each distinct name.
            if (name == "KBKFilter")
            {
                sSQL = $@"select concat(d.kod,' - ', d.naim) from
                            (select ""S20300"" val from mo_data.bc_kls group by ""S20300"") k
                            join mo_dict.kbk d on d.kod = k.val
                        union
                        select concat(d.kod,' - ', d.naim) from
                            (select kbk from mo_enp.enp group by kbk) k
                            join mo_dict.kbk d on d.kod = k.kbk";
            }

            if (name == "KBKAll")
            {
                sSQL = $@"select concat(d.kod,' - ', d.naim) from mo_dict.kbk d where d.year = {year}";
            }

            if (name == "Nalog")
            {
                sSQL = "select concat(d.id,' - ', d.naim) from mo_dict.listkbk1 d ";
            }

            // OKTMO uses field S20200 of bc_kls in the same way, without a year filter.
            if (name == "OKTMO")
            {
                sSQL = $@"select concat(d.kod,' - ', d.naim) from
                            (select ""S20200"" val from mo_data.bc_kls group by ""S20200"") k
                            join mo_dict.oktmo d on d.kod = k.val";
            }

            if (name == "OKTMOAll")
            {
                sSQL = $@"select concat(d.kod,' - ', d.naim) from mo_dict.oktmo d";
            }

            // The OKVED variants differ only in source table and text layout: section and code,
            // code only, or a leading space before the section.
            if (name == "OKVED")
            {
                sSQL = "select concat(d.razdel,' ',d.kod,' - ', d.naim) from mo_dict.okved_all d ";
            }

            if (name == "OKVEDList")
            {
                sSQL = "select concat(d.okved,' - ', d.name_str) from mo_dict.okved d ";
            }

            if (name == "OKVEDShort")
            {
                sSQL = $@"select concat(d.kod,' - ', d.naim) from mo_dict.okved_all d ";
            }

            if (name == "OKVEDSuggest")
            {
                sSQL = $@"select concat(' ',d.razdel,' ',d.kod,' - ', d.naim) from mo_dict.okved_all d ";
            }
            // ExecuteQuery already catches its own errors and returns an empty table, so this
            // catch and its message box cover only exceptions that escape it.
            DataTable dt = new DataTable();
            try
            {


                dt = ExecuteQuery(sSQL, _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "PgSQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.")
                        .ShowAsync();
                }
            }
            return dt;
        }

        /// <summary>
        /// Runs arbitrary query text through ExecuteQuery on the Avalonia UI thread and returns the
        /// table, or an empty table for empty text or on failure. Dispatcher.UIThread.Invoke blocks
        /// the calling thread until the query finishes, and a long query keeps the interface busy
        /// for that time.
        /// </summary>
        public static DataTable GetData(string cmd)
        {
            DataTable dt_result = new DataTable();
            if (string.IsNullOrEmpty(cmd))
            {
                return dt_result;
            }

            #region  Если таблица открывается - ошибка
            try
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    dt_result = ExecuteQuery(cmd, _cs_data);
                });
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "PgSQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера. \r\n" + ex.Message)
                        .ShowAsync();
                }
                return dt_result;
            }

            #endregion
            return dt_result;
        }

        /// <summary>
        /// Async counterpart of GetData, using the two-argument ExecuteQueryAsync. Errors are
        /// logged, the message box appears only when the configured connection fails, and an empty
        /// table is returned.
        /// </summary>
        public async Task<DataTable> GetDataAsync(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return new DataTable(); ;
            }

            #region  Если таблица открывается - ошибка
            try
            {
                return await ExecuteQueryAsync(cmd, _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "PgSQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.")
                        .ShowAsync();
                }
                return new DataTable();
            }

            #endregion
        }

        /// <summary>
        /// Reads the highest stored version for each of kbk, oktmo and okved from mo_dict.versions
        /// as a single row. A select of three subqueries always yields one row, with empty strings
        /// for names that have no entry. So null comes back only when the query failed or the table
        /// came back empty.
        /// </summary>
        public static DictVersions GetDictVersions(int year = 0)
        {
            var sSQL = $@" select 
	                (select max(version) from mo_dict.versions where ""name"" = 'kbk') kbk
	                ,(select max(version) from mo_dict.versions where ""name"" = 'oktmo') oktmo
	                ,(select max(version) from mo_dict.versions where ""name"" = 'okved') okved;";

            DataTable dt = new DataTable();
            try
            {
                dt = ExecuteQuery(sSQL, _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "PgSQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.")
                        .ShowAsync();
                }
                return null;
            }

            return dt.Rows.Count == 0 ? null : new DictVersions { KBK = dt.Rows[0]["kbk"].ToString(), OKTMO = dt.Rows[0]["oktmo"].ToString(), OKVED = dt.Rows[0]["okved"].ToString() };
        }

        /// <summary>
        /// Returns a whole dictionary table by name. Most names map to a fixed query, and any other
        /// name reads mo_dict.&lt;name&gt; filtered by year. For "kbk" the first if sets the year
        /// query and the final else of the following chain rebuilds the same text, so the result is
        /// identical.
        /// </summary>
        public static DataTable GetFullDictData(string name, int year = 0)
        {
            var sSQL = "";

            if (name == "kbk")
            {
                sSQL = $@"select * from mo_dict.kbk where year = {year}";
            }
            if (name == "kbk_exists")
            {
                // kbk_exists takes codes used in bc_kls or in the ENP table, across all years. It
                // keeps one row per code with the alphabetically greatest name, so a code renamed
                // between years appears once.
                sSQL = $@"select k.kod, max(k.naim) naim
                        from (
                            select k.kod, k.naim
                            from mo_dict.kbk k 
                            join (select ""S20300"" val from mo_data.bc_kls group by ""S20300"") d on d.val = k.kod
                            union
                            select k.kod, k.naim 
                            from mo_dict.kbk k 
                            join (select kbk from mo_enp.enp group by kbk) d on d.kbk = k.kod
                            ) k
                        group by k.kod
                        ";
            }
            else if (name == "okved")
            {
                sSQL = $@"select * from mo_dict.okved_all";
            }
            else if (name == "okved_list")
            {
                sSQL = $@"select OKVED,name_str,nachalo,konec from mo_dict.okved";
            }
            else if (name == "okved_list_full")
            {
                sSQL = $@"select * from mo_dict.okved";
            }
            else if (name == "oktmo")
            {
                sSQL = $@"select * from mo_dict.oktmo";
            }
            else if (name == "oktmo_light")
            {
                sSQL = $@"select KOD, NAIM from mo_dict.oktmo";
            }
            else if (name == "reg_budget")
            {
                // reg_budget lists its columns explicitly, so year itself is not in the result.
                sSQL = $@"select OKTMO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKATO from mo_dict.{name} where year = {year}";
            }
            else
            {
                // Fallback for any other name, which is placed into the table name. That table
                // must have a year column.
                sSQL = $@"select * from mo_dict.{name} where year = {year}";
            }

            DataTable dt = new DataTable();
            try
            {
                dt = ExecuteQuery(sSQL, _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "Cервер не отвечает! Попросите сетевого администратора проверить работу сервера.")
                        .ShowAsync();
                }
            }

            List<string> resultList = new List<string>();
            foreach (DataRow drr in dt.Rows)
            {
                resultList.Add(drr.ToString());
            }

            return dt;
        }

        /// <summary>
        /// Reads a dictionary with optional conditions joined by and, and returns at most limit
        /// rows (10000 by default). Filter values always travel as parameters p0, p1, and so on,
        /// while field names are inserted as written. Unlike GetFullDictData, kbk and reg_budget
        /// are not limited to a year here.
        /// </summary>
        public static async Task<DataTable> GetDictDataWithFiltersAsync(string name, List<DictFilterItem>? filters = null, int limit = 10000)
        {
            List<string> whereArray = new List<string>();
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

            string baseQuery;
            if (name == "kbk")
                baseQuery = "select * from mo_dict.kbk";
            else if (name == "okved")
                baseQuery = "select * from mo_dict.okved_all";
            else if (name == "okved_list")
                baseQuery = "select OKVED,name_str,nachalo,konec from mo_dict.okved";
            else if (name == "okved_list_full")
                baseQuery = "select * from mo_dict.okved";
            else if (name == "oktmo")
                baseQuery = "select * from mo_dict.oktmo";
            else if (name == "oktmo_light")
                baseQuery = "select KOD, NAIM from mo_dict.oktmo";
            else if (name == "reg_budget")
                baseQuery = @"select OKTMO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, 
                          BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, 
                          BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKATO 
                   from mo_dict.reg_budget";
            else
                baseQuery = "select * from mo_dict." + name;

            if (filters != null)
            {
                int paramIndex = 0;
                foreach (var filter in filters)
                {
                    string paramName = $"p{paramIndex}";
                    string condition;
                    // StartsWith and Contains cast the field to text and use ILIKE, so matching
                    // ignores case and also works on numeric columns. Equals compares the column
                    // directly. Any type not listed falls into the Contains branch.
                    switch (filter.Type)
                    {
                        case DictFilterType.Equals:
                            condition = filter.Field + " = @" + paramName;
                            parameters.Add(new NpgsqlParameter(paramName, filter.Value ?? DBNull.Value));
                            break;
                        case DictFilterType.StartsWith:
                            condition = filter.Field + "::text ILIKE @" + paramName;
                            parameters.Add(new NpgsqlParameter(paramName, $"{filter.Value}%"));
                            break;
                        case DictFilterType.Contains:
                        default:
                            condition = filter.Field + "::text ILIKE @" + paramName;
                            parameters.Add(new NpgsqlParameter(paramName, $"%{filter.Value}%"));
                            break;
                    }
                    whereArray.Add(condition);
                    paramIndex++;
                }
            }

            // Take the filters kod StartsWith "18" and naim Contains "tax" on "kbk". The text
            // becomes select * from mo_dict.kbk  where kod::text ILIKE @p0 and naim::text ILIKE
            // @p1 limit 10000, with p0 = "18%" and p1 = "%tax%". Without filters, only the limit
            // is appended.
            string whereClause = whereArray.Count > 0 ? " where " + string.Join(" and ", whereArray) : "";
            string sSQL = $"{baseQuery} {whereClause} limit {limit}";

            try
            {
                // Errors from the query are logged, answered with a message box only if the
                // configured connection fails, and turned into an empty table.
                return await ExecuteQueryAsync(sSQL, _cs_data, parameters);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "PgSQL сервер не отвечает!")
                        .ShowAsync();
                }
                return new DataTable();
            }
        }

        /// <summary>
        /// Lists codes that occur in bc_kls but have no dictionary row, with an empty NAIM column
        /// so the result has the same shape as a dictionary table. Only kbk (field S20300) and
        /// oktmo (field S20200) are supported; other names return an empty table at once. Empty
        /// codes are excluded. The KBK check ignores the dictionary year, so a code present in any
        /// year counts as defined.
        /// </summary>
        public static DataTable GetUndefinedDictData(string name, int year = 0)
        {
            var sSQL = "";

            if (name == "kbk")
            {
                sSQL = $@"select d.""S20300"" KOD,'' NAIM 
                        from (select distinct ""S20300"" from mo_data.bc_kls) d 
                        LEFT JOIN mo_dict.KBK k  ON k.KOD = d.""S20300"" 
                        where k.KOD is null and d.""S20300"" != ''";
            }
            else if (name == "oktmo")
            {
                sSQL = $@"select d.""S20200"" KOD,'' NAIM
                        from (select distinct ""S20200"" from mo_data.bc_kls) d 
                        LEFT JOIN mo_dict.oktmo k  ON k.KOD = d.""S20200"" 
                        where k.KOD is null and d.""S20200"" != ''";
            }
            else
            {
                return new DataTable();
            }

            DataTable dt = new DataTable();
            try
            {
                dt = ExecuteQuery(sSQL, _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (!CheckConnection(Properties.ConnectionSettings.Default._cs_data))
                {
                    var box_res = MessageBoxManager
                        .GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.")
                        .ShowAsync();
                }
                return dt;
            }
            return dt;
        }
        #endregion
        #region Добавление записей в БД
        /// <summary>
        /// Replaces the whole okved_all dictionary. All rows are deleted first, then the list is
        /// inserted in batches as in BulkInsertBcKls: row 0 alone, then up to 10000 rows a
        /// statement. Values are written into the SQL text inside quotes. The delete and the
        /// inserts use different connections and no transaction, so an insert failure leaves only
        /// the batches already sent.
        /// </summary>
        public static void BulkInsertOKVED(List<OKVED> list)
        {
            ExecuteNonQuery($@"DELETE from mo_dict.okved_all;", _cs_data);

            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();

                for (int i = 0; i < list.Count; i++)
                {
                    OKVED dict = list[i];
                    parts.Add($"(N'{dict.razdel}',N'{dict.kod}','{dict.naim}','{dict.text}')");
                    if (i % 10000 == 0 || i == list.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder("INSERT INTO mo_dict.okved_all(\"razdel\",\"kod\",\"naim\",\"text\") VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.ExecuteNonQuery();
                        }
                        parts = new List<string>();
                    }
                }
            }
        }

        /// <summary>
        /// Same replace-all pattern for mo_dict.oktmo: delete everything, then insert the list in
        /// batches with the values written into the text.
        /// </summary>
        public static void BulkInsertOKTMO(List<OKTMO> list)
        {
            ExecuteNonQuery($@"DELETE from mo_dict.oktmo;", _cs_data);

            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();

                for (int i = 0; i < list.Count; i++)
                {
                    OKTMO dict = list[i];
                    parts.Add($"('{dict.kod}',N'{dict.razdel}',N'{dict.naim}',N'{dict.centrum}',N'{dict.coment}')");
                    if (i % 10000 == 0 || i == list.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder("INSERT INTO mo_dict.oktmo(\"kod\",\"razdel\",\"naim\",\"centrum\",\"coment\") VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.ExecuteNonQuery();
                        }
                        parts = new List<string>();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the KBK entries of one year, leaving other years untouched. The year is taken
        /// from the first element, so every element is expected to carry that year. An empty list
        /// throws on list[0] before anything is deleted.
        /// </summary>
        public static void BulkInsertKBK(List<KBK> list)
        {
            ExecuteNonQuery($@"DELETE from mo_dict.kbk where year = {list[0].year};", _cs_data);

            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();

                for (int i = 0; i < list.Count; i++)
                {
                    KBK dict = list[i];
                    parts.Add($"('{dict.kod}',N'{dict.naim}',{dict.year})");
                    if (i % 10000 == 0 || i == list.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder("INSERT INTO mo_dict.kbk(kod,naim,year) VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.ExecuteNonQuery();
                        }
                        parts = new List<string>();
                    }
                }
            }
        }

        /// <summary>
        /// Tops up mo_dict.listkbk2 from the KBK dictionary. Rows with Id 0, which this method
        /// itself inserts, are removed first and then rebuilt, so rows kept with other ids survive
        /// and repeated runs do not pile up. Each branch of the union adds codes starting with 182
        /// to one parent id when they are not yet under that parent.
        /// </summary>
        public static void UpdateKbkList()
        {
            // Each branch picks codes by one of four rules. The first is characters 12 and 13:
            // '01' for parent 10, '02' for 13, neither for 17. The second is the five characters
            // from position 4, or nine for some parents, matching codes already under that parent;
            // for 25 and 26 only rows whose Data_End equals the fixed end value count. The third
            // is a fixed list of segments for 20, and the fourth a name pattern for 27, 28, 31 and
            // 32. Names are cut to 800 characters. mo_dict.kbk is not filtered by year, so a code
            // present in several years is added once per year.
            ExecuteNonQuery(@"                
                delete from mo_dict.listkbk2 where Id = 0;
                INSERT INTO mo_dict.listkbk2 (Id,IdParent, KBK, NAIM, Data_Begin, Data_End) 
                select Id,IdParent, KBK, left(NAIM,800), Data_Begin, Data_End from (
                select 0 Id,10 IdParent,kod KBK,naim NAIM, '2015-01-01 00:00:00' Data_Begin, '2079-01-01 00:00:00' Data_End
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 10 )
	                and kod like '182%'
	                and substring(kod,12,2) = '01'
                union all	
                select 0,11,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 11 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 11)
                union all	
                select 0,12,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 12 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 12)
                union all	
                select 0,13,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 13 )
	                and kod like '182%'
	                and substring(kod,12,2) = '02'
                union all
                select 0,14,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 14 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 14)
                union all	
                select 0,15,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 15 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 15)
                union all	
                select 0,16,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 16 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 9 ) in (select distinct SUBSTRING( kbk, 4, 9 ) from mo_dict.listkbk2 where idparent = 16)
                union all	
                select 0,17,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 17 )
	                and kod like '182%'
	                and substring(kod,12,2) not in ('01','02')
                union all	
                select 0,18,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 18 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 18)
                union all	
                select 0,19,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 19 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 19)
                union all	
                select 0,20,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 20 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in ('10501', '10502', '10503','10504')
                union all
                select 0,21,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 21 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 5 ) in (select distinct SUBSTRING( kbk, 4, 5 ) from mo_dict.listkbk2 where idparent = 21)
                union all	
                select 0,22,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 22 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 9 ) in (select distinct SUBSTRING( kbk, 4, 9 ) from mo_dict.listkbk2 where idparent = 22)
                union all	
                select 0,23,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 23 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 9 ) in (select distinct SUBSTRING( kbk, 4, 9 ) from mo_dict.listkbk2 where idparent = 23)
                union all	
                select 0,24,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 24 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 9 ) in (select distinct SUBSTRING( kbk, 4, 9 ) from mo_dict.listkbk2 where idparent = 24)
                union all	
                select 0,25,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 25 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 9 ) in (select distinct SUBSTRING( kbk, 4, 9 ) from mo_dict.listkbk2 where idparent = 25 and Data_End = '2079-01-01 00:00:00')
                union all	
                select 0,26,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 26 )
	                and kod like '182%'
	                and SUBSTRING( kod, 4, 9 ) in (select distinct SUBSTRING( kbk, 4, 9 ) from mo_dict.listkbk2 where idparent = 26 and Data_End = '2079-01-01 00:00:00')
                union all	
                select 0,27,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 27 )
	                and kod like '182%'
	                and naim like '%Акцизы на вина%'
                union all	
                select 0,28,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 28 )
	                and kod like '182%'
	                and naim like '%Акцизы на пиво%'
                union all	
                select 0,31,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 31 )
	                and kod like '182%'
	                and naim like '%Акцизы на алкогольную продукцию%до 9%'
                union all	
                select 0,32,kod,naim, '2015-01-01 00:00:00', '2079-01-01 00:00:00'
                from mo_dict.kbk k
                where kod not in ( select kbk from mo_dict.listkbk2 where idparent = 32 )
	                and kod like '182%'
	                and naim like '%Акцизы на алкогольную продукцию%свыше%'
                ) t;", _cs_data);
        }

        /// <summary>
        /// Replaces the whole mo_dict.okved table with the list, batched as in BulkInsertBcKls; id
        /// is written into the text as a number.
        /// </summary>
        public static void BulkInsertOKVEDList(List<OKVEDList> list)
        {
            ExecuteNonQuery($@"DELETE from mo_dict.okved;", _cs_data);

            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

                for (int i = 0; i < list.Count; i++)
                {
                    OKVEDList dict = list[i];
                    parts.Add($"({dict.id},@t{i}[1],@t{i}[2],@t{i}[3],@t{i}[4],@t{i}[5],@t{i}[6],@t{i}[7])");
                    // The text fields go as one text[] parameter a row (@t{i}[1] to @t{i}[7]).
                    parameters.Add(new NpgsqlParameter($"t{i}", new[] { dict.name_str ?? "", dict.OKVED ?? "", dict.Kod_str ?? "", dict.nachalo ?? "", dict.konec ?? "", dict.Kod_str1 ?? "", dict.adm ?? "" }));
                    if (i % 10000 == 0 || i == list.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder("INSERT INTO mo_dict.okved(id, name_str, OKVED, Kod_str, nachalo, konec, Kod_str1, adm) VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.Parameters.AddRange(parameters.ToArray());
                            pgCommand.ExecuteNonQuery();
                        }
                        parts = new List<string>();
                        parameters = new List<NpgsqlParameter>();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the federal budget rows of one year, batched as in BulkInsertBcKls. KOD and
        /// NAIM travel in the array parameter, and each rate is written as quoted text and cast to
        /// decimal(18,8) on the server.
        /// </summary>
        public static void BulkInsertFedBudget(List<FedBudget> list, int year)
        {
            ExecuteNonQuery($@" delete from mo_dict.fed_budget where year = {year};", _cs_data);
            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

                for (int i = 0; i < list.Count; i++)
                {
                    FedBudget dict = list[i];
                    parts.Add($@"(@t{i}[1], @t{i}[2], CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year})");
                    // The text fields go as one text[] parameter a row (@t{i}[1] to @t{i}[2]).
                    parameters.Add(new NpgsqlParameter($"t{i}", new[] { dict.KOD ?? "", dict.NAIM ?? "" }));
                    if (i % 10000 == 0 || i == list.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder(@"INSERT INTO mo_dict.fed_budget (KOD, NAIM, FED_BUD, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, year) VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.Parameters.AddRange(parameters.ToArray());
                            pgCommand.ExecuteNonQuery();
                        }
                        parts = new List<string>();
                        parameters = new List<NpgsqlParameter>();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the federal budget of distYear with a copy of the rows of srcYear. The delete
        /// runs first, so when both years are equal the year is emptied and nothing is copied back.
        /// </summary>
        public static void CopyFedBudget(int srcYear, int distYear)
        {
            ExecuteNonQuery(@"delete from mo_dict.fed_budget where year = @dist;
                insert into mo_dict.fed_budget (kod, naim, fed_bud, reg_bud, bud_m_mr, bud_m_p, bud_m_go, bud_m_dop, bud_m_gd, bud_m_vr, bud_m_ps, bud_dr_reg, bud_ffoms, bud_tfoms, bud_fss, bud_pfr, year)
                select kod, naim, fed_bud, reg_bud, bud_m_mr, bud_m_p, bud_m_go, bud_m_dop, bud_m_gd, bud_m_vr, bud_m_ps, bud_dr_reg, bud_ffoms, bud_tfoms, bud_fss, bud_pfr, @dist
                from mo_dict.fed_budget where year = @src;", _cs_data,
                new List<NpgsqlParameter> { new NpgsqlParameter("src", srcYear), new NpgsqlParameter("dist", distYear) });
        }

        /// <summary>
        /// Same copy for regional budget rows, including OKATO and OKTMO. Equal years likewise
        /// leave the year empty.
        /// </summary>
        public static void CopyRegBudget(int srcYear, int distYear)
        {
            ExecuteNonQuery(@"delete from mo_dict.reg_budget where year = @dist;
                insert into mo_dict.reg_budget (okato, kod, naim, reg_bud, bud_m_mr, bud_m_p, bud_m_go, bud_m_dop, bud_m_gd, bud_m_vr, bud_m_ps, bud_dr_reg, bud_ffoms, bud_tfoms, bud_fss, bud_pfr, oktmo, year)
                select okato, kod, naim, reg_bud, bud_m_mr, bud_m_p, bud_m_go, bud_m_dop, bud_m_gd, bud_m_vr, bud_m_ps, bud_dr_reg, bud_ffoms, bud_tfoms, bud_fss, bud_pfr, oktmo, @dist
                from mo_dict.reg_budget where year = @src;", _cs_data,
                new List<NpgsqlParameter> { new NpgsqlParameter("src", srcYear), new NpgsqlParameter("dist", distYear) });
        }

        public static void BulkInsertRegBudget(List<RegBudget> list, int year)
        {
            ExecuteNonQuery($@" delete from mo_dict.reg_budget where year = {year};", _cs_data);
            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

                for (int i = 0; i < list.Count; i++)
                {
                    RegBudget dict = list[i];
                    parts.Add($@"(@t{i}[1], @t{i}[2], @t{i}[3], CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), @t{i}[4], {year})");
                    // The text fields go as one text[] parameter a row (@t{i}[1] to @t{i}[4]).
                    parameters.Add(new NpgsqlParameter($"t{i}", new[] { dict.OKATO ?? "", dict.KOD ?? "", dict.NAIM ?? "", dict.OKTMO ?? "" }));
                    if (i % 10000 == 0 || i == list.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder(@"INSERT INTO mo_dict.reg_budget (OKATO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKTMO, year) VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            pgCommand.Parameters.AddRange(parameters.ToArray());
                            pgCommand.ExecuteNonQuery();
                        }
                        parts = new List<string>();
                        parameters = new List<NpgsqlParameter>();
                    }
                }
            }
        }

        #endregion
        #region Модификация записей
        /// <summary>
        /// Edits one KBK entry. modType 0 inserts, 1 replaces it by deleting and inserting through
        /// recursive calls, and 2 deletes; other values do nothing. Deletes match the code only, so
        /// an update removes that code from every year and re-adds it just for kbk.year. For a bulk
        /// delete the KodList items are joined with commas as they are, so each must already be a
        /// quoted literal: the items 'A' and 'B' give in ('A','B').
        /// </summary>
        public static void ModifyKBK(KBK kbk, int modType, List<string> KodList = null)
        {
            var sSQL = "";
            if (modType == 0)//добавление
            {
                sSQL = $@"INSERT INTO mo_dict.kbk(kod,naim,year) select @kod,@naim,{kbk.year} ";
            }
            // In the update case sSQL stays "", so after the two recursive calls nothing more runs
            // here.
            if (modType == 1)//обновление
            {
                ModifyKBK(kbk, 2);
                ModifyKBK(kbk, 0);
            }
            if (modType == 2)//Удаление
            {
                if (KodList == null || KodList.Count == 0)
                {
                    sSQL = "DELETE from mo_dict.kbk where kod = '" + kbk.kod + "' ";
                }
                else
                {
                    sSQL = "DELETE from mo_dict.kbk where kod in (" + string.Join(",", KodList.ToArray()) + ") ";
                }
            }
            try
            {
                if (sSQL != "")
                {
                    // kod and naim are supplied with every statement; only the insert text refers
                    // to them.
                    ExecuteNonQuery(sSQL, _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("kod", kbk.kod ?? ""), new NpgsqlParameter("naim", kbk.naim ?? "") });
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Same add, replace and delete scheme for OKTMO entries, with the values written into the
        /// text rather than passed as parameters.
        /// </summary>
        public static void ModifyOKTMO(OKTMO oktmo, int modType, List<string> KodList = null)
        {
            var sSQL = "";
            if (modType == 0)//добавление
            {
                sSQL = $"INSERT INTO mo_dict.oktmo(KOD,RAZDEL,NAIM,CENTRUM,COMENT) select '{oktmo.kod}',N'{oktmo.razdel}',N'{oktmo.naim}',N'{oktmo.centrum}',N'{oktmo.coment}'";
            }
            if (modType == 1)//обновление
            {
                ModifyOKTMO(oktmo, 2);
                ModifyOKTMO(oktmo, 0);
            }
            if (modType == 2)//Удаление
            {
                if (KodList == null || KodList.Count == 0)
                {
                    sSQL = "DELETE from mo_dict.oktmo where kod = '" + oktmo.kod + "' ";
                }
                else
                {
                    sSQL = "DELETE from mo_dict.oktmo where kod in (" + string.Join(",", KodList.ToArray()) + ") ";
                }
            }
            try
            {
                if (sSQL != "")
                {
                    ExecuteNonQuery(sSQL, _cs_data);
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Same scheme for okved_all, with deletes matching on KOD.
        /// </summary>
        public static void ModifyOKVED(OKVED okved, int modType, List<string> KodList = null)
        {
            var sSQL = "";
            if (modType == 0)//добавление
            {
                sSQL = $"INSERT INTO mo_dict.okved_all(RAZDEL,KOD,NAIM,TEXT) select N'{okved.razdel}',N'{okved.kod}','{okved.naim}','{okved.text}'";
            }
            if (modType == 1)//обновление
            {
                ModifyOKVED(okved, 2);
                ModifyOKVED(okved, 0);
            }
            if (modType == 2)//Удаление
            {
                if (KodList == null || KodList.Count == 0)
                {
                    sSQL = "DELETE from mo_dict.okved_all where KOD = '" + okved.kod + "' ";
                }
                else
                {
                    sSQL = "DELETE from mo_dict.okved_all where KOD in (" + string.Join(",", KodList.ToArray()) + ") ";
                }
            }
            try
            {
                if (sSQL != "")
                {
                    ExecuteNonQuery(sSQL, _cs_data);
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Same scheme for mo_dict.okved, keyed on the OKVED column. The insert fills only
        /// name_str, OKVED, nachalo and konec, and leaves id and the other columns to the table's
        /// defaults.
        /// </summary>
        public static void ModifyOKVEDList(OKVEDList okved, int modType, List<string> KodList = null)
        {
            var sSQL = "";
            if (modType == 0)//добавление
            {
                sSQL = $"INSERT INTO mo_dict.okved(name_str, OKVED, nachalo, konec) select @name_str,@okved,@nachalo,@konec";
            }
            if (modType == 1)//обновление
            {
                ModifyOKVEDList(okved, 2);
                ModifyOKVEDList(okved, 0);
            }
            if (modType == 2)//Удаление
            {
                if (KodList == null || KodList.Count == 0)
                {
                    sSQL = "DELETE from mo_dict.okved where OKVED = '" + okved.OKVED + "' ";
                }
                else
                {
                    sSQL = "DELETE from mo_dict.okved where OKVED in (" + string.Join(",", KodList.ToArray()) + ") ";
                }
            }
            try
            {
                if (sSQL != "")
                {
                    ExecuteNonQuery(sSQL, _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("name_str", okved.name_str ?? ""), new NpgsqlParameter("okved", okved.OKVED ?? ""),
                        new NpgsqlParameter("nachalo", okved.nachalo ?? ""), new NpgsqlParameter("konec", okved.konec ?? "") });
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Edits the federal budget rows of a year. With auto false it works per code: 0 removes
        /// the code's row for the year and inserts the new one, so adding acts as an upsert; 1 runs
        /// delete then add; 2 deletes by KOD or by a list of already quoted literals. With auto
        /// true it writes the same rates to many codes at once, taken from the KBK dictionary of
        /// that year.
        /// </summary>
        public static void ModifyFedBudget(FedBudget dict, int modType, int year, bool auto = false, List<string>? KodList = null)
        {
            var sSQL = "";

            if (!auto)
            {
                if (modType == 0)//добавление
                {
                    ModifyFedBudget(dict, 2, year);

                    sSQL = $@"INSERT INTO mo_dict.fed_budget
                        (KOD, NAIM, FED_BUD, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, year)
                        select @kod, @naim, CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year}";
                }
                // Update calls delete and then add, and add deletes again before inserting, so the
                // row is removed twice and inserted once.
                if (modType == 1)//обновление
                {
                    ModifyFedBudget(dict, 2, year);
                    ModifyFedBudget(dict, 0, year);
                }
                if (modType == 2)//Удаление
                {
                    if (KodList == null || KodList.Count == 0)
                    {
                        sSQL = $"DELETE from mo_dict.fed_budget where KOD = '{dict.KOD}'  and year = {year}";
                    }
                    else
                    {
                        sSQL = $"DELETE from mo_dict.fed_budget where KOD in ({String.Join(",", KodList.ToArray())})  and year = {year}";
                    }
                }
            }
            else
            {
                // Without a list, the whole year is cleared. It is refilled with one row for each
                // dictionary code of that year starting with 1821, all carrying the rates of dict.
                if (KodList == null)
                {
                    sSQL = $@" delete from mo_dict.fed_budget where year = {year};
                        INSERT INTO mo_dict.fed_budget
                        (KOD, NAIM, FED_BUD, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, year)
                        select k.kod, k.naim, CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year}
                        from (select * from mo_dict.kbk where year = {year} and  kod like '1821%') k;
                        ";
                }
                else
                {
                    // With a list, only the listed codes are replaced, and they are not limited to
                    // the 1821 prefix. Codes missing from that year's dictionary are deleted and
                    // not inserted again.
                    sSQL = $@"  delete from mo_dict.fed_budget where year = {year} and kod in ({String.Join(",", KodList.ToArray())});
                        INSERT INTO mo_dict.fed_budget
                        (KOD, NAIM, FED_BUD, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, year)
                        select k.kod, k.naim, CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year}
                        from mo_dict.kbk k where year = {year} and k.kod in ({String.Join(",", KodList.ToArray())});
                        ";
                }
            }

            try
            {
                if (sSQL != "")
                {
                    // A blank rate produces CAST('' AS decimal(18,8)). Replacing it with '0' turns
                    // blank rates into zero, so a blank BUD_FSS is stored as 0.
                    ExecuteNonQuery(sSQL.Replace("CAST('' AS decimal(18,8))", "CAST('0' AS decimal(18,8))"), _cs_data,
                        new List<NpgsqlParameter> { new NpgsqlParameter("kod", dict.KOD ?? ""), new NpgsqlParameter("naim", dict.NAIM ?? "") });
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Regional counterpart of ModifyFedBudget, with rows keyed on code, OKTMO and year. A
        /// single delete matches KOD and OKTMO, while a list delete matches the listed codes for
        /// every OKTMO of the year.
        /// </summary>
        public static void ModifyRegBudget(RegBudget dict, int modType, int year, bool auto = false, List<string>? KodList = null, List<string> OKTMOList = null)
        {
            var sSQL = "";

            if (!auto)
            {
                if (modType == 0)//добавление
                {
                    ModifyRegBudget(dict, 2, year);

                    sSQL = $@"INSERT INTO mo_dict.reg_budget
                                (OKATO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKTMO, year)
                                select @okato, @kod, @naim, CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), @oktmo, {year}";
                }
                if (modType == 1)//обновление
                {
                    ModifyRegBudget(dict, 2, year);
                    ModifyRegBudget(dict, 0, year);
                }
                if (modType == 2)//Удаление
                {
                    if (KodList == null || KodList.Count == 0)
                    {
                        sSQL = $"DELETE from mo_dict.reg_budget where KOD = '{dict.KOD}' and  OKTMO = '{dict.OKTMO}' and year = {year}  ";
                    }
                    else
                    {
                        sSQL = $"DELETE from mo_dict.reg_budget where KOD in ({String.Join(",", KodList.ToArray())}) and year = {year} ";
                    }
                }
            }
            else
            {
                // Without a code list, the year is rebuilt as the cross product of the dictionary
                // codes starting with 1821 and every non-empty S20200 value in bc_kls. For
                // example, 3 codes and 4 OKTMO values give 12 rows, all with blank OKATO and the
                // rates of dict.
                if (KodList == null)
                {
                    sSQL = $@" delete from mo_dict.reg_budget where year = {year};
                        INSERT INTO mo_dict.reg_budget
                        (OKATO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKTMO, year)
                        select '' OKATO, k.kod, k.naim, CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), d.OKTMO, {year}
                        from (select * from mo_dict.kbk where year = {year} and  kod like '1821%') k, (select distinct ""S20200"" as OKTMO from mo_data.bc_kls where coalesce(""S20200"",'') != '') d ;
                        ";
                }
                else
                {
                    // One delete and insert pair is appended for each OKTMO, and all pairs are
                    // sent as one command. OKTMOList must be non-null when KodList is given. An
                    // empty OKTMOList leaves sSQL empty, so nothing runs.
                    foreach (var oktmo in OKTMOList)
                    {
                        sSQL += $@"  delete from mo_dict.reg_budget where year = {year} and oktmo = '{oktmo}' and kod in ({String.Join(",", KodList.ToArray())});
                        INSERT INTO mo_dict.reg_budget
                        (OKATO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKTMO, year)
                        select '' OKATO, k.kod, k.naim, CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), '{oktmo}', {year}
                        from mo_dict.kbk k where year = {year} and  k.kod in ({String.Join(",", KodList.ToArray())});
                        ";
                    }
                }
            }
            try
            {
                if (sSQL != "")
                {
                    // Same blank-rate substitution as in ModifyFedBudget.
                    ExecuteNonQuery(sSQL.Replace("CAST('' AS decimal(18,8))", "CAST('0' AS decimal(18,8))"), _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("okato", dict.OKATO ?? ""),
                        new NpgsqlParameter("kod", dict.KOD ?? ""), new NpgsqlParameter("naim", dict.NAIM ?? ""), new NpgsqlParameter("oktmo", dict.OKTMO ?? "") });
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }
        #endregion
        #region Изменение даты обновления справочников
        /// <summary>
        /// Sets the version of an existing entry in mo_dict.versions, matching the lower-cased
        /// name. When no row has that name, nothing is inserted and the call changes nothing.
        /// </summary>
        public static void UpdateDictVersions(string dict, string version, int year = 0)
        {
            ExecuteNonQuery($"update mo_dict.versions set version = '{version}'  where \"name\" = '{dict.ToLower()}'; ", _cs_data);
        }
        #endregion
        #region Работа с ЕНП
        /// <summary>
        /// Appends ENP rows in batches as in BulkInsertBcKls. Nothing is deleted first, so an
        /// earlier load must be cleared separately, for instance through ImportSMEVLog step 0 or
        /// DeleteEnp. Apostrophes are doubled only in Naim; Summ uses the invariant culture and
        /// Date the yyyy.MM.dd form.
        /// </summary>
        public static void BulkInsertEnp(List<ENP> enpList)
        {
            using (var connection = new NpgsqlConnection(_cs_data))
            {
                connection.Open();
                List<string> parts = new List<string>();

                for (int i = 0; i < enpList.Count; i++)
                {
                    ENP enp = enpList[i];
                    parts.Add($"({enp.FileID}, '{enp.Naim.Replace("'", "''")}','{enp.INN}','{enp.KPP}',{enp.Summ.ToString(CultureInfo.InvariantCulture)},'{string.Format("{0:yyyy.MM.dd}", enp.Date)}','{enp.Oktmo}','{enp.INNAdb}','{enp.KPPAdb}','{enp.KBK}')");
                    if (i % 10000 == 0 || i == enpList.Count - 1)
                    {
                        StringBuilder commandText = new StringBuilder("INSERT INTO \"mo_enp\".\"enp\"(\"file_id\",\"naim\",\"inn\",\"kpp\",\"summ\",\"date\",\"oktmo\",\"inn_adb\",\"kpp_adb\",\"kbk\") VALUES ");
                        commandText.Append(string.Join(",", parts));
                        commandText.Append(";");

                        using (var pgCommand = new NpgsqlCommand(commandText.ToString(), connection))
                        {
                            pgCommand.CommandType = CommandType.Text;
                            pgCommand.CommandTimeout = 36000;
                            // Unlike most methods here, a failed batch is logged and rethrown, so
                            // the caller learns of it. Batches already sent stay in the table.
                            try
                            {
                                pgCommand.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                Services.Logger.Error(ex);
                                throw;
                            }
                        }
                        parts = new List<string>();
                    }
                }
            }
        }

        /// <summary>
        /// Removes one ENP import: rows, then file_info, then the log. Each is its own statement,
        /// whose errors ExecuteNonQuery logs and swallows.
        /// </summary>
        public static void DeleteEnp(int fileID)
        {
            try
            {
                ExecuteNonQuery($"delete from mo_enp.enp where \"file_id\" = {fileID} ", _cs_data);
                ExecuteNonQuery($"delete from mo_enp.file_info where file_id = {fileID}", _cs_data);
                ExecuteNonQuery($"delete from mo_enp.import_log where file_id = {fileID}", _cs_data);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Finds an ENP import by path and deletes it, doubling backslashes as ImportSMEVLog does
        /// when storing. An empty result from a failed or missing lookup leaves fileID at 0. A
        /// non-numeric value is logged and likewise skipped.
        /// </summary>
        public static void DeleteEnp(string filePath)
        {
            var fileID = 0;
            // This lookup goes through _cs_auth, while ImportSMEVLog writes the log through
            // _cs_data.
            string? result2 = ExecuteScalar("select file_id from  mo_enp.import_log where file_path = '" + filePath.Replace("\\", "\\\\") + "'; ", _cs_auth);
            if (!string.IsNullOrEmpty(result2))
            {
                try
                {
                    fileID = Convert.ToInt32(result2);
                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                }
            }

            if (fileID != 0)
            {
                DeleteEnp(fileID);
            }
        }

        /// <summary>
        /// Tracks an ENP import in three steps, mirroring ImportLog. Step 0 clears a previous
        /// import of the same path, creates the file_info and log rows, and returns the new id.
        /// Step 1 marks success and records the covered date range; step 2 marks failure and
        /// deletes the inserted rows. Steps 1 and 2 use smev.fileID, which the caller must set from
        /// the result of step 0. message is stored with apostrophes doubled, and other steps return
        /// null.
        /// </summary>
        public static int? ImportSMEVLog(SMEVFile smev, int step, string message = "")
        {
            if (step == 0)// В начале импорта добавлется инфа о запуске импорта
            {
                int fileID = 0;

                string? result2 = ExecuteScalar("select file_id from mo_enp.import_log where file_path = @path; ", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("path", smev.filePath.Replace("\\", "\\\\")) });
                // An empty result from a missing row or a failure does not parse, so fileID stays
                // 0 and no cleanup runs.
                if (result2 != null && int.TryParse(result2, out int result))
                {
                    fileID = result;
                }
                if (fileID != 0) 
                {
                    DeleteEnp(fileID);
                }

                // The file name is quoted with apostrophes doubled. The type, request and response
                // ids are written as quoted text, and the message number and count as bare
                // numbers.
                ExecuteNonQuery($"insert into mo_enp.file_info (\"file_name\",\"file_type\",\"request_id\",\"response_id\",\"message_number\",\"message_count\")" +
                                $" VALUES( '{smev.fileName.Replace("'", "''")}','{smev.SMEVType}','{smev.RequestID}','{smev.ResponseID}',{smev.MessageNumber},{smev.MessageCount});", _cs_data);
                // The scalar text goes straight to Convert.ToInt32. A failed lookup or a NULL max
                // yields "", which throws FormatException out of the method.
                fileID = Convert.ToInt32(ExecuteScalar("select max(file_id) file_id from mo_enp.file_info where file_name = @name; ", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("name", smev.fileName) }));
                ExecuteNonQuery($"insert into mo_enp.import_log (file_id, file_path, import_data, import_status) " +
                                $" VALUES( {fileID}, @path, now(),'Загружается');", _cs_data, new List<NpgsqlParameter> { new NpgsqlParameter("path", smev.filePath.Replace("\\", "\\\\")) });
                return fileID;
            }
            if (step == 1)
            {
                ExecuteNonQuery($"update mo_enp.import_log set import_end_date = now(), import_status = 'Успешно загружен', import_message = '{message.Replace("'", "''")}' where file_id = {smev.fileID}", _cs_data);

                // date_from and date_to become the earliest and latest enp.date of the file; with
                // no rows both are NULL. CkeckEnpPeriod compares new loads against these values.
                ExecuteNonQuery($@"update mo_enp.file_info
                                    set date_from = (select min(""date"") from mo_enp.enp where file_id = file_info.file_id)
	                                    ,date_to = (select max(""date"") from mo_enp.enp where file_id = file_info.file_id)                                    
                                    where file_id = {smev.fileID}", _cs_data);
                return smev.fileID;
            }
            
            // file_info and the log row stay, so the failed load remains visible with its message
            // in GetSMEVDataLog.
            if (step == 2)// В случае ошибки необходимо удалить данные по этой загрузке
            {
                ExecuteNonQuery($"update mo_enp.import_log set import_end_date = now(), import_status = 'Загружен с ошибкой', import_message = '{message.Replace("'", "''")}' where file_id = {smev.fileID}", _cs_data);
                ExecuteNonQuery($"delete from mo_enp.enp where file_id = {smev.fileID}", _cs_data);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Lists ENP imports with their file details, optionally by import date range and SMEV
        /// type. Columns carry Russian display aliases, and the mapping below reads them back by
        /// the same names. SMEVType.ALL drops the type condition; any other value is compared by
        /// its enum name.
        /// </summary>
        public static List<ImportENPLog> GetSMEVDataLog(DateTime? startDate = null, DateTime? endDate = null, SMEVType smevType = SMEVType.ALL)
        {

            // The start bound compares the timestamp with the start date at midnight, and the end
            // bound compares the date part, so both days are included in full.
            DataTable dt = ExecuteQuery($@"select
                                                l.file_id ""ID""
                                                ,l.file_path ""Путь к файлу""
	                                            ,l.import_data ""Дата загрузки""
	                                            ,l.import_end_date ""Дата окончания загрузки""
	                                            ,l.import_status ""Статус загрузки""
	                                            ,l.import_message ""Сообщение об ошибке""
                                                ,f.file_name ""Наименование файла""
	                                            ,f.file_type ""Тип сведений""
                                                ,f.request_id ""Идентификатор запроса""
                                                ,f.response_id ""Идентификатор ответа""
                                                ,f.message_number ""Порядковый номер сообщения""
                                                ,f.message_count ""Количество сообщений""
                                                ,f.date_from ""Дата начала выборки""
                                                ,f.date_to ""Дата конца выборки""
                                            from mo_enp.import_log l
                                            join mo_enp.file_info f on l.file_id = f.file_id
                                            where 1 = 1
                                             {(startDate == null ? "" : " and l.import_data >= date('" + string.Format("{0:yyyy.MM.dd}", startDate) + "') ")}
                                             {(endDate == null ? "" : " and l.import_data::date <= date('" + string.Format("{0:yyyy.MM.dd}", endDate) + "') ")}
                                             {(smevType == SMEVType.ALL ? "" : $" and f.file_type = '{smevType}' ")}
                                ", _cs_data
                               );
            List<ImportENPLog> importLogs = new List<ImportENPLog>();
            // Every value becomes text except the id. Renaming an alias in the query makes the
            // matching lookup here throw.
            foreach (DataRow dr in dt.Rows)
            {
                importLogs.Add(new ImportENPLog
                {
                    file_id = Convert.ToInt32(dr["ID"].ToString()),
                    file_path = dr["Путь к файлу"].ToString(),
                    import_data = dr["Дата загрузки"].ToString(),
                    import_end_date = dr["Дата окончания загрузки"].ToString(),
                    import_status = dr["Статус загрузки"].ToString(),
                    import_message = dr["Сообщение об ошибке"].ToString(),
                    file_name = dr["Наименование файла"].ToString(),
                    file_type = dr["Тип сведений"].ToString(),
                    request_id = dr["Идентификатор запроса"].ToString(),
                    response_id = dr["Идентификатор ответа"].ToString(),
                    message_number = dr["Порядковый номер сообщения"].ToString(),
                    message_count = dr["Количество сообщений"].ToString(),
                    date_from = dr["Дата начала выборки"].ToString(),
                    date_to = dr["Дата конца выборки"].ToString()
                });
            }
            return importLogs;
        }

        /// <summary>
        /// Same query as GetSMEVDataLog, returned as the table itself with the aliases as column
        /// headers. Keep the two texts identical.
        /// </summary>
        public static DataTable GetSMEVDataLogDT(DateTime? startDate = null, DateTime? endDate = null, SMEVType smevType = SMEVType.ALL)
        {
            DataTable dt = ExecuteQuery($@"select
                                                l.file_id ""ID""
                                                ,l.file_path ""Путь к файлу""
	                                            ,l.import_data ""Дата загрузки""
	                                            ,l.import_end_date ""Дата окончания загрузки""
	                                            ,l.import_status ""Статус загрузки""
	                                            ,l.import_message ""Сообщение об ошибке""
                                                ,f.file_name ""Наименование файла""
	                                            ,f.file_type ""Тип сведений""
                                                ,f.request_id ""Идентификатор запроса""
                                                ,f.response_id ""Идентификатор ответа""
                                                ,f.message_number ""Порядковый номер сообщения""
                                                ,f.message_count ""Количество сообщений""
                                                ,f.date_from ""Дата начала выборки""
                                                ,f.date_to ""Дата конца выборки""
                                            from mo_enp.import_log l
                                            join mo_enp.file_info f on l.file_id = f.file_id
                                            where 1 = 1
                                             {(startDate == null ? "" : " and l.import_data >= date('" + string.Format("{0:yyyy.MM.dd}", startDate) + "') ")}
                                             {(endDate == null ? "" : " and l.import_data::date <= date('" + string.Format("{0:yyyy.MM.dd}", endDate) + "') ")}
                                             {(smevType == SMEVType.ALL ? "" : $" and f.file_type = '{smevType}' ")}
                                ", _cs_data
                               );

            return dt;
        }

        /// <summary>
        /// Searches ENP rows with optional filters and adds names from the KBK and OKTMO
        /// dictionaries. Each non-empty text filter adds one parameter and one condition, both
        /// decided by the same IsNullOrEmpty test, so they stay paired. Naim matches anywhere and
        /// the other fields match as prefixes; INN "77" matches values beginning with 77. year and
        /// month compare parts of enp.date.
        /// </summary>
        public static DataTable GetENPDataByFilters(ENPSearchFilters filters)
        {
            var parameters = new List<NpgsqlParameter>();
            if (!string.IsNullOrEmpty(filters.Naim)) parameters.Add(new NpgsqlParameter("naim", "%" + filters.Naim + "%"));
            if (!string.IsNullOrEmpty(filters.INN)) parameters.Add(new NpgsqlParameter("inn", filters.INN + "%"));
            if (!string.IsNullOrEmpty(filters.KPP)) parameters.Add(new NpgsqlParameter("kpp", filters.KPP + "%"));
            if (!string.IsNullOrEmpty(filters.Oktmo)) parameters.Add(new NpgsqlParameter("oktmo", filters.Oktmo + "%"));
            if (!string.IsNullOrEmpty(filters.INNAdb)) parameters.Add(new NpgsqlParameter("inn_adb", filters.INNAdb + "%"));
            if (!string.IsNullOrEmpty(filters.KPPAdb)) parameters.Add(new NpgsqlParameter("kpp_adb", filters.KPPAdb + "%"));
            if (!string.IsNullOrEmpty(filters.KBK)) parameters.Add(new NpgsqlParameter("kbk", filters.KBK + "%"));

                // LIKE here is case sensitive. The KBK join collapses each code to one row with
                // max(NAIM), so a code listed for several years does not multiply the result rows.
                // The OKTMO join relies on one dictionary row per code.
                DataTable dt = ExecuteQuery($@"select
	                                        b1.NAIM ""Наименование КБК"",
                                            b2.NAIM ""Наименование ОКТMО"",
                                            enp.naim ""Наименование плательщика"",
                                            enp.inn ""ИНН"",
                                            enp.kpp ""КПП"",
                                            enp.summ ""Сумма зачисления"",
                                            enp.date ""Дата зачисления"",
                                            enp.oktmo ""ОКТМО"",
                                            enp.inn_adb ""ИНН АДБ"",
                                            enp.kpp_adb ""КПП АДБ"",
                                            enp.kbk ""КБК""
                                        from mo_enp.enp
                                        left join (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b1 ON b1.KOD = enp.kbk
                                        left join mo_dict.OKTMO b2 ON b2.KOD = enp.oktmo
                                        where 1 = 1
								        {(filters.year == null ? "" : " and date_part('year', enp.date) = " + filters.year.ToString() + " ")}
								        {(filters.month == null ? "" : " and date_part('month', enp.date) = " + filters.month.ToString() + " ")}
								        {(string.IsNullOrEmpty(filters.Naim) ? "" : " and enp.naim like @naim ")}
								        {(string.IsNullOrEmpty(filters.INN) ? "" : " and enp.inn like @inn ")}
								        {(string.IsNullOrEmpty(filters.KPP) ? "" : " and enp.kpp like @kpp ")}
								        {(string.IsNullOrEmpty(filters.Oktmo) ? "" : " and enp.oktmo like @oktmo ")}
								        {(string.IsNullOrEmpty(filters.INNAdb) ? "" : " and enp.inn_adb like @inn_adb ")}
								        {(string.IsNullOrEmpty(filters.KPPAdb) ? "" : " and enp.kpp_adb like @kpp_adb ")}
								        {(string.IsNullOrEmpty(filters.KBK) ? "" : " and enp.kbk like @kbk ")}
                                ", _cs_data, parameters
                               );
            return dt;
        }

        /// <summary>
        /// Checks whether earlier ENP loads fall inside the date span of a new list and, if so,
        /// asks the user whether to replace them. Yes deletes every matching load and returns true.
        /// No keeps them and also returns true, and closing the box without either answer returns
        /// false.
        /// </summary>
        public static async Task<bool> CkeckEnpPeriod(List<ENP> enpList)
        {
            var fileDates = new List<DateTime?>();
            foreach (ENP enp in enpList)
            {
                fileDates.Add(enp.Date);
            }

            // A prior load matches only when its whole range lies inside the new span. For new
            // dates from day 5 to day 20 of a month, a load covering days 10 to 15 matches, while
            // one covering days 1 to 12 does not. Min and Max skip null dates. If all dates are
            // null the bounds format as empty, the query fails inside ExecuteQuery and the method
            // returns true.
            DataTable dt = ExecuteQuery($@"select l.file_id
                                                ,l.file_path ""Путь к файлу""
	                                            ,l.import_data ""Дата загрузки""
	                                            ,l.import_end_date ""Дата окончания загрузки""
	                                            ,l.import_status ""Статус загрузки""
	                                            ,l.import_message ""Сообщение об ошибке""
                                                ,f.file_name ""Наименование файла""
                                                ,f.date_from ""Дата начала выборки""
                                                ,f.date_to ""Дата конца выборки""
                                            from mo_enp.import_log l
                                            join mo_enp.file_info f on l.file_id = f.file_id
                                            where f.date_from >= date('{string.Format("{0:yyyy.MM.dd}", fileDates.Min())}')
                                                and f.date_to <= date('{string.Format("{0:yyyy.MM.dd}", fileDates.Max())}')
                                ", _cs_data
                              );
            if (dt.Rows.Count > 0)
            {
                var box_res = await MessageBoxManager
                    .GetMessageBoxStandard("Выбор действия", "Период, за который грузяться данные, уже ранее был введён в систему\n Вы хотите перезаписать данные, удалив предыдущую загрузку?", ButtonEnum.YesNo, Icon.Question, windowStartupLocation: WindowStartupLocation.CenterScreen)
                    .ShowAsync();
                if (box_res == ButtonResult.Yes)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // dr[0] is file_id, the one column selected without an alias.
                        DeleteEnp(int.Parse(dr[0].ToString()));
                    }
                    return true;
                }
                if (box_res == ButtonResult.No)
                {
                    return true;
                }

                return false;
            }
            else { return true; }
        }
        #endregion
    }
}
