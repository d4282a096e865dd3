/*
 * Provides a dialog that creates a new user or edits an existing one, depending on the shared
 * MainView.mvm.EditUser flag read when the window loads. On load in edit mode, the text boxes are
 * filled from _user; Save copies them back, checks the required fields and the password pair, and
 * gives an empty Privilege the full privilege list. In add mode it rejects a login that already
 * exists in MainView.mvm.DataGridView_Users_Data, then calls PgSQLWorker.AddUser; in edit mode it
 * calls PgSQLWorker.ChangeUser. After a successful database call, the user is stored in
 * UsersSettings as JSON with the passwords removed. Every close triggers UsersWindow.RefreshUsers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MO_Cross.Registration;
using MO_Cross.Services;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace MO_Cross.Views
{
    public partial class UserWindow : Window
    {
        /// <summary>
        /// Copied from MainView.mvm.EditUser in the Loaded handler and used by Save to choose
        /// between the add and change paths.
        /// </summary>
        private bool _isEdit;
        /// <summary>
        /// Set by the caller before the window loads when editing; in add mode a null value makes
        /// Save create a new User.
        /// </summary>
        public User _user;
        public UserWindow()
        {
            InitializeComponent();
        }
        private void UserWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The mode is read once, at load, so the caller must set EditUser and _user before
            // showing the window.
            _isEdit = MainView.mvm.EditUser;
            if (_isEdit)
            {
                textBoxLogin.Text = _user.Login;
                textBoxPwd.Text = _user.Pwd;
                textBoxPwdRep.Text = _user.PwdRep;
                textBoxName.Text = _user.userInfo.Name;
                textBoxFam.Text = _user.userInfo.Fam;
                textBoxOtch.Text = _user.userInfo.Otch;
                textBoxDoljnost.Text = _user.userInfo.Doljnost;
                textBoxTel.Text = _user.userInfo.Tel;
                textBoxEmail.Text = _user.userInfo.Email;
            }
        }
        private async void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // When _user is set, the text box values are written into that same object, so its
            // fields change even if a later check stops the save.
            User user = _user == null ? new User() : _user;
            try
            {
                user.Login = textBoxLogin.Text;
                user.Pwd = textBoxPwd.Text;
                user.PwdRep = textBoxPwdRep.Text;
                user.userInfo.Name = textBoxName.Text;
                user.userInfo.Fam = textBoxFam.Text;
                user.userInfo.Otch = textBoxOtch.Text;
                user.userInfo.Doljnost = textBoxDoljnost.Text;
                user.userInfo.Tel = textBoxTel.Text;
                user.userInfo.Email = textBoxEmail.Text;
                // The checks run in a fixed order: login, first name, surname, position, both
                // password boxes, then password match. The first one that fails shows its message
                // and returns, and the window stays open for correction.
                if(string.IsNullOrEmpty(user.Login))
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Введите Логин!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    return;
                }
                if (string.IsNullOrEmpty(user.userInfo.Name))
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Введите Имя!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    return;
                }
                if (string.IsNullOrEmpty(user.userInfo.Fam))
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Введите Фамилию!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    return;
                }
                if (string.IsNullOrEmpty(user.userInfo.Doljnost))
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Введите Должность!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    return;
                }
                if (string.IsNullOrEmpty(user.Pwd) || string.IsNullOrEmpty(user.PwdRep))
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Введите Пароль и Подтверждение пароля!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    return;
                }
                if (user.Pwd != user.PwdRep)
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Пароль и Подтверждение пароля не совпадают!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    return;
                }
                // An empty privilege string is filled with every entry of the shared PrivilegeList
                // joined by bars. For example, ["read","write"] first gives "read|write|", and the
                // Substring then removes the trailing bar to give "read|write".
                if (string.IsNullOrEmpty(user.Privilege))
                {
                    user.Privilege = "";
                    foreach(string priv in MainView.mvm.PrivilegeList)
                    {
                        user.Privilege += priv + "|";
                    }
                    user.Privilege = user.Privilege.Substring(0, user.Privilege.Length - 1);
                }
                // The duplicate-login check runs only when adding. In edit mode the user's own
                // login is already in the list and would match itself.
                if (!_isEdit)
                {
                    foreach (User checkuser in MainView.mvm.DataGridView_Users_Data)
                    {
                        if (checkuser != null)
                            if (checkuser.Login != null)
                            {
                                // The comparison lowercases both logins, so "Admin" and "admin"
                                // count as the same login. Null rows and rows with a null login
                                // are skipped.
                                if (checkuser.Login.ToLower() == user.Login.ToLower())
                                {
                                    await MessageBoxManager.GetMessageBoxStandard("Предупреждение!", "Пользователь с логином '" + user.Login + "' уже присутствует в системе! \r\n Задайте другой логин для нового пользователя, пожалуйста.", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                                    return;
                                }
                            }
                    }
                    if (PgSQLWorker.AddUser(user))
                    {
                        // Each save replaces UsersInfo with this single user's JSON and does not
                        // append it.
                        string userinfo = SerializeWithoutPwd(user);
                        Properties.UsersSettings.Default.UsersInfo = userinfo;
                        Properties.UsersSettings.Default.Save();
                        Close();
                    }
                    else
                    {
                        // When the database call fails, the error is shown and the window still
                        // closes, so the entered data is not kept.
                        await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Ошибка добавления пользования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                        Close();
                    }
                }
                else if (_isEdit == true)
                {
                    if (PgSQLWorker.ChangeUser(user))
                    {
                        string userinfo = SerializeWithoutPwd(user);
                        Properties.UsersSettings.Default.UsersInfo = userinfo;
                        Properties.UsersSettings.Default.Save();
                        Close();
                    }
                    else
                    {
                        await MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Ошибка редактирования пользования!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the copying, checks or database calls is logged and shown,
                // and the window stays open.
                Services.Logger.Error(ex);
                await MessageBoxManager.GetMessageBoxStandard("Ошибка!", ex.Message ?? "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            }
        }
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The passwords are cleared only while serializing. The finally block puts them back even
        /// if serialization throws, so the caller's object keeps its passwords.
        /// </summary>
        private static string SerializeWithoutPwd(User user)
        {
            string pwd = user.Pwd;
            string pwdRep = user.PwdRep;
            user.Pwd = null;
            user.PwdRep = null;
            try
            {
                return JsonConvert.SerializeObject(user);
            }
            finally
            {
                user.Pwd = pwd;
                user.PwdRep = pwdRep;
            }
        }

        private void Window_Closing(object sender, WindowClosingEventArgs e)
        {
            // This runs on every close, including Cancel and failed saves, so the users list is
            // refreshed each time.
            UsersWindow.RefreshUsers();
        }

        private void textBoxFam_KeyDown(object sender, KeyEventArgs e)
        {
            
        }

        /// <summary>
        /// When Helper.StringIsDigits returns true for the typed key symbol, the last character is
        /// removed from the sending box's text. Because this runs on key release, the character
        /// typed by that key is already in the text.
        /// </summary>
        private void textBox_KeyUp_DigitCheck(object sender, KeyEventArgs e)
        {
            if (Helper.StringIsDigits(e.KeySymbol))
            {
                ((TextBox)sender).Text = ((TextBox)sender).Text?.Substring(0, ((TextBox)sender).Text.Length - 1);
            }
        }
    }
}
