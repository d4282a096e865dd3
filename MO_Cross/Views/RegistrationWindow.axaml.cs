/*
 * Lets the user create a registration file from the PC id and organization data, and enter or load
 * a license key that is checked against that id. Shared state lives in the view model
 * `MainView.mvm`, which holds `PC_Id`, `OrgInfoJson`, `Key` and `LicInfo`; both this window and
 * the owning `MainWindow` read and write it. `Window_Loaded` must run first, because it sets
 * `Owner`, which `RegButton_Click` casts to `MainWindow` for the yes/no key check. Loading a
 * license file puts its text into the key box and then raises a click on `RegButton`, so a loaded
 * file goes through the same validation path as a typed key.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using MO_Cross.Registration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using KeyGenerator;
using System.Linq;
using MO_Cross.Services;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MO_Cross.ViewModels;
using MO_Cross.Properties;

namespace MO_Cross.Views
{
    
    public partial class RegistrationWindow : Window
    {
        /// <summary>
        /// Set in Window_Loaded from the view model and also assigned to `Owner`.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Used only after the owner's check passes, to read the license details: system key, end
        /// date and type code.
        /// </summary>
        KeyGeneration key = new KeyGeneration();

        /// <summary>
        /// Passed as the third argument to every license check in this window.
        /// </summary>
        public string EncryptionPassword = "ENCRYPTION_PASSWORD";

        public RegistrationWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// If the organization data fails `Check`, the key button stays disabled and a prompt is
        /// shown; choosing OK opens the organization window and closes this one, but the method
        /// still goes on to fill the id and license fields.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mainWindow = MainView.mvm.mainWindow;
            Owner = mainWindow;
            CreateRegKey.IsEnabled = MainView.mvm.OrganizationInfo.Check();
            if (!MainView.mvm.OrganizationInfo.Check())
            {
                var messageBoxStandardWindow = MsBox.Avalonia.MessageBoxManager
                    .GetMessageBoxStandard("Просьба!", "Пожалуйста заполните данные организации.\r\n Данные об организации записываются в файл регистрации.\r\n", MsBox.Avalonia.Enums.ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon.Info);

                var result = await messageBoxStandardWindow.ShowAsync();

                if (result == MsBox.Avalonia.Enums.ButtonResult.Ok) 
                {
                    new OrganizationWindow().Show(); this.Close();
                }
            }
            try
            {
                // `GetId` is called twice; an empty result or an exception leaves `PC_Id` at its
                // earlier value, and an exception is only logged so loading continues.
                if (!string.IsNullOrEmpty(PCInfo.GetId()))
                {
                    MainView.mvm.PC_Id = PCInfo.GetId();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            idpc_tb.Text = MainView.mvm.PC_Id;

            LicenseInfo.Text = MainView.mvm.LicInfo;      
        }

        private void SaveKeyToFile()
        {
            // With no PC id or no organization JSON, nothing is written and no message appears.
            if (string.IsNullOrEmpty(MainView.mvm.PC_Id) || string.IsNullOrEmpty(MainView.mvm.OrgInfoJson)) return;

            // Dots, dashes, slashes and colons from the culture-formatted date and time are
            // replaced with underscores, so the name stays a valid file name whatever the regional
            // format.
            string regFileName = "MK_Reg_" + DateTime.Now.ToShortDateString().Replace(".", "_").Replace("-", "_").Replace("/", "_") + "__" + DateTime.Now.ToLongTimeString().Replace("-", "_").Replace(":", "_").Replace(".", "_") + ".dat";
            string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "ПК Муниципальное образование", "Keys");
            
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // The file holds the PC id on the first line, then the organization JSON, in UTF-8.
            File.WriteAllText(path + Path.DirectorySeparatorChar + regFileName, MainView.mvm.PC_Id + "\n" + MainView.mvm.OrgInfoJson, System.Text.Encoding.UTF8);


            try
            {
                // With `UseShellExecute` the folder path opens in the system file manager; a
                // failure is logged and does not stop the confirmation below.
                ProcessStartInfo procStartInfo = new ProcessStartInfo(path)
                {
                    UseShellExecute = true
                };

                
                Process proc = new Process() { StartInfo = procStartInfo };
                proc.Start();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // The message is shown only if the file now exists; `ShowAsync` is not awaited, so the
            // method returns at once.
            if (File.Exists(path + Path.DirectorySeparatorChar + regFileName))
            {
                var messageBoxStandardWindow = MsBox.Avalonia.MessageBoxManager
                    .GetMessageBoxStandard("Ключ сервера создан!", "Ключ сервера создан! \n Файл " + path + Path.DirectorySeparatorChar + regFileName + " создан! \r\n Отправьте его в отдел продаж sales@vendor.example \r\n (он требуется для генерации Вашего лиц. ключа)!", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info);
                messageBoxStandardWindow.ShowAsync();
            }
        }

        private void CreateRegKey_Click(object sender, RoutedEventArgs e)
        {
            SaveKeyToFile();
        }




        /// <summary>
        /// The button is disabled while checking and re-enabled on every path, including the
        /// exception handler.
        /// </summary>
        private void RegButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RegButton.IsEnabled = false;


                // This branch runs only when the view model already holds a key and the PC id box
                // is empty; it takes the key from the text box and returns without the restart
                // message.
                if (!string.IsNullOrEmpty(MainView.mvm.Key))
                {
                    if (string.IsNullOrEmpty(idpc_tb?.Text))
                    {
                        MainView.mvm.Key = LicKeyTextBox.Text;

                        if (((MainWindow)Owner).CheckValidLicKey(MainView.mvm.Key, idpc_tb.Text, EncryptionPassword))
                        {
                            SystemVarible sv = key.CheckValidLicKey(MainView.mvm.Key, idpc_tb.Text, EncryptionPassword);

                            // If the details do not validate for this PC id, they are read again
                            // with a fixed id string, and whichever result comes last is shown.
                            if (!sv.IsValidate)
                            {
                                sv = key.CheckValidLicKey(MainView.mvm.Key, "0000-0000-0000", EncryptionPassword);
                            }

                            MainView.mvm.LicInfo = "";
                            MainView.mvm.LicInfo += " Лиц. Код Зарегестрирован!!!\n";
                            MainView.mvm.LicInfo += " Для Системного Ключа: " + sv.SystemKey + "\n";
                            MainView.mvm.LicInfo += " Действует до: " + sv.EndDate.ToString("dd/MM/yyyy") + "\n";
                            // The `@` is stripped and the codes 01, 02 and 03 become the main,
                            // demo and contract labels; for example "@02" shows the demo label.
                            MainView.mvm.LicInfo += " Тип лицензии: " + sv.ExtraCode.Replace("@", "").Replace("01", "ОСНОВНАЯ").Replace("02", "ДЕМО").Replace("03", "ДОГОВОРНАЯ");

                            LicenseInfo.Text = MainView.mvm.LicInfo;
                            RegButton.IsEnabled = true;

                        }
                        else
                        {
                            // A rejected key that is not empty is still stored in the view model,
                            // and the license text is left unchanged.
                            if (LicKeyTextBox.Text != "")
                            {
                                MainView.mvm.Key = LicKeyTextBox.Text;
                            }

                            RegButton.IsEnabled = true;
                        }
                        return;
                    }
                }



                // Main path: the key is taken directly from the text box and checked against the
                // shown PC id.
                if (((MainWindow)Owner).CheckValidLicKey(LicKeyTextBox?.Text, idpc_tb.Text, EncryptionPassword))
                {
                    SystemVarible sv = key.CheckValidLicKey(LicKeyTextBox?.Text, idpc_tb.Text, EncryptionPassword);

                    if (!sv.IsValidate)
                    {
                        sv = key.CheckValidLicKey(LicKeyTextBox?.Text, "0000-0000-0000", EncryptionPassword);
                    }

                    MainView.mvm.LicInfo = "";
                    MainView.mvm.LicInfo += " Лиц. Код Зарегестрирован!!!\n";
                    MainView.mvm.LicInfo += " Для Системного Ключа: " + sv.SystemKey + "\n";
                    MainView.mvm.LicInfo += " Действует до: " + sv.EndDate.ToString("dd/MM/yyyy") + "\n";
                    MainView.mvm.LicInfo += " Тип лицензии: " + sv.ExtraCode.Replace("@", "").Replace("01", "ОСНОВНАЯ").Replace("02", "ДЕМО").Replace("03", "ДОГОВОРНАЯ") + "\n";
                  
                    LicenseInfo.Text = MainView.mvm.LicInfo;
                    // The key is stored only after the details have been shown, and the user is
                    // told that a restart is needed.
                    MainView.mvm.Key = LicKeyTextBox.Text;
                    RegButton.IsEnabled = true;

                    var messageBoxStandardWindow = MsBox.Avalonia.MessageBoxManager
                    .GetMessageBoxStandard("Поздравляем! ", "Лиц. Код Зарегестрирован! \n Необходима перезагрузка программы.... \n Зайдите в программу её раз, пожалуйста!", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info);
                    messageBoxStandardWindow.ShowAsync();
                    return;
                }
                else
                {
                    // For a rejected key, the license text is replaced with the invalid-key
                    // message.
                    if (LicKeyTextBox.Text != "")
                    {
                        MainView.mvm.Key = LicKeyTextBox.Text;
                    }
                    RegButton.IsEnabled = true;
                    MainView.mvm.LicInfo = "";
                    MainView.mvm.LicInfo += "Лиц. Код недействителен!";
                    LicenseInfo.Text = MainView.mvm.LicInfo;
                    
                }
            }
            catch (Exception ex) { Logger.Error(ex); RegButton.IsEnabled = true; }
        }        
        
        private void GetLicFile_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // The task is started but not awaited, so this handler returns while the picker is
                // open.
                OpenFileDialogAsync();
            }
            catch (Exception ex) { Logger.Error(ex); }
        }

        private async Task OpenFileDialogAsync()
        {
            // The filter comes from settings in the form "name|ext|name|ext".
            await OpenFileDialog(LicKeyTextBox, RegInfoSettings.Default.LicKeyFilter);
        }

        private async Task OpenFileDialog(Control textBox, string filter)
        {
            string dirPath = Directory.GetCurrentDirectory();
            FilePickerOpenOptions ofd = new();
            ofd.AllowMultiple = true;
            // Each name/extension pair becomes one file type; for example "License|lic" gives a
            // type named "License" with pattern "*.lic".
            List<string> filterList = new List<string>(filter.Split('|')); for (int i = 0; i < filterList.Count; i += 2) { ofd.FileTypeFilter = [.. ofd.FileTypeFilter ?? [], new FilePickerFileType(filterList[i]) { Patterns = new List<string>() { "*." + filterList[i + 1] } }]; }
            // A new, never-shown window supplies the storage provider; the picker starts in the
            // current working directory.
            Window w = new Window();
            ofd.SuggestedStartLocation = await w.StorageProvider.TryGetFolderFromPathAsync(dirPath);
         
            // Several files may be picked, but only the first path is read below.
            var result = (await w.StorageProvider.OpenFilePickerAsync(ofd)).Select(f => f.Path.LocalPath).ToArray(); 
            if (result.Length > 0)
            {
                ((TextBox)textBox).Text = File.ReadAllText(result.FirstOrDefault());
                // Raising Click runs RegButton_Click with the loaded text, so the key is validated
                // right away.
                this.RegButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
           
        }

    }
}
