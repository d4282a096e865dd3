/*
 * Shows the user list from the shared view model and runs its add, edit, privilege and delete
 * actions. On load the window binds to MainView.mvm and fills its user collection through
 * RefreshUsers, which reloads the rows from PgSQLWorker. Edit and privilege copy the selected row
 * field by field into a new User and hand that copy to a child window through _user. Delete asks
 * for confirmation, passes a copy to PgSQLWorker.DeleteUser, and reloads the list whether or not
 * the delete succeeded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using MO_Cross.Registration;
using MO_Cross.Workers;
using System;
using System.Collections.Generic;
using MO_Cross.ViewModels;

namespace MO_Cross.Views;

public partial class UsersWindow : Window
{
    /// <summary>
    /// Holds the last opened user window; a new click replaces the reference without closing an
    /// earlier window.
    /// </summary>
    UserWindow userWindow;
    PrivilegeWindow privilegeWindow;
    public UsersWindow()
    {
        InitializeComponent();
    }

    private void buttonAdd_Click(object sender, RoutedEventArgs e)
    {
        // EditUser is set on the shared view model before the window is created, so it already
        // holds when the new UserWindow starts.
        MainView.mvm.EditUser = false;
        userWindow = new();
        userWindow.Show();
    }

    private void buttonEdit_Click(object sender, RoutedEventArgs e)
    {
        // Exactly one selected row is required; zero or several rows both show the error and
        // return.
        if (dataGridView_Users.SelectedItems.Count != 1)
        {
            // The message box is started without awaiting, so the handler returns at once.
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите пользователя для редактирования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        // The user is taken from the grid's selected row, whatever the grid's sort order.
        User u = dataGridView_Users.SelectedItem as User;
        if (u == null)
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите пользователя для редактирования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        // A separate User is built so the child window works on a copy and not on the grid's row
        // object.
        User user = new();
        user.Login = u.Login;
        user.Pwd = u.Pwd;
        user.PwdRep = u.PwdRep;
        user.userInfo.Fam = u.userInfo.Fam;
        user.userInfo.Name = u.userInfo.Name;
        user.userInfo.Otch = u.userInfo.Otch;
        user.userInfo.Doljnost = u.userInfo.Doljnost;
        user.userInfo.Tel = u.userInfo.Tel;
        user.userInfo.Email = u.userInfo.Email;
        user.Privilege = u.Privilege;

        // When the user has no stored privileges, every PrivilegeList entry is joined with "|" and
        // written through ChangeUser before the edit window opens. Example: entries A, B, C build
        // "A|B|C|", and Substring drops the last bar to give "A|B|C". Only the copy changes, so
        // the grid row keeps its empty value until the next refresh.
        if (String.IsNullOrEmpty(user.Privilege))
        {
            user.Privilege = "";
            foreach (string item in MainView.mvm.PrivilegeList)
                user.Privilege = user.Privilege + item + "|";
            user.Privilege = user.Privilege.Substring(0, user.Privilege.Length - 1);
            PgSQLWorker.ChangeUser(user);
        }

        MainView.mvm.EditUser = true;
        userWindow = new UserWindow();
        userWindow._user = user;
        userWindow.Show();
    }

    private void buttonPrivilege_Click(object sender, RoutedEventArgs e)
    {
        // Only an empty selection is rejected here; with several rows chosen, the grid's
        // SelectedItem is used.
        if (dataGridView_Users.SelectedIndex < 0)
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите пользователя для редактирования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        User u = dataGridView_Users.SelectedItem as User;
        if (u == null)
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите пользователя для редактирования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        User user = new User();
        user.Login = u.Login;
        user.Pwd = u.Pwd;
        user.PwdRep = u.PwdRep;
        user.userInfo.Fam = u.userInfo.Fam;
        user.userInfo.Name = u.userInfo.Name;
        user.userInfo.Otch = u.userInfo.Otch;
        user.userInfo.Doljnost = u.userInfo.Doljnost;
        user.userInfo.Tel = u.userInfo.Tel;
        user.userInfo.Email = u.userInfo.Email;
        user.Privilege = u.Privilege;

        // The privilege window gets the copy; nothing is written to the database in this handler.
        privilegeWindow = new();
        privilegeWindow._user = user;
        privilegeWindow.Show();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The DataContext is set here, so bindings to mvm resolve only once the window has loaded,
        // and RefreshUsers then fills the bound collection.
        DataContext = MainView.mvm;
        RefreshUsers();
    }

    private async void buttonDelete_Click(object sender, RoutedEventArgs e)
    {
        if (dataGridView_Users.SelectedIndex < 0)
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите пользователя для удаления!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        User selectedUser = dataGridView_Users.SelectedItem as User;
        if (selectedUser == null)
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите пользователя для удаления!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            return;
        }

        ButtonResult result;
        var box = MessageBoxManager.GetMessageBoxStandard("Внимание!", $"Вы желаете удалить пользователя {selectedUser.Login}?", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question, windowStartupLocation: WindowStartupLocation.CenterScreen);
        // Awaiting keeps the handler paused until the user answers; any answer but Yes returns
        // without deleting.
        result = await box.ShowAsync();

        if (result != ButtonResult.Yes)
            return;

        // A false result from DeleteUser only shows an error; the list is still reloaded below.
        if (!PgSQLWorker.DeleteUser(new User { Login = selectedUser.Login, Pwd = selectedUser.Pwd, PwdRep = selectedUser.PwdRep, userInfo = { Fam = selectedUser.userInfo.Fam, Name = selectedUser.userInfo.Name, Otch = selectedUser.userInfo.Otch, Doljnost = selectedUser.userInfo.Doljnost, Tel = selectedUser.userInfo.Tel, Email = selectedUser.userInfo.Email }, Privilege = selectedUser.Privilege }))
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Ошибка удаления пользования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();

        RefreshUsers();
    }

    /// <summary>
    /// Static so it can be called without a window instance; it clears and refills the existing
    /// collection, so the grid bound to it keeps the same collection object.
    /// </summary>
    public static void RefreshUsers()
    {
        // Users are loaded before Clear, so if LoadUsers throws, the current rows stay in place.
        List<User> users = PgSQLWorker.LoadUsers();
        MainView.mvm.DataGridView_Users_Data.Clear();
        foreach (User user in users)
            MainView.mvm.DataGridView_Users_Data.Add(user);
    }

    private void dataGridView_Users_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // The index is -1 when nothing is selected, and SelectedUser then keeps its previous
        // value. The grid's own selected row is read: the bound index is written back after this event.
        if (dataGridView_Users.SelectedIndex != -1)
        {
            MainView.mvm.SelectedUser = dataGridView_Users.SelectedItem as User;
        }
    }
}
