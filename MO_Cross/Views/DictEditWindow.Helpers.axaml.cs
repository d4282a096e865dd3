/*
 * Small window helpers: ReadSelectedYear stores the chosen year in cmbYearNow, which BindFileData
 * later passes to BindData alongside the label's file name.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;

namespace MO_Cross.Views;

public partial class DictEditWindow : Window
{

    private void ReadSelectedYear()
    {
        // Needs a ComboBoxItem selected; a null selection or another item type throws here.
        cmbYearNow = ((ComboBoxItem)cmbYear.SelectedItem).Content.ToString();
    }

    private void BindFileData()
    {
        // Invoke runs the delegate synchronously on the UI thread, so the label can be read from a
        // background caller.
        Dispatcher.UIThread.Invoke(new Action(() =>
        {
            BindData(fileNameLabel.Content.ToString(), cmbYearNow);
        }));
    }

    private void EnableLoadFromFileButton()
    {
        btnLoadFromFile.IsEnabled = true;
    }
}
