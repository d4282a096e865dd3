/*
 * Shows and edits the organization record held in MainView.mvm.OrganizationInfo. LoadOrg copies
 * each stored field into its text box, showing null as empty text and using today's date when the
 * contract date is missing. Saving checks the name, INN and contract number, writes every box back
 * into the shared record, calls SaveOrganization and closes the window. Cancel reloads the boxes
 * from the record and closes without saving.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using System;
using System.Data.Common;
using System.Dynamic;
using System.Reactive;
using System.Text.RegularExpressions;
using static MO_Cross.Views.MainView;

namespace MO_Cross.Views
{
    public partial class OrganizationWindow : Avalonia.Controls.Window
    {
        public OrganizationWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Fills the form from the shared record each time this handler runs, so the boxes always
        /// start from the stored values.
        /// </summary>
        private void OrganizationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadOrg();
        }
        private void LoadOrg()
        {
            NaimenovanieTextBox.Text = MainView.mvm.OrganizationInfo.Naimenovanie ?? "";
            INNTextBox.Text = MainView.mvm.OrganizationInfo.INN ?? "";
            KPPTextBox.Text = MainView.mvm.OrganizationInfo.KPP ?? "";
            OKATOTextBox.Text = MainView.mvm.OrganizationInfo.OKATO ?? "";
            OKTMOTextBox.Text = MainView.mvm.OrganizationInfo.OKTMO ?? "";
            FIORukTextBox.Text = MainView.mvm.OrganizationInfo.FIORuk ?? "";
            DolRukTextBox.Text = MainView.mvm.OrganizationInfo.DolRuk ?? "";
            NomerDogTextBox.Text = MainView.mvm.OrganizationInfo.NomerDog ?? "";
            // DataDog is kept as text, and Convert.ToDateTime parses it with the current culture,
            // the same culture whose ToString wrote it on save.
            if (!string.IsNullOrEmpty(MainView.mvm.OrganizationInfo.DataDog))
            {
                dgDate.SelectedDate = Convert.ToDateTime(MainView.mvm.OrganizationInfo.DataDog);
            }
            else
            {
                dgDate.SelectedDate = DateTime.Now;
            }
            FIOKontLicaTextBox.Text = MainView.mvm.OrganizationInfo.FIOKontLica ?? "";
            TelefonKontLicaTextBox.Text = MainView.mvm.OrganizationInfo.TelefonKontLica ?? "";
            ElAddressKontLicaTextBox.Text = MainView.mvm.OrganizationInfo.ElAddressKontLica ?? "";
            NalOrganPolDanTextBox.Text = MainView.mvm.OrganizationInfo.NalOrganPolDan ?? "";
        }

        private void SaveOrgButton_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty name, INN or contract number stops the save with a warning, and no
            // field of the record changes on this path.
            if (NaimenovanieTextBox.Text == null || NaimenovanieTextBox.Text == "" || INNTextBox.Text == null || INNTextBox.Text == "" || NomerDogTextBox.Text == null || NomerDogTextBox.Text == "")
            {
                var messageBoxSPAWarning = MessageBoxManager.GetMessageBoxStandard("Просьба!", "Пожалуйста, заполните название организации, ИНН и номер договора.\r\n", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
                messageBoxSPAWarning.ShowAsync();
            }
            else
            {
                // The checks run in order and each failure returns at once. Fields accepted before
                // the failing check are already written into the record, but SaveOrganization is
                // not reached. Example: a name of "ABCD" (length 4) passes, while "ABC" (length 3)
                // fails.
                if (NaimenovanieTextBox.Text.Length > 3)
                {
                    MainView.mvm.OrganizationInfo.Naimenovanie = NaimenovanieTextBox.Text;
                }
                else
                {
                    var messageBoxSPAWarning = MessageBoxManager.GetMessageBoxStandard("Просьба!", "Пожалуйста, укажите верое название организации.\r\n", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
                    messageBoxSPAWarning.ShowAsync();
                    return;
                }

                // A value of 10 to 12 digits such as 1234567890 passes, while 12345 or
                // 1234567890123 fails the length bound.
                if (Regex.IsMatch(INNTextBox.Text, @"^[\d+]{10,12}$", RegexOptions.IgnoreCase))
                {
                    MainView.mvm.OrganizationInfo.INN = INNTextBox.Text;
                }
                else
                {
                    var messageBoxSPAWarning = MessageBoxManager.GetMessageBoxStandard("Просьба!", "Пожалуйста, укажите верный ИНН.\r\n", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
                    messageBoxSPAWarning.ShowAsync();
                    return;
                }

                if (NomerDogTextBox.Text.Length > 3)
                {
                    MainView.mvm.OrganizationInfo.NomerDog = NomerDogTextBox.Text;
                }
                else
                {
                    var messageBoxSPAWarning = MessageBoxManager.GetMessageBoxStandard("Просьба!", "Пожалуйста, укажите верный номер договора.\r\n", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
                    messageBoxSPAWarning.ShowAsync();
                    return;
                }

                // The remaining fields are copied without checks, so each stores whatever its box
                // holds, including empty or null text.
                MainView.mvm.OrganizationInfo.KPP= KPPTextBox.Text;
                MainView.mvm.OrganizationInfo.OKATO = OKATOTextBox.Text;
                MainView.mvm.OrganizationInfo.OKTMO = OKTMOTextBox.Text;
                MainView.mvm.OrganizationInfo.FIORuk = FIORukTextBox.Text;
                MainView.mvm.OrganizationInfo.DolRuk = DolRukTextBox.Text;
                // Stores the picked date as text in the current culture's format, and LoadOrg
                // parses that text back on the next load.
                MainView.mvm.OrganizationInfo.DataDog = dgDate.SelectedDate.Value.ToString();
                MainView.mvm.OrganizationInfo.FIOKontLica = FIOKontLicaTextBox.Text;
                MainView.mvm.OrganizationInfo.TelefonKontLica = TelefonKontLicaTextBox.Text;
                MainView.mvm.OrganizationInfo.ElAddressKontLica = ElAddressKontLicaTextBox.Text;
                MainView.mvm.OrganizationInfo.NalOrganPolDan = NalOrganPolDanTextBox.Text;
                // Persisting happens only after all three checks have passed and every field has
                // been copied.
                MainView.mvm.SaveOrganization();
                this.Close();
            }
        }

        private void CancelOrgButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the boxes to the stored values. Cancel writes nothing, so the record itself
            // is unchanged.
            LoadOrg();
            this.Close();
        } 
    }
}
