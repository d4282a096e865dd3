/*
 * Edits, tests and saves the PostgreSQL connection string kept in ConnectionSettings, and shows
 * whether the chosen database needs a schema update. On load, each field is pulled out of the
 * saved string with a regex. Check and Save both build a test string and open it through
 * CheckConnection. Save and the update button write the string back and call
 * PgSQLWorker.RefreshConnectoins before anything else uses it. SetDBVersionLabel then derives the
 * label, Save button and update-button state from the stored string.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Npgsql;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using MO_Cross.Properties;
using MO_Cross.Services;
using MO_Cross.Update;
using Avalonia.Threading;
using System.Threading.Tasks;
using MO_Cross.Workers;

namespace MO_Cross.Views;

public partial class ConnectionsWindow : Window
{
    public int _editNum = -1;

    public ConnectionsWindow()
    {
        InitializeComponent();
        // The window shares the main view model, so UpdateDBButton_IsEnabled is toggled there
        // rather than on a control of this window.
        DataContext = MainView.mvm;
    }

    #region [.Functions.]

    private void CheckConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // Npgsql keeps the last value of a repeated key, so Database=postgres overrides the
        // entered database and the test only proves the server and credentials; Timeout=1 caps the
        // connect wait at one second.
        if (CheckConnection(
            $"Server={textBoxServer.Text};Port={textBoxPort.Text};Userid={textBoxUser.Text};" +
            $"Password={textBoxPwd.Text};SslMode=Disable;Database={textBoxDB.Text};" +
            $"Database=postgres;Timeout=1;"))
            SaveButton.IsEnabled = true;
        else SaveButton.IsEnabled = false;
    }

    /// <summary>
    /// Проверка соединения
    /// </summary>
    /// <returns>Возвсращает истину если подключение успешно установлено</returns>
    private bool CheckConnection(string connectionString)
    {
        // The using declaration disposes the connection when the method returns, so the test never
        // leaves a connection open.
        using var connection = new NpgsqlConnection(connectionString);
        try
        {
            connection.Open();
            // ShowAsync is not awaited: the box appears while the method has already returned
            // true.
            MessageBoxManager.GetMessageBoxStandard("", "Подключение успешно установлено", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return true;
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            MessageBoxManager.GetMessageBoxStandard("Ошибка подключения", ex.Message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return false;
        }
    }
    #endregion

    #region [.Buttons.]


    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckConnection(
            $"Server={textBoxServer.Text};Port={textBoxPort.Text};Userid={textBoxUser.Text};" +
            $"Password={textBoxPwd.Text};SslMode=Disable;Database={textBoxDB.Text};" +
            $"Database=postgres;Timeout=1;"))
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Ошибка подключения! \r\n Проверьте настройки!",
                ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        // The saved string drops the Timeout and the postgres override, so later connections go to
        // the entered database.
        ConnectionSettings.Default._cs_data =
            $"Server={textBoxServer.Text};Port={textBoxPort.Text};Userid={textBoxUser.Text};" +
            $"Password={textBoxPwd.Text};SslMode=Disable;Database={textBoxDB.Text};";
        ConnectionSettings.Default.Save();
        // Reloads the worker's connections so they pick up the string just saved.
        PgSQLWorker.RefreshConnectoins();
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ConnectionsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        textBoxInformation.Text = "Настройка подключения к базе PostgreSQL";

        // With no leading .*? this pattern replaces from the first "server=" to the end, which
        // works because saved strings begin with Server=; if a key is absent, Replace returns the
        // whole string unchanged.
        textBoxServer.Text =
             Regex.Replace(ConnectionSettings.Default._cs_data, "server=(.*?);.*",
                 "$1", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

        // For "Server=h;Port=5432;Userid=u;Password=p;SslMode=Disable;Database=mo;" the whole
        // match is replaced by group 1, leaving "5432".
        textBoxPort.Text = Regex.Replace(ConnectionSettings.Default._cs_data, ".*?port=(.*?);.*",
            "$1", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

        textBoxDB.Text = Regex.Replace(ConnectionSettings.Default._cs_data, ".*?database=(.*?);.*",
            "$1", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

        textBoxUser.Text = Regex.Replace(ConnectionSettings.Default._cs_data, ".*?userid=(.*?);.*",
            "$1",RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

        textBoxPwd.Text = Regex.Replace(ConnectionSettings.Default._cs_data, ".*?password=(.*?);.*",
            "$1", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        SetDBVersionLabel();

    }
    #endregion

    private void ManualLink_ClickAsync(object sender, RoutedEventArgs e)
    {

        // The path is resolved against the current working directory, not the executable's folder;
        // a missing file does nothing.
        string filePath = Path.Combine(Directory.GetCurrentDirectory(),
            "Инструкции", "Инструкция по установке и настройке.pdf");

        if (File.Exists(filePath))
        {
            // UseShellExecute lets the operating system open the PDF with its default viewer.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
    }

    private void UpdateDBButton_Click(object sender, RoutedEventArgs e)
    {
        MainView.mvm.UpdateDBButton_IsEnabled = false;

        // Saving before the update makes UpdateService and the later label refresh use the fields
        // now on screen.
        ConnectionSettings.Default._cs_data =
            $"Server={textBoxServer.Text};Port={textBoxPort.Text};Userid={textBoxUser.Text};" +
            $"Password={textBoxPwd.Text};SslMode=Disable;Database={textBoxDB.Text};";
        ConnectionSettings.Default.Save();
        PgSQLWorker.RefreshConnectoins();

        DBVersionLabel.Foreground = Brushes.Black;
        DBVersionLabel.Content = "База обновляется...";
        // The update runs on a thread pool thread so the window stays responsive.
        Task.Run(() =>
        {
            try
            {
                new UpdateService(ConnectionSettings.Default._cs_data).Update();
            }
            finally
            {
                // The finally refreshes the label even when Update throws, posting to the UI
                // thread because controls may only be touched there.
                Dispatcher.UIThread.Post(() =>
                {
                    SetDBVersionLabel();
                });
            }
        });
    }

    private void SetDBVersionLabel()
    {
        var us = new UpdateService(ConnectionSettings.Default._cs_data);
        var CurrenVersion = PgSQLWorker.GetCurrentVersion(ConnectionSettings.Default._cs_data);
        // An empty version string means the database is not initialised; otherwise IsNeedUpdate
        // decides between ready and outdated.
        if (CurrenVersion != "" && !us.IsNeedUpdate())
        {
            DBVersionLabel.Content = CurrenVersion;
            SaveButton.IsEnabled = true;
            DBVersionLabel.Foreground = Brushes.Black;
            MainView.mvm.UpdateDBButton_IsEnabled = false;
        }
        else if (CurrenVersion != "" && us.IsNeedUpdate())
        {
            // In the outdated case SaveButton keeps whatever state it had before.
            DBVersionLabel.Content = "Требуется обновление";
            DBVersionLabel.Foreground = Brushes.Red;
            MainView.mvm.UpdateDBButton_IsEnabled = true;
        }
        else
        {
            DBVersionLabel.Content = "База не инициализирована";
            SaveButton.IsEnabled = false;
            DBVersionLabel.Foreground = Brushes.Black;
            MainView.mvm.UpdateDBButton_IsEnabled = true;
        }
    }
}
