/*
 * Integration tests of database install and update, run against a live PostgreSQL server (Db.Cs)
 * and against a string pointing where no server answers. They cover PgSQLWorker.GetCurrentVersion,
 * UpdateService, and the ConnectionsWindow's version label, buttons and Save. Tests that replace
 * ConnectionSettings.Default._cs_data restore it in finally, save it and refresh PgSQLWorker's
 * connections, so later tests use the original server.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MO_Cross.Properties;
using MO_Cross.Update;
using MO_Cross.Views;
using MO_Cross.Workers;
using Npgsql;
using Xunit;

namespace MO_Cross.Tests;

public class ConnectionsTests
{
    /// <summary>
    /// Nothing listens on port 1, so each connection attempt with this string fails.
    /// </summary>
    const string Unreachable = "Server=localhost;Port=1;Userid=root;Password=root;SslMode=Disable;Database=mo;";

    [Fact]
    public void UpdateBuildsFreshDatabaseOnceAndNewerFolderNeedsUpdate()
    {
        // A fresh database reports 1.0.0 and needs no update, so Update must leave exactly one
        // db_version row.
        Db.Fresh();
        Assert.Equal("1.0.0", PgSQLWorker.GetCurrentVersion(Db.Cs));
        Assert.False(new UpdateService(Db.Cs).IsNeedUpdate());

        new UpdateService(Db.Cs).Update();
        Assert.Equal(1L, Db.Scalar("select count(*) from mo_auth.db_version"));

        // A Scripts folder newer than the current version makes an update due; it is deleted in
        // finally so later tests see none pending.
        Directory.CreateDirectory(Path.Combine("Scripts", "1.0.1"));
        try
        {
            Assert.True(new UpdateService(Db.Cs).IsNeedUpdate());
            // No database yet, with a numbered folder beside init: the install is still needed.
            Assert.True(new UpdateService(Db.Cs.Replace("Database=mo;", "Database=mo_none;")).IsNeedUpdate());
        }
        finally { Directory.Delete(Path.Combine("Scripts", "1.0.1")); }
    }

    [AvaloniaFact]
    public void UnreachableServerHasNoVersionAndWindowStaysNotInitialized()
    {
        // An unreachable server gives an empty version rather than an exception, and it counts as
        // needing an update.
        Assert.Equal("", PgSQLWorker.GetCurrentVersion(Unreachable));
        Assert.True(new UpdateService(Unreachable).IsNeedUpdate());

        TestApp.StartMainWindow();
        var saved = ConnectionSettings.Default._cs_data;
        // The window reads the connection string when it is built, so the string is swapped before
        // the constructor runs; its port field then shows 1.
        ConnectionSettings.Default._cs_data = Unreachable;
        try
        {
            var w = new ConnectionsWindow();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("1", w.textBoxPort.Text);
            Assert.Equal("База не инициализирована", w.DBVersionLabel.Content);
            Assert.False(w.SaveButton.IsEnabled);

            // Updating against the unreachable server leaves the label as it was, and the main
            // view's update button is enabled afterwards.
            w.UpdateDBButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            WaitForLabel(w, "База не инициализирована");
            Assert.True(MainView.mvm.UpdateDBButton_IsEnabled);
        }
        finally
        {
            ConnectionSettings.Default._cs_data = saved;
            ConnectionSettings.Default.Save();
            PgSQLWorker.RefreshConnectoins();
        }
    }

    [AvaloniaFact]
    public void WindowUpdatesEmptyServerAndSavedConnectionReachesWorker()
    {
        // Pooled connections are cleared and with (force) ends other sessions, so the drop is not
        // blocked and the window meets an empty server.
        NpgsqlConnection.ClearAllPools();
        using (var conn = new NpgsqlConnection(Db.Cs.Replace("Database=mo;", "Database=postgres;")))
        {
            conn.Open();
            new NpgsqlCommand("drop database if exists mo with (force);", conn).ExecuteNonQuery();
        }
        TestApp.StartMainWindow();
        var saved = ConnectionSettings.Default._cs_data;
        try
        {
            var w = new ConnectionsWindow();
            w.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("localhost", w.textBoxServer.Text);
            Assert.Equal(new NpgsqlConnectionStringBuilder(saved).Port.ToString(), w.textBoxPort.Text);
            Assert.Equal(("mo", "root", "root"), (w.textBoxDB.Text, w.textBoxUser.Text, w.textBoxPwd.Text));
            Assert.Equal("База не инициализирована", w.DBVersionLabel.Content);

            w.UpdateDBButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            WaitForLabel(w, "1.0.0");
            Assert.True(w.SaveButton.IsEnabled);

            w.textBoxServer.Text = "127.0.0.1";
            w.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.StartsWith("Server=127.0.0.1;", ConnectionSettings.Default._cs_data);
            // Reads PgSQLWorker's private static _cs_data to check that Save reached the worker,
            // not only the settings.
            var workerCs = typeof(PgSQLWorker).GetField("_cs_data", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            Assert.Equal(ConnectionSettings.Default._cs_data, workerCs);
        }
        finally
        {
            ConnectionSettings.Default._cs_data = saved;
            ConnectionSettings.Default.Save();
            PgSQLWorker.RefreshConnectoins();
        }
    }

    static void WaitForLabel(ConnectionsWindow w, string text)
    {
        // Allows up to 300 waits of 100 ms, pumping the dispatcher each time, because the label is
        // set by background work; Equals on the string never matches content that is not a string.
        for (var i = 0; i < 300 && !text.Equals(w.DBVersionLabel.Content); i++)
        {
            Thread.Sleep(100);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(text, w.DBVersionLabel.Content);
    }
}
