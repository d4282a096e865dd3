/*
 * Edits which entries of MainView.mvm.PrivilegeList the user in _user holds, shown as one checkbox
 * each, with Privilege stored as the ticked names joined by "|". On load, a user with an empty
 * Privilege gets every entry ticked, and that is saved at once; otherwise each box is ticked if
 * its name is in the stored list. Save rebuilds the string from the ticked boxes and writes it
 * through PgSQLWorker.ChangeUser.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MO_Cross.Registration;
using MO_Cross.Workers;
using System.Linq;

namespace MO_Cross.Views;

public partial class PrivilegeWindow : Window
{
    public User _user = new User();
    public PrivilegeWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_user.Privilege))
        {
            _user.Privilege = "";
            foreach (string str in MainView.mvm.PrivilegeList)
            {
                checkedListBoxPrivilege.Items.Add(new CheckBox()
                {
                    Content = str,
                    IsChecked=true
                });
                _user.Privilege += str + "|";
            }
            // Drops the final separator, e.g. "A|B|" becomes "A|B".
            _user.Privilege = _user.Privilege.Substring(0, _user.Privilege.Length - 1);
            PgSQLWorker.ChangeUser(_user);
        }
        else
        {
            // Contains matches whole names, so "A" does not tick "AB"; the empty piece after a
            // trailing "|" matches nothing.
            string[] privilege = _user.Privilege.Split('|');
            foreach (string str in MainView.mvm.PrivilegeList)
            {
                if (privilege.Contains(str))
                {
                    checkedListBoxPrivilege.Items.Add(new CheckBox()
                    {
                        Content = str,
                        IsChecked = true
                    });
                }
                else
                {
                    checkedListBoxPrivilege.Items.Add(new CheckBox()
                    {
                        Content = str,
                        IsChecked = false
                    });
                }
            }
        }
    }

    private void buttonSave_Click(object sender, RoutedEventArgs e)
    {
        _user.Privilege = "";
        foreach (CheckBox item in checkedListBoxPrivilege.Items)
        {
            // IsChecked is bool?, so a null state counts as unticked.
            if (item.IsChecked==true)
            {
                // Leaves a trailing "|", e.g. "A|B|". If nothing is ticked, the value is a lone "|",
                // which matches no right on the next load.
                _user.Privilege += item.Content?.ToString() + "|";
            }
        }
        // Keeps the stored value non-empty, so the next load does not treat the user as unset and
        // grant every entry.
        if (_user.Privilege == "")
        {
            _user.Privilege = "|";
        }
        PgSQLWorker.ChangeUser(_user);
        Close();        
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closing(object sender, WindowClosingEventArgs e)
    {
        // Runs after both Save and Cancel, so the users list is refreshed either way.
        UsersWindow.RefreshUsers();
    }
}
