using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using MO_Cross.Views;
using MO_Cross.Update;
using MO_Cross.Workers;
using Npgsql;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MO_Cross.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MO_Cross.Tests;

/// <summary>The program's own App on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The desktop lifetime the program runs under (the headless session sets up none).
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, lifetime);
        // As the lifetime does at start: the main window is shown, and its Loaded opens the login dialog.
        return builder.AfterSetup(_ => Dispatcher.UIThread.Post(() => lifetime.MainWindow?.Show(), DispatcherPriority.Send));
    }

    /// <summary>The login dialog that the main window opened at start.</summary>
    public static LoginWindow StartMainWindow()
    {
        var lifetime = (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        Dispatcher.UIThread.RunJobs();
        return lifetime.Windows.OfType<LoginWindow>().Last();
    }
}

/// <summary>The PostgreSQL of services.sh, under the program's default connection string.</summary>
public static class Db
{
    public static string Cs => Properties.ConnectionSettings.Default._cs_data;

    /// <summary>MO_TEST_CS points a run at another server (e.g. a second cluster on another port).</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTestServer()
    {
        if (Environment.GetEnvironmentVariable("MO_TEST_CS") is { Length: > 0 } cs)
            Properties.ConnectionSettings.Default._cs_data = cs;
    }

    /// <summary>Drops database mo and builds it again from Scripts through UpdateService.</summary>
    public static void Fresh()
    {
        NpgsqlConnection.ClearAllPools();
        using (var conn = new NpgsqlConnection(Cs.Replace("Database=mo;", "Database=postgres;")))
        {
            conn.Open();
            new NpgsqlCommand("drop database if exists mo with (force);", conn).ExecuteNonQuery();
        }
        new UpdateService(Cs).Update();
        PgSQLWorker.RefreshConnectoins();
    }

    public static object Scalar(string sql)
    {
        using var conn = new NpgsqlConnection(Cs);
        conn.Open();
        return new NpgsqlCommand(sql, conn).ExecuteScalar();
    }
}
