/*
 * Builds the dictionary-editing window entirely in code, with no XAML loading. It uses a five-row,
 * three-column grid. The top rows hold the dictionary and year selectors and a filter row, then a
 * wrapping toolbar of icon buttons with a progress bar and labels, and the data grid last. Each
 * named control is kept in a field and registered in a NameScope that is attached to the window
 * and completed at the end. Handlers live elsewhere in the partial class, and the edit and delete
 * buttons also bind Command to view-model commands from the DataContext.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using MO_Cross.ViewModels;

namespace MO_Cross.Views;

public partial class DictEditWindow : Window
{
    /// <summary>
    /// Root of the embedded-resource URIs, so icons must be packed into the MO_Cross assembly for
    /// AssetLoader.Open to find them.
    /// </summary>
    private const string AssetsRoot = "avares://MO_Cross/Assets/";

    /// <summary>
    /// ARGB values; immutable brushes can be shared by every toolbar button.
    /// </summary>
    private static readonly ImmutableSolidColorBrush ButtonBackground = new ImmutableSolidColorBrush(0xFFD3D3D3);
    private static readonly ImmutableSolidColorBrush FrameBrush = new ImmutableSolidColorBrush(0xFF808080);

    private Label lblYear;
    private ComboBox cmbDict;
    private ComboBox cmbYear;
    private Label dictVersionLabel;
    private ComboBox comboBox1;
    private ComboBox comboBoxFilter;
    private TextBox textBoxFilterValue;
    private Button btnAdd;
    private Button btnEdit;
    private Button btnDelete;
    private Button btnExport;
    private Button btnUndefFill;
    private Button btnAutoLoadData;
    private Button btnLoadFromFile;
    private Button btnAutoFill;
    private ProgressBar dlProgressBar;
    private Label downloadProgressLabel;
    private Label fileNameLabel;
    /// <summary>
    /// Placed in the star-height row and spanning all three columns, so it takes all remaining
    /// space.
    /// </summary>
    private DataGrid dgvDict;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Width = 1500;
        Height = 900;
        MinWidth = 600;
        MinHeight = 600;
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetsRoot + "ICO.ico")));
        Background = new ImmutableSolidColorBrush(0xFFF5F5F5);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        Title = "Редактирование справочников";
        Loaded += Window_Loaded;

        var mainGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("*,*,3*"),
            Margin = new Thickness(3)
        };
        Content = mainGrid;

        mainGrid.Children.Add(new Label
        {
            Content = "Справочник",
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        lblYear = new Label
        {
            Name = "lblYear",
            Content = "Год",
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(lblYear, 1);
        mainGrid.Children.Add(lblYear);
        nameScope.Register("lblYear", lblYear);

        var filterLabel = new Label
        {
            Content = "Фильтр",
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(filterLabel, 2);
        mainGrid.Children.Add(filterLabel);

        cmbDict = new ComboBox
        {
            Name = "cmbDict",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(10, 3, 10, 3)
        };
        Grid.SetRow(cmbDict, 1);
        cmbDict.SelectionChanged += cmbDict_SelectionChanged;
        cmbDict.Items.Add(new ComboBoxItem { Content = "КБК" });
        cmbDict.Items.Add(new ComboBoxItem { Content = "ОКТМО" });
        cmbDict.Items.Add(new ComboBoxItem { Content = "ОКВЭД" });
        cmbDict.Items.Add(new ComboBoxItem { Content = "ОКВЭД (для отчётов)" });
        cmbDict.Items.Add(new ComboBoxItem { Content = "Нормы отчислений доходов в федеральный бюджет" });
        cmbDict.Items.Add(new ComboBoxItem { Content = "Нормы отчислений доходов в региональный и местный бюджеты" });
        mainGrid.Children.Add(cmbDict);
        nameScope.Register("cmbDict", cmbDict);

        cmbYear = new ComboBox
        {
            Name = "cmbYear",
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(10, 3, 10, 3)
        };
        Grid.SetRow(cmbYear, 1);
        Grid.SetColumn(cmbYear, 1);
        cmbYear.SelectionChanged += cmbYear_SelectionChanged;
        cmbYear.Loaded += cmbYear_Loaded;
        for (int year = 2014; year <= 2026; year++)
        {
            cmbYear.Items.Add(new ComboBoxItem { Content = year.ToString() });
        }
        mainGrid.Children.Add(cmbYear);
        nameScope.Register("cmbYear", cmbYear);

        dictVersionLabel = new Label
        {
            Name = "dictVersionLabel",
            Content = "",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(dictVersionLabel, 2);
        mainGrid.Children.Add(dictVersionLabel);
        nameScope.Register("dictVersionLabel", dictVersionLabel);

        comboBox1 = new ComboBox
        {
            Name = "comboBox1",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(10, 3, 10, 3)
        };
        Grid.SetRow(comboBox1, 1);
        Grid.SetColumn(comboBox1, 2);
        mainGrid.Children.Add(comboBox1);
        nameScope.Register("comboBox1", comboBox1);

        var filterGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(10, 3, 10, 3)
        };
        Grid.SetRow(filterGrid, 2);
        Grid.SetColumn(filterGrid, 2);
        mainGrid.Children.Add(filterGrid);

        comboBoxFilter = new ComboBox { Name = "comboBoxFilter" };
        comboBoxFilter.SelectionChanged += comboBoxFilter_SelectionChanged;
        comboBoxFilter.Items.Add(new ComboBoxItem { Content = "Содержит" });
        comboBoxFilter.Items.Add(new ComboBoxItem { Content = "Начинается с" });
        comboBoxFilter.SelectedIndex = 0;
        filterGrid.Children.Add(comboBoxFilter);
        nameScope.Register("comboBoxFilter", comboBoxFilter);

        textBoxFilterValue = new TextBox
        {
            Name = "textBoxFilterValue",
            Text = "",
            Height = 30,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(textBoxFilterValue, 1);
        textBoxFilterValue.KeyDown += textBoxFilterValue_KeyDown;
        filterGrid.Children.Add(textBoxFilterValue);
        nameScope.Register("textBoxFilterValue", textBoxFilterValue);

        var toolPanel = new WrapPanel();
        var toolBorder = new Border { Child = toolPanel };
        Grid.SetRow(toolBorder, 3);
        Grid.SetColumnSpan(toolBorder, 3);
        mainGrid.Children.Add(toolBorder);

        btnAdd = CreateToolButton("btnAdd", "add.png", "Добавить", btnAdd_Click);
        toolPanel.Children.Add(btnAdd);
        nameScope.Register("btnAdd", btnAdd);

        btnEdit = CreateToolButton("btnEdit", "table_edit.png", "Редактировать", btnEdit_Click);
        btnEdit.Bind(Button.CommandProperty, new Binding("ShowDictEditRowWindowCommand"));
        toolPanel.Children.Add(btnEdit);
        nameScope.Register("btnEdit", btnEdit);

        btnDelete = CreateToolButton("btnDelete", "delete.png", "Удалить", btnDelete_Click);
        btnDelete.Bind(Button.CommandProperty, new Binding("DictDeleteRowCommand"));
        toolPanel.Children.Add(btnDelete);
        nameScope.Register("btnDelete", btnDelete);

        btnExport = CreateToolButton("btnExport", "table_go.png", "Экспорт в файл", btnExport_Click);
        toolPanel.Children.Add(btnExport);
        nameScope.Register("btnExport", btnExport);

        btnUndefFill = CreateToolButton("btnUndefFill", "database_add.png", "Заполнить нераспознанные данные", btnUndefFill_Click);
        toolPanel.Children.Add(btnUndefFill);
        nameScope.Register("btnUndefFill", btnUndefFill);

        btnAutoLoadData = CreateToolButton("btnAutoLoadData", "table_refresh.png", "Автоматическая загрузка из интернета", btnAutoLoadData_Click);
        toolPanel.Children.Add(btnAutoLoadData);
        nameScope.Register("btnAutoLoadData", btnAutoLoadData);

        btnLoadFromFile = CreateToolButton("btnLoadFromFile", "page_excel.png", "Загрузка из файла", btnLoadFromFile_Click);
        toolPanel.Children.Add(btnLoadFromFile);
        nameScope.Register("btnLoadFromFile", btnLoadFromFile);

        btnAutoFill = CreateToolButton("btnAutoFill", "table_add.png", "Заполнить автоматически", btnAutoFill_Click);
        toolPanel.Children.Add(btnAutoFill);
        nameScope.Register("btnAutoFill", btnAutoFill);

        dlProgressBar = new ProgressBar
        {
            Name = "dlProgressBar",
            Width = 200,
            Height = 30
        };
        toolPanel.Children.Add(dlProgressBar);
        nameScope.Register("dlProgressBar", dlProgressBar);

        downloadProgressLabel = new Label
        {
            Name = "downloadProgressLabel",
            Content = "",
            VerticalAlignment = VerticalAlignment.Center
        };
        toolPanel.Children.Add(downloadProgressLabel);
        nameScope.Register("downloadProgressLabel", downloadProgressLabel);

        fileNameLabel = new Label
        {
            Name = "fileNameLabel",
            Content = "",
            VerticalAlignment = VerticalAlignment.Center
        };
        toolPanel.Children.Add(fileNameLabel);
        nameScope.Register("fileNameLabel", fileNameLabel);

        dgvDict = new DataGrid
        {
            Name = "dgvDict",
            Background = new ImmutableSolidColorBrush(0xFFA9A9A9),
            BorderThickness = new Thickness(1),
            BorderBrush = FrameBrush,
            RowBackground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            MaxColumnWidth = 500,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            CanUserResizeColumns = true
        };
        Grid.SetRow(dgvDict, 4);
        Grid.SetColumnSpan(dgvDict, 3);
        dgvDict.SelectionChanged += dgvDict_SelectionChanged;
        mainGrid.Children.Add(dgvDict);
        nameScope.Register("dgvDict", dgvDict);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Click is attached directly, so a button that also binds a Command runs both the handler and
    /// the command.
    /// </summary>
    private static Button CreateToolButton(string name, string iconFile, string text, EventHandler<RoutedEventArgs> click)
    {
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("25*,75*")
        };

        // For "add.png" this resolves to the Assets/Icons/add.png resource, and the bitmap is
        // decoded anew on every call.
        contentGrid.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(AssetsRoot + "Icons/" + iconFile))),
            Height = 25,
            Width = 25,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 3, 0)
        });

        var caption = new Label
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(3, 0, 3, 0),
            FontSize = 16,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(caption, 1);
        contentGrid.Children.Add(caption);

        var button = new Button
        {
            Name = name,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(3),
            Background = ButtonBackground,
            BorderBrush = FrameBrush,
            BorderThickness = new Thickness(1),
            Content = contentGrid
        };
        button.Click += click;
        return button;
    }
}
