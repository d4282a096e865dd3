/*
 * Tests MigrationService and the migration window, which copy the old MySQL databases into
 * PostgreSQL. Each test reloads the MySQL fixture script, rebuilds PostgreSQL with Db.Fresh,
 * starts the main window and opens the migration window through the main view model. The first
 * test drives the window end to end. It waits for the background copy by pumping the dispatcher,
 * then checks row counts, sample values, the journal and search queries, and that a second run is
 * refused. The second test checks that a bad password, or a table failing late, leaves PostgreSQL
 * empty and not marked as migrated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.Views;
using MO_Cross.Workers;
using MySqlConnector;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>The migration from the old MySQL version: MariaDB of services.sh with Data/migration/fixture.sql.</summary>
public class MigrationTests
{
    /// <summary>MO_TEST_MYSQL points a run at another MariaDB (e.g. a second server on another port).</summary>
    static MigrationTests()
    {
        // The static constructor runs before the first test of the class, so the override applies
        // to all of them; an unset or empty variable keeps the default.
        if (Environment.GetEnvironmentVariable("MO_TEST_MYSQL") is { Length: > 0 } cs)
            Properties.ConnectionSettings.Default._mysql_data = cs;
    }

    /// <summary>Creates the old databases mo_data and mo_smev of the fixture again.</summary>
    static void LoadFixture(string extraSql = "")
    {
        using var conn = new MySqlConnection(Properties.ConnectionSettings.Default._mysql_data);
        conn.Open();
        // The fixture is found three directories above the test binaries. extraSql is appended so
        // that one ExecuteNonQuery runs both as a single batch.
        new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../Data/migration/fixture.sql")) + extraSql, conn).ExecuteNonQuery();
    }

    static MigrationWindow OpenWindow()
    {
        MainView.mvm.ShowMigrationWindow();
        // RunJobs lets the window opened by ShowMigrationWindow reach the lifetime's window list.
        Dispatcher.UIThread.RunJobs();
        // Last picks the newest window, since the first test opens a second one while the earlier
        // one may still be listed.
        return ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows.OfType<MigrationWindow>().Last();
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The table name is spliced into the SQL, so it must be schema-qualified and come from the
    /// test itself.
    /// </summary>
    static long Count(string table) => Convert.ToInt64(Db.Scalar($"select count(*) from {table}"));

    [AvaloniaFact]
    public void MenuMigrationCopiesEveryRowOnceAndTheRowsShowAsLoaded()
    {
        LoadFixture();
        Db.Fresh();
        TestApp.StartMainWindow();
        // The window's fields are filled from the same connection string the fixture was loaded
        // with, so the check reaches the server that holds the fixture.
        var old = new MySqlConnectionStringBuilder(Properties.ConnectionSettings.Default._mysql_data);
        var w = OpenWindow();
        w.textBoxServer.Text = old.Server;
        w.textBoxPort.Text = old.Port.ToString();
        w.textBoxUser.Text = old.UserID;
        w.textBoxPwd.Text = old.Password;
        Click(w.CheckConnectButton);
        Assert.Equal("MySQL и PostgreSQL подключены", w.DBStatusLabel.Text);
        Assert.True(w.UpdateDBButton.IsEnabled);

        Click(w.UpdateDBButton);
        var until = DateTime.Now.AddSeconds(60);
        // The copy runs in the background. The loop polls every 50 ms and runs dispatcher jobs so
        // that progress reaches the controls. It stops at either final status or after 60 seconds,
        // and the asserts below then report the outcome.
        while (w.MigrationProgressText.Text != "Завершено" && w.MigrationProgressText.Text != "Ошибка" && DateTime.Now < until)
        {
            Thread.Sleep(50);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal("Перенос данных успешно завершён", w.DBStatusLabel.Text);
        Assert.Equal(w.MigrationProgress.Maximum, w.MigrationProgress.Value);

        // Counts follow the listed tables in order; rows from the old mo_smev database are checked
        // under schema mo_enp.
        Assert.Equal(new long[] { 2, 2, 3, 1, 1, 2 }, new[] { "mo_data.file_info", "mo_data.import_log", "mo_data.bc_kls",
            "mo_enp.file_info", "mo_enp.import_log", "mo_enp.enp" }.Select(Count));
        // Copied rows keep the fixture's negative ids, so they are looked up by the same ids.
        Assert.Equal("Иванов И.И.", Db.Scalar("select sender_fio from mo_data.file_info where file_id = -2"));
        Assert.Equal(@"C:\data\BC_KLS_2023_02.txt", Db.Scalar("select file_path from mo_data.import_log where log_id = -2 and file_id = -2"));
        // The upper-case column names are quoted identifiers in PostgreSQL. The amount comes back
        // as a decimal, so the expected value is the decimal literal 12.34m.
        Assert.Equal(12.34m, Db.Scalar("select \"N70000\" from mo_data.bc_kls where file_id = -2 and \"DATADOK\" = '2023-02-15'"));
        Assert.Equal("resp-1", Db.Scalar("select response_id from mo_enp.file_info where file_id = -1"));
        Assert.Equal("Успешно загружен", Db.Scalar("select import_status from mo_enp.import_log where log_id = -1"));
        Assert.Equal("Сидоров Сидор Сидорович", Db.Scalar("select naim from mo_enp.enp where summ = 250.75 and file_id = -1"));

        // Журнал приёма and the searches show the moved rows.
        Assert.Equal(new[] { -2, -1 }, PgSQLWorker.GetDataLog().Select(l => l.file_id!.Value).Order());
        Assert.Equal("ENP_2023_01.xml", Assert.Single(PgSQLWorker.GetSMEVDataLog()).file_name);
        Assert.Single(PgSQLWorker.GetENPDataByFilters(new ENPSearchFilters { INN = "7701000001", year = 2023, month = 1 }).Rows);
        // Of the three bc_kls rows copied, two belong to the file of January 2023.
        Assert.Equal(2L, Db.Scalar("select count(*) from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = 2023 and f.file_month = 1"));

        // A second run is refused.
        Assert.True(MigrationService.IsMigrated(Db.Cs));
        // A fresh window is opened for the second run; it must show the migrated status and keep
        // the copy button disabled.
        w = OpenWindow();
        Assert.Equal("Данные уже перенесены", w.DBStatusLabel.Text);
        Assert.False(w.UpdateDBButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task WrongPasswordOrAFailingTableLeavesPostgreSqlUnchanged()
    {
        // extraSql adds a column that only the MySQL side has, plus a row using it, so that one
        // table's copy fails during the migration.
        LoadFixture("ALTER TABLE mo_smev.enp ADD COLUMN extra int; INSERT INTO mo_smev.enp (extra) VALUES (1);");
        Db.Fresh();
        TestApp.StartMainWindow();
        var w = OpenWindow();
        w.textBoxPwd.Text = "wrong";
        Click(w.CheckConnectButton);
        // With the wrong password the MySQL check fails, and the copy button stays disabled.
        Assert.Equal("Ошибка подключения к MySQL", w.DBStatusLabel.Text);
        Assert.False(w.UpdateDBButton.IsEnabled);

        var good = Properties.ConnectionSettings.Default._mysql_data;
        var wrong = new MySqlConnectionStringBuilder(good) { Password = "wrong" }.ConnectionString;
        // Called directly, MigrateAsync reports the bad password as a MySqlException rather than
        // as a status text.
        await Assert.ThrowsAsync<MySqlException>(() => new MigrationService(wrong, Db.Cs).MigrateAsync());
        // The last table fails (a column PostgreSQL lacks) after the others were copied: all of them roll back.
        await Assert.ThrowsAnyAsync<Exception>(() => new MigrationService(good, Db.Cs).MigrateAsync());
        // One sum covers three tables; zero shows that the tables copied before the failure were
        // rolled back as well.
        Assert.Equal(0L, Count("mo_data.file_info") + Count("mo_data.bc_kls") + Count("mo_enp.file_info"));
        // IsMigrated stays false, so a later run is still allowed.
        Assert.False(MigrationService.IsMigrated(Db.Cs));
    }
}
