/*
 * Moves data from a MySQL database into PostgreSQL. On load, regexes split the saved MySQL
 * connection string into the four text boxes, and both databases are checked. The check button
 * rebuilds the string from those boxes and saves it only if a connection opens. The status check
 * enables the migration button through the shared view model only when both servers answer and
 * PostgreSQL reports no finished migration. The migration runs on a worker thread and posts its
 * progress and final result back to the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Data.Common;
using System.Threading;
using System.Text.RegularExpressions;
using MsBox.Avalonia;
using Npgsql;
using MySqlConnector;
using MO_Cross.Services;

namespace MO_Cross.Views;

public partial class MigrationWindow : Window
{
    public int _editNum = -1;
    public MigrationWindow()
    {
        InitializeComponent();
        
        // Uses the main view model, whose MigrationButton_IsEnabled flag every status path in this
        // window sets.
        DataContext = MainView.mvm;
    }

    private void CheckConnectButton_Click(object sender, RoutedEventArgs e)
    {      
        // The box values are joined exactly as typed. The database name and charset are fixed, and
        // Server comes first, which the load-time regex for the server relies on.
        var server = $"Server={textBoxServer.Text};" +
                       $"Port={textBoxPort.Text};" +
                       $"User ID={textBoxUser.Text};" +
                       $"Password={textBoxPwd.Text};" +
                       $"CHARSET=utf8;" +
                       $"Database=mo_data;";
        
        if (CheckMySQLConnection(server, out var errorText))
        {
            // The string is stored only after a successful open, so a failing string never
            // replaces the saved one.
            MO_Cross.Properties.ConnectionSettings.Default._mysql_data = server;
            MO_Cross.Properties.ConnectionSettings.Default.Save();
            // Reopens both connections and queries the migration state, rather than trusting the
            // MySQL check just made.
            SetMigrationStatus();
            // ShowAsync is not awaited, so the handler returns while the box is still open.
            MessageBoxManager.GetMessageBoxStandard("", "Подключение успешно установлено",
                MsBox.Avalonia.Enums.ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
        }
        else
        {
            DBStatusLabel.Text = "Ошибка подключения к MySQL";
            DBStatusLabel.Foreground = Brushes.Red;
            MainView.mvm.MigrationButton_IsEnabled = false;
            MessageBoxManager.GetMessageBoxStandard("Ошибка подключения", errorText,
                MsBox.Avalonia.Enums.ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void MigrationWindow_Loaded(object sender, RoutedEventArgs e)
    {
        string data = MO_Cross.Properties.ConnectionSettings.Default._mysql_data;
        // The pattern consumes the rest of the string, so Replace leaves only the captured group.
        // For example, "Server=db;Port=3306;..." becomes "db". If the key is missing, nothing
        // matches and the whole string is returned unchanged.
        textBoxServer.Text = System.Text.RegularExpressions.Regex.Replace(data, 
            @"server=(.*?);.*",
            "$1", RegexOptions.IgnoreCase);
        textBoxPort.Text = System.Text.RegularExpressions.Regex.Replace(data,
            @".*?port=(.*?);.*",
            "$1", RegexOptions.IgnoreCase);
        // Accepts three spellings of the user key. The value is in group 2, because group 1
        // captures which spelling matched.
        textBoxUser.Text = System.Text.RegularExpressions.Regex.Replace(data,
            @".*?(userid|user id|uid)=(.*?);.*",
            "$2", RegexOptions.IgnoreCase);
        textBoxPwd.Text = System.Text.RegularExpressions.Regex.Replace(data,
            @".*?password=(.*?);.*",
            "$1", RegexOptions.IgnoreCase);

        SetMigrationStatus();
    }

    private void MigrationButton_Click(object sender, RoutedEventArgs e)
    {   
        // Disabled first so the button cannot start a second run while this one is in progress.
        // Only the failure branch below turns it back on.
        MainView.mvm.MigrationButton_IsEnabled = false;

        var mysqlConnectionString = MO_Cross.Properties.ConnectionSettings.Default._mysql_data;
        var postgresConnectionString = MO_Cross.Properties.ConnectionSettings.Default._cs_data;

        DBStatusLabel.Foreground = Brushes.Black;
        DBStatusLabel.Text = "Выполняется перенос данных...";

        var migration = new MigrationService(mysqlConnectionString, postgresConnectionString);
        // Progress can be reported off the UI thread, so control updates are posted to the
        // dispatcher. With Total 500 and Current 120, the text reads "(120/500)" and the bar is at
        // 120 of 500.
        migration.OnProgress = progress =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                MigrationProgressText.Text = $"Перенос: {progress.Table} ({progress.Current}/{progress.Total})";
                MigrationProgress.IsIndeterminate = false;
                MigrationProgress.Maximum = progress.Total;
                MigrationProgress.Value = progress.Current;
            });
        };

        // Task.Run keeps the blocking wait off the UI thread. GetAwaiter().GetResult() rethrows
        // the original exception rather than an AggregateException, so ex.Message shows the real
        // error.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                migration.MigrateAsync().GetAwaiter().GetResult();

                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    DBStatusLabel.Foreground = Brushes.Green;
                    DBStatusLabel.Text = "Перенос данных успешно завершён";
                    // Stays disabled after success, so the same data cannot be copied twice from
                    // this window.
                    MainView.mvm.MigrationButton_IsEnabled = false;
                    MigrationProgressText.Text = "Завершено";
                });
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    DBStatusLabel.Foreground = Brushes.Red;
                    DBStatusLabel.Text = "Не удалось перенести данные: " + ex.Message;
                    // Re-enabled only on failure, so the user can retry.
                    MainView.mvm.MigrationButton_IsEnabled = true;
                    MigrationProgressText.Text = "Ошибка";
                });
            }
        });
    }

    /// <summary>
    /// Checks run in a fixed order: both servers down, then MySQL, then PostgreSQL, then the
    /// migration flag. The first failing check sets the label and disables the button.
    /// </summary>
    private void SetMigrationStatus()
    {
        var mysqlConnectionString = MO_Cross.Properties.ConnectionSettings.Default._mysql_data;
        var postgresConnectionString = MO_Cross.Properties.ConnectionSettings.Default._cs_data;

        var mysqlConnected = CheckMySQLConnection(mysqlConnectionString, out _);
        var postgresConnected = CheckPostgresConnection(postgresConnectionString, out _);

        if (!mysqlConnected && !postgresConnected)
        {
            DBStatusLabel.Text = "Нет подключения к MySQL и PostgreSQL";
            DBStatusLabel.Foreground = Brushes.Red;
            MainView.mvm.MigrationButton_IsEnabled = false;
            return;
        }

        if (!mysqlConnected)
        {
            DBStatusLabel.Text = "Ошибка подключения к MySQL";
            DBStatusLabel.Foreground = Brushes.Red;
            MainView.mvm.MigrationButton_IsEnabled = false;
            return;
        }

        if (!postgresConnected)
        {
            DBStatusLabel.Text = "Ошибка подключения к PostgreSQL";
            DBStatusLabel.Foreground = Brushes.Red;
            MainView.mvm.MigrationButton_IsEnabled = false;
            return;
        }

        bool isMigrated;
        try
        {
            // Runs only once both servers answered. Any error here counts as an unknown state and
            // keeps the button off.
            isMigrated = MigrationService.IsMigrated(postgresConnectionString);
        }
        catch (Exception ex)
        {
            DBStatusLabel.Text = "Не удалось проверить состояние";
            DBStatusLabel.Foreground = Brushes.Red;
            MainView.mvm.MigrationButton_IsEnabled = false;
            Logger.Error(ex);
            return;
        }

        if (isMigrated)
        {
            DBStatusLabel.Text = "Данные уже перенесены";
            DBStatusLabel.Foreground = Brushes.Green;
            MainView.mvm.MigrationButton_IsEnabled = false;
            return;
        }

        DBStatusLabel.Text = "MySQL и PostgreSQL подключены";
        DBStatusLabel.Foreground = Brushes.Black;
        MainView.mvm.MigrationButton_IsEnabled = true;
    }

    /// <summary>
    /// Opens and disposes one connection as a probe. Parse errors in the string are caught too,
    /// because the builder is created inside the try. The exception message is returned for the
    /// caller to show.
    /// </summary>
    private bool CheckMySQLConnection(string connectionString, out string errorText)
    {
        try
        {
            var connectionStringBuilder = new MySqlConnectionStringBuilder(connectionString);
            // A one-second timeout keeps a dead server from freezing the UI thread, which runs
            // these checks on load and on button clicks.
            connectionStringBuilder.ConnectionTimeout = 1;

            using var connection = new MySqlConnection(connectionStringBuilder.ConnectionString);
            connection.Open();
            errorText = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            errorText = ex.Message;
            return false;
        }
    }

    private bool CheckPostgresConnection(string connectionString, out string errorText)
    {
        try
        {
            var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
            // Both the connect timeout and the command timeout are one second, matching the MySQL
            // probe.
            connectionStringBuilder.Timeout = 1;
            connectionStringBuilder.CommandTimeout = 1;

            using var connection = new NpgsqlConnection(connectionStringBuilder.ConnectionString);
            connection.Open();
            errorText = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            errorText = ex.Message;
            return false;
        }
    }
}
