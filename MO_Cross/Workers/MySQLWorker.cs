/*
 * Static data-access layer that sends SQL text over Npgsql connections for users, organization
 * data, imported budget classification files, dictionaries, budget share tables and ENP records.
 * Most public methods build a command string, sometimes with parameters made by Param, and hand it
 * to one of three private helpers. ExecuteScalar returns the first cell as a string and lets
 * errors reach the caller. ExecuteNonQuery logs errors and reports a bool, and ExecuteQuery fills
 * a DataTable and returns an empty one on failure. Imports follow a fixed order: ImportLog or
 * ImportSMEVLog step 0 returns a file id, the rows are bulk inserted under that id, then step 1 or
 * 2 closes the log entry.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MO_Cross.Entity;
using MO_Cross.Registration;
using MO_Cross.Properties;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Avalonia.Controls;
using Newtonsoft.Json;
using System.Text;
using System.Globalization;

namespace MO_Cross.Workers
{
	public class MySQLWorker
	{
		/// <summary>
		/// Auth connection string, derived from the data one by replacing every occurrence of
		/// mo_data with mo_auth, so database=mo_data becomes database=mo_auth. Both cached strings
		/// are read from settings once, when the class is first touched, so both initializers read
		/// the settings directly and their order does not matter.
		/// </summary>
		private static string _cs_auth = ConnectionSettings.Default._cs_data.Replace("mo_data", "mo_auth");
		/// <summary>
		/// Data connection string used by the import, dictionary and ENP methods; it is not re-read
		/// automatically when the settings change.
		/// </summary>
		private static string _cs_data = ConnectionSettings.Default._cs_data;

		/// <summary>
		/// Обновление строки соединения
		/// </summary>
		public static void RefreshConnectoins()
		{
			// Reloads both cached strings with the same derivation as the field initializers.
			// Without this call, every method that uses _cs_data or _cs_auth keeps the old server
			// after a settings change. The error handlers read ConnectionSettings directly and so
			// already see the new value.
			_cs_data = ConnectionSettings.Default._cs_data;
			_cs_auth = ConnectionSettings.Default._cs_data.Replace("mo_data", "mo_auth");
		}

		/// <summary>
		/// Проверка соединения с сервером
		/// </summary>
		/// <param name="cs">Конечное соединение</param>
		/// <returns></returns>
		public static bool ChechConnectoin(string cs)
		{
			// The result is the bool from ExecuteNonQuery, which is true only when the statement
			// ran without an exception, so a refused connection, bad credentials or a missing
			// mo_auth all give false. The error handlers in this class call it to decide whether
			// to show the server-not-responding message.
			return ExecuteNonQuery("USE  mo_auth;", cs);
		}

		/// <summary>
		/// Получение текущей версии приложения
		/// </summary>
		/// <param name="cs">Конечное соединение</param>
		/// <returns></returns>
		public static string GetCurrentVersion(string cs)
		{
			// max() always yields one row, so an empty db_version table produces a NULL cell,
			// which ExecuteScalar turns into an empty string rather than null. A connection
			// failure is not caught here and reaches the caller.
			return ExecuteScalar("select max(version) from mo_auth.db_version;", cs);
		}

		/// <summary>
		/// Сохранение данных об учреждении
		/// </summary>
		/// <param name="data">параметр</param>
		public static void SaveOrganization(string data)
		{
			// Single-row upsert: the organization always sits at org_id 1, so a second save
			// replaces json_data instead of adding a row. A null data is sent as DBNull through
			// Param. The bool from ExecuteNonQuery is discarded, so a failed save is only written
			// to the log.
			ExecuteNonQuery("insert into organization(org_id, json_data) values (1,@data) on duplicate key update json_data = @data; ", _cs_auth, Param("@data", data));
		}

		/// <summary>
		/// Загрузка данных об учреждении
		/// </summary>
		/// <returns>Данные об учреждевнии в JSON формате</returns>
		public static string LoadOrganization()
		{
			// Returns null when there is no org_id 1 row, because ExecuteScalar maps an empty
			// result to null, and an empty string when the row exists with a NULL json_data.
			return ExecuteScalar("select json_data from organization where org_id = 1; ", _cs_auth);
		}

		/// <summary>
		/// Првоерка данных об учреждении
		/// </summary>
		/// <returns>Наличие данных об учреждении (true Данные есть)</returns>
		public static bool CheckOrganization()
		{
			// The probe yields the integer 1 only when the row exists. ExecuteScalar turns it into
			// the string "1", while a missing row gives null, which fails the comparison and leads
			// to false.
			if (ExecuteScalar("select 1 from organization where org_id = 1; ", _cs_auth) == "1")
				return true;

			return false;
		}

		/// <summary>
		/// Добавление пользователя в систему
		/// </summary>
		/// <param name="user_data">Пользователь</param>
		/// <returns></returns>
		public static bool AddUser(User user_data)
		{
			// Duplicate logins are rejected before any write. An existing row makes the probe
			// return "1" and the method returns false without inserting, which is what keeps login
			// unique for LoadUser.
			if (ExecuteScalar("select 1 from users where login = @login; ", _cs_auth, Param("@login", user_data.Login)) == "1")
				return false;

			// IsAdmin is written into the SQL text as the bool's string form, True or False, while
			// every other value goes as a parameter. The password is stored as the output of
			// Helper.HashPassword. CkeckUser compares that stored value with a fresh hash of the
			// entered password, so the hash has to give the same output for the same input. The
			// result is false only when ExecuteNonQuery caught an exception.
			return ExecuteNonQuery($"insert into users(login, pwd, org_id, json_data, is_admin, privilege) values (@login,@pwd,1,@json_data,{user_data.IsAdmin},@privilege); ", _cs_auth,
				Param("@login", user_data.Login), Param("@pwd", Helper.HashPassword(user_data.Pwd)), Param("@json_data", JsonConvert.SerializeObject(user_data.userInfo)), Param("@privilege", user_data.Privilege));
		}

		/// <summary>
		/// Редактирование пользователя в системе
		/// </summary>
		/// <param name="user_data">Пользователь</param>
		/// <returns></returns>
		public static bool ChangeUser(User user_data)
		{
			// Updates only the JSON profile and the privilege; the stored password hash and
			// is_admin stay as they are. It returns true even when no row has that login, because
			// ExecuteNonQuery only reports whether an exception occurred, not how many rows
			// changed.
			return ExecuteNonQuery("update users set json_data = @json_data,privilege = @privilege where login = @login; ", _cs_auth,
				Param("@json_data", JsonConvert.SerializeObject(user_data.userInfo)), Param("@privilege", user_data.Privilege), Param("@login", user_data.Login));
		}

		/// <summary>
		/// Удаление польхователя из системы
		/// </summary>
		/// <param name="user_data">Пользователь</param>
		/// <returns></returns>
		public static bool DeleteUser(User user_data)
		{
			// Deletes by login alone. As with ChangeUser, a login that does not exist still gives
			// true.
			return ExecuteNonQuery("delete from users where login = @login; ", _cs_auth, Param("@login", user_data.Login));
		}

		/// <summary>
		/// Загрузка польхователя из системы
		/// </summary>
		/// <param name="login">Пользователь</param>
		public static User LoadUser(string login)
		{
			// Starts as an empty User, so an unknown login returns this object with its fields
			// unset, not null.
			User user = new User();
			// The two built-in logins are answered without touching the database. They always come
			// back as administrators carrying a preset password value, with no userInfo and no
			// privilege.
			if (login == "admin")
			{
				user = new User() { Login = "admin", Pwd = "admin", IsAdmin = true };
				return user;
			}
			if (login == "root")
			{
				user = new User() { Login = "root", Pwd = "root", IsAdmin = true };
				return user;
			}

			// Only the first returned row is used below. AddUser refuses to insert a second row
			// with an existing login, so one row is expected.
			DataTable dt = ExecuteQuery("select * from users where login = @login", _cs_auth, Param("@login", login));

			if (dt.Rows.Count > 0)
			{
				// Profile fields come from the json_data column, deserialized into UserInfo;
				// JsonConvert throws on malformed JSON, and that exception leaves this method.
				// IsAdmin starts as false here.
				user = new User()
				{
					Login = dt.Rows[0]["login"].ToString(),
					userInfo = JsonConvert.DeserializeObject<UserInfo>(dt.Rows[0]["json_data"].ToString()),
					IsAdmin = false,
					Privilege = dt.Rows[0]["privilege"]?.ToString()
				};
			}
			// IsAdmin is overwritten only when the column is not NULL, so a NULL is_admin reads as
			// an ordinary user, the same rule LoadUsers applies with ifnull.
			if (dt.Rows.Count > 0 && !Convert.IsDBNull(dt.Rows[0]["is_admin"]))
				user.IsAdmin = Convert.ToBoolean(dt.Rows[0]["is_admin"]);
			return user;
		}

		/// <summary>
		/// Получение списка пользователя системы
		/// </summary>
		/// <returns>Список пользователей</returns>
		public static List<User> LoadUsers()
		{
			List<User> users = new List<User>();

			// ifnull(is_admin,0) = 0 keeps rows whose flag is false or NULL, so administrators are
			// left out of the list. Every returned User has IsAdmin false, and each row's JSON is
			// deserialized the same way as in LoadUser.
			foreach (DataRow row in ExecuteQuery("select * from users where ifnull(is_admin,0) = 0", _cs_auth).Rows)
			{
				users.Add(new User()
				{
					Login = row["login"].ToString(),
					userInfo = JsonConvert.DeserializeObject<UserInfo>(row["json_data"].ToString()),
					IsAdmin = false,
					Privilege = row["privilege"]?.ToString()
				});
			}
			return users;
		}

		/// <summary>
		/// Првоерка пользователя при входе в систему
		/// </summary>
		/// <param name="user_data">Пользователь</param>
		/// <returns>Проверка успешности входа в систему</returns>
		public static bool CkeckUser(User user_data)
		{
			// Login succeeds only when one row matches both the login and the hash of the entered
			// password. The entered password itself is never placed in the query, only its hash as
			// a parameter.
			if (ExecuteScalar("select 1 from users where login = @login and pwd = @pwd; ", _cs_auth, Param("@login", user_data.Login), Param("@pwd", Helper.HashPassword(user_data.Pwd))) == "1")
				return true;
			return false;
		}

		/// <summary>
		/// Запись данных файла
		/// </summary>
		/// <param name="bc">Объкт класса БК (КЛС)</param>
		public static void SaveBcKls(BC_KLS bc)
		{
			try
			{
				// All values are written into the SQL text, and the column list and the value list
				// must stay in the same order. Numeric fields use InvariantCulture, so 1234.5 is
				// written with a dot even where the current culture would print 1234,5. DATADOK is
				// formatted as yyyy.MM.dd.
				ExecuteNonQuery($"INSERT INTO mo_data.bc_kls(`file_id`,`DOC_ID`, `DATADOK`, `S10100`, `S10200`, `S10300`, `S20100`, `S20200`, `S20300`, `N30100`, `N30110`, `N30120`, `N30130`, `N30140`, " +
                    $"`N30200`, `N30210`, `N30220`, `N30230`, `N30240`, `N30300`, `N30310`, `N30320`, `N30330`, `N30340`, `N40100`, `N40110`, `N40120`, `N40130`, `N40140`, `N40200`, `N40300`, `N40400`, `N40600`, " +
                    $"`N40610`, `N40620`, `N40630`, `N40700`, `N40710`, `N40720`, `N40730`, `N40800`, `N40810`, `N40820`, `N40830`, `N50000`, `N50100`, `N50200`, `N50300`, `N50400`, `S50500`, `S50700`, `S50800`, `S50900`, " +
                    $"`N60000`, `S60100`, `S60200`, `S60300`, `S60400`, `S60500`, `S60600`, `S60700`, `S60800`, `S60900`, `N70000`) VALUES({bc.FILE_ID}, '{bc.DOC_ID}','{String.Format("{0:yyyy.MM.dd}", bc.DATADOK)}', '{bc.S10100}', '{bc.S10200}', '{bc.S10300}', '{bc.S20100}', '{bc.S20200}', '" +
                    $"{bc.S20300}', {bc.N30100.ToString(CultureInfo.InvariantCulture)}, {bc.N30110.ToString(CultureInfo.InvariantCulture)}, {bc.N30120.ToString(CultureInfo.InvariantCulture)}, {bc.N30130.ToString(CultureInfo.InvariantCulture)}, {bc.N30140.ToString(CultureInfo.InvariantCulture)}, {bc.N30200.ToString(CultureInfo.InvariantCulture)}, {bc.N30210.ToString(CultureInfo.InvariantCulture)}, {bc.N30220.ToString(CultureInfo.InvariantCulture)}, {bc.N30230.ToString(CultureInfo.InvariantCulture)}, {bc.N30240.ToString(CultureInfo.InvariantCulture)}, {bc.N30300.ToString(CultureInfo.InvariantCulture)}, {bc.N30310.ToString(CultureInfo.InvariantCulture)}, {bc.N30320.ToString(CultureInfo.InvariantCulture)}, {bc.N30330.ToString(CultureInfo.InvariantCulture)}, {bc.N30340.ToString(CultureInfo.InvariantCulture)}, {bc.N40100.ToString(CultureInfo.InvariantCulture)}, {bc.N40110.ToString(CultureInfo.InvariantCulture)}, {bc.N40120.ToString(CultureInfo.InvariantCulture)}, {bc.N40130.ToString(CultureInfo.InvariantCulture)}, {bc.N40140.ToString(CultureInfo.InvariantCulture)}, {bc.N40200.ToString(CultureInfo.InvariantCulture)}, {bc.N40300.ToString(CultureInfo.InvariantCulture)}, {bc.N40400.ToString(CultureInfo.InvariantCulture)}, {bc.N40600.ToString(CultureInfo.InvariantCulture)}, {bc.N40610.ToString(CultureInfo.InvariantCulture)}, {bc.N40620.ToString(CultureInfo.InvariantCulture)}, {bc.N40630.ToString(CultureInfo.InvariantCulture)}, {bc.N40700.ToString(CultureInfo.InvariantCulture)}, {bc.N40710.ToString(CultureInfo.InvariantCulture)}, {bc.N40720.ToString(CultureInfo.InvariantCulture)}, {bc.N40730.ToString(CultureInfo.InvariantCulture)}, {bc.N40800.ToString(CultureInfo.InvariantCulture)}, {bc.N40810.ToString(CultureInfo.InvariantCulture)}, {bc.N40820.ToString(CultureInfo.InvariantCulture)}, {bc.N40830.ToString(CultureInfo.InvariantCulture)}, {bc.N50000.ToString(CultureInfo.InvariantCulture)}, {bc.N50100.ToString(CultureInfo.InvariantCulture)}, {bc.N50200.ToString(CultureInfo.InvariantCulture)}, {bc.N50300.ToString(CultureInfo.InvariantCulture)}, {bc.N50400.ToString(CultureInfo.InvariantCulture)}, '{bc.S50500}', '{bc.S50700}', '{bc.S50800}', '{bc.S50900}', {bc.N60000.ToString(CultureInfo.InvariantCulture)}, '{bc.S60100}', '{bc.S60200}', '{bc.S60300}', '{bc.S60400}', '{bc.S60500}', '{bc.S60600}', '{bc.S60700}', '{bc.S60800}', '{bc.S60900}', {bc.N70000.ToString(CultureInfo.InvariantCulture)});", _cs_data);
			}
			catch (Exception ex)
			{
				// Failures are logged under the BC_KLS LOAD tag. If a fresh connection check with
				// the settings string also fails, a message box about the server is opened;
				// ShowAsync is not awaited, so the method returns at once and the exception is not
				// rethrown.
				Logger.Error(ex.ToString(), "BC_KLS LOAD");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
		}


		/// <summary>
		/// Массовая запись данных файла в БД
		/// </summary>
		/// <param name="table">Таблица с данными</param>
		public static void BulkInsertBcKls(DataTable table)
		{
			// Inserts a prepared DataTable through a data adapter instead of hand-built SQL. Rows
			// in the Added state become inserts, so a table whose rows were accepted or loaded as
			// unchanged sends nothing.
			using (NpgsqlConnection conn = new NpgsqlConnection(_cs_data))
			{
				conn.Open();

				// The whole table goes in one serializable transaction. If Update throws, Commit
				// is never reached, and disposing the transaction rolls every row back, so either
				// all rows land or none do.
				using (NpgsqlTransaction gpTran = conn.BeginTransaction(IsolationLevel.Serializable))
				{
					using (NpgsqlCommand gpCommand = new NpgsqlCommand())
					{
						gpCommand.Connection = conn;
						gpCommand.Transaction = gpTran;
						// limit 0 returns no data, only the column layout of bc_kls, which
						// NpgsqlCommandBuilder needs to generate the insert command matched to the
						// table's columns.
						gpCommand.CommandText = "SELECT * FROM mo_data.bc_kls limit 0";

						using (NpgsqlDataAdapter adpt = new NpgsqlDataAdapter(gpCommand))
						{
							// Up to 10000 rows are processed per batch instead of one round trip
							// per row.
							adpt.UpdateBatchSize = 10000;

							using (NpgsqlCommandBuilder cb = new NpgsqlCommandBuilder(adpt))
							{
								cb.SetAllValues = true;
								adpt.Update(table);
								gpTran.Commit();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Массовая запись данных файла в БД
		/// </summary>
		/// <param name="bcList">Список записей БК (КЛС)</param>
		public static void BulkInsertBcKls(List<BC_KLS> bcList)
		{
			// Builds multi-row INSERT statements on one open connection. FILE_ID, the date and
			// every numeric field are written as text with InvariantCulture, while the twenty
			// string columns are read from one text-array parameter per row.
			using (NpgsqlConnection conn = new NpgsqlConnection(_cs_data))
			{
				conn.Open();

				List<string> vl = new List<string>();
				List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

				for (int i = 0; i < bcList.Count; i++)
				{
					var bc = bcList[i];

					// PostgreSQL array elements are 1-based: @t{i}[1] is DOC_ID, [2] to [7] are
					// S10100 to S20300, [8] to [11] are S50500 to S50900 and [12] to [20] are
					// S60100 to S60900. This matches the order of the array built for the
					// parameter, and a null string becomes an empty string there.
					vl.Add($"({bc.FILE_ID}, @t{i}[1],'{String.Format("{0:yyyy.MM.dd}", bc.DATADOK)}', @t{i}[2], @t{i}[3], @t{i}[4], @t{i}[5], @t{i}[6], " +
                        $"@t{i}[7], {bc.N30100.ToString(CultureInfo.InvariantCulture)}, {bc.N30110.ToString(CultureInfo.InvariantCulture)}, {bc.N30120.ToString(CultureInfo.InvariantCulture)}, {bc.N30130.ToString(CultureInfo.InvariantCulture)}, {bc.N30140.ToString(CultureInfo.InvariantCulture)}, {bc.N30200.ToString(CultureInfo.InvariantCulture)}, {bc.N30210.ToString(CultureInfo.InvariantCulture)}, {bc.N30220.ToString(CultureInfo.InvariantCulture)}, {bc.N30230.ToString(CultureInfo.InvariantCulture)}, {bc.N30240.ToString(CultureInfo.InvariantCulture)}, {bc.N30300.ToString(CultureInfo.InvariantCulture)}, {bc.N30310.ToString(CultureInfo.InvariantCulture)}, {bc.N30320.ToString(CultureInfo.InvariantCulture)}, {bc.N30330.ToString(CultureInfo.InvariantCulture)}, {bc.N30340.ToString(CultureInfo.InvariantCulture)}, {bc.N40100.ToString(CultureInfo.InvariantCulture)}, {bc.N40110.ToString(CultureInfo.InvariantCulture)}, {bc.N40120.ToString(CultureInfo.InvariantCulture)}, {bc.N40130.ToString(CultureInfo.InvariantCulture)}, {bc.N40140.ToString(CultureInfo.InvariantCulture)}, {bc.N40200.ToString(CultureInfo.InvariantCulture)}, {bc.N40300.ToString(CultureInfo.InvariantCulture)}, {bc.N40400.ToString(CultureInfo.InvariantCulture)}, {bc.N40600.ToString(CultureInfo.InvariantCulture)}, {bc.N40610.ToString(CultureInfo.InvariantCulture)}, {bc.N40620.ToString(CultureInfo.InvariantCulture)}, {bc.N40630.ToString(CultureInfo.InvariantCulture)}, {bc.N40700.ToString(CultureInfo.InvariantCulture)}, {bc.N40710.ToString(CultureInfo.InvariantCulture)}, {bc.N40720.ToString(CultureInfo.InvariantCulture)}, {bc.N40730.ToString(CultureInfo.InvariantCulture)}, {bc.N40800.ToString(CultureInfo.InvariantCulture)}, {bc.N40810.ToString(CultureInfo.InvariantCulture)}, {bc.N40820.ToString(CultureInfo.InvariantCulture)}, {bc.N40830.ToString(CultureInfo.InvariantCulture)}, {bc.N50000.ToString(CultureInfo.InvariantCulture)}, {bc.N50100.ToString(CultureInfo.InvariantCulture)}, {bc.N50200.ToString(CultureInfo.InvariantCulture)}, {bc.N50300.ToString(CultureInfo.InvariantCulture)}, {bc.N50400.ToString(CultureInfo.InvariantCulture)}, @t{i}[8], @t{i}[9], @t{i}[10], @t{i}[11], {bc.N60000.ToString(CultureInfo.InvariantCulture)}, @t{i}[12], @t{i}[13], @t{i}[14], @t{i}[15], @t{i}[16], @t{i}[17], @t{i}[18], @t{i}[19], @t{i}[20], {bc.N70000.ToString(CultureInfo.InvariantCulture)})");
					// The text fields go as one text[] parameter a row (@t{i}[1] to @t{i}[20]), so a batch
					// of 10000 rows stays within the parameter limit of a statement.
					parameters.Add(Param($"@t{i}", new[] { bc.DOC_ID ?? "", bc.S10100 ?? "", bc.S10200 ?? "", bc.S10300 ?? "", bc.S20100 ?? "", bc.S20200 ?? "", bc.S20300 ?? "", bc.S50500 ?? "", bc.S50700 ?? "", bc.S50800 ?? "", bc.S50900 ?? "", bc.S60100 ?? "", bc.S60200 ?? "", bc.S60300 ?? "", bc.S60400 ?? "", bc.S60500 ?? "", bc.S60600 ?? "", bc.S60700 ?? "", bc.S60800 ?? "", bc.S60900 ?? "" }));
					// A batch is flushed when i is a multiple of 10000 or the last index. For
					// 25000 rows the flushes come at i = 0 (1 row), 10000 (rows 1 to 10000), 20000
					// (rows 10001 to 20000) and 24999 (the last 4999). An empty list sends
					// nothing.
					if (i % 10000 == 0 || i == bcList.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_data.bc_kls(`file_id`,`DOC_ID`, `DATADOK`, `S10100`, `S10200`, `S10300`, `S20100`, `S20200`, `S20300`, `N30100`, `N30110`, `N30120`, `N30130`, `N30140`, " +
                    $"`N30200`, `N30210`, `N30220`, `N30230`, `N30240`, `N30300`, `N30310`, `N30320`, `N30330`, `N30340`, `N40100`, `N40110`, `N40120`, `N40130`, `N40140`, `N40200`, `N40300`, `N40400`, `N40600`, " +
                    $"`N40610`, `N40620`, `N40630`, `N40700`, `N40710`, `N40720`, `N40730`, `N40800`, `N40810`, `N40820`, `N40830`, `N50000`, `N50100`, `N50200`, `N50300`, `N50400`, `S50500`, `S50700`, `S50800`, `S50900`, " +
                    $"`N60000`, `S60100`, `S60200`, `S60300`, `S60400`, `S60500`, `S60600`, `S60700`, `S60800`, `S60900`, `N70000`) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							// 36000 seconds, ten hours, so large batches are not cut off by the
							// default command timeout.
							cmd.CommandTimeout = 36000;
							cmd.Parameters.AddRange(parameters.ToArray());
							// No transaction wraps the batches. If one statement throws, the
							// exception leaves the method and the batches already sent stay in the
							// table.
							cmd.ExecuteNonQuery();

						}
						// Both lists are recreated after each flush, so the next statement carries
						// only its own rows and parameters. The parameter names keep growing with
						// i and never repeat across batches.
						vl = new List<string>();
						parameters = new List<NpgsqlParameter>();
					}
				}
			}
		}

		/// <summary>
		/// Удаление БК по Ид файла из БД
		/// </summary>
		/// <param name="fileID">Идентификатор файла</param>
		public static void DeleteBcKls(int fileID)
		{
			try
			{
				// Removes the file's rows from bc_kls first, then its file_info and import_log
				// entries, all keyed by the same file_id. ExecuteNonQuery returns false instead of
				// throwing, so a failing step does not stop the later ones.
				ExecuteNonQuery($"delete from mo_data.bc_kls where `file_id` = {fileID} ", _cs_data);
				ExecuteNonQuery($"delete from mo_data.file_info where file_id = {fileID}", _cs_data);
				ExecuteNonQuery($"delete from mo_data.import_log where file_id = {fileID}", _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "BC_KLS LOAD");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
		}

		/// <summary>
		/// Удаление БК по имени файла из БД
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		public static void DeleteBcKls(string fileName)
		{
			int file_id = 0;
			// ExecuteScalar returns null when no file has that name, and Convert.ToInt32(null)
			// gives 0, so an unknown name deletes nothing. The query goes through the auth
			// connection string but names the mo_data schema explicitly. When several files share
			// the name, only the first returned file_id is deleted.
			file_id = Convert.ToInt32(ExecuteScalar("select file_id from  mo_data.file_info where file_name = '" + fileName + "'; ", _cs_auth));
			if (file_id != 0)
				DeleteBcKls(file_id);
		}

		/// <summary>
		/// Првоерка был ли загружен данный файл по его пути
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <returns>Был ли уже импортирован файл</returns>
		public static bool CheckBcKlsExists(string fileName)
		{

			// Loads every logged path and compares only the file-name part, so C:\in\a.xml and
			// D:\old\a.xml count as the same file. The string comparison is case-sensitive. An
			// input without a file-name part, such as a path ending in a separator, never matches
			// and gives false.
			foreach (DataRow row in ExecuteQuery("select l.file_path from import_log l; ", _cs_data).Rows)
			{
				if (Path.GetFileName(row["file_path"].ToString()) == Path.GetFileName(fileName) && !string.IsNullOrEmpty(Path.GetFileName(fileName)))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Импорт файла в лог MySql
		/// </summary>
		/// <param name="tax">НО Файл</param>
		/// <param name="step">Шаг загрузки: 0 старт, 1 успешно, 2 с ошибкой</param>
		/// <returns></returns>
		public static int? ImportLog(TAXFile tax, int step)
		{
			// Snapshot of the current user, stored as JSON with the import. Global.User and its
			// userInfo must be set before any step, since this object is built even for steps 1
			// and 2.
			UserLog ul = new UserLog()
			{
				Login = Global.User.Login,
				Fam = Global.User.userInfo.Fam,
				Name = Global.User.userInfo.Name,
				Otch = Global.User.userInfo.Otch,
				Tel = Global.User.userInfo.Tel
			};

			//Старт загрузки
			if (step == 0)
			{
				int file_id = 0;
				//Проверка на был ли загружен данный файл
				file_id = Convert.ToInt32(ExecuteScalar("select file_id from  mo_data.import_log where file_path = @path; ", _cs_data, Param("@path", tax.filePath)));
				// A re-import of the same path first removes the previous file's rows, file_info
				// and import_log entries through DeleteBcKls, so the same path does not keep two
				// sets of data.
				if (file_id != 0)//Удаление ранее загруженного
					DeleteBcKls(file_id);

				//Добавление данных о файле
				ExecuteNonQuery($"insert into mo_data.file_info (file_name, file_size, file_type, file_year, file_month, recipient_name, sender_name, sender_phone, sender_position, sender_fio, docs_count) " +
					$" VALUES( @name,{tax.fileSize}, '{tax.fileType}', {tax.fileYear}, {tax.fileMonth}, '{tax.recipientName.Replace("'", "''")}', '{tax.senderName.Replace("'", "''")}', '{tax.senderPhone.Replace("'", "''")}', '{tax.senderPosition.Replace("'", "''")}', '{tax.senderFIO.Replace("'", "''")}', '{tax.docsCount}');", _cs_data, Param("@name", tax.fileName ?? ""));

				//Добавление данных о загрузке файла
				file_id = Convert.ToInt32(ExecuteScalar("select max(file_id) file_id from mo_data.file_info where file_name = @name; ", _cs_data, Param("@name", tax.fileName ?? "")));
				ExecuteNonQuery($"insert into mo_data.import_log (file_id, file_path, import_data, import_status,user_info) " +
					$" VALUES( {file_id}, @path, now(),'Загружается',@user_info);", _cs_data, Param("@path", tax.filePath), Param("@user_info", JsonConvert.SerializeObject(ul)));
				// The caller has to keep this id, use it as FILE_ID for the bulk insert, and pass
				// it back as tax.fileID for step 1 or 2.
				return file_id;
			}
			//Успешно загружен
			if (step == 1)
			{
				// Marks the log entry finished with the current server time.
				ExecuteNonQuery($"update mo_data.import_log set import_end_date = now(), import_status = 'Успешно загружен' where file_id = {tax.fileID}", _cs_data);
				// Fills the file_info totals from the rows inserted for this file: the processed,
				// successful and ready group counts are all the row count, errors are set to 0,
				// accrued tax is sum(N30100) and received tax is sum(N30200). For 3 rows with
				// N30100 of 10, 20 and 30, tax_accrued becomes 60.
				ExecuteNonQuery($@"update mo_data.file_info
                                    set group_count = (select count(*) from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,group_success_count = (select count(*) from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,group_error_count = '0'
	                                    ,group_ready_count = (select count(*) from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,tax_accrued = (select sum(N30100)  from mo_data.bc_kls where file_id = file_info.file_id)
	                                    ,tax_received = (select sum(N30200)  from mo_data.bc_kls where file_id = file_info.file_id)
                                    where file_id = {tax.fileID}", _cs_data);
				// Step 1 returns the same id it was given.
				return tax.fileID;
			}
			//Загружен с ошибкой
			if (step == 2)
			{
				// On error, import_log keeps the entry with the error status. The file_info row is
				// deleted, and because GetDataLog joins the two tables, the entry drops out of
				// that view. bc_kls rows for the id are not deleted in this step.
				ExecuteNonQuery($"update mo_data.import_log set import_end_date = now(), import_status = 'Загружен с ошибкой' where file_id = {tax.fileID}", _cs_data);
				ExecuteNonQuery($"delete from mo_data.file_info where file_id = {tax.fileID}", _cs_data);
			}
			// Step 2 and any step value other than 0 or 1 return null.
			return null;
		}

		/// <summary>
		/// Получение данных по строке поиска
		/// </summary>
		/// <returns>Данные о загрузке БК (КЛС)</returns>
		public static DataTable GetDataLog(DateTime? startDate = null, DateTime? endDate = null, string fileType = null)
		{

			// Each optional filter is appended after where 1 = 1, so every clause can begin with
			// and, and a null argument leaves its clause out. Dates go in as yyyy.MM.dd inside
			// date(), the start bound uses >= and the end bound <=. The Russian column aliases are
			// the captions the grid shows.
			return ExecuteQuery($@"select l.file_path `Путь к файлу`
	                                            ,l.import_data `Дата загрузки`
	                                            ,l.import_end_date `Дата окончания загрузки`
	                                            ,l.import_status `Статус загрузки`
                                                ,f.file_name `Идентификатор файла`
                                                ,f.file_size `Размер файла`
	                                            ,f.file_type `Тип информации`
	                                            ,f.file_year `Год сведений`
	                                            ,f.file_month `Месяц сведений`
	                                            ,recipient_name `Идентификатор получателя`
	                                            ,sender_name `Имя отправителя`
	                                            ,sender_phone `Телефон отправителя`
	                                            ,sender_position `Должность отправителя`
	                                            ,sender_fio `ФИО отправителя`
	                                            ,docs_count `Количество документов`
                                                ,group_count `Количество обработанных групп при форматном контроле`
                                                ,group_success_count `Количество групп, прошедших форматный контроль`
                                                ,group_error_count `Количество групп, не прошедших форматный контроль`
                                                ,group_ready_count `Количество групп, готовых к приему`
                                                ,tax_accrued `Всего начислено налога`
                                                ,tax_received `Всего поступило налога`
                                            from mo_data.import_log l
                                            join mo_data.file_info f on l.file_id = f.file_id
                                            where 1 = 1
                                             {(!startDate.HasValue ? "" : " and l.import_data >= date('" + String.Format("{0:yyyy.MM.dd}", startDate) + "') ")}
                                             {(!endDate.HasValue ? "" : " and l.import_data <= date('" + String.Format("{0:yyyy.MM.dd}", endDate) + "') ")}
                                             {(fileType == null ? "" : " and f.file_type = '" + fileType + "' ")}
                                ", _cs_data);
		}

		/// <summary>
		/// Првоерка пользователя, который сделал загрузку файла по его пути
		/// </summary>
		/// <param name="filePath">Путь к файлу</param>
		/// <returns>Пользователь, который произвел демилитацию файла</returns>
		public static UserLog GetUserLog(string filePath)
		{
			UserLog ul = null;

			// Backslashes in the path are doubled before it is placed in the string literal, so
			// C:\dir\f.xml is sent as C:\\dir\\f.xml. For this lookup to match, the stored path
			// must read back with single backslashes.
			string data = ExecuteScalar("select l.user_info from import_log l where l.file_path = '" + filePath.Replace("\\", "\\\\") + "'; ", _cs_data);

			// A missing row gives null and a NULL user_info gives an empty string; both skip
			// deserialization and return null.
			if (!string.IsNullOrEmpty(data))
			{
				ul = JsonConvert.DeserializeObject<UserLog>(data);
			}
			return ul;
		}

		public static void SetMaxAllowed(DateTime? startDate = null, DateTime? endDate = null, string fileType = null)
		{
			// Sets the server-wide max_allowed_packet to 1024*1024*1024 bytes, 1 GiB, through
			// ExecuteQuery, so a failure shows up only as an empty table and the optional message
			// box.
			ExecuteQuery("SET GLOBAL max_allowed_packet=1024*1024*1024;", _cs_data);
			string filename = "MySQL" + Regex.Replace(ConnectionSettings.Default._cs_data, ".*?port=(.*?);.*", "$1", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

		}

		/// <summary>
		/// Получение справочников из базы данных по строке поиска
		/// </summary>
		/// <returns>Таблица из результата</returns>
		public static DataTable GetDictData(string name, int year = 2024)
		{
			string query = "";
			// Each known name picks one query that returns a single text column of "code - name"
			// strings. Names are matched exactly and case-sensitively, and an unknown name leaves
			// the query empty. KBK and OKTMO list only codes that occur in imported bc_kls rows
			// (S20300 and S20200), grouped to drop repeats, then joined to the dictionary. The All
			// variants return the whole dictionary, and year filters only the two KBK queries.
			if (name == "KBK")
				query = $@"select concat(d.kod,' - ', d.naim) from
                            (select S20300 val from mo_data.bc_kls group by S20300) k
                            join mo_dict.kbk d on d.kod = k.val and d.year = {year}";
			if (name == "KBKAll")
				query = $@"select concat(d.kod,' - ', d.naim) from mo_dict.kbk d where d.year = {year}";
			if (name == "Nalog")
				query = @"select concat(d.id,' - ', d.naim) from mo_dict.listkbk1 d ";
			if (name == "OKTMO")
				query = $@"select concat(d.kod,' - ', d.naim) from
                            (select S20200 val from mo_data.bc_kls group by S20200) k
                            join mo_dict.oktmo d on d.kod = k.val";
			if (name == "OKTMOAll")
				query = @"select concat(d.kod,' - ', d.naim) from mo_dict.oktmo d";
			// The OKVED variants differ only in the columns joined into the text: OKVED puts the
			// section before the code, OKVEDShort omits it, OKVEDSuggest adds a leading space, and
			// OKVEDList reads the other okved table.
			if (name == "OKVED")
				query = @"select concat(d.razdel,' ',d.kod,' - ', d.naim) from mo_dict.okved_all d ";
			if (name == "OKVEDList")
				query = @"select concat(d.okved,' - ', d.name_str) from mo_dict.okved d ";
			if (name == "OKVEDShort")
				query = @"select concat(d.kod,' - ', d.naim) from mo_dict.okved_all d ";
			if (name == "OKVEDSuggest")
				query = @"select concat(' ',d.razdel,' ',d.kod,' - ', d.naim) from mo_dict.okved_all d ";
			DataTable dt = new DataTable();
			try
			{
				// ExecuteQuery already catches its own failures and returns an empty table, so
				// this catch sees only what escapes it.
				dt = ExecuteQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
			return dt;
		}

		/// <summary>
		/// Получение справочников из базы данных по строке поиска
		/// </summary>
		/// <returns>Таблица из результата</returns>
		public static DataTable GetFullDictData(string name, int year = 0)
		{
			string query = "";
			// Returns whole dictionary rows for the chosen name. The first test stands alone,
			// while the rest form one if-else chain ending in a generic branch.
			if (name == "kbk")
			{
				query = $"select * from mo_dict.kbk where year = {year}";
			}
			if (name == "kbk_exists")
			{
				query = $@"select k.* from mo_dict.kbk k 
                        join (select S20300 val from mo_data.bc_kls group by S20300) d on d.val = k.kod
                        where year = {year}";
			}
			else if (name == "okved")
			{
				query = "select * from mo_dict.okved_all";
			}
			else if (name == "okved_list")
			{
				query = "select `OKVED`,`name_str`,`nachalo`,`konec` from mo_dict.okved";
			}
			else if (name == "okved_list_full")
			{
				query = "select * from mo_dict.okved";
			}
			else if (name == "oktmo")
			{
				query = "select * from mo_dict.oktmo";
			}
			else if (name == "oktmo_light")
			{
				query = "select `KOD`, `NAIM` from mo_dict.oktmo";
			}
			else if (name == "reg_budget")
			{
				// reg_budget returns an explicit column list, with OKTMO first and OKATO last,
				// instead of select *.
				query = $"select OKTMO, KOD, NAIM, REG_BUD, BUD_M_MR, BUD_M_P, BUD_M_GO, BUD_M_DOP, BUD_M_GD, BUD_M_VR, BUD_M_PS, BUD_DR_REG, BUD_FFOMS, BUD_TFOMS, BUD_FSS, BUD_PFR, OKATO from mo_dict.{name} where year = {year}";
			}
			else
				query = $@"select * from mo_dict.{name} where year = {year}";
			DataTable dt = new DataTable();
			try
			{
				dt = ExecuteQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
			return dt;
		}

		/// <summary>
		/// Получение не определенных справочников из базы данных по строке поиска
		/// </summary>
		/// <returns>Таблица из результата</returns>
		public static DataTable GetUndefinedDictData(string name, int year = 0)
		{
			string query = "";

			if (name == "kbk")
			{
				// Finds codes used in imported rows that the dictionary lacks. The left join keeps
				// every distinct code, and the is-null test keeps only those without a match.
				// Empty codes are excluded, and NAIM is an empty placeholder so the result has the
				// same KOD and NAIM columns as the dictionary.
				query = @"select d.S20300 KOD,'' NAIM 
                        from (select distinct S20300 from mo_data.bc_kls) d 
                        LEFT JOIN mo_dict.KBK k  ON k.KOD = d.S20300 
                        where k.KOD is null and d.S20300 != ''";
			}
			else if (name == "oktmo")
			{
				query = @"select d.S20200 KOD,'' NAIM
                        from (select distinct S20200 from mo_data.bc_kls) d 
                        LEFT JOIN mo_dict.oktmo k  ON k.KOD = d.S20200 
                        where k.KOD is null and d.S20200 != ''";
			}
			else
				return new DataTable();

			DataTable dt = new DataTable();
			try
			{
				dt = ExecuteQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
				// On failure, the table created above is returned, still empty.
				return dt;
			}
			return dt;
		}

		/// <summary>
		/// Модификация Кода бюджетоной классификации для справочника КБК
		/// </summary>
		/// <param name="kbk">Данные кода бюджетной классификации</param>
		/// <param name="modType">Тип модификации</param>
		/// <param name="KodList">Список КБК</param>
		/// <returns>Таблица из результата</returns>
		public static void ModifyKBK(KBK kbk, int modType, List<string>? KodList = null)
		{
			string query = "";

			// modType 0 inserts one row, 1 replaces a code by calling 2 and then 0, and 2 deletes
			// either the one code or every code in KodList. Any other value leaves the query empty
			// and does nothing.
			if (modType == 0)
			{
				query = $"INSERT INTO mo_dict.kbk(kod,naim,year) select '{kbk.kod}',N'{kbk.naim}',{kbk.year} ";
			}
			if (modType == 1)
			{
				// Both recursive calls omit KodList, so the replacement first deletes kbk.kod
				// across every year and then inserts the row for kbk.year. The query stays empty
				// in this branch, so the final execute is skipped.
				ModifyKBK(kbk, 2);
				ModifyKBK(kbk, 0);
			}
			if (modType == 2)
			{
				if (KodList == null || KodList.Count == 0)
					query = "DELETE from mo_dict.kbk where kod = '" + kbk.kod + "' ";
				else
					query = "DELETE from mo_dict.kbk where kod in (" + string.Join(",", KodList.ToArray()) + ") ";
			}

			try
			{
				// ExecuteNonQuery logs its own errors and returns false, and that result is not
				// checked, so a failed change is silent to the caller.
				if (query != "")
					ExecuteNonQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}
		/// <summary>
		/// Массовая вставка записей в справочник КБК
		/// </summary>
		/// <param name="list">Список КБК по параметру</param>
		/// <returns>Таблица из результата</returns>
		public static void BulkInsertKBK(List<KBK> list)
		{
			string connectionString = _cs_data;

			// Replaces one year: all rows for list[0].year are deleted first, so the list must not
			// be empty. Items of any other year in the list are added without their year being
			// cleared. The delete and the inserts are separate commands, so a failing insert
			// leaves the year partly or wholly empty.
			ExecuteNonQuery($"DELETE from mo_dict.kbk where year = {list[0].year};", _cs_data);

			using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < list.Count; i++)
				{
					var r = list[i];

					// Each row is written as a literal. Batching follows the same rule as
					// BulkInsertBcKls, so the first statement holds one row and later ones up to
					// 10000.
					vl.Add($"('{r.kod}',N'{r.naim}',{r.year})");
					if (i % 10000 == 0 || i == list.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_dict.kbk(kod,naim,year) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}
						// The row list is recreated after each flush so a row is never sent twice.
						vl = new List<string>();
					}


				}
			}
		}
		/// <summary>
		/// Модификация Кода ОКТМО для справочника ОКТМО
		/// </summary>
		/// <param name="oktmo">Данные кода ОКТМО</param>
		/// <param name="modType">Тип модификации</param>
		/// <returns>Таблица из результата</returns>
		public static void ModifyOKTMO(OKTMO oktmo, int modType, List<string>? KodList = null)
		{
			string query = "";

			// Same modType scheme as ModifyKBK, over mo_dict.oktmo. The table has no year column,
			// so mode 2 removes the code from the whole table.
			if (modType == 0)
			{
				query = $"INSERT INTO mo_dict.oktmo(`KOD`,`RAZDEL`,`NAIM`,`CENTRUM`,`COMENT`) select '{oktmo.kod}',N'{oktmo.razdel}',N'{oktmo.naim}',N'{oktmo.centrum}',N'{oktmo.coment}'";
			}
			if (modType == 1)
			{
				// Replacement deletes by oktmo.kod alone and then inserts the new row; KodList is
				// not passed on, so the query here stays empty.
				ModifyOKTMO(oktmo, 2);
				ModifyOKTMO(oktmo, 0);
			}
			if (modType == 2)
			{
				if (KodList == null || KodList.Count == 0)
					query = "DELETE from mo_dict.oktmo where kod = '" + oktmo.kod + "' ";
				else
					query = "DELETE from mo_dict.oktmo where kod in (" + string.Join(",", KodList.ToArray()) + ") ";
			}

			try
			{
				if (query != "")
					ExecuteNonQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}
		/// <summary>
		/// Массовая вставка записей в справочник ОКТМО
		/// </summary>
		/// <param name="list">Список ОКТМО по параметру</param>
		/// <returns>Таблица из результата</returns>
		public static void BulkInsertOKTMO(List<OKTMO> list)
		{
			string connectionString = _cs_data;

			// Clears the whole table before inserting, so the list has to be the complete new
			// dictionary; an empty list leaves the table empty.
			ExecuteNonQuery("DELETE from mo_dict.oktmo;", _cs_data);

			using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < list.Count; i++)
				{
					var r = list[i];


					// Five columns per row in the order KOD, RAZDEL, NAIM, CENTRUM, COMENT,
					// matching the column list of the statement below.
					vl.Add($"('{r.kod}',N'{r.razdel}',N'{r.naim}',N'{r.centrum}',N'{r.coment}')");
					if (i % 10000 == 0 || i == list.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_dict.oktmo(`KOD`,`RAZDEL`,`NAIM`,`CENTRUM`,`COMENT`) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}
						vl = new List<string>();
					}


				}
			}
		}

		/// <summary>
		/// Модификация записей ОКВЭД в становленном формате
		/// </summary>
		/// <param name="okved">Данные кода ОКВЭД</param>
		/// <param name="modType">Тип модификации</param>
		/// <returns>Таблица из результата</returns>
		public static void ModifyOKVEDList(OKVEDList okved, int modType, List<string>? KodList = null)
		{
			string query = "";

			// Same modType scheme over mo_dict.okved. An insert fills only name_str, OKVED,
			// nachalo and konec, the four columns GetFullDictData reads for okved_list.
			if (modType == 0)
			{
				query = $"INSERT INTO mo_dict.okved(name_str, `OKVED`, nachalo, konec) select N'{okved.name_str}',N'{okved.OKVED}','{okved.nachalo}','{okved.konec}'";
			}
			if (modType == 1)
			{
				ModifyOKVEDList(okved, 2);
				ModifyOKVEDList(okved, 0);
			}
			if (modType == 2)
			{
				if (KodList == null || KodList.Count == 0)
					query = "DELETE from mo_dict.okved where `OKVED` = '" + okved.OKVED + "' ";
				else
					query = "DELETE from mo_dict.okved where `OKVED` in (" + string.Join(",", KodList.ToArray()) + ") ";
			}

			try
			{
				if (query != "")
					ExecuteNonQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}

		/// <summary>
		/// Массовая вставка записей в становленном формате
		/// </summary>
		/// <param name="list">Список ОКВЭД по параметру</param>
		/// <returns>Таблица из результата</returns>
		public static void BulkInsertOKVEDList(List<OKVEDList> list)
		{
			string connectionString = _cs_data;

			// Clears mo_dict.okved entirely before the bulk load, like the other full-dictionary
			// loaders.
			ExecuteNonQuery("DELETE from mo_dict.okved;", _cs_data);

			using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < list.Count; i++)
				{
					var r = list[i];


					// Unlike ModifyOKVEDList, the bulk load writes all eight columns, including
					// id, the Kod_str pair and adm.
					vl.Add($"({r.id},N'{r.name_str}',N'{r.OKVED}',N'{r.Kod_str}',N'{r.nachalo}',N'{r.konec}',N'{r.Kod_str1}',N'{r.adm}')");
					if (i % 10000 == 0 || i == list.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_dict.okved(id, name_str, `OKVED`, `Kod_str`, nachalo, konec, `Kod_str1`, adm) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}
						vl = new List<string>();
					}


				}
			}
		}

		/// <summary>
		/// Модификация Кода ОКВЭД для справочника ОКВЭД
		/// </summary>
		/// <param name="okved">Данные кода ОКВЭД</param>
		/// <param name="modType">Тип модификации</param>
		/// <returns>Таблица из результата</returns>
		public static void ModifyOKVED(OKVED okved, int modType, List<string>? KodList = null)
		{
			string query = "";

			// Same modType scheme over mo_dict.okved_all, keyed by KOD; the razdel and kod values
			// take the N prefix, while naim and text are plain literals.
			if (modType == 0)
			{
				query = $"INSERT INTO mo_dict.okved_all(`RAZDEL`,`KOD`,`NAIM`,`TEXT`) select N'{okved.razdel}',N'{okved.kod}','{okved.naim}','{okved.text}'";
			}
			if (modType == 1)
			{
				ModifyOKVED(okved, 2);
				ModifyOKVED(okved, 0);
			}
			if (modType == 2)
			{
				if (KodList == null || KodList.Count == 0)
					query = "DELETE from mo_dict.okved_all where `KOD` = '" + okved.kod + "' ";
				else
					query = "DELETE from mo_dict.okved_all where `KOD` in (" + string.Join(",", KodList.ToArray()) + ") ";
			}

			try
			{
				if (query != "")
					ExecuteNonQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}

		/// <summary>
		/// Массовая вставка записей в справочник ОКВЭД
		/// </summary>
		/// <param name="list">Список ОКВЭД по параметру</param>
		/// <returns>Таблица из результата</returns>
		public static void BulkInsertOKVED(List<OKVED> list)
		{
			string connectionString = _cs_data;

			// Clears okved_all before the load; ClearDicts also empties this table.
			ExecuteNonQuery("DELETE from mo_dict.okved_all;", _cs_data);

			using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < list.Count; i++)
				{
					var r = list[i];

					// Four values per row in the order RAZDEL, KOD, NAIM, TEXT, matching the
					// column list below.
					vl.Add($"(N'{r.razdel}',N'{r.kod}','{r.naim}','{r.text}')");
					if (i % 10000 == 0 || i == list.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_dict.okved_all(`RAZDEL`,`KOD`,`NAIM`,`TEXT`) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}
						vl = new List<string>();
					}


				}
			}
		}

		/// <summary>
		/// Модификация Федерального бюджета для справочника Федерального бюджета
		/// </summary>
		/// <param name="dict">Данные Федерального бюджета</param>
		/// <param name="modType">Тип модификации</param>
		/// <param name="year">Год записи</param>
		/// <param name="auto">Автоматическая загрузка</param>
		/// <returns>Таблица из результата</returns>
		public static void ModifyFedBudget(FedBudget dict, int modType, int year, bool auto = false, List<string>? KodList = null)
		{
			string query = "";

			// Manual edits, with auto false, act on one KBK code and year. Automatic mode ignores
			// modType and rebuilds the shares for many codes at once from the values in dict.
			if (!auto)
			{

				if (modType == 0)
				{
					// Insert first deletes the same code and year, so modType 0 works as a
					// replace, and repeated saves of one code and year do not pile up rows.
					ModifyFedBudget(dict, 2, year);
					query = $@"INSERT INTO mo_dict.fed_budget
                        (`KOD`, `NAIM`, `FED_BUD`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `year`)
                        select '{dict.KOD}', N'{dict.NAIM}', CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year}";
				}
				if (modType == 1)
				{
					// Replace runs the delete twice, once here and once inside modType 0; the
					// second finds nothing left to remove.
					ModifyFedBudget(dict, 2, year);
					ModifyFedBudget(dict, 0, year);
				}
				if (modType == 2)
				{
					if (KodList == null || KodList.Count == 0)
						query = $"DELETE from mo_dict.fed_budget where `KOD` = '{dict.KOD}'  and `year` = {year}";
					else
						query = $"DELETE from mo_dict.fed_budget where `KOD` in ({string.Join(",", KodList.ToArray())})  and `year` = {year}";
				}
			}
			else
			{
				// With no KodList, the whole year is cleared and every KBK code of that year
				// starting with 1821 gets one row carrying the same shares from dict. With a
				// KodList, only the listed codes are deleted and reinserted. Each branch sends a
				// delete and an insert in one command.
				if (KodList == null)
					query = $@" delete from mo_dict.fed_budget where `year` = {year};
                        INSERT INTO mo_dict.fed_budget
                        (`KOD`, `NAIM`, `FED_BUD`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `year`)
                        select k.kod, k.naim, CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year}
                        from (select * from mo_dict.kbk where year = {year} and  kod like '1821%') k;
                        ";
				else
					query = $@"  delete from mo_dict.fed_budget where `year` = {year} and kod in ({string.Join(",", KodList.ToArray())});
                        INSERT INTO mo_dict.fed_budget
                        (`KOD`, `NAIM`, `FED_BUD`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `year`)
                        select k.kod, k.naim, CAST('{dict.FED_BUD}' AS decimal(18,8)), CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), {year}
                        from mo_dict.kbk k where year = {year} and k.kod in ({string.Join(",", KodList.ToArray())});
                        ";
			}


			try
			{
				if (query != "")
					ExecuteNonQuery(query.Replace("CAST('' AS decimal(18,8))", "CAST('0' AS decimal(18,8))"), _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}
		/// <summary>
		/// Копирование данных Федерального бюджета для справочника Федерального бюджета
		/// </summary>
		/// <param name="srcYear">Год копирования</param>
		/// <param name="distYear">Год назначения</param>
		/// <returns>Таблица из результата</returns>
		public static void CopyFedBudget(int srcYear, int distYear)
		{

			string query = "";

			// Overwrites the target year with a copy of the source year's rows, with only the year
			// column changed. If srcYear has no rows, the target year ends up empty.
			query = $@" delete from mo_dict.fed_budget where `year` = {distYear};
                        INSERT INTO mo_dict.fed_budget
                    (`KOD`, `NAIM`, `FED_BUD`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `year`)
                    select `KOD`, `NAIM`, `FED_BUD`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, {distYear}
                    from mo_dict.fed_budget where `year` = {srcYear};";




			try
			{
				if (query != "")
					ExecuteNonQuery(query.Replace("CAST('' AS decimal(18,8))", "CAST('0' AS decimal(18,8))"), _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}

		/// <summary>
		/// Массовая вставка записей в справочник Федерального бюджета
		/// </summary>
		/// <param name="list">Список Федерального бюджета по параметру</param>
		/// <param name="year">Год записи</param>
		/// <returns>Таблица из результата</returns>
		public static void BulkInsertFedBudget(List<FedBudget> list, int year)
		{
			string connectionString = _cs_data;

			// Clears the given year first; every row is then inserted with the year argument, not
			// a year taken from the items.
			ExecuteNonQuery($" delete from mo_dict.fed_budget where `year` = {year};", _cs_data);

			using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < list.Count; i++)
				{
					var r = list[i];

					// Shares are cast from their string form to decimal(18,8), and NAIM takes the
					// N prefix. Rows are batched like the other bulk inserts.
					vl.Add($"('{r.KOD}', N'{r.NAIM}', CAST('{r.FED_BUD}' AS decimal(18,8)), CAST('{r.REG_BUD}' AS decimal(18,8)), CAST('{r.BUD_M_MR}' AS decimal(18,8)), CAST('{r.BUD_M_P}' AS decimal(18,8)), CAST('{r.BUD_M_GO}' AS decimal(18,8)), CAST('{r.BUD_M_DOP}' AS decimal(18,8)), CAST('{r.BUD_M_GD}' AS decimal(18,8)), CAST('{r.BUD_M_VR}' AS decimal(18,8)), CAST('{r.BUD_M_PS}' AS decimal(18,8)), CAST('{r.BUD_DR_REG}' AS decimal(18,8)), CAST('{r.BUD_FFOMS}' AS decimal(18,8)), CAST('{r.BUD_TFOMS}' AS decimal(18,8)), CAST('{r.BUD_FSS}' AS decimal(18,8)), CAST('{r.BUD_PFR}' AS decimal(18,8)), {year})");
					if (i % 10000 == 0 || i == list.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_dict.fed_budget (`KOD`, `NAIM`, `FED_BUD`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `year`) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}
						vl = new List<string>();
					}


				}
			}
		}

		/// <summary>
		/// Модификация Регионального бюджета для справочника Регинональных бюджетов
		/// </summary>
		/// <param name="dict">Данные Регионального бюджета</param>
		/// <param name="modType">Тип модификации</param>
		/// <param name="year">Год записи</param>
		/// <param name="auto">Автоматическая загрузка</param>
		/// <returns>Таблица из результата</returns>
		public static void ModifyRegBudget(RegBudget dict, int modType, int year, bool auto = false, List<string>? KodList = null, List<string>? OKTMOList = null)
		{

			string query = "";

			if (!auto)
			{

				if (modType == 0)
				{
					// Replace-style insert, as in ModifyFedBudget. Here a row is identified by
					// KOD, OKATO, OKTMO and year together.
					ModifyRegBudget(dict, 2, year);
					query = $@"INSERT INTO mo_dict.reg_budget
                                (`OKATO`, `KOD`, `NAIM`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `OKTMO`, `year`)
                                select '{dict.OKATO}', '{dict.KOD}', N'{dict.NAIM}', CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), '{dict.OKTMO}', {year}";
				}
				if (modType == 1)
				{
					ModifyRegBudget(dict, 2, year);
					ModifyRegBudget(dict, 0, year);
				}
				if (modType == 2)
				{
					// A single delete has to match code, OKATO and OKTMO together, while a KodList
					// delete removes the listed codes for every OKTMO and OKATO of that year.
					if (KodList == null || KodList.Count == 0)
						query = $"DELETE from mo_dict.reg_budget where `KOD` = '{dict.KOD}' and  `OKATO` = '{dict.OKATO}' and  `OKTMO` = '{dict.OKTMO}' and `year` = {year}  ";
					else
						query = $"DELETE from mo_dict.reg_budget where `KOD` in ({string.Join(",", KodList.ToArray())}) and `year` = {year} ";
				}
			}
			else
			{
				if (KodList == null)
				{
					// Clears the year, then writes one row for each pair of a 1821 code of that
					// year and a distinct non-empty OKTMO seen in imported rows, through a cross
					// join. 3 codes and 4 OKTMO values give 12 rows, each with an empty OKATO and
					// the same shares from dict.
					query = $@" delete from mo_dict.reg_budget where `year` = {year};
                        INSERT INTO mo_dict.reg_budget
                        (`OKATO`, `KOD`, `NAIM`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `OKTMO`, `year`)
                        select '' OKATO, k.kod, k.naim, CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), d.OKTMO, {year}
                        from (select * from mo_dict.kbk where year = {year} and  kod like '1821%') k, (select distinct S20200 as OKTMO from mo_data.bc_kls where ifnull(S20200,'') != '') d ;
                        ";
				}
				else
				{
					// For each OKTMO in OKTMOList, a delete and insert pair for the listed codes
					// is appended, and all pairs run as one command. OKTMOList must be non-null
					// whenever KodList is given; an empty OKTMOList leaves the query empty, so
					// nothing runs.
					foreach (var oktmo in OKTMOList)
						query += $@"  delete from mo_dict.reg_budget where `year` = {year} and oktmo = '{oktmo}' and kod in ({string.Join(",", KodList.ToArray())});
                        INSERT INTO mo_dict.reg_budget
                        (`OKATO`, `KOD`, `NAIM`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `OKTMO`, `year`)
                        select '' OKATO, k.kod, k.naim, CAST('{dict.REG_BUD}' AS decimal(18,8)), CAST('{dict.BUD_M_MR}' AS decimal(18,8)), CAST('{dict.BUD_M_P}' AS decimal(18,8)), CAST('{dict.BUD_M_GO}' AS decimal(18,8)), CAST('{dict.BUD_M_DOP}' AS decimal(18,8)), CAST('{dict.BUD_M_GD}' AS decimal(18,8)), CAST('{dict.BUD_M_VR}' AS decimal(18,8)), CAST('{dict.BUD_M_PS}' AS decimal(18,8)), CAST('{dict.BUD_DR_REG}' AS decimal(18,8)), CAST('{dict.BUD_FFOMS}' AS decimal(18,8)), CAST('{dict.BUD_TFOMS}' AS decimal(18,8)), CAST('{dict.BUD_FSS}' AS decimal(18,8)), CAST('{dict.BUD_PFR}' AS decimal(18,8)), '{oktmo}', {year}
                        from mo_dict.kbk k where year = {year} and  k.kod in ({string.Join(",", KodList.ToArray())});
                        ";
				}


			}
			try
			{
				// Same empty-share replacement as in ModifyFedBudget, applied to the whole
				// concatenated command.
				if (query != "")
					ExecuteNonQuery(query.Replace("CAST('' AS decimal(18,8))", "CAST('0' AS decimal(18,8))"), _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}

		/// <summary>
		/// Копирование данных Регионального бюджета для справочника Регинональных бюджетов
		/// </summary>
		/// <param name="srcYear">Год копирования</param>
		/// <param name="distYear">Год назначения</param>
		/// <returns>Таблица из результата</returns>
		public static void CopyRegBudget(int srcYear, int distYear)
		{

			string query = "";

			// Overwrites the target year with the source year's rows, keeping OKATO and OKTMO. If
			// srcYear has no rows, the target year ends up empty.
			query = $@"delete from mo_dict.reg_budget where `year` = {distYear};
                    INSERT INTO mo_dict.reg_budget
                    (`OKATO`, `KOD`, `NAIM`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `OKTMO`, `year`)
                    select `OKATO`, `KOD`, `NAIM`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `OKTMO`, {distYear}
                    from mo_dict.reg_budget where `year` = {srcYear};";


			try
			{
				if (query != "")
					ExecuteNonQuery(query.Replace("CAST('' AS decimal(18,8))", "CAST('0' AS decimal(18,8))"), _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
			}
		}


		/// <summary>
		/// Массовая вставка записей в справочник Регионального бюджета
		/// </summary>
		/// <param name="list">Список Регионального бюджета по параметру</param>
		/// <param name="year">Год записи</param>
		/// <returns>Таблица из результата</returns>
		public static void BulkInsertRegBudget(List<RegBudget> list, int year)
		{
			string connectionString = _cs_data;

			// Clears the given year; rows are inserted with the year argument and their own OKATO
			// and OKTMO.
			ExecuteNonQuery($" delete from mo_dict.reg_budget where `year` = {year};", _cs_data);

			using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < list.Count; i++)
				{
					var r = list[i];

					// Eighteen values per row, in the same order as the column list below, with
					// OKTMO second to last and the year last.
					vl.Add($"('{r.OKATO}', '{r.KOD}', N'{r.NAIM}', CAST('{r.REG_BUD}' AS decimal(18,8)), CAST('{r.BUD_M_MR}' AS decimal(18,8)), CAST('{r.BUD_M_P}' AS decimal(18,8)), CAST('{r.BUD_M_GO}' AS decimal(18,8)), CAST('{r.BUD_M_DOP}' AS decimal(18,8)), CAST('{r.BUD_M_GD}' AS decimal(18,8)), CAST('{r.BUD_M_VR}' AS decimal(18,8)), CAST('{r.BUD_M_PS}' AS decimal(18,8)), CAST('{r.BUD_DR_REG}' AS decimal(18,8)), CAST('{r.BUD_FFOMS}' AS decimal(18,8)), CAST('{r.BUD_TFOMS}' AS decimal(18,8)), CAST('{r.BUD_FSS}' AS decimal(18,8)), CAST('{r.BUD_PFR}' AS decimal(18,8)), '{r.OKTMO}', {year})");
					if (i % 10000 == 0 || i == list.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO mo_dict.reg_budget (`OKATO`, `KOD`, `NAIM`, `REG_BUD`, `BUD_M_MR`, `BUD_M_P`, `BUD_M_GO`, `BUD_M_DOP`, `BUD_M_GD`, `BUD_M_VR`, `BUD_M_PS`, `BUD_DR_REG`, `BUD_FFOMS`, `BUD_TFOMS`, `BUD_FSS`, `BUD_PFR`, `OKTMO`, `year`) VALUES ");

						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}
						vl = new List<string>();
					}


				}
			}
		}
		/// <summary>
		/// Заполнение Коды доходов на основе классификации Минфина 
		/// </summary>
		/// <returns>Таблица из результата</returns>
		public static void UpdateKbkList()
		{
			// Rebuilds the rows that this method adds to listkbk2, all marked Id 0. They are
			// deleted, then each union branch picks KBK codes starting with 182 for one IdParent
			// and inserts them with fixed begin and end timestamps and names cut to 800
			// characters. A branch skips codes already listed under its parent. Most branches
			// accept a code when a substring matches the same substring of a code already under
			// that parent: SUBSTRING(kod,4,5) of abcdefghij is defgh. Others test characters 12 to
			// 13, a fixed list or a name pattern.
			ExecuteNonQuery(@"                
                delete from mo_dict.listkbk2 where `Id` = 0;
                INSERT INTO mo_dict.listkbk2 (`Id`,`IdParent`, `KBK`, `NAIM`, `Data_Begin`, `Data_End`) 
                select `Id`,`IdParent`, `KBK`, left(`NAIM`,800), `Data_Begin`, `Data_End` from (
                select 0 `Id`,10 `IdParent`,kod `KBK`,naim `NAIM`, '2015-01-01 00:00:00' `Data_Begin`, '2079-01-01 00:00:00' `Data_End`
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
		/// Получение версии классификатора в базе
		/// </summary>
		/// <param name="year">Год записи</param>
		/// <returns>Версии классификатора в базе</returns>
		public static DictVersions GetDictVersions(int year = 0)
		{
			// One row with three scalar subqueries gives the highest version stored for kbk, oktmo
			// and okved. A dictionary with no version row yields NULL, which ToString below turns
			// into an empty string.
			string query = @" select 
	                (select max(version) from mo_dict.versions where `name` = 'kbk') kbk
	                ,(select max(version) from mo_dict.versions where `name` = 'oktmo') oktmo
	                ,(select max(version) from mo_dict.versions where `name` = 'okved') okved;";

			DataTable dt = new DataTable();
			try
			{
				dt = ExecuteQuery(query, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "DICT LOAD");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
				// Only an exception inside this try returns null, so callers have to accept a null
				// result.
				return null;
			}

			// Reads the single row the subqueries always produce.
			return new DictVersions()
			{
				KBK = dt.Rows[0]["kbk"].ToString(),
				OKTMO = dt.Rows[0]["oktmo"].ToString(),
				OKVED = dt.Rows[0]["okved"].ToString()
			};
		}

		/// <summary>
		/// Обновление версии классификатора в базе
		/// </summary>
		/// <param name="dict">Классификатор</param>
		/// <param name="version">Версия классификатора</param>
		/// <param name="year">Год записи</param>
		public static void UpdateDictVersions(string dict, string version, int year = 0)
		{
			// The name is lowercased to match the stored names, so KBK and kbk update the same
			// row. Only an existing row is updated; a name with no row changes nothing.
			ExecuteNonQuery($"update mo_dict.versions set version = '{version}'  where `name` = '{dict.ToLower()}'; ", _cs_data);
		}

		/// <summary>
		/// Получение ключа активации
		/// </summary>
		/// <returns>Ключ активации</returns>
		public static string GetRegKey()
		{
			// Returns the key on the row marked actual; with no such row, ExecuteScalar gives
			// null.
			return ExecuteScalar("select `key` from mo_auth.`reg_info` where is_actual = true; ", _cs_auth);
		}

		/// <summary>
		/// Сохранение ключа активации
		/// </summary>
		/// <param name="key">Ключ активации</param>
		public static void SaveRegKey(string key)
		{
			// Clears the actual flag on every stored key before the new one goes in as actual.
			// GetRegKey then returns the newest key, and older keys stay in the table.
			ExecuteNonQuery("update mo_auth.`reg_info` set is_actual = false; ", _cs_auth);
			ExecuteNonQuery("insert into mo_auth.`reg_info`(`key`,`is_actual`) select @key,true; ", _cs_auth, Param("@key", key));
		}

		/// <summary>
		/// Получение GUID компьюетра для сервера
		/// </summary>
		/// <returns>GUID компьюетра для сервера</returns>
		public static string GetGuidPC()
		{
			// Takes characters 25 to 36, the last group of a 36-character UUID string from the
			// server's uuid(), splits them into three groups of four, uppercases them and joins
			// them with hyphens. A UUID ending in abcdef123456 becomes ABCD-EF12-3456.
			return ExecuteScalar(@"select upper(concat(substring(uid, 25,4)
                                        , '-',  substring(uid, 29,4)
                                        , '-',  substring(uid, 33,4)
                                        ))  AS uuid_to_mac 
                                from (select uuid() uid)  AS alias; ", _cs_auth);
		}

		/// <summary>
		/// Проверка БД на запуск
		/// </summary>
		/// <param name="constring">Строка подключения</param>
		public static bool CheckDB(string constring = "server=localhost;port=3306;userid=root;password=root;database=mo_data;CHARSET=utf8;")
		{
			// Counts how many of the sixteen listed table names exist in the mo_data, mo_auth and
			// mo_dict schemas and reports ready only when the count is exactly 16. A connection
			// failure throws from ExecuteScalar instead of returning false.
			if (Convert.ToInt32(ExecuteScalar(@" SELECT count(*) cnt
                                FROM information_schema.tables
                                where table_schema in ('mo_data', 'mo_auth', 'mo_dict')
                                    and table_name in ('users'
                                                    , 'reg_info'
                                                    , 'reg_budget'
                                                    , 'organization'
                                                    , 'okved_system'
                                                    , 'okved_all'
                                                    , 'okved'
                                                    , 'oktmo'
                                                    , 'listkbk2'
                                                    , 'listkbk1'
                                                    , 'kbk'
                                                    , 'import_log'
                                                    , 'file_info'
                                                    , 'fed_budget'
                                                    , 'db_version'
                                                    , 'bc_kls'); ", _cs_auth)) == 16)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Востановление БД из под источника
		/// </summary>
		/// <param name="constring">Строка подключения</param>
		public static void RepairDB(string constring = "server=localhost;port=3306;userid=root;password=root;database=mo_data;CHARSET=utf8;")
		{
			// Runs init.sql first, since the counts below need the tables to exist. Each seed
			// script then runs only when its dictionary table is empty, so data already loaded is
			// kept. The relative paths are resolved against the process's current directory.
			RunSQLFile($@"Workers\scripts\init.sql", constring);

			if (Convert.ToInt32(ExecuteScalar(" SELECT count(*) cnt from mo_dict.kbk; ", constring)) == 0)
			{
				RunSQLFile(@"Workers\scripts\mo_dict_kbk.sql", constring);
			}
			if (Convert.ToInt32(ExecuteScalar(" SELECT count(*) cnt from mo_dict.listkbk1; ", constring)) == 0)
			{
				RunSQLFile(@"Workers\scripts\mo_dict_listkbk.sql", constring);
			}
			if (Convert.ToInt32(ExecuteScalar(" SELECT count(*) cnt from mo_dict.oktmo; ", constring)) == 0)
			{
				RunSQLFile(@"Workers\scripts\mo_dict_oktmo.sql", constring);
			}
			if (Convert.ToInt32(ExecuteScalar(" SELECT count(*) cnt from mo_dict.okved; ", constring)) == 0)
			{
				RunSQLFile(@"Workers\scripts\mo_dict_okved.sql", constring);
			}
			if (Convert.ToInt32(ExecuteScalar(" SELECT count(*) cnt from mo_dict.okved_all; ", constring)) == 0)
			{
				RunSQLFile(@"Workers\scripts\mo_dict_okved_all.sql", constring);
			}
			if (Convert.ToInt32(ExecuteScalar(" SELECT count(*) cnt from mo_dict.okved_system; ", constring)) == 0)
			{
				RunSQLFile(@"Workers\scripts\mo_dict_okved_system.sql", constring);
			}
		}


		/// <summary>
		/// Очистка справочников
		/// </summary>
		public static void ClearDicts()
		{
			// Empties oktmo and okved_all entirely, removes the kbk rows of one fixed year only,
			// and drops the listkbk2 rows with Id 0 that UpdateKbkList adds.
			ExecuteNonQuery("DELETE from mo_dict.oktmo;", _cs_data);
			ExecuteNonQuery("DELETE from mo_dict.okved_all;", _cs_data);
			ExecuteNonQuery("DELETE from mo_dict.kbk where year = 2023;", _cs_data);
			ExecuteNonQuery($" delete from mo_dict.listkbk2 where `Id` = 0;", _cs_data);
		}

		/// <summary>
		/// Загрузка данных из SQL файла
		/// </summary>
		/// <param name="filePath">Путь к файлу с запросом</param>
		/// <param name="constring">Строка подключения</param>
		private static void RunSQLFile(string filePath, string constring = "server=localhost;port=3306;userid=root;password=root;database=mo_data;CHARSET=utf8;")
		{
			// Reads the whole file and runs it as one command inside one transaction with a
			// ten-hour timeout. An empty file does nothing, and a missing file throws from
			// File.OpenText.
			using (StreamReader sr = File.OpenText(filePath))
			{
				string commandText = sr.ReadToEnd();
				if (commandText != "")
				{
					NpgsqlTransaction MyTrans;

					var MyConn = new NpgsqlConnection(constring);
					MyConn.Open();

					//Start a local transaction
					MyTrans = MyConn.BeginTransaction();
					// Enlist the command in the current transaction
					var MyCommand = new NpgsqlCommand(commandText, MyConn, MyTrans);
					MyCommand.CommandTimeout = 36000;

					// If the script throws, Commit is not reached and the exception reaches the
					// caller.
					MyCommand.ExecuteNonQuery();

					//Commit the transaction
					MyTrans.Commit();



					//Close the connection
					MyConn.Close();
					MyTrans.Dispose();
				}
			}
		}

		/// <summary>
		/// Создание параметра запроса
		/// </summary>
		/// <param name="name">Имя параметра</param>
		/// <param name="value">Значение параметра</param>
		/// <returns>Параметр запроса</returns>
		private static NpgsqlParameter Param(string name, object value)
		{
			// A null value is swapped for DBNull.Value, so the parameter sends SQL NULL;
			// NpgsqlParameter is not given a plain null.
			return new NpgsqlParameter(name, value ?? DBNull.Value);
		}

		/// <summary>
		/// Выполнение запроса ExecuteScalar в синхронном режима
		/// </summary>
		/// <param name="command">Запрос</param>
		/// <param name="cs">Строка подключения</param>
		/// <param name="parameters">Параметры запроса</param>
		/// <returns>Результат запроса</returns>
		private static string ExecuteScalar(string command, string cs, params NpgsqlParameter[] parameters)
		{
			// Opens a new connection for each call. Returns null when the query yields no row, an
			// empty string when the first cell is NULL, because DBNull.ToString() is empty, and
			// the cell's ToString() otherwise. Exceptions are not caught, so callers see
			// connection and SQL errors.
			using (var mConnection = new NpgsqlConnection(cs))
			{
				mConnection.Open();
				var cmd = new NpgsqlCommand(command, mConnection);
				cmd.Parameters.AddRange(parameters);
				return cmd.ExecuteScalar()?.ToString();
			}
		}

		/// <summary>
		/// Выполнение запроса ExecuteNonQuery в синхронном режима
		/// </summary>
		/// <param name="command">Запрос</param>
		/// <param name="cs">Строка подключения</param>
		/// <param name="parameters">Параметры запроса</param>
		/// <returns>Результат выполнения запроса</returns>
		private static bool ExecuteNonQuery(string command, string cs, params NpgsqlParameter[] parameters)
		{
			// res becomes true only after the command has run. Any exception is logged under the
			// MYSQL tag and turns into false, so callers check the return value instead of
			// catching.
			bool res = false;
			try
			{
				using (var mConnection = new NpgsqlConnection(cs))
				{
					mConnection.Open();
					var cmd = new NpgsqlCommand(command, mConnection);
					cmd.Parameters.AddRange(parameters);
					cmd.ExecuteNonQuery();
					res = true;
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "MYSQL");
				if (ex.Message == "Unable to connect to any of the specified MySQL hosts. \r\n" + ex.Message)
				{
					return false;
				}

			}
			return res;
		}

		/// <summary>
		/// Выполнение запроса array[] в синхронном режима
		/// </summary>
		/// <param name="command">Запрос</param>
		/// <param name="cs">Строка подключения</param>
		/// <returns>Результат выполнения запроса</returns>
		private static DataTable ExecuteQuery(string command, string cs, params NpgsqlParameter[] parameters)
		{
			// Runs ExecuteQueryAsync on a separate long-running task and blocks until it ends. A
			// query error comes out of .Result and then out of WaitAll as an AggregateException
			// and is caught below. The caller then gets an empty DataTable and cannot tell a
			// failure from a query with no rows.
			DataTable dt;
			try
			{
				dt = new DataTable();

				Task taskExecuteQueryAsync = new Task(() =>
				{
					// dt is replaced inside the task and read after WaitAll, so the table filled
					// by the query is the one returned.
					dt = ExecuteQueryAsync(command, cs, parameters).Result;

				}, TaskCreationOptions.LongRunning);

				taskExecuteQueryAsync.Start();

				Task.WaitAll(taskExecuteQueryAsync);

				return dt;
			}
			catch (Exception ex)
			{
				// The message box is shown only when a fresh connection check also fails, so an
				// SQL error on a reachable server stays silent.
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера. \r\n" + ex.Message, ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
			return new DataTable();

		}

		/// <summary>
		/// Выполнение запроса array[] в асинхронном режиме
		/// </summary>
		/// <param name="sSQL">Запрос</param>
		/// <param name="cs">Строка подключения</param>
		/// <returns>Результат выполнения запроса</returns>
		public static async Task<DataTable> ExecuteQueryAsync(string sSQL, string cs, params NpgsqlParameter[] parameters)
		{
			// The body contains no await, so Fill runs on the calling thread and the returned task
			// is already complete. Any exception is stored in that task, not thrown at the call.
			DataTable dt = new DataTable();
			using (var conn = new NpgsqlConnection(cs))
			using (var cmdData = new NpgsqlDataAdapter(sSQL, conn))
			using (var cmd = new NpgsqlCommand(sSQL))
			{
				conn.Open();
				cmd.Connection = conn;
				// Ten-hour timeout for the fill, the same as the bulk inserts, so long reports are
				// not cut off.
				cmd.CommandTimeout = 36000;
				cmd.Parameters.AddRange(parameters);

				NpgsqlDataAdapter dataAdapter = new NpgsqlDataAdapter(cmd);
				// Fill creates the columns from the result set and adds one DataRow per result row
				// to the empty table.
				dataAdapter.Fill(dt);
				return dt;
			}
		}


		/// <summary>
		/// Получение GetData 
		/// </summary>
		/// <param name="cmd">Запрос</param>
		/// <returns>Результат выполнения запроса</returns>
		public static DataTable GetData(string cmd)
		{
			DataTable cmdDataTable = new DataTable();
			// A null or empty command returns an empty table without opening a connection.
			if (String.IsNullOrEmpty(cmd))
				return cmdDataTable;

			try
			{
				// ExecuteQuery already returns an empty table on its own failures, so this catch
				// sees only what escapes it.
				cmdDataTable = ExecuteQuery(cmd, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "MYSQL");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера. \r\n" + ex.Message, ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
			return cmdDataTable;
		}

		/// <summary>
		/// Получение GetData в асинхронном режиме
		/// </summary>
		/// <param name="cmd">Запрос</param>
		/// <returns>Результат выполнения запроса</returns>
		public async Task<DataTable> GetDataAsync(string cmd)
		{
			// Instance method, unlike the rest of the class; it awaits ExecuteQueryAsync directly,
			// without the task wrapper of ExecuteQuery.
			if (String.IsNullOrEmpty(cmd))
				return new DataTable();
			try
			{
				return await ExecuteQueryAsync(cmd, _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "MYSQL");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
			return new DataTable();
		}

		public static void BackupToFile(string constring = "server=localhost;port=3306;userid=root;password=root;database=mo_data;CHARSET=utf8;", string file = @"C:\mo_data.sql")
		{
		}

		public static void RestoreFromFile(string constring = "server=localhost;port=3306;userid=root;password=root;database=mo_data;CHARSET=utf8;", string file = @"C:\mo_data.sql")
		{
		}

		///////////Работа с данными СМЭВ

		/// <summary>
		/// Массовая запись данных файла в БД
		/// </summary>
		/// <param name="enpList">Массив данных ЕНП</param>
		public static void BulkInsertEnp(List<ENP> enpList)
		{
			// Same batching as the other bulk inserts: the first statement holds one row and later
			// ones up to 10000. There is no transaction and no delete step, so ImportSMEVLog step
			// 0 must have cleared an earlier copy first.
			using (NpgsqlConnection conn = new NpgsqlConnection(_cs_data))
			{
				conn.Open();

				List<string> vl = new List<string>();

				for (int i = 0; i < enpList.Count; i++)
				{
					var enp = enpList[i];

					// Apostrophes in Naim are escaped with a backslash, so ab'c is written as
					// ab\'c, rather than doubled as in the log methods. Summ uses InvariantCulture
					// and Date the yyyy.MM.dd format.
					vl.Add($"({enp.FileID}, '{enp.Naim.Replace("'", "\\'")}','{enp.INN}','{enp.KPP}',{enp.Summ.ToString(CultureInfo.InvariantCulture)},'{String.Format("{0:yyyy.MM.dd}", enp.Date)}','{enp.Oktmo}','{enp.INNAdb}','{enp.KPPAdb}','{enp.KBK}')");
					if (i % 10000 == 0 || i == enpList.Count - 1)
					{
						var insertQuery = new StringBuilder("INSERT INTO `mo_smev`.`enp`(`file_id`,`naim`,`inn`,`kpp`,`summ`,`date`,`oktmo`,`inn_adb`,`kpp_adb`,`kbk`) VALUES ");
						insertQuery.Append(string.Join(",", vl));
						insertQuery.Append(";");

						// インサート文の実行
						using (NpgsqlCommand cmd = new NpgsqlCommand(insertQuery.ToString(), conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = 36000;
							cmd.ExecuteNonQuery();

						}

						vl = new List<string>();
					}
				}
			}
		}

		/// <summary>
		/// Удаление ЕНП по Ид файла из БД
		/// </summary>
		/// <param name="fileID">Идентификатор файла</param>
		public static void DeleteEnp(int fileID)
		{
			try
			{
				// Removes the ENP records first, then the file_info and import_log rows of the
				// same file_id. Each step runs on its own, and a failing step returns false
				// without stopping the next.
				ExecuteNonQuery($"delete from mo_smev.enp where `file_id` = {fileID} ", _cs_data);
				ExecuteNonQuery($"delete from mo_smev.file_info where file_id = {fileID}", _cs_data);
				ExecuteNonQuery($"delete from mo_smev.import_log where file_id = {fileID}", _cs_data);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.ToString(), "ENP DELETE");
				if (!ChechConnectoin(ConnectionSettings.Default._cs_data))
					MessageBoxManager.GetMessageBoxStandard("", "MySQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
			}
		}

		/// <summary>
		/// Удаление ЕНП по Ид файла из БД
		/// </summary>
		/// <param name="filePath">Путь к файлу</param>
		public static void DeleteEnp(string filePath)
		{
			int file_id = 0;
			// Looks up the exact path, with backslashes doubled as in GetUserLog, through the auth
			// connection and an explicit mo_smev schema. No match gives 0 and nothing is deleted.
			file_id = Convert.ToInt32(ExecuteScalar("select file_id from  mo_smev.import_log where file_path = '" + filePath.Replace("\\", "\\\\") + "'; ", _cs_auth));
			if (file_id != 0)
				DeleteEnp(file_id);
		}

		/// <summary>
		/// Импорт файла в лог MySql
		/// </summary>
		/// <param name="smev">СМЭВ Файл</param>
		/// <param name="step">Шаг загрузки: 0 старт, 1 успешно, 2 с ошибкой</param>
		/// <returns></returns>
		public static int? ImportSMEVLog(SMEVFile smev, int step, string message = "")
		{


			//Старт загрузки
			if (step == 0)
			{
				int file_id = 0;
				//Проверка на был ли загружен данный файл
				file_id = Convert.ToInt32(ExecuteScalar("select file_id from  mo_smev.import_log where file_path = '" + smev.filePath.Replace("\\", "\\\\") + "'; ", _cs_data));
				if (file_id != 0)//Удаление ранее загруженного
					DeleteEnp(file_id);

				//Добавление данных о файле
				ExecuteNonQuery($"insert into mo_smev.file_info (`file_name`,`file_type`,`request_id`,`response_id`,`message_number`,`message_count`)" +
					$" VALUES( '{smev.fileName.Replace("'", "''")}','{smev.SMEVType}','{smev.RequestID}','{smev.ResponseID}',{smev.MessageNumber},{smev.MessageCount});", _cs_data);

				//Добавление данных о загрузке файла
				file_id = Convert.ToInt32(ExecuteScalar("select max(file_id) file_id from mo_smev.file_info where file_name = '" + smev.fileName + "'; ", _cs_data));
				// Unlike ImportLog, no user snapshot is stored for SMEV imports, and the path
				// keeps its doubled backslashes in the literal.
				ExecuteNonQuery($"insert into mo_smev.import_log (file_id, file_path, import_data, import_status) " +
					$" VALUES( {file_id}, '{smev.filePath.Replace("\\", "\\\\")}', now(),'Загружается');", _cs_data);
				// The caller has to keep this id as FileID for BulkInsertEnp and as smev.fileID
				// for step 1 or 2.
				return file_id;
			}
			//Успешно загружен
			if (step == 1)
			{
				// Apostrophes in message are doubled, so the text is stored next to the status.
				ExecuteNonQuery($"update mo_smev.import_log set import_end_date = now(), import_status = 'Успешно загружен', import_message = '{message.Replace("'", "''")}' where file_id = {smev.fileID}", _cs_data);
				// date_from and date_to become the earliest and latest enp date of this file;
				// CkeckEnpPeriod compares new imports against these two values.
				ExecuteNonQuery($@"update mo_smev.file_info
                                    set date_from = (select min(`date`) from mo_smev.enp where file_id = file_info.file_id)
	                                    ,date_to = (select max(`date`) from mo_smev.enp where file_id = file_info.file_id)                                    
                                    where file_id = {smev.fileID}", _cs_data);
				return smev.fileID;
			}
			//Загружен с ошибкой
			if (step == 2)
			{
				// On error, the file's records are removed, but file_info and import_log stay. The
				// entry therefore remains in GetSMEVDataLog with the error status and message.
				ExecuteNonQuery($"update mo_smev.import_log set import_end_date = now(), import_status = 'Загружен с ошибкой', import_message = '{message.Replace("'", "''")}' where file_id = {smev.fileID}", _cs_data);
				ExecuteNonQuery($"delete from mo_smev.enp where file_id = {smev.fileID}", _cs_data);
			}
			// Step 2 and any step value other than 0 or 1 return null.
			return null;
		}

		/// <summary>
		/// Получение данных по строке поиска
		/// </summary>
		/// <returns>Данные о загрузке БК (КЛС)</returns>
		public static DataTable GetSMEVDataLog(DateTime? startDate = null, DateTime? endDate = null, SMEVType smevType = SMEVType.ALL)
		{
			// Same optional-filter pattern as GetDataLog. A type other than ALL filters file_type
			// by the name the enum value prints as, and the message column shows the text stored
			// by ImportSMEVLog.
			return ExecuteQuery($@"select l.file_path `Путь к файлу`
	                                            ,l.import_data `Дата загрузки`
	                                            ,l.import_end_date `Дата окончания загрузки`
	                                            ,l.import_status `Статус загрузки`
	                                            ,l.import_message `Сообщение об ошибке`
                                                ,f.file_name `Наименование файла`
	                                            ,f.file_type `Тип сведений`
                                                ,f.request_id `Идентификатор запроса`
                                                ,f.response_id `Идентификатор ответа`
                                                ,f.message_number `Порядковый номер сообщения`
                                                ,f.message_count `Количесвто сообщений`
                                                ,f.date_from `Дата начала выборки`
                                                ,f.date_to `Дата конца выборки`
                                            from mo_smev.import_log l
                                            join mo_smev.file_info f on l.file_id = f.file_id
                                            where 1 = 1
                                             {(!startDate.HasValue ? "" : " and l.import_data >= date('" + String.Format("{0:yyyy.MM.dd}", startDate) + "') ")}
                                             {(!endDate.HasValue ? "" : " and l.import_data <= date('" + String.Format("{0:yyyy.MM.dd}", endDate) + "') ")}
                                             {(smevType == SMEVType.ALL ? "" : $" and f.file_type = '{smevType}' ")}
                                ", _cs_data);
		}

		/// <summary>
		/// Получение выгрузки сохраненных данных по фильтру
		/// </summary>
		/// <param name="filters">Фильтры выборки ЕНП</param>
		/// <returns>Данные о загрузке БК (КЛС)</returns>
		public static DataTable GetENPDataByFilters(ENPSearchFilters filters)
		{
			// The KBK dictionary is grouped by KOD with max(NAIM), so each code joins to one row
			// even when it exists for several years, and each record stays one output row. Year
			// and month go in as numbers. Each text filter becomes a LIKE parameter: Naim is
			// matched anywhere (%x%) and the rest by prefix, so INN 77 becomes 77%. All seven
			// parameters are always passed, and an empty filter just has no clause.
			return ExecuteQuery($@"select
	                                        b1.NAIM `Наименование КБК`,
                                            b2.NAIM `Наименование ОКТMО`,
                                            enp.naim `Наименование плательщика`,
                                            enp.inn `ИНН`,
                                            enp.kpp `КПП`,
                                            enp.summ `Сумма зачисления`,
                                            enp.`date` `Дата зачисления`,
                                            enp.oktmo `ОКТМО`,
                                            enp.inn_adb `ИНН АДБ`,
                                            enp.kpp_adb `КПП АДБ`,
                                            enp.kbk `КБК`
                                        from mo_smev.enp
                                        left join (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b1 ON b1.KOD = enp.kbk
                                        left join mo_dict.OKTMO b2 ON b2.KOD = enp.oktmo
                                        where 1 = 1
								            {(!filters.year.HasValue ? "" : " and YEAR(enp.`date`) = " + filters.year.ToString() + " ")}
								            {(!filters.month.HasValue ? "" : " and MONTH(enp.`date`) = " + filters.month.ToString() + " ")}
								            {(String.IsNullOrEmpty(filters.Naim) ? "" : " and enp.naim like @naim ")}
								            {(String.IsNullOrEmpty(filters.INN) ? "" : " and enp.inn like @inn ")}
								            {(String.IsNullOrEmpty(filters.KPP) ? "" : " and enp.kpp like @kpp ")}
								            {(String.IsNullOrEmpty(filters.Oktmo) ? "" : " and enp.oktmo like @oktmo ")}
								            {(String.IsNullOrEmpty(filters.INNAdb) ? "" : " and enp.inn_adb like @inn_adb ")}
								            {(String.IsNullOrEmpty(filters.KPPAdb) ? "" : " and enp.kpp_adb like @kpp_adb ")}
								            {(String.IsNullOrEmpty(filters.KBK) ? "" : " and enp.kbk like @kbk ")}
                                ", _cs_data, Param("@naim", "%" + filters.Naim + "%"), Param("@inn", filters.INN + "%"), Param("@kpp", filters.KPP + "%"), Param("@oktmo", filters.Oktmo + "%"),
								Param("@inn_adb", filters.INNAdb + "%"), Param("@kpp_adb", filters.KPPAdb + "%"), Param("@kbk", filters.KBK + "%"));
		}

		/// <summary>
		/// Looks for earlier SMEV imports whose whole date range lies within the new records'
		/// earliest to latest Date. For new data spanning days 1 to 31 of a month, an import
		/// covering days 5 to 20 is found, but one reaching past either end is not. Yes deletes
		/// every import found, No keeps them, and both return true; Cancel or closing returns
		/// false. If nothing is found, the method returns true without asking.
		/// </summary>
		public static async Task<bool> CkeckEnpPeriod(List<ENP> enpList)
		{
			// Dates are gathered as nullable values; Min and Max skip nulls when picking the range
			// bounds.
			List<DateTime?> enpDateList = new List<DateTime?>();

			foreach (ENP enp in enpList)
			{
				enpDateList.Add(enp.Date);
			}

			var dt = ExecuteQuery($@"select l.file_id
                                                ,l.file_path `Путь к файлу`
	                                            ,l.import_data `Дата загрузки`
	                                            ,l.import_end_date `Дата окончания загрузки`
	                                            ,l.import_status `Статус загрузки`
	                                            ,l.import_message `Сообщение об ошибке`
                                                ,f.file_name `Наименование файла`
                                                ,f.date_from `Дата начала выборки`
                                                ,f.date_to `Дата конца выборки`
                                            from mo_smev.import_log l
                                            join mo_smev.file_info f on l.file_id = f.file_id
                                            where f.date_from >= date('{String.Format("{0:yyyy.MM.dd}", enpDateList.Min())}')
                                                and f.date_to <= date('{String.Format("{0:yyyy.MM.dd}", enpDateList.Max())}')
                                ", _cs_data);

			if (dt.Rows.Count > 0)
			{
				// The dialog is awaited here, unlike the error boxes elsewhere, so the caller
				// waits for the user's answer before importing.
				var msBckRes = await MessageBoxManager.GetMessageBoxStandard("Выбор действия", "Период, за который грузяться данные, уже ранее был введён в систему\n Вы хотите перезаписать данные, удалив предыдущую загрузку?", ButtonEnum.YesNoCancel, Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
				if (msBckRes == ButtonResult.Yes)
				{
					foreach (DataRow dr in dt.Rows)
					{
						// Column 0 is file_id, so each found import is removed through DeleteEnp,
						// records and log rows together.
						DeleteEnp(int.Parse(dr[0].ToString()));
					}
					return true;
				}
				else if (msBckRes == ButtonResult.No)
				{
					// No keeps the earlier imports and still lets the new file load.
					return true;
				}
				else return false;
			}
			return true;
		}

	}
}
