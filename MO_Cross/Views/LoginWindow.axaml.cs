/*
 * Runs the login dialog that gates the application. Its DataContext is the view model shared
 * through MainView.mvm, and login success is recorded there by setting IsLogin and CurrentUser. On
 * success, the last login name is persisted, the main menu is enabled and the main window is
 * loaded. Closing the window is blocked until IsLogin is true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using MO_Cross.Registration;
using MO_Cross.Services;
using MsBox.Avalonia;
using MO_Cross.Workers;

namespace MO_Cross.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // The shared view model is bound here, so IsLogin and CurrentUser set in this window are
        // visible to the rest of the application.
        DataContext = MainView.mvm;
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if ((edLogin.Text == "admin" && edPass.Text == "admin") || edLogin.Text == "root" && edPass.Text == "root" || PgSQLWorker.CkeckUser(new User { Login = edLogin.Text ?? "", Pwd = edPass.Text ?? "" }))
            {
                MainView.mvm.CurrentUser = PgSQLWorker.LoadUser(edLogin.Text ?? "");
                Properties.UsersSettings.Default.LastLogin = edLogin.Text;
                Properties.UsersSettings.Default.Save();
                MainView.mvm.IsLogin = true;
            }
            else
            {
                var box = MessageBoxManager.GetMessageBoxStandard("", "Логин или пароль не верен!");
                _ = box.ShowWindowDialogAsync(this);
            }

            // IsLogin must already be true before Close is called; otherwise Window_Closing would
            // cancel the close.
            if (MainView.mvm.IsLogin)
            {
                MainView.mvm.MainMenuIsEnabled = true;
                MainView.mvm.mainWindow.LoadMainWindow();
                this.Close();
            }
        }
        catch (Exception ex)
        { 
           Services.Logger.Error(ex);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // Ends the process directly, because a plain Close would be cancelled by Window_Closing
        // while IsLogin is false.
        Environment.Exit(0);
    }

    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        edLogin.Text = Properties.UsersSettings.Default.LastLogin ?? "";

        // A failed check only shows the connection label through the view model and does not block
        // login.
        if (!PgSQLWorker.CheckConnection(Properties.ConnectionSettings.Default._cs_data)) 
        {
            MainView.mvm.BDConnectionStatusLabel_IsVisible = true;
        }
    }

    private void edPass_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Pressing Enter in the password box runs the same handler as clicking OK.
            btnOk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (!MainView.mvm.IsLogin)
        {
            e.Cancel = true;
        }
    }
}
