using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.Workers.Report;
using MsBox.Avalonia;

namespace MO_Cross.Views;

/// <summary>
/// A window for generating reports.
/// </summary>
public partial class ReportsWindow : Window
{
}

/// <summary>
/// Panel row for edit
/// </summary>
public class EditData
{
    /// <summary>
    /// Public setters let two-way bindings write edits back; without change notification, values
    /// set in code won't refresh the panel.
    /// </summary>
    public string Column { get; set; }
    public string Value { get; set; }
}
