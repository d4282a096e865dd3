/*
 * Hosts the main window and sets which menu items the shared view model shows. On load it
 * registers itself with MainView.mvm, makes sure a reports folder exists, disables the main menu
 * and opens the login dialog. LoadMainWindow first resets visibility through FirstLaunchMenu. It
 * then picks a branch from the database probe, the stored version, the login name and a licence
 * check that shows its own message boxes. Closing the window ends the process.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MO_Cross.Workers;
using MsBox.Avalonia.Base;


namespace MO_Cross.Views
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Licence checker used by CheckValidLicKey; its result carries IsValidate and EndDate.
        /// </summary>
        private KeyGenerator.KeyGeneration key = new KeyGenerator.KeyGeneration();



        /// <summary>
        /// Passed as the third argument to both licence checks in LoadMainWindow.
        /// </summary>
        public string EncryptionPassword = "KeyGenerator2021";
        public MainWindow()
        {


            InitializeComponent();
            // If the assembly has no informational version attribute, the null-conditional yields
            // null and the version part of the title is left empty.
            Title = $"ПК Муниципальное Образование (Версия:  {Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion})";
        }
        /// <summary>
        /// The login dialog is shown but not awaited, so this handler returns while it is still
        /// open; the menu stays disabled and the connection label hidden until other code changes
        /// them.
        /// </summary>
        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            MainView.mvm.mainWindow = this;

            SetFolders();

            MainView.mvm.BDConnectionStatusLabel_IsVisible = false;
            MainView.mvm.MainMenuIsEnabled = false;
            // The dialog's owner is the main window of the classic desktop lifetime, so this needs
            // that lifetime to be the running one.
            Avalonia.Controls.Window myWindow = (Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime).MainWindow;

            LoginWindow loginWindow = new LoginWindow();
            loginWindow.ShowDialog(myWindow);
        }

        /// <summary>
        /// async void, so callers cannot await it. FirstLaunchMenu runs before any branch, so each
        /// branch starts from hidden items plus, for admin-type users, the admin items.
        /// </summary>
        public async void LoadMainWindow()
        {
            MainView.mvm.LoadOrganization();
            FirstLaunchMenu();

            // CheckValidLicKey probes the connection again on each call.
            bool PCSqlWorking = PgSQLWorker.CheckConnection(Properties.ConnectionSettings.Default._cs_data); ;
            string currentversion = PgSQLWorker.GetCurrentVersion(Properties.ConnectionSettings.Default._cs_data);
            // Precedence groups this as (no connection and admin) or (empty version and admin), so
            // only the admin login gets the Connection set.
            if (PCSqlWorking == false && MainView.mvm.CurrentUser.Login == "admin" || currentversion== "" & MainView.mvm.CurrentUser.Login == "admin")

                SetUserPrivilege("Connection");
            else if (PCSqlWorking == true && MainView.mvm.CurrentUser.Login == "admin" && currentversion != "" &&
                     MainView.mvm.CurrentUser.Login == "admin" &&
                     !CheckValidLicKey(MainView.mvm.Key, MainView.mvm.PC_Id, EncryptionPassword))

                SetUserPrivilege("AdminDB");

            else if (CheckValidLicKey(MainView.mvm.Key, MainView.mvm.PC_Id, EncryptionPassword) == true)
            {
                // Reached only when the licence check passes. For admin with a connection and a
                // version, the check runs twice, negated in the AdminDB test and again here, so
                // its messages such as the expiry warning can show twice. A non-admin skips the
                // first test by short-circuit.
                if (MainView.mvm.CurrentUser.Login == "admin")
                {
                    SetFullPrivilege(true);
                }
                else
                {
                    // A user with a null or empty privilege string ends with every flag from
                    // SetFullPrivilege hidden.
                    SetUserPrivilege(MainView.mvm.CurrentUser.Privilege);
                }

            }
            else
            {

                // Reached by any user without a valid licence, including a non-admin when the
                // database is unreachable, since the check then returns false without a message.
                if (await MessageBoxManager.GetMessageBoxStandard("Внимание", "Программа не зарегистрирована! \n  Пожалуйста приобретите программу и активируйте её! \n Вы готовы ввести ключ активации?", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Info, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync() == ButtonResult.Yes)
                    MainView.mvm.ShowRegistrationWindow();
            }
        }

        /// <summary>
        /// Returns false with no message when the connection probe fails. Otherwise it validates
        /// RegKey against SystemKey and, failing that, against a fixed literal system key. The
        /// message boxes are started without await, so the result comes back while they are still
        /// open.
        /// </summary>
        public bool CheckValidLicKey(string RegKey, string SystemKey, string EncryptionPassword)
        {
            bool PCSqlWorking = PgSQLWorker.CheckConnection(Properties.ConnectionSettings.Default._cs_data);
            if (PCSqlWorking == true)
            {
                var split_license = key.CheckValidLicKey(RegKey, SystemKey, EncryptionPassword);
                if (split_license.IsValidate == false)
                    split_license = key.CheckValidLicKey(RegKey, "0000-0000-0000", EncryptionPassword);

                if (split_license.IsValidate == true)
                {
                    DateTime DateNow = DateTime.Now;
                    DateTime lisEndDate = split_license.EndDate;

                    // A valid key past EndDate fails. One ending within a month passes with a
                    // warning: with the end date ten days ahead, now plus one month is later, so
                    // the warning shows and true is returned.
                    if (DateNow > lisEndDate)
                    {
                        MessageBoxShowAsync("Внимание!", "Лицензия устарела!");
                        return false;
                    }
                    else if (DateNow.AddMonths(1) > lisEndDate)
                        MessageBoxShowAsync("Внимание!", $"Предупреждаем, что лицензия истекает: {lisEndDate}!\t");

                    return true;
                }
                else
                {
                    MessageBoxShowAsync("Вниманиие!", "Проверьте лицензию! Ключ не подходит!");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows a centred OK box and completes when it is closed; callers here do not await it.
        /// </summary>
        private async Task MessageBoxShowAsync(string title, string message)
        {

            var messageBoxStandardWindow = MessageBoxManager
                .GetMessageBoxStandard(title, message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info, windowStartupLocation: WindowStartupLocation.CenterScreen);

           await messageBoxStandardWindow.ShowAsync();
        }

        /// <summary>
        /// Connection and AdminDB only turn flags on, so they add to what FirstLaunchMenu showed.
        /// Any other non-empty value is ignored in favour of the current user's own privilege
        /// string.
        /// </summary>
        private   void SetUserPrivilege(string privilege = "")
        {

            if (string.IsNullOrEmpty(privilege))
            {
                SetFullPrivilege(false);
            }
            else if (privilege == "Connection")
            {
                MainView.mvm.mnItemAdminIsVisible = true;
                MainView.mvm.ConnectionsIsVisible = true;
                MainView.mvm.MigrationIsVisible = true;
            }
            else if (privilege == "AdminDB")
            {
                MainView.mvm.mnItemAdminIsVisible = true;
                MainView.mvm.ConnectionsIsVisible = true;
                MainView.mvm.MigrationIsVisible = true;

                MainView.mvm.UsersIsVisible = true;
                MainView.mvm.OrganizationsIsVisible = true;
                MainView.mvm.BackUpDBIsVisible = true;
                MainView.mvm.RestoreDBIsVisible = true;
                MainView.mvm.mnAdmCheckDBIsVisible = true;
                MainView.mvm.RegisterIsVisible = true;
            }
            else
            {
                // Pieces split on '|' are matched exactly and case-sensitively against
                // PrivilegeList entries 0 to 18, so the list needs at least 19 entries. For "P|Q"
                // with PrivilegeList[2] equal to "Q", search shows, but "q" would not match. Each
                // flag below is set both ways, except MigrationIsVisible and
                // mnGroupReportsIsVisible, which keep the values FirstLaunchMenu gave them.
                string[] split = MainView.mvm.CurrentUser.Privilege.Split('|');

                if (split.Contains(MainView.mvm.PrivilegeList[0])) //OperationIsVisible
                    MainView.mvm.OperationsIsVisible = true;
                else
                    MainView.mvm.OperationsIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[1])) //GetDataMainMenu
                    MainView.mvm.mnGetDataIsVisible = true;
                else
                    MainView.mvm.mnGetDataIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[2])) //Search
                    MainView.mvm.SearchIsVisible = true;
                else
                    MainView.mvm.SearchIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[3])) //SearchFNSInfoIsVisible
                    MainView.mvm.SearchFNSInfoIsVisible = true;
                else
                    MainView.mvm.SearchFNSInfoIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[4])) //SearchENPInfoIsVisible
                    MainView.mvm.SearchENPInfoIsVisible = true;
                else
                    MainView.mvm.SearchENPInfoIsVisible = false;



                if (split.Contains(MainView.mvm.PrivilegeList[5])) //Journal
                    MainView.mvm.JournalIsVisible = true;
                else
                    MainView.mvm.JournalIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[6])) //ImportLog
                    MainView.mvm.mnImportLogIsVisible = true;
                else
                    MainView.mvm.mnImportLogIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[7])) //AnalizIsVisible
                    MainView.mvm.AnalizIsVisible = true;
                else
                    MainView.mvm.AnalizIsVisible = false;


                if (split.Contains(MainView.mvm.PrivilegeList[8])) //ReportsIsVisible
                    MainView.mvm.mnReportsIsVisible = true;
                else
                    MainView.mvm.mnReportsIsVisible = false;



                if (split.Contains(MainView.mvm.PrivilegeList[9])) //ServiceIsVisible
                    MainView.mvm.ServiceIsVisible = true;
                else
                    MainView.mvm.ServiceIsVisible = false;


                //DICTIONARIES
                if (split.Contains(MainView.mvm.PrivilegeList[10])) // Управление НСИ
                    MainView.mvm.mnDictEditIsVisible = true;
                else
                    MainView.mvm.mnDictEditIsVisible = false;

                //ADMIN
                if (split.Contains(MainView.mvm.PrivilegeList[11])) //ADMIN
                    MainView.mvm.mnItemAdminIsVisible = true;
                else
                    MainView.mvm.mnItemAdminIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[12])) //UsersIsVisible
                    MainView.mvm.UsersIsVisible = true;
                else
                    MainView.mvm.UsersIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[13])) //OrganizationsIsVisible
                    MainView.mvm.OrganizationsIsVisible = true;
                else
                    MainView.mvm.OrganizationsIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[14])) //ConnectionsIsVisible
                    MainView.mvm.ConnectionsIsVisible = true;
                else
                    MainView.mvm.ConnectionsIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[15])) //BackUpDBIsVisible
                    MainView.mvm.BackUpDBIsVisible = true;
                else
                    MainView.mvm.BackUpDBIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[16])) //RestoreDBIsVisible
                    MainView.mvm.RestoreDBIsVisible = true;
                else
                    MainView.mvm.RestoreDBIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[17])) //АдминПроверкуБЖ
                    MainView.mvm.mnAdmCheckDBIsVisible = true;
                else
                    MainView.mvm.mnAdmCheckDBIsVisible = false;

                if (split.Contains(MainView.mvm.PrivilegeList[18])) //Регистрация
                    MainView.mvm.RegisterIsVisible = true;
                else
                    MainView.mvm.RegisterIsVisible = false;

            }
        }

        /// <summary>
        /// Hides all 21 flags first, then shows the nine admin items for the admin or root login or
        /// a user flagged IsAdmin; the other items stay hidden here.
        /// </summary>
        private void FirstLaunchMenu()
        {
            SetFullPrivilege(false);

            if (MainView.mvm.CurrentUser.Login == "admin" || MainView.mvm.CurrentUser.Login == "root" || MainView.mvm.CurrentUser.IsAdmin == true)
            {
                MainView.mvm.mnItemAdminIsVisible = true;
                MainView.mvm.BackUpDBIsVisible = true;
                MainView.mvm.ConnectionsIsVisible = true;
                MainView.mvm.MigrationIsVisible = true;
                MainView.mvm.mnAdmCheckDBIsVisible = true;
                MainView.mvm.OrganizationsIsVisible = true;
                MainView.mvm.RegisterIsVisible = true;
                MainView.mvm.RestoreDBIsVisible = true;
                MainView.mvm.UsersIsVisible = true;

            }
        }

        /// <summary>
        /// Sets the 21 flags to one value, true by default; false is the reset used before menus
        /// are rebuilt.
        /// </summary>
        private void SetFullPrivilege(bool value = true)
        {
            MainView.mvm.AnalizIsVisible = value;
            MainView.mvm.BackUpDBIsVisible = value;
            MainView.mvm.ConnectionsIsVisible = value;
            MainView.mvm.MigrationIsVisible = value;
            MainView.mvm.JournalIsVisible = value;
            MainView.mvm.mnAdmCheckDBIsVisible = value;
            MainView.mvm.mnDictEditIsVisible = value;
            MainView.mvm.mnGetDataIsVisible = value;
            MainView.mvm.mnGroupReportsIsVisible = value;
            MainView.mvm.mnImportLogIsVisible = value;
            MainView.mvm.mnItemAdminIsVisible = value;
            MainView.mvm.mnReportsIsVisible = value;
            MainView.mvm.OperationsIsVisible = value;
            MainView.mvm.OrganizationsIsVisible = value;
            MainView.mvm.RegisterIsVisible = value;
            MainView.mvm.RestoreDBIsVisible = value;
            MainView.mvm.SearchENPInfoIsVisible = value;
            MainView.mvm.SearchFNSInfoIsVisible = value;
            MainView.mvm.SearchIsVisible = value;
            MainView.mvm.ServiceIsVisible = value;
            MainView.mvm.UsersIsVisible = value;
        }

        /// <summary>
        /// Exit ends the whole process, including other open windows and running tasks, not just
        /// this window.
        /// </summary>
        private void Window_Closed(object? sender, EventArgs e)
        {
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Acts only when the saved folder does not exist, which includes a configured folder that
        /// has since been removed. The replacement under the user's Documents ends with a directory
        /// separator and is saved before creation; CreateDirectory also creates the parent folder.
        /// </summary>
        private void SetFolders()
        {
            if (!System.IO.Directory.Exists(Properties.Settings.Default.ReportsFolder))
            {
                var mydocFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                string farmaholFolderPath = System.IO.Path.Combine(mydocFolderPath, "ПК Муниципальное образование");
                Properties.Settings.Default.ReportsFolder = $"{farmaholFolderPath}{System.IO.Path.DirectorySeparatorChar}Reports{System.IO.Path.DirectorySeparatorChar}";
                Properties.Settings.Default.Save();

                System.IO.Directory.CreateDirectory(Properties.Settings.Default.ReportsFolder);
            }
        }
    }
}
