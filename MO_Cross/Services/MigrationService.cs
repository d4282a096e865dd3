/*
 * Copies rows from the MySQL tables listed in _tables into PostgreSQL tables. All of the copying
 * runs inside one Postgres transaction, so a failure leaves no partial import. MigrateAsync opens
 * both connections and calls MigrateTableAsync for each mapping in list order. That method counts
 * the source rows, reads them in pages of 10000 and streams each page with a binary COPY, using
 * metadata helpers for the MySQL key, the column order and the Postgres column types. Values in
 * file_id and log_id are stored negated, which IsMigrated later looks for.
 */
using MySqlConnector;
using Npgsql;
using NpgsqlTypes;
using MO_Cross.Services;
using System.Data;
using System.Data.Common;

namespace MO_Cross.Services;

public class MigrationService
{
    private readonly string _mysqlCs;
    private readonly string _pgCs;
    /// <summary>
    /// The handler is invoked inline before each table and after each batch, so a slow handler
    /// delays the copy.
    /// </summary>
    public Action<MigrationProgress> OnProgress;

    /// <summary>
    /// Each entry pairs a source table with a target table and a progress label, and tables are
    /// migrated in this order; the ENP entries read from the mo_smev schema and write to mo_enp.
    /// </summary>
    private readonly List<TableMap> _tables = new()
{
    // МОДУЛЬ УФНС
    new("mo_data.file_info",   "mo_data.file_info",  "Журнал загрузки УФНС"),
    new("mo_data.import_log",  "mo_data.import_log", "Журнал загрузки УФНС"),
    new("mo_data.bc_kls",      "mo_data.bc_kls",     "Данные УФНС"),

    // МОДУЛЬ ЕНП
    new("mo_smev.file_info",  "mo_enp.file_info",   "Журнал загрузки ЕНП"),
    new("mo_smev.import_log", "mo_enp.import_log",  "Журнал загрузки ЕНП"),
    new("mo_smev.enp",        "mo_enp.enp",         "Данные ЕНП"),
};

    public MigrationService(string mysqlCs, string pgCs)
    {
        _mysqlCs = mysqlCs;
        _pgCs = pgCs;
    }

    /// <summary>
    /// Any exception, including cancellation, rolls back the whole transaction, which also undoes
    /// tables already copied in this call; the exception is then logged and rethrown.
    /// </summary>
    public async Task MigrateAsync(CancellationToken ct = default)
    {
        await using var mysql = new MySqlConnection(_mysqlCs);
        await using var pg = new NpgsqlConnection(_pgCs);

        await mysql.OpenAsync(ct);
        await pg.OpenAsync(ct);
        // This single transaction spans every table, and every COPY on pg runs inside it.
        await using var tx = await pg.BeginTransactionAsync(ct);

        try
        {
            foreach (var map in _tables)
                await MigrateTableAsync(mysql, pg, tx, map, ct);

            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct);
            Logger.Error(ex);
            throw;
        }
    }
    private async Task MigrateTableAsync(
        MySqlConnection mysql,
        NpgsqlConnection pg,
        NpgsqlTransaction tx,
        TableMap map,
        CancellationToken ct = default)
    {
        // Total comes from a separate COUNT(*) taken before copying, so rows added in the meantime
        // can make Current differ from it.
        var total = GetTableCount(mysql, map.MySqlTable);
        OnProgress?.Invoke(new MigrationProgress { Table = map.Description, Current = 0, Total = total });

        long rowCount = 0;
        var pkColumn = DetectPrimaryKey(mysql, map.MySqlTable);

        // Keyset paging needs a single-column integer primary key. Without one, the table is paged
        // by offset, ordered by all of its columns.
        var useKeyset = pkColumn != null;
        // In offset mode the rows are ordered by column ordinals, for example "1,2,3" for a
        // three-column table, so that pages keep a stable order.
        var orderBy = useKeyset ? "" : GetAllColumnsOrder(mysql, map.MySqlTable);
        long lastId = 0;
        long offset = 0;

        // Postgres types are read once per table and keyed by column name without regard to case.
        var pgTypes = GetPgColumnTypes(pg, map.PostgresTable);

        // The column list, the id ordinals, the types and the COPY statement are built from the
        // first batch's reader and reused for later batches, since every batch selects *.
        List<string>? columns = null;
        HashSet<int>? idOrdinals = null;
        NpgsqlDbType[]? colTypes = null;

        string copySql = null;
        var pkOrdinal = -1;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // For keyset paging, after a batch that ends at key 20000 the next query asks for keys
            // greater than 20000; offset paging skips the number of rows already read instead.
            var selectSql = useKeyset
                ? $"SELECT * FROM {map.MySqlTable} WHERE {pkColumn} > {lastId} ORDER BY {pkColumn} LIMIT {10000}"
                : $"SELECT * FROM {map.MySqlTable} ORDER BY {orderBy} LIMIT {10000} OFFSET {offset}";

            using var selectCmd = new MySqlCommand(selectSql, mysql);
            // With SequentialAccess the columns must be read in ascending order, which the inner
            // loop does by index.
            using var reader = await selectCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
            // An empty page ends the loop. This happens for an empty table, which then gets no
            // COPY, and for a table whose row count is an exact multiple of 10000.
            if (!reader.HasRows) break;

            if (columns == null)
            {
                columns = GetColumns(reader);
                idOrdinals = BuildIdOrdinals(columns);

                // Names are taken from MySQL as they stand, so the Postgres table must have
                // columns with the same names.
                copySql = $"COPY {map.PostgresTable} ({string.Join(",", columns)}) FROM STDIN (FORMAT BINARY)";

                // Quotes are stripped for the lookup, and a column not found in Postgres is
                // written as text.
                colTypes = columns
                    .Select(c => pgTypes.TryGetValue(c.Trim('"'), out var t)
                        ? t
                        : NpgsqlDbType.Text)
                    .ToArray();

                // This finds the key's position in the result so that lastId can be read from each
                // row.
                if (useKeyset)
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (string.Equals(reader.GetName(i), pkColumn, StringComparison.OrdinalIgnoreCase))
                        { pkOrdinal = i; break; }
                    }
                }
            }

            // Each batch gets its own COPY, which runs in tx because that transaction is open on
            // pg.
            using var writer = await pg.BeginBinaryImportAsync(copySql!, ct);
            int batchRows = 0;

            while (await reader.ReadAsync(ct))
            {
                await writer.StartRowAsync(ct);
                object val;
                for (int i = 0; i < columns.Count; i++)
                {
                    val = reader.GetValue(i);
                    if (val == DBNull.Value) { await writer.WriteNullAsync(ct); continue; }
                    // For example 42 becomes -42, -7 stays -7 and 0 stays 0. Every mapped table
                    // negates the same columns, so rows linked by file_id still match after the
                    // copy.
                    if (idOrdinals!.Contains(i)) val = -Math.Abs(Convert.ToInt64(val));

                    await WriteSafeAsync(writer, val, colTypes![i], ct);
                }

                // lastId holds the raw source key, not a negated value, so the next page continues
                // from it.
                if (useKeyset && pkOrdinal >= 0)
                    lastId = Convert.ToInt64(reader.GetValue(pkOrdinal));

                batchRows++;
            }

            // CompleteAsync finishes the COPY; disposing the importer without calling it would
            // cancel the batch.
            await writer.CompleteAsync(ct);
            rowCount += batchRows;
            offset += 10000;

            OnProgress?.Invoke(new MigrationProgress { Table = map.Description, Current = rowCount, Total = total });
            // A batch shorter than a full page means the source is exhausted, which saves one
            // empty query.
            if (batchRows < 10000) break;
        }
    }
    // ──────────────────────────────────────────────
    // Определение PK MySQL
    // ──────────────────────────────────────────────
    private string DetectPrimaryKey(MySqlConnection mysql, string table)
    {
        // A table name without a schema part is looked up in the connection's current database.
        string? schema;
        string objectName;

        var parts = table.Split('.');
        if (parts.Length == 2) { schema = parts[0]; objectName = parts[1]; }
        else
        {
            using var cmdSchema = new MySqlCommand("SELECT DATABASE()", mysql);
            schema = cmdSchema.ExecuteScalar()?.ToString() ?? "";
            objectName = table;
        }

        const string sqlPk = @"SELECT k.COLUMN_NAME, c.DATA_TYPE
FROM information_schema.KEY_COLUMN_USAGE k
JOIN information_schema.COLUMNS c
  ON c.TABLE_SCHEMA = k.TABLE_SCHEMA
 AND c.TABLE_NAME   = k.TABLE_NAME
 AND c.COLUMN_NAME  = k.COLUMN_NAME
WHERE k.TABLE_SCHEMA    = @schema
  AND k.TABLE_NAME      = @table
  AND k.CONSTRAINT_NAME = 'PRIMARY'
ORDER BY k.ORDINAL_POSITION";

        using var cmd = new MySqlCommand(sqlPk, mysql);
        cmd.Parameters.AddWithValue("@schema", schema);
        cmd.Parameters.AddWithValue("@table", objectName);
        using var r = cmd.ExecuteReader();

        var intTypes = new HashSet<string>
    {
        "int", "bigint", "smallint", "mediumint", "tinyint"
    };
        string? chosen = null;
        var pkCount = 0;

        // Returns the primary key column when the key is a single integer column, and null
        // otherwise.
        while (r.Read())
        {
            var col = r.GetString(0);
            var typ = r.GetString(1);
            pkCount++;

            if (chosen == null && intTypes.Contains(typ))
                chosen = col;
        }

        // A composite key gives null even when one of its parts is an integer, so a key of
        // (region, id) falls back to offset paging.
        return pkCount == 1 ? chosen : null;
    }

    private string GetAllColumnsOrder(MySqlConnection mysql, string table)
    {
        // LIMIT 0 returns no rows, but the reader still reports the column count.
        using var cmd = new MySqlCommand($"SELECT * FROM {table} LIMIT 0", mysql);
        using var r = cmd.ExecuteReader();
        return string.Join(",", Enumerable.Range(1, r.FieldCount));
    }
    /// <summary>
    /// The positions are reader ordinals and match the COPY column order, so the write loop can
    /// test columns by index.
    /// </summary>
    private HashSet<int> BuildIdOrdinals(List<string> columns)
    {
        var set = new HashSet<int>();

        for (int i = 0; i < columns.Count; i++)
        {
            var name = columns[i].Trim('"'); // в columns они в кавычках

            if (IDColumns.Contains(name))
                set.Add(i);       // i = индекс в DataReader
        }

        return set;
    }
    private static readonly HashSet<string> IDColumns = new()
    {
        "file_id",
        "log_id"
    };

    /// <summary>
    /// Names are wrapped in double quotes so that Postgres keeps their case and accepts reserved
    /// words.
    /// </summary>
    private List<string> GetColumns(IDataReader reader)
    {
        var cols = new List<string>(reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
            cols.Add($"\"{reader.GetName(i)}\"");
        return cols;
    }

    private long GetTableCount(MySqlConnection mysql, string table)
    {
        using (var cmd = new MySqlCommand($"SELECT COUNT(*) FROM {table}", mysql))
        {
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }

    /// <summary>
    /// A name without a schema goes to public, while "mo_enp.enp" splits into schema mo_enp and
    /// table enp.
    /// </summary>
    private Dictionary<string, NpgsqlDbType> GetPgColumnTypes(NpgsqlConnection pg, string pgTable)
    {
        var parts = pgTable.Trim('"').Split('.');
        var schema = parts.Length == 2 ? parts[0] : "public";
        var table = parts.Length == 2 ? parts[1] : parts[0];

        const string sql = @"SELECT column_name, udt_name
FROM information_schema.columns
WHERE table_schema = @schema AND table_name = @table
ORDER BY ordinal_position";

        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.Parameters.AddWithValue("@schema", schema);
        cmd.Parameters.AddWithValue("@table", table);

        var result = new Dictionary<string, NpgsqlDbType>(StringComparer.OrdinalIgnoreCase);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var col = r.GetString(0);
            var udt = r.GetString(1);
            result[col] = UdtToNpgsqlDbType(udt);
        }
        return result;
    }

    /// <summary>
    /// Maps an information_schema udt_name to a writer type; any other type, such as varchar, falls
    /// through to Text.
    /// </summary>
    private static NpgsqlDbType UdtToNpgsqlDbType(string udt) => udt switch
    {
        "int2"        => NpgsqlDbType.Smallint,
        "int4"        => NpgsqlDbType.Integer,
        "int8"        => NpgsqlDbType.Bigint,
        "float4"      => NpgsqlDbType.Real,
        "float8"      => NpgsqlDbType.Double,
        "numeric"     => NpgsqlDbType.Numeric,
        "bool"        => NpgsqlDbType.Boolean,
        "timestamp"   => NpgsqlDbType.Timestamp,
        "timestamptz" => NpgsqlDbType.TimestampTz,
        "date"        => NpgsqlDbType.Date,
        "time"        => NpgsqlDbType.Time,
        "bytea"       => NpgsqlDbType.Bytea,
        "uuid"        => NpgsqlDbType.Uuid,
        "json"        => NpgsqlDbType.Json,
        "jsonb"       => NpgsqlDbType.Jsonb,
        _             => NpgsqlDbType.Text
    };

    /// <summary>
    /// Converts a source value to the CLR type of the target column and writes it. Any conversion
    /// or write failure is rethrown with the type and value in the message, which MigrateAsync then
    /// logs.
    /// </summary>
    private static async Task WriteSafeAsync(
        NpgsqlBinaryImporter writer,
        object value,
        NpgsqlDbType targetType,
        CancellationToken ct)
    {
        try
        {
            switch (targetType)
            {
                case NpgsqlDbType.Smallint:
                    await writer.WriteAsync(Convert.ToInt16(value), targetType, ct);
                    break;
                case NpgsqlDbType.Integer:
                    await writer.WriteAsync(Convert.ToInt32(value), targetType, ct);
                    break;
                case NpgsqlDbType.Bigint:
                    await writer.WriteAsync(Convert.ToInt64(value), targetType, ct);
                    break;
                case NpgsqlDbType.Real:
                    await writer.WriteAsync(Convert.ToSingle(value), targetType, ct);
                    break;
                case NpgsqlDbType.Double:
                    await writer.WriteAsync(Convert.ToDouble(value), targetType, ct);
                    break;
                case NpgsqlDbType.Numeric:
                    await writer.WriteAsync(Convert.ToDecimal(value), targetType, ct);
                    break;
                case NpgsqlDbType.Boolean:
                    // A value that arrives as a signed byte is true when it is nonzero.
                    await writer.WriteAsync(value is sbyte s1 ? s1 != 0 : Convert.ToBoolean(value), targetType, ct);
                    break;
                case NpgsqlDbType.Timestamp:
                case NpgsqlDbType.TimestampTz:
                    // The Kind set by the reader is dropped, so the clock value is written as it
                    // was read.
                    await writer.WriteAsync(DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Unspecified), targetType, ct);
                    break;

                case NpgsqlDbType.Date:
                    await writer.WriteAsync(DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Unspecified), NpgsqlDbType.Date, ct);
                    break;

                case NpgsqlDbType.Bytea:
                    // This is a cast rather than a conversion, so the value must already be a byte
                    // array.
                    await writer.WriteAsync((byte[])value, targetType, ct);
                    break;
                case NpgsqlDbType.Uuid:
                    await writer.WriteAsync(value is Guid g ? g : Guid.Parse(value.ToString()!), targetType, ct);
                    break;
                case NpgsqlDbType.Time:
                    await writer.WriteAsync(value is TimeSpan ts ? ts : TimeSpan.Parse(value.ToString()!), targetType, ct);
                    break;
                case NpgsqlDbType.Jsonb:
                    await writer.WriteAsync(value.ToString()!, targetType, ct);
                    break;
                default:
                    // Json, Text and every unmapped type land here and are written as the value's
                    // ToString().
                    await writer.WriteAsync(value.ToString()!, NpgsqlDbType.Text, ct);
                    break;
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"WriteSafe failed: targetType={targetType} " +
                $"clrType={value.GetType().Name} value={value}",
                ex);
        }
    }

    /// <summary>
    /// Uses its own connection and returns true when either file_info table holds a negative
    /// file_id, the kind of value MigrateTableAsync writes.
    /// </summary>
    public static bool IsMigrated(string pgConnectionString)
    {
        using var pg = new NpgsqlConnection(pgConnectionString);
        pg.Open();
        var sql = @"select count(*) cnt from (
                                    select file_id from mo_data.file_info where file_id < 0
                                    union all
                                    select file_id from mo_enp.file_info where file_id < 0
                                ) t;";
        using var cmd = new NpgsqlCommand(sql, pg);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    // DTO для прогресса
    public class MigrationProgress
    {
        /// <summary>
        /// Holds the TableMap description, so two mappings that share a label report under one
        /// name.
        /// </summary>
        public string Table { get; set; }
        /// <summary>
        /// Rows copied so far for the table, summed over all completed batches.
        /// </summary>
        public long Current { get; set; }
        public long Total { get; set; }
    }

    /// <summary>
    /// MySqlTable and PostgresTable are placed into SQL text as written and may carry a schema
    /// prefix.
    /// </summary>
    private record TableMap(string MySqlTable, string PostgresTable, string Description);
}
