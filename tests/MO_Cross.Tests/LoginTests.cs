/*
 * Logs in as admin/admin through the login dialog on a rebuilt database, then checks that the main
 * view model shows only the administration menu items and hides every working menu.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using MO_Cross.Views;
using Xunit;

namespace MO_Cross.Tests;

public class LoginTests
{
    [AvaloniaFact]
    public void AdminLoginLeavesOnlyAdministrationWhenLicenceIsRefused()
    {
        // Rebuilding first means the login runs against no rows left by earlier tests.
        Db.Fresh();
        var login = TestApp.StartMainWindow();
        login.edLogin.Text = "admin";
        login.edPass.Text = "admin";
        // The click is simulated by raising the routed Click event on the OK button, and the view
        // model is read straight after.
        login.btnOk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // MainView.mvm is static, so its flags reflect the login just made.
        var vm = MainView.mvm;
        Assert.True(vm.IsLogin);
        Assert.True(vm.mnItemAdminIsVisible && vm.UsersIsVisible && vm.OrganizationsIsVisible
            && vm.ConnectionsIsVisible && vm.MigrationIsVisible && vm.RegisterIsVisible);
        Assert.False(vm.OperationsIsVisible || vm.mnGetDataIsVisible || vm.SearchIsVisible || vm.JournalIsVisible
            || vm.AnalizIsVisible || vm.mnReportsIsVisible || vm.mnGroupReportsIsVisible || vm.ServiceIsVisible || vm.mnDictEditIsVisible);
    }
}
