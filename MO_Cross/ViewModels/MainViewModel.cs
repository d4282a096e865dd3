/*
 * Backs the main window and the windows it opens with one view model: menu visibility flags, grid
 * collections for import logs, search results, dictionaries, reports and KBK filters, and
 * selection state that ReactiveUI turns into enabled or disabled commands. The constructor builds
 * observables from selection properties with WhenAnyValue and passes them as canExecute to
 * commands whose own actions are empty. Most properties raise change notification through
 * RaiseAndSetIfChanged, while the registration values pass straight through to settings and save
 * on every write. Organization data moves as JSON text in OrgInfoJson between OrganizationInfo,
 * local settings and the database worker.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using MO_Cross.Entity;
using MO_Cross.Properties;
using MO_Cross.Registration;
using MO_Cross.Workers;
using MO_Cross.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;

namespace MO_Cross.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Информация об учреждении
        /// </summary>
        public Organization OrganizationInfo {  get; set; }

        /// <summary>
        /// Plain field, not a property: writing it raises no change notification, so nothing bound
        /// to it or observed with WhenAnyValue sees the new value.
        /// </summary>
        public bool IsLogin;
        public bool EditUser;

        /// <summary>
        /// Environment.Exit ends the whole process at once with exit code 0, whatever windows are
        /// still open.
        /// </summary>
        public void Exit()
        {
            Environment.Exit(0);
        }

        #region Views
        /// <summary>
        /// Each window is created when it is first shown: Avalonia raises Loaded for a window as
        /// soon as it is constructed, so no window is built with the view model.
        /// </summary>
        ConnectionsWindow connectionsWindow;
        /// <summary>
        /// Each call builds a new instance and overwrites the field without closing the old one, so
        /// calling it twice leaves two windows open and the field refers only to the second. The
        /// other Show methods below work the same way, except ShowReportsWindow.
        /// </summary>
        public void ShowConnectionsWindow()
        {
            connectionsWindow = new ConnectionsWindow();
            connectionsWindow.Show();
        }

        MigrationWindow migrationWindow;
        public void ShowMigrationWindow()
        {
            migrationWindow = new MigrationWindow();
            migrationWindow.Show();
        }

        OrganizationWindow organizationWindow;
        public void ShowOrganizationWindow()
        {
            organizationWindow = new OrganizationWindow();
            organizationWindow.Show();
        }

        RegistrationWindow registrationWindow;
        public void ShowRegistrationWindow()
        {
            registrationWindow = new RegistrationWindow();
            registrationWindow.Show();
        }

        AboutWindow aboutWindow;
        public void ShowAboutWindow()
        {
            aboutWindow = new AboutWindow();
            aboutWindow.Show();
        }

        GetDataWindow getDataWindow;
        public void ShowGetDataWindow()
        {
            getDataWindow = new GetDataWindow();
            getDataWindow.Show();
        }

        FindAndViewWindow findAndViewWindow;
        public void ShowFindAndViewWindow()
        {
            findAndViewWindow = new FindAndViewWindow();
            findAndViewWindow.Show();
        }

        DataViewWindow dataViewWindow;
        public void ShowDataViewWindow()
        {
            dataViewWindow = new DataViewWindow();
            dataViewWindow.Show();
        }

        ImportLogWindow importLogWindow;
        public void ShowImportLogWindow()
        {
            importLogWindow = new ImportLogWindow();
            importLogWindow.Show();
        }

        /// <summary>
        /// Unlike the other windows, this one is kept in its field and reused across calls.
        /// </summary>
        ReportsWindow reportsWindow;
        public void ShowReportsWindow()
        {
            // Created lazily on the first call; later calls reuse this instance, so its state
            // survives between openings.
            if (reportsWindow == null) { reportsWindow = new ReportsWindow(); }
            // A window that is neither active nor visible is shown with Show(); otherwise, when it
            // is active or already visible, only IsVisible is set, which changes nothing for a
            // window already on screen. Example: the first call creates the window and takes the
            // Show branch; a second call while it is open takes the else branch.
            if (!reportsWindow.IsActive && !reportsWindow.IsVisible)
            {
                reportsWindow.Show();
            }
            else
            {
                reportsWindow.IsVisible = true;
            }
        }

        UsersWindow usersWindow;
        public void ShowUsersWindow()
        {
            usersWindow = new UsersWindow();
            usersWindow.Show();
        }

        public DictEditWindow dictEditWindow;
        public void ShowDictEditWindow()
        {
            dictEditWindow = new DictEditWindow();
            dictEditWindow.Show();
        }

        /// <summary>
        /// Within this class it is assigned only in InitializeWindows.
        /// </summary>
        public MainWindow mainWindow;

        public void ShowHelp()
        {
            // UseShellExecute lets the operating system open the .chm file with its associated
            // viewer, since it is not an executable. The bare file name carries no folder path.
            var process = new Process();
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = "PK_MO.chm";
            process.Start();
        }
        #endregion

        #region Вкладки, пункты меню и видимость элементов
        /// <summary>
        /// Меню-пункты, доступные по привилегиям
        /// </summary>
        public readonly List<string> PrivilegeList = [ "Операции", "Приём", "Поиск", "Информация от УФНС", "Просмотр данные ЕНП", 
                                                       "Журналы", "Журнал приёма", 
                                                       "Анализ", "Отчёты", 
                                                       "Сервисы", "Редактирование справочников", "Администрирование", 
                                                       "Пользователи", "Организация", "Соединения", "Сделать дамп баз данных", "Загрузить дамп баз данных", 
                                                       "Проверить целосность БД", "Регистрация"
                                                     ];

        /// <summary>
        /// Rows of the users grid. Replacing the whole collection raises a change here, while
        /// adding or removing rows relies on ObservableCollection's own events.
        /// </summary>
        private ObservableCollection<User> _dataGridView_Users_Data = [];
        public ObservableCollection<User> DataGridView_Users_Data
        {
            get => _dataGridView_Users_Data;
            set => this.RaiseAndSetIfChanged(ref _dataGridView_Users_Data, value);
        }

        /// <summary>
        /// The null! only silences the nullable warning: the field really is null until a user is
        /// selected. While it is null, the Login chain in EditDeleteUserPossible emits nothing.
        /// </summary>
        private User _selectedUser = null!;
        public User SelectedUser
        {
            get => _selectedUser;
            set => this.RaiseAndSetIfChanged(ref _selectedUser, value);
        }

        /// <summary>
        /// Pass-through to Entity.Global.User, the user the workers write into the logs.
        /// </summary>
        public User CurrentUser
        {
            // Reads and writes the static Entity.Global.User directly. Only assignments through
            // this setter raise PropertyChanged, so code that sets Entity.Global.User elsewhere
            // leaves bindings and the delete-user check on the old login until CurrentUser is set
            // here.
            get => Entity.Global.User;
            set { Entity.Global.User = value; this.RaisePropertyChanged(); }
        }

        /// <summary>
        /// No backing field: the value lives in RegInfoSettings.Default, and every assignment calls
        /// Save() at once. No PropertyChanged is raised, so bound controls do not refresh when the
        /// value changes from code. Key and PC_Id below follow the same pattern.
        /// </summary>
        public string LicInfo
        {
            get => RegInfoSettings.Default.LicInfo;
            set
            {
                RegInfoSettings.Default.LicInfo = value;
                RegInfoSettings.Default.Save();
            }
        }

        public string Key
        {
            get => RegInfoSettings.Default.Key;
            set
            {
                RegInfoSettings.Default.Key = value;
                RegInfoSettings.Default.Save();
            }
        }

        public string PC_Id
        {
            get => RegInfoSettings.Default.PC_Id;
            set
            {
                RegInfoSettings.Default.PC_Id = value;
                RegInfoSettings.Default.Save();
            }
        }

        /// <summary>
        /// This flag and all the menu visibility flags below start true. Every menu item is visible
        /// and the menu is enabled until other code turns them off.
        /// </summary>
        private bool _mainMenuIsEnabled = true;
        public bool MainMenuIsEnabled
        {
            get => _mainMenuIsEnabled;
            set => this.RaiseAndSetIfChanged(ref _mainMenuIsEnabled, value);
        }

        private bool _operationsIsVisible = true;
        public bool OperationsIsVisible
        {
            get => _operationsIsVisible;
            set => this.RaiseAndSetIfChanged(ref _operationsIsVisible, value);
        }

        private bool _mnGetDataIsVisible = true;
        public bool mnGetDataIsVisible
        {
            get => _mnGetDataIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnGetDataIsVisible, value);
        }

        private bool _searchIsVisible = true;
        public bool SearchIsVisible
        {
            get => _searchIsVisible;
            set => this.RaiseAndSetIfChanged(ref _searchIsVisible, value);
        }

        private bool _searchFNSInfoIsVisible = true; 
        public bool SearchFNSInfoIsVisible
        {
            get => _searchFNSInfoIsVisible;
            set => this.RaiseAndSetIfChanged(ref _searchFNSInfoIsVisible, value);
        }

        private bool _searchENPInfoIsVisible = true;
        public bool SearchENPInfoIsVisible
        {
            get => _searchENPInfoIsVisible;
            set => this.RaiseAndSetIfChanged(ref _searchENPInfoIsVisible, value);
        }

        private bool _journalIsVisible = true;
        public bool JournalIsVisible
        {
            get => _journalIsVisible;
            set => this.RaiseAndSetIfChanged(ref _journalIsVisible, value);
        }

        private bool _mnImportLogIsVisible = true;
        public bool mnImportLogIsVisible
        {
            get => _mnImportLogIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnImportLogIsVisible, value);
        }

        private bool _analizIsVisible = true;
        public bool AnalizIsVisible
        {
            get => _analizIsVisible;
            set => this.RaiseAndSetIfChanged(ref _analizIsVisible, value);
        }

        private bool _mnReportsIsVisible = true;
        public bool mnReportsIsVisible
        {
            get => _mnReportsIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnReportsIsVisible, value);
        }

        private bool _mnGroupReportsIsVisible = true;
        public bool mnGroupReportsIsVisible
        {
            get => _mnGroupReportsIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnGroupReportsIsVisible, value);
        }

        private bool _serviceIsVisible = true;
        public bool ServiceIsVisible
        {
            get => _serviceIsVisible;
            set => this.RaiseAndSetIfChanged(ref _serviceIsVisible, value);
        }

        private bool _mnDictEditIsVisible = true;
        public bool mnDictEditIsVisible
        {
            get => _mnDictEditIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnDictEditIsVisible, value);
        }

        private bool _mnItemAdminIsVisible = true;
        public bool mnItemAdminIsVisible
        {
            get => _mnItemAdminIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnItemAdminIsVisible, value);
        }

        private bool _usersIsVisible = true;
        public bool UsersIsVisible
        {
            get => _usersIsVisible;
            set => this.RaiseAndSetIfChanged(ref _usersIsVisible, value);
        }

        private bool _organizationsIsVisible = true;
        public bool OrganizationsIsVisible
        {
            get => _organizationsIsVisible;
            set => this.RaiseAndSetIfChanged(ref _organizationsIsVisible, value);
        }   

        private bool _connectionsIsVisible = true;
        public bool ConnectionsIsVisible
        {
            get => _connectionsIsVisible;
            set => this.RaiseAndSetIfChanged(ref _connectionsIsVisible, value);
        }

        private bool _migrationIsVisible = true;
        public bool MigrationIsVisible
        {
            get => _migrationIsVisible;
            set => this.RaiseAndSetIfChanged(ref _migrationIsVisible, value);
        }

        private bool _backupDBIsVisible = true;
        public bool BackUpDBIsVisible
        {
            get => _backupDBIsVisible;
            set => this.RaiseAndSetIfChanged(ref _backupDBIsVisible, value);
        }

        private bool _restoreDBIsVisible = true;
        public bool RestoreDBIsVisible
        {
            get => _restoreDBIsVisible;
            set => this.RaiseAndSetIfChanged(ref _restoreDBIsVisible, value);
        }

        private bool _mnAdmCheckDBIsVisible = true;
        public bool mnAdmCheckDBIsVisible
        {
            get => _mnAdmCheckDBIsVisible;
            set => this.RaiseAndSetIfChanged(ref _mnAdmCheckDBIsVisible, value);
        }
        private bool _registerIsVisible = true;
        public bool RegisterIsVisible
        {
            get => _registerIsVisible;
            set => this.RaiseAndSetIfChanged(ref _registerIsVisible, value);
        }
#endregion


        #region GUI DataGrids-DataTables STUFF     !!!
        //==============================================
        // GUI DataGrids-DataTables STUFF
        //==============================================
        public ObservableCollection<ImportLog> dgvImport_Data { get; set; } = [];

        private ObservableCollection<ImportENPLog> _dgvImport_ENPData = [];
        public ObservableCollection<ImportENPLog> dgvImport_ENPData
        {
            get => _dgvImport_ENPData;
            set => this.RaiseAndSetIfChanged(ref _dgvImport_ENPData, value);
        }

        private ObservableCollection<FindResult> _dgvFindResult_Data = [];
        public ObservableCollection<FindResult> dgvFindResult_Data
        {
            get => _dgvFindResult_Data;
            set => this.RaiseAndSetIfChanged(ref _dgvFindResult_Data, value);
        }

        /// <summary>
        /// Plain auto-property without notification, so replacing the collection is not announced
        /// to bindings. The constructor fills it with 59 false entries, so indexes 0 to 58 are
        /// valid from the start and any higher index throws.
        /// </summary>
        public ObservableCollection<bool> dgvFindResult_Data_IsVisible { get; set; } = [];

        /// <summary>
        /// Each dictionary has two separate collections side by side, one of entity rows and one of
        /// strings. Filling one does not fill the other.
        /// </summary>
        private ObservableCollection<KBK> _KBK_dict_Data = [];
        public ObservableCollection<KBK> KBK_dict_Data
        {
            get => _KBK_dict_Data;
            set => this.RaiseAndSetIfChanged(ref _KBK_dict_Data, value);
        }

        private ObservableCollection<string> _KBK_dict_string_Data = [];
        public ObservableCollection<string> KBK_dict_string_Data
        {
            get => _KBK_dict_string_Data;
            set => this.RaiseAndSetIfChanged(ref _KBK_dict_string_Data, value);
        }

        private ObservableCollection<OKTMO> _OKTMO_dict_Data = [];
        public ObservableCollection<OKTMO> OKTMO_dict_Data
        {
            get => _OKTMO_dict_Data;
            set => this.RaiseAndSetIfChanged(ref _OKTMO_dict_Data, value);
        }

        private ObservableCollection<string> _OKTMO_dict_string_Data = [];
        public ObservableCollection<string> OKTMO_dict_string_Data
        {
            get => _OKTMO_dict_string_Data;
            set => this.RaiseAndSetIfChanged(ref _OKTMO_dict_string_Data, value);
        }

        private ObservableCollection<OKVED> _OKVED_dict_Data = [];
        public ObservableCollection<OKVED> OKVED_dict_Data
        {
            get => _OKVED_dict_Data;
            set => this.RaiseAndSetIfChanged(ref _OKVED_dict_Data, value);
        }

        private ObservableCollection<string> _OKVED_dict_string_Data = [];
        public ObservableCollection<string> OKVED_dict_string_Data
        {
            get => _OKVED_dict_string_Data;
            set => this.RaiseAndSetIfChanged(ref _OKVED_dict_string_Data, value);
        }

        private ObservableCollection<OKVEDList> _OKVEDList_dict_Data = [];
        public ObservableCollection<OKVEDList> OKVEDList_dict_Data
        {
            get => _OKVEDList_dict_Data;
            set => this.RaiseAndSetIfChanged(ref _OKVEDList_dict_Data, value);
        }

        private ObservableCollection<string> _OKVEDList_dict_string_Data = [];
        public ObservableCollection<string> OKVEDList_dict_string_Data
        {
            get => _OKVEDList_dict_string_Data;
            set => this.RaiseAndSetIfChanged(ref _OKVEDList_dict_string_Data, value);
        }

        private ObservableCollection<RegBudget> _RegBudget_dict_Data = [];
        public ObservableCollection<RegBudget> RegBudget_dict_Data
        {
            get => _RegBudget_dict_Data;
            set => this.RaiseAndSetIfChanged(ref _RegBudget_dict_Data, value);
        }

        private ObservableCollection<FedBudget> _FedBudget_dict_Data = [];
        public ObservableCollection<FedBudget> FedBudget_dict_Data
        {
            get => _FedBudget_dict_Data;
            set => this.RaiseAndSetIfChanged(ref _FedBudget_dict_Data, value);
        }

        //==============================================
        // Справочники
        //==============================================
        private int _selectedDictEdit = -1;
        /// <summary>
        /// The value -1 is the state in which no dictionary is chosen.
        /// </summary>
        public int selectedDictEdit
        {
            get => _selectedDictEdit;
            set => this.RaiseAndSetIfChanged(ref _selectedDictEdit, value);
        }

        private int _selectedRowEdit = -1;
        /// <summary>
        /// The value -1 means no row is chosen. DictDeleteRowCommand is enabled only while this
        /// differs from -1, so setting it back to -1 disables the command again.
        /// </summary>
        public int selectedRowEdit
        {
            get => _selectedRowEdit;
            set => this.RaiseAndSetIfChanged(ref _selectedRowEdit, value);
        }

        private ObservableCollection<int> _selectedDGIndexes = [];
        public ObservableCollection<int> SelectedDGIndexes
        {
            get => _selectedDGIndexes;
            set => this.RaiseAndSetIfChanged(ref _selectedDGIndexes, value);
        }

        /// <summary>
        /// Starts as a new empty object rather than null, so reads before any selection never
        /// return null.
        /// </summary>
        private object _selectedDGItem = new();
        public object selectedDGItem
        {
            get => _selectedDGItem;
            set => this.RaiseAndSetIfChanged(ref _selectedDGItem, value);
        }

        /// <summary>
        /// ShowDictEditRowWindowCommand can execute only while this holds exactly one item:
        /// selecting one row enables it, and selecting a second disables it again. WhenAnyValue
        /// watches Count on the collection, so adding or removing items updates the check, and so
        /// does replacing the collection.
        /// </summary>
        private ObservableCollection<object> _selectedDGItems = [];
        public ObservableCollection<object> SelectedDGItems
        {
            get => _selectedDGItems;
            set => this.RaiseAndSetIfChanged(ref _selectedDGItems, value);
        }

        private int _selectedYear;
        public int selectedYear
        {
            get => _selectedYear;
            set => this.RaiseAndSetIfChanged(ref _selectedYear, value);
        }

        /// <summary>
        /// тип модификации: INSERT-добавление, UPDATE-редактирование
        /// </summary>
        private int _modTypeEditWindow;
        public int ModTypeEditWindow
        {
            get => _modTypeEditWindow;
            set => this.RaiseAndSetIfChanged(ref _modTypeEditWindow, value);
        }

        private ObservableCollection<EditData> _RowToEdit = [];
        public ObservableCollection<EditData> RowToEdit
        {
            get => _RowToEdit;
            set => this.RaiseAndSetIfChanged(ref _RowToEdit, value);
        }

        /// <summary>
        /// Declared nullable, but it starts as an empty string rather than null.
        /// </summary>
        private string? _dictEditWindowTag = "";
        public string? DictEditWindowTag 
        {
            get => _dictEditWindowTag;
            set => this.RaiseAndSetIfChanged(ref _dictEditWindowTag, value);
        }

        //==============================================
        // ОТЧЁТЫ
        //=============================================
        private ObservableCollection<ListBoxItem> _reportFilters = [];
        /// <summary>
        /// Items are Avalonia ListBoxItem controls, not plain data. A control can sit under only
        /// one parent at a time, so an item moved between ReportFilters and ReportsQueue has to
        /// leave the first list before it is added to the second.
        /// </summary>
        public ObservableCollection<ListBoxItem> ReportFilters
        {
            get => _reportFilters;
            set => this.RaiseAndSetIfChanged(ref _reportFilters, value);
        }

        private ObservableCollection<ListBoxItem> _reportsQueue = [];
        public ObservableCollection<ListBoxItem> ReportsQueue
        {
            get => _reportsQueue;
            set => this.RaiseAndSetIfChanged(ref _reportsQueue, value);
        }

        private ObservableCollection<string?> _selectedFilesToload = [];
        /// <summary>
        /// LoadFilesButtonCommand becomes executable once this holds at least one entry. For
        /// example, one chosen file gives Count 1 and enables the command, and clearing the list
        /// disables it.
        /// </summary>
        public ObservableCollection<string?> SelectedFilesToLoad
        {
            get => _selectedFilesToload;
            set => this.RaiseAndSetIfChanged(ref _selectedFilesToload, value);
        }

        private ObservableCollection<ENPFiltered> _findENPDG_Data = [];
        public ObservableCollection<ENPFiltered> FindENPDG_Data
        {
            get => _findENPDG_Data;
            set => this.RaiseAndSetIfChanged(ref _findENPDG_Data, value);
        }

        //  Фильтр по КБК
        private ObservableCollection<KBKFilter> _dgv_kbkList_Data = [];
        /// <summary>
        /// The select-all checkbox walks only this collection. Rows in dgv_kbkList_Data_Filtered or
        /// dgv_kbkFilter_Data change only if they are the same object instances.
        /// </summary>
        public ObservableCollection<KBKFilter> dgv_kbkList_Data
        {
            get => _dgv_kbkList_Data;
            set => this.RaiseAndSetIfChanged(ref _dgv_kbkList_Data, value);
        }

        private ObservableCollection<KBKFilter> _dgv_kbkList_Data_Filtered = [];
        public ObservableCollection<KBKFilter> dgv_kbkList_Data_Filtered
        {
            get => _dgv_kbkList_Data_Filtered;
            set => this.RaiseAndSetIfChanged(ref _dgv_kbkList_Data_Filtered, value);
        }

        private ObservableCollection<KBKFilter> _dgv_kbkFilter_Data = [];
        public ObservableCollection<KBKFilter> dgv_kbkFilter_Data
        {
            get => _dgv_kbkFilter_Data;
            set => this.RaiseAndSetIfChanged(ref _dgv_kbkFilter_Data, value);
        }

        private int _dataGridView_Users_SelectedIndex;
        /// <summary>
        /// Starts at 0, not -1, so the edit check counts row 0 as selected until the bound grid
        /// reports its own index. The value -1 means no row is selected.
        /// </summary>
        public int DataGridView_Users_SelectedIndex
        {
            get => _dataGridView_Users_SelectedIndex;
            set => this.RaiseAndSetIfChanged(ref _dataGridView_Users_SelectedIndex, value);
        }

        //Admin panel  ==================================
        private bool _BDConnectionStatusLabel_IsVisible;
        public bool BDConnectionStatusLabel_IsVisible
        {
            get => _BDConnectionStatusLabel_IsVisible;
            set => this.RaiseAndSetIfChanged(ref _BDConnectionStatusLabel_IsVisible, value);
        }

        private bool _btnFindProgressBar_IsVisible;
        public bool btnFindProgressBar_IsVisible
        {
            get => _btnFindProgressBar_IsVisible;
            set => this.RaiseAndSetIfChanged(ref _btnFindProgressBar_IsVisible, value);
        }

        /// <summary>
        /// Defaults to 100, so the bar runs from 0 to 100 until a caller sets another maximum.
        /// </summary>
        private int _btnFindProgressBar_Maximum = 100;
        public int btnFindProgressBar_Maximum
        {
            get => _btnFindProgressBar_Maximum;
            set => this.RaiseAndSetIfChanged(ref _btnFindProgressBar_Maximum, value);
        }

        private int _btnFindProgressBar_Value;
        public int btnFindProgressBar_Value
        {
            get => _btnFindProgressBar_Value;
            set => this.RaiseAndSetIfChanged(ref _btnFindProgressBar_Value, value);
        }

        private bool _btnFindENPProgressBar_IsVisible;
        public bool btnFindENPProgressBar_IsVisible
        {
            get => _btnFindENPProgressBar_IsVisible;
            set => this.RaiseAndSetIfChanged(ref _btnFindENPProgressBar_IsVisible, value);
        }


        private bool _UpdateDBButton_IsEnabled;
        public bool UpdateDBButton_IsEnabled
        {
            get => _UpdateDBButton_IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _UpdateDBButton_IsEnabled, value);
        }

        private bool _MigrationButton_IsEnabled;
        public bool MigrationButton_IsEnabled
        {
            get => _MigrationButton_IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _MigrationButton_IsEnabled, value);
        }

        private bool _selectAllKBKCheckBox_IsChecked;
        /// <summary>
        /// Changes after construction are pushed into every row of dgv_kbkList_Data by the
        /// subscription set up in the constructor.
        /// </summary>
        public bool SelectAllKBKCheckBox_IsChecked
        {
            get=> _selectAllKBKCheckBox_IsChecked;
            set => this.RaiseAndSetIfChanged(ref _selectAllKBKCheckBox_IsChecked, value);
        }

        private bool _ignoreKBKCheckBox_IsChecked;
        public bool IgnoreKBKCheckBox_IsChecked
        {
            get => _ignoreKBKCheckBox_IsChecked;
            set=> this.RaiseAndSetIfChanged(ref _ignoreKBKCheckBox_IsChecked, value);
        }
        /// <summary>
        /// Sets isSelected on each row to the checkbox value. Whether the grid redraws depends on
        /// KBKFilter raising its own notifications.
        /// </summary>
        private void SelectAllKBKCheckedChanged(bool isChecked) 
        {
            if (dgv_kbkList_Data.Count > 0)
            {
                foreach (var item in dgv_kbkList_Data) 
                {
                    item.isSelected = isChecked;
                }
            }
        }
        #endregion
        public MainViewModel()
        {
            // Any exception in this block is caught and dropped, so the view model is still built.
            // Command properties not yet assigned when the exception is thrown then stay null.
            try
            {
                // Created up front, so OrgToJson and bindings to its members have an object to
                // work on before anything is loaded.
                OrganizationInfo = new();
                for (int i = 0; i < 59; i++) dgvFindResult_Data_IsVisible.Add(false);
                
                #region Видимость кнопок и элементов
                // The result is true only when exactly one grid item is selected; zero or two or
                // more give false.
                var isDataGridViewBDRowSelected = this.WhenAnyValue(x => x.SelectedDGItems.Count, x => x == 1);

                var Is1RowToEdit = this.WhenAnyValue(x => x.selectedRowEdit, x => x != -1);

                var ModBtnLoadFiles_IsEnabled = this.WhenAnyValue(x => x.SelectedFilesToLoad.Count, x => x >= 1);

                // True for any index other than -1, including the starting value 0.
                var EditDeleteEnabled = this.WhenAnyValue(x => x.DataGridView_Users_SelectedIndex, x => x != -1);

                // Combines three values and emits only when the whole chain is reachable; while
                // SelectedUser or CurrentUser is null, nothing is emitted. Delete is allowed only
                // for a selected row whose login is neither "admin" nor the current user's.
                // Example: index 2, selected login "operator" and current login "admin" give true;
                // selecting the "admin" row or your own row gives false. EditUserCommand checks
                // only the index, so those rows can still be edited.
                var EditDeleteUserPossible = this.WhenAnyValue(
                                                                        x => x.DataGridView_Users_SelectedIndex,
                                                                        x => x.SelectedUser.Login,
                                                                        x => x.CurrentUser.Login,
                                                                        (index, selectedLogin, currentLogin) =>
                                                                            index != -1 && selectedLogin != "admin" && selectedLogin != currentLogin
                                                                      );
                #endregion
                #region Реактивные команды

                // Each command's action is empty. Running one only emits Unit to whoever
                // subscribes to the command, and its enabled state comes entirely from the
                // canExecute observable. A null outputScheduler makes ReactiveUI use its default
                // main-thread scheduler.
                ShowDictEditRowWindowCommand = ReactiveCommand.Create(
                                                                        () => {}, 
                                                                        outputScheduler: null,
                                                                        canExecute: isDataGridViewBDRowSelected
                                                                       );

                DictDeleteRowCommand = ReactiveCommand.Create(
                                                                        () => { },
                                                                        outputScheduler: null,
                                                                        canExecute: Is1RowToEdit
                                                              );

                LoadFilesButtonCommand = ReactiveCommand.Create(
                                                            () => { },
                                                            outputScheduler: null,
                                                            canExecute: ModBtnLoadFiles_IsEnabled
                                                       );

                EditUserCommand = ReactiveCommand.Create(
                                                            () => { },
                                                            outputScheduler: null,
                                                            canExecute: EditDeleteEnabled
                                                        );

                DeleteUserCommand = ReactiveCommand.Create(
                                                            () => { },
                                                            outputScheduler: null,
                                                            canExecute: EditDeleteUserPossible
                                                          );

                // WhenAnyValue emits the current value as soon as it is subscribed, and Skip(1)
                // drops that first value. Only later changes reach SelectAllKBKCheckedChanged. The
                // subscription is never disposed.
                this.WhenAnyValue(x => x.SelectAllKBKCheckBox_IsChecked).Skip(1).Subscribe(value => SelectAllKBKCheckedChanged(value));
                             
                #endregion
            }
            catch { }

        }

        /// <summary>
        /// Replaces every window field, and mainWindow, with a fresh instance without showing any.
        /// The Show methods other than ShowReportsWindow build new instances anyway, so what is
        /// built here is used only by ShowReportsWindow and by code that reads the public
        /// dictEditWindow and mainWindow fields.
        /// </summary>
        public void InitializeWindows()
        {
            connectionsWindow = new ConnectionsWindow();
            migrationWindow = new MigrationWindow();
            organizationWindow = new OrganizationWindow();
            registrationWindow = new RegistrationWindow();
            aboutWindow = new AboutWindow();
            getDataWindow = new GetDataWindow();
            findAndViewWindow = new FindAndViewWindow();
            dataViewWindow = new DataViewWindow();
            importLogWindow = new ImportLogWindow();
            reportsWindow = new ReportsWindow();
            usersWindow = new UsersWindow();
            dictEditWindow = new DictEditWindow();
            mainWindow = new MainWindow();
        }

        #region Реактивные команды
        public ReactiveCommand<Unit, Unit> ShowDictEditRowWindowCommand { get; }
        public ReactiveCommand<Unit, Unit> DictDeleteRowCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadFilesButtonCommand { get; }
        public ReactiveCommand<Unit, Unit> EditUserCommand { get; }
        public ReactiveCommand<Unit, Unit> DeleteUserCommand { get; }
        #endregion

        #region Записать в Json и вытащить из Json данные об учреждении
        public string? OrgInfoJson { get; set; }
        /// <summary>
        /// Записать данные об учреждении в JSON
        /// </summary>
        public void OrgToJson()
        {
            // Serializes the public properties of OrganizationInfo with default System.Text.Json
            // options. SaveOrganization relies on this running before it reads OrgInfoJson.
            OrgInfoJson = System.Text.Json.JsonSerializer.Serialize(OrganizationInfo);
        }
        /// <summary>
        /// Получить данные об учреждении из JSON
        /// </summary>
        public void JsonToOrg()
        {
            // Null or empty text leaves OrganizationInfo as it was, so an empty server or settings
            // value does not wipe the current data.
            if (string.IsNullOrEmpty(OrgInfoJson))
            {
                return;
            }
            else
            {
                // Malformed JSON throws JsonException out of this method. The literal text null
                // deserializes to null, which the ! lets through into OrganizationInfo.
                // OrganizationInfo is a plain auto-property, so this replacement raises no change
                // notification.
                var org = System.Text.Json.JsonSerializer.Deserialize<Organization>(OrgInfoJson);
                OrganizationInfo = org!;
            }
        }
        #endregion

        #region С Сервером и вне
        /// <summary>
        /// Сохранить информацию о Учреждении на Сервере и в настройках
        /// </summary>
        public void SaveOrganization()
        {
            // Serializing first makes the local settings and the server receive the same fresh
            // text. The settings are saved before the server call, so if
            // PgSQLWorker.SaveOrganization throws, the local copy is already written.
            OrgToJson();
            OrgSettings.Default.Organization = OrgInfoJson;
            OrgSettings.Default.Save();
            PgSQLWorker.SaveOrganization(OrgInfoJson!);
        }
        /// <summary>
        /// Загрузить информацию о Учреждении с Сервера и в настройки
        /// </summary>
        public void LoadOrganization()
        {
            // Whatever the server returns, including null or empty, overwrites the stored settings
            // before JsonToOrg runs. In the empty case JsonToOrg returns early, so memory keeps
            // the old organization while the settings lose it.
            OrgInfoJson = PgSQLWorker.LoadOrganization();
            OrgSettings.Default.Organization = OrgInfoJson;
            OrgSettings.Default.Save();
            JsonToOrg();
        }
        #endregion
    }
}
