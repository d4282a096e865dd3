/*
 * Drives the administration windows headlessly: a button is "clicked" by raising its Click routed
 * event, and the UI dispatcher is then drained so that handlers, posted work and newly shown
 * windows settle before anything is asserted. Windows and message boxes are found in the desktop
 * lifetime's Windows list, taking the newest one of a type or the box whose text contains a
 * phrase. All tests share the static MainView.mvm view model and the database, and most of them
 * call Db.Fresh before logging in. Login state and open windows carry over between tests, so each
 * test logs in through OpenLogin and closes what it opened.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MO_Cross.Properties;
using MO_Cross.Registration;
using MO_Cross.Views;
using MO_Cross.Workers;
using MsBox.Avalonia.Windows;
using Npgsql;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>Administration: login, users, privileges, organisation, registration, about and help.</summary>
public class AdminTests
{
    /// <summary>
    /// Every window lookup below goes through this list; the cast throws if the application runs
    /// under another lifetime.
    /// </summary>
    static IClassicDesktopStyleApplicationLifetime Life => (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    static void Click(Button b)
    {
        // Raising the routed event runs the button's Click handlers without any pointer input.
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Draining queued dispatcher jobs lets the handler's posted continuations and any window
        // it shows finish before the caller inspects state.
        Dispatcher.UIThread.RunJobs();
    }

    static T Opened<T>() where T : Window
    {
        // The jobs are drained first so that a window shown by the previous action is already in
        // the list; Last then picks the most recently added window of that type.
        Dispatcher.UIThread.RunJobs();
        return Life.Windows.OfType<T>().Last();
    }

    /// <summary>The open message box that says text (fails if none).</summary>
    static Window Box(string text)
    {
        Dispatcher.UIThread.RunJobs();
        // The message box shows its text in a TextBox; Last with a predicate throws when no box
        // matches, which fails the test.
        return Life.Windows.OfType<MsBoxWindow>().Last(w => w.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text?.Contains(text) == true));
    }

    /// <summary>Answers the message box that says text with the button captioned answer.</summary>
    static void Answer(string text, string answer)
    {
        // Buttons are matched by the TextBlock caption inside them, and their Command is executed
        // directly rather than through a click; First throws if no button has that caption.
        var b = Box(text).GetVisualDescendants().OfType<Button>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == answer));
        b.Command!.Execute(b.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    static void CloseBoxes()
    {
        // ToList copies the list first, because closing a window removes it from Windows during
        // the loop.
        foreach (var w in Life.Windows.OfType<MsBoxWindow>().ToList()) w.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The login dialog at the program's start (or, once the main window is up, a new one as its Loaded opens it).</summary>
    static LoginWindow OpenLogin()
    {
        // IsLogin is cleared so that every login attempt starts logged out and the assertions see
        // only its own result.
        MainView.mvm.IsLogin = false;
        // Before the main window is visible, the program's own start-up path opens the login
        // dialog, and that dialog is returned.
        if (!Life.MainWindow!.IsVisible) return TestApp.StartMainWindow();
        var login = new LoginWindow();
        // ShowDialog returns a task that is not awaited here; the RunJobs call below lets the
        // dialog open.
        login.ShowDialog(Life.MainWindow);
        Dispatcher.UIThread.RunJobs();
        return login;
    }

    static void Enter(LoginWindow login, string name, string pwd)
    {
        login.edLogin.Text = name;
        login.edPass.Text = pwd;
        // The result of the attempt is read afterwards from the view model, not from the dialog.
        Click(login.btnOk);
    }

    [AvaloniaFact]
    public void LoginAcceptsAdminRootAndUsersRefusesWrongPasswordAndRemembersLastLogin()
    {
        Db.Fresh();
        // Privileges are kept as one string of menu rights separated by "|".
        PgSQLWorker.AddUser(new User { Login = "petrov", Pwd = "p1", Privilege = "Операции|Приём" });
        var vm = MainView.mvm;

        var login = OpenLogin();
        var open = Life.Windows.ToList();
        Enter(login, "petrov", "wrong");
        Assert.False(vm.IsLogin);
        Box("Логин или пароль не верен!").Close();

        Enter(login, "petrov", "p1");
        Assert.True(vm.IsLogin);
        Assert.Equal("Операции|Приём", vm.CurrentUser.Privilege);
        Assert.Equal("petrov", UsersSettings.Default.LastLogin);
        // Even with rights granted, an unregistered program keeps every menu group hidden, as the
        // next assertion checks.
        Box("Программа не зарегистрирована!");
        Assert.False(vm.mnItemAdminIsVisible || vm.OperationsIsVisible || vm.mnGetDataIsVisible || vm.UsersIsVisible || vm.RegisterIsVisible);
        CloseBoxes();
        Assert.Empty(Life.Windows.Except(open).Where(w => w != login));

        // Pooled connections to the database are released, and the drop is run from the postgres
        // database, because a database cannot be dropped while the session is connected to it.
        NpgsqlConnection.ClearAllPools();
        using (var conn = new NpgsqlConnection(Db.Cs.Replace("Database=mo;", "Database=postgres;")))
        {
            conn.Open();
            new NpgsqlCommand("drop database mo with (force);", conn).ExecuteNonQuery();
        }
        login = OpenLogin();
        // Even with the database gone, the dialog fills in the last login saved in UsersSettings
        // and shows the connection status label.
        Assert.Equal("petrov", login.edLogin.Text);
        Assert.True(vm.BDConnectionStatusLabel_IsVisible);
        // This login works without a database and opens only the connection and migration items,
        // so a connection can still be set up.
        Enter(login, "admin", "admin");
        Assert.True(vm.IsLogin && vm.mnItemAdminIsVisible && vm.ConnectionsIsVisible && vm.MigrationIsVisible);
        Assert.False(vm.OperationsIsVisible || vm.mnReportsIsVisible || vm.mnDictEditIsVisible);

        Db.Fresh();
        // Once the database exists again, root logs in as an administrator and still gets the
        // registration warning.
        Enter(OpenLogin(), "root", "root");
        Assert.True(vm.IsLogin && vm.CurrentUser.IsAdmin && vm.mnItemAdminIsVisible && vm.UsersIsVisible);
        Box("Программа не зарегистрирована!");
        CloseBoxes();
    }

    [AvaloniaFact]
    public void PrivilegeListTurnsMenusOnAndOff()
    {
        var vm = MainView.mvm;
        Enter(OpenLogin(), "admin", "admin");
        CloseBoxes();
        // SetUserPrivilege is private and is called by reflection, so renaming it or changing its
        // signature breaks this test.
        var set = typeof(MainWindow).GetMethod("SetUserPrivilege", BindingFlags.NonPublic | BindingFlags.Instance)!;

        vm.CurrentUser = new User { Login = "u", Privilege = "Операции|Приём|Журналы|Пользователи|" };
        set.Invoke(vm.mainWindow, [vm.CurrentUser.Privilege]);
        Assert.True(vm.OperationsIsVisible && vm.mnGetDataIsVisible && vm.JournalIsVisible && vm.UsersIsVisible);
        // Rights that are not in the string stay hidden, including the administration menu.
        Assert.False(vm.SearchIsVisible || vm.mnImportLogIsVisible || vm.mnItemAdminIsVisible || vm.RegisterIsVisible);

        // An empty string hides every group.
        set.Invoke(vm.mainWindow, [""]);
        Assert.False(vm.OperationsIsVisible || vm.UsersIsVisible || vm.ConnectionsIsVisible);
        // "Connection" alone opens the administration menu with connections and migration, but not
        // users.
        set.Invoke(vm.mainWindow, ["Connection"]);
        Assert.True(vm.mnItemAdminIsVisible && vm.ConnectionsIsVisible && vm.MigrationIsVisible);
        Assert.False(vm.UsersIsVisible);
    }

    [AvaloniaFact]
    public async Task UsersAreAddedCheckedEditedGivenPrivilegesAndDeleted()
    {
        Db.Fresh();
        var vm = MainView.mvm;
        Enter(OpenLogin(), "admin", "admin");
        CloseBoxes();
        vm.ShowUsersWindow();
        var users = Opened<UsersWindow>();
        // After a fresh database the user list is empty; admin and root are not rows of the users
        // table.
        Assert.Empty(vm.DataGridView_Users_Data);

        Click(users.buttonAdd);
        var user = Opened<UserWindow>();
        // An empty form is refused, and the missing login is reported first.
        Click(user.buttonSave);
        Box("Введите Логин!").Close();
        user.textBoxLogin.Text = "sidorov";
        user.textBoxFam.Text = "Сидоров";
        user.textBoxName.Text = "Иван";
        user.textBoxDoljnost.Text = "Экономист";
        user.textBoxPwd.Text = "s1";
        user.textBoxPwdRep.Text = "s2";
        Click(user.buttonSave);
        Box("Пароль и Подтверждение пароля не совпадают!").Close();
        user.textBoxPwdRep.Text = "s1";
        Click(user.buttonSave);
        // A valid save closes the window and adds the row; a new user gets every entry of
        // PrivilegeList joined by "|", with no trailing separator.
        Assert.False(user.IsVisible);
        Assert.Equal("Сидоров", vm.DataGridView_Users_Data.Single().userInfo.Fam);
        Assert.Equal(string.Join("|", vm.PrivilegeList), Db.Scalar("select privilege from mo_auth.users where login = 'sidorov'"));
        // The stored password must be accepted by CkeckUser for the same login and password.
        Assert.True(PgSQLWorker.CkeckUser(new User { Login = "sidorov", Pwd = "s1" }));

        Click(users.buttonAdd);
        user = Opened<UserWindow>();
        // The new login differs from the existing one only in letter case, and it is still refused
        // as a duplicate.
        user.textBoxLogin.Text = "Sidorov";
        user.textBoxFam.Text = user.textBoxName.Text = user.textBoxDoljnost.Text = "x";
        user.textBoxPwd.Text = user.textBoxPwdRep.Text = "x";
        Click(user.buttonSave);
        Box("уже присутствует в системе").Close();
        user.Close();

        users.dataGridView_Users.SelectedIndex = 0;
        Click(users.buttonEdit);
        user = Opened<UserWindow>();
        Assert.Equal("Сидоров", user.textBoxFam.Text);
        user.textBoxFam.Text = "Сидоренко";
        // The password is filled in both fields again before this edit is saved.
        user.textBoxPwd.Text = user.textBoxPwdRep.Text = "s1";
        Click(user.buttonSave);
        Assert.Equal("Сидоренко", vm.DataGridView_Users_Data.Single().userInfo.Fam);

        users.dataGridView_Users.SelectedIndex = 0;
        Click(users.buttonPrivilege);
        var privileges = Opened<PrivilegeWindow>();
        foreach (CheckBox c in privileges.checkedListBoxPrivilege.Items)
            c.IsChecked = (string)c.Content! is "Операции" or "Приём";
        Click(privileges.buttonSave);
        // The saved string ends with "|" after each ticked right.
        Assert.Equal("Операции|Приём|", vm.DataGridView_Users_Data.Single().Privilege);
        // With every right unticked, the next opening still shows none ticked.
        users.dataGridView_Users.SelectedIndex = 0;
        Click(users.buttonPrivilege);
        privileges = Opened<PrivilegeWindow>();
        foreach (CheckBox c in privileges.checkedListBoxPrivilege.Items) c.IsChecked = false;
        Click(privileges.buttonSave);
        users.dataGridView_Users.SelectedIndex = 0;
        Click(users.buttonPrivilege);
        privileges = Opened<PrivilegeWindow>();
        Assert.DoesNotContain(privileges.checkedListBoxPrivilege.Items.Cast<CheckBox>(), c => c.IsChecked == true);
        privileges.Close();

        // A command run off the UI thread updates its buttons on the UI thread.
        users.dataGridView_Users.SelectedIndex = 0;
        // Draining here lets the selection change reach the command's CanExecute before the
        // command runs off the UI thread.
        Dispatcher.UIThread.RunJobs();
        // Execute returns an observable, and Subscribe starts it on a thread-pool thread.
        await Task.Run(() => vm.EditUserCommand.Execute().Subscribe());
        Dispatcher.UIThread.RunJobs();
        Assert.True(users.buttonEdit.IsEffectivelyEnabled);

        // Sorted by login descending, the user added last is the first row, and the one deleted.
        PgSQLWorker.AddUser(new User { Login = "zhukov", Pwd = "z" });
        // The window is reopened so that its grid reloads and includes the user added directly
        // through PgSQLWorker.
        users.Close();
        vm.ShowUsersWindow();
        users = Opened<UsersWindow>();
        users.dataGridView_Users.Columns[0].Sort(ListSortDirection.Descending);
        Dispatcher.UIThread.RunJobs();
        // After the descending sort, the data list's last item is the grid's first row, so the
        // selection must follow the item and not the data index.
        users.dataGridView_Users.SelectedItem = vm.DataGridView_Users_Data.Last();
        Assert.Equal(0, users.dataGridView_Users.SelectedIndex);
        // The confirmation names the login of the selected row, which shows that deletion uses the
        // selected item.
        Click(users.buttonDelete);
        Answer("Вы желаете удалить пользователя zhukov?", "Yes");
        Assert.Equal("sidorov", vm.DataGridView_Users_Data.Single().Login);

        users.dataGridView_Users.SelectedItem = vm.DataGridView_Users_Data[0];
        Dispatcher.UIThread.RunJobs();
        // The command is taken as ICommand so that CanExecute can be asked directly.
        ICommand delete = vm.DeleteUserCommand;
        vm.CurrentUser = PgSQLWorker.LoadUser("sidorov");
        // A user without administrator rights cannot delete, while the administrator can.
        Assert.False(delete.CanExecute(null));
        vm.CurrentUser = PgSQLWorker.LoadUser("admin");
        Assert.True(delete.CanExecute(null));
        Click(users.buttonDelete);
        Answer("Вы желаете удалить пользователя sidorov?", "Yes");
        Assert.Empty(vm.DataGridView_Users_Data);
        // count(*) yields a bigint, which is why a long is expected.
        Assert.Equal(0L, Db.Scalar("select count(*) from mo_auth.users"));
        users.Close();
        // Opening the window with an empty table must still work.
        vm.ShowUsersWindow();
        Opened<UsersWindow>().Close();

        // An insert that fails is not taken for an added user.
        Db.Scalar("drop table mo_auth.users");
        // With the table gone, the insert fails and AddUser reports false.
        Assert.False(PgSQLWorker.AddUser(new User { Login = "zhukov", Pwd = "z" }));
        // The schema is rebuilt so that later tests find the users table.
        Db.Fresh();
    }

    [AvaloniaFact]
    public void OrganisationIsCheckedSavedAndLoadedAtNextLogin()
    {
        Db.Fresh();
        var vm = MainView.mvm;
        Enter(OpenLogin(), "admin", "admin");
        CloseBoxes();
        // The organisation is cleared so that the window opens with empty fields.
        vm.OrganizationInfo = new Organization();
        vm.ShowOrganizationWindow();
        var org = Opened<OrganizationWindow>();
        Click(org.SaveOrgButton);
        // The name, the INN and the contract number are all required.
        Box("заполните название организации, ИНН и номер договора").Close();

        org.NaimenovanieTextBox.Text = "МО";
        org.INNTextBox.Text = "1234567890";
        org.NomerDogTextBox.Text = "Д-001";
        Click(org.SaveOrgButton);
        // A name this short is refused.
        Box("укажите верое название организации").Close();
        org.NaimenovanieTextBox.Text = "Администрация МО";
        // An INN of 9 digits, one of 13 digits and one with letters are each refused.
        foreach (var inn in new[] { "123456789", "1234567890123", "12345678AB" })
        {
            org.INNTextBox.Text = inn;
            Click(org.SaveOrgButton);
            Box("укажите верный ИНН").Close();
        }
        org.INNTextBox.Text = "123456789012";
        org.NomerDogTextBox.Text = "Д-1";
        Click(org.SaveOrgButton);
        Box("укажите верный номер договора").Close();
        org.NomerDogTextBox.Text = "Д-001";
        org.OKTMOTextBox.Text = "12345678";
        org.dgDate.SelectedDate = new DateTimeOffset(new DateTime(2024, 3, 15));
        Click(org.SaveOrgButton);
        Assert.False(org.IsVisible);
        // The JSON kept in OrgSettings must equal the database row with org_id 1.
        Assert.Equal(OrgSettings.Default.Organization, Db.Scalar("select json_data from mo_auth.organization where org_id = 1"));
        Assert.Contains("123456789012", OrgSettings.Default.Organization);

        vm.OrganizationInfo = new Organization();
        // Both the in-memory copy and the settings copy are cleared, so the values checked after
        // the next login can only come from the database.
        OrgSettings.Default.Organization = "";
        Enter(OpenLogin(), "admin", "admin");
        CloseBoxes();
        vm.ShowOrganizationWindow();
        org = Opened<OrganizationWindow>();
        Assert.Equal("Администрация МО", org.NaimenovanieTextBox.Text);
        Assert.Equal("123456789012", org.INNTextBox.Text);
        Assert.Equal("Д-001", org.NomerDogTextBox.Text);
        Assert.Equal("12345678", org.OKTMOTextBox.Text);
        // Only the date part is compared, because SelectedDate is a DateTimeOffset.
        Assert.Equal(new DateTime(2024, 3, 15), org.dgDate.SelectedDate!.Value.Date);
        org.Close();
    }

    [AvaloniaFact]
    public void RegistrationShowsMachineIdWritesRequestFileAndRefusesKey()
    {
        Db.Fresh();
        var vm = MainView.mvm;
        Enter(OpenLogin(), "admin", "admin");
        CloseBoxes();
        vm.OrganizationInfo = new Organization { Naimenovanie = "Администрация МО", INN = "1234567890", NomerDog = "Д-001" };
        // The organisation is saved because the request file written below contains OrgInfoJson.
        vm.SaveOrganization();

        vm.ShowRegistrationWindow();
        var reg = Opened<RegistrationWindow>();
        Assert.True(vm.MainMenuIsEnabled);
        Assert.False(string.IsNullOrEmpty(reg.idpc_tb.Text));
        // The machine id shown comes from PCInfo.GetId.
        Assert.Equal(PCInfo.GetId(), reg.idpc_tb.Text);
        Assert.True(reg.CreateRegKey.IsEnabled);

        var keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ПК Муниципальное образование", "Keys");
        // The files that already exist are recorded so that the file written by the click can be
        // found by difference.
        var before = Directory.Exists(keys) ? Directory.GetFiles(keys) : [];
        Click(reg.CreateRegKey);
        Box("Ключ сервера создан!").Close();
        var file = Directory.GetFiles(keys).Except(before).Single();
        // The request file holds the machine id, a newline, and then the organisation JSON.
        Assert.Equal(reg.idpc_tb.Text + "\n" + vm.OrgInfoJson, File.ReadAllText(file));
        File.Delete(file);

        // What "Из файла" does once the picker returns a key file.
        reg.LicKeyTextBox.Text = "ABCD-EFGH-IJKL-MNOP";
        // A refused key puts the status text in LicenseInfo, leaves RegButton enabled for another
        // try and shows a message box.
        Click(reg.RegButton);
        Assert.Equal("Лиц. Код недействителен!", reg.LicenseInfo.Text);
        Assert.True(reg.RegButton.IsEnabled);
        Box("Проверьте лицензию! Ключ не подходит!");
        CloseBoxes();
        reg.Close();
    }

    [AvaloniaFact]
    public void AboutShowsVersionAndHelpFileShipsBesideProgram()
    {
        Enter(OpenLogin(), "admin", "admin");
        CloseBoxes();
        MainView.mvm.ShowAboutWindow();
        var about = Opened<AboutWindow>();
        // The label is "Версия: " followed by the assembly's informational version.
        Assert.Equal("Версия: " + typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion, about.appVersion.Content);
        Assert.StartsWith("Версия: 1.0.0", (string)about.appVersion.Content!);
        Click(about.CloseAboutWindowButton);
        Assert.False(about.IsVisible);
        // The help file must be copied into the output directory next to the program.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "PK_MO.chm")));
    }
}
