using Avalonia.Controls;
using System.IO;
using Newtonsoft.Json;
using MO_Cross;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using Avalonia;
using Avalonia.Interactivity;
using DataGrid = Avalonia.Controls.DataGrid;
using ListBox = Avalonia.Controls.ListBox;
using MO_Cross.ViewModels;
using TabControl = Avalonia.Controls.TabControl;
using Avalonia.Markup.Xaml;
using MsBox.Avalonia;
using Avalonia.Threading;

namespace MO_Cross.Views;

public partial class MainView : UserControl
{
    public static MainViewModel mvm = new MainViewModel();

    /// <summary>
    /// Each folder is created before its setting is assigned, so a failed creation throws before
    /// that path is stored. A null or empty argument keeps the previously saved folder.
    /// </summary>
    public void ReportsFolderAndProtokolsFolderSettings(string folder, string folder2)
    {
        // Проверяем и создаем папку для отчетов, если её нет
        if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
        {
            // Also creates any missing parent folders.
            Directory.CreateDirectory(folder);
        }
        // Если folder не пуст, используем его, иначе оставляем текущее значение
        Properties.Settings.Default.ReportsFolder = !string.IsNullOrEmpty(folder) ? folder : Properties.Settings.Default.ReportsFolder;

        // Проверяем и создаем папку для протоколов, если её нет
        if (!string.IsNullOrEmpty(folder2) && !Directory.Exists(folder2))
        {
            Directory.CreateDirectory(folder2);
        }
        // Если folder2 не пуст, используем его, иначе оставляем текущее значение
        Properties.Settings.Default.ProtokolsFolder = !string.IsNullOrEmpty(folder2) ? folder2 : Properties.Settings.Default.ProtokolsFolder;

        // Saves even when both arguments are empty, in which case the stored settings stay
        // unchanged.
        Properties.Settings.Default.Save();
    }

    private static List<string> KBKFilterList = new List<string>();

}
