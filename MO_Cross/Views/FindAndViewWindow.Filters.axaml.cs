/*
 * Turns the window's filter controls into a KLSSearchFilters object and into a readable summary,
 * and runs the progress-bar animation shown during a search. CollectSearchFiltersAsync and
 * PrintSearchFilters read the same checkboxes, combo boxes and text boxes independently. The first
 * builds code lists shaped as query fragments, while the second lists the controls' visible
 * labels. Neither changes any control. StartProgressBarAnimation keeps a CancellationTokenSource
 * in _cancellationTokenSource and starts AnimateProgressBarAsync with its token; cancelling that
 * source is what ends the loop.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using MO_Cross.Entity;
using MO_Cross.Workers;
using NPOI.HSSF.Util;
using NPOI.XSSF.Util;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Threading;

namespace MO_Cross.Views;

public partial class FindAndViewWindow : Window
{
    /// <summary>
    /// Builds the filter object synchronously from current control state and returns it. Lists of
    /// checked codes are built by appending a separator before each code and then removing the
    /// first character, so an empty string means nothing was checked.
    /// </summary>
    private KLSSearchFilters CollectSearchFiltersAsync()
    {
        KLSSearchFilters kLSSearchFilters = new KLSSearchFilters();
        
        // Throws if no year is selected or the selected item's text is not an integer.
        kLSSearchFilters.year = Int32.Parse(SelectedYearCB.SelectedItem.ToString()!);
        // The month index is zero-based, so the first entry gives 1 and the twelfth gives 12. With
        // no selection, SelectedIndex -1 gives 0.
        kLSSearchFilters.month = SelectedMonthCB.SelectedIndex + 1;
        
        // Both lists start empty so the appends below always have a string to extend.
        kLSSearchFilters.mainFieldsName = "";
        kLSSearchFilters.fieldsName = "";
        foreach (ListBoxItem? item in ListFieldsLB.Items)
        {
            var content = ((CheckBox?)item?.Content)?.Content.ToString();
            // Only checked items are used. The grouping test keeps every checked field when no
            // grouping box is ticked. Once any grouping box is ticked, a field whose text contains
            // one of the five group codes is dropped unless that code's own box is ticked.
            // Example: with cB_gr11 ticked and cB_gr12 clear, a checked field containing "S10200"
            // is skipped, while one containing "S10100" is kept.
            if (((CheckBox?)item?.Content)?.IsChecked == true)
            {
                // Проверка на группировку
                if ((cB_gr11.IsChecked != true && cB_gr12.IsChecked != true && cB_gr13.IsChecked != true
                    && cB_gr22.IsChecked != true && cB_gr23.IsChecked != true)
                    || !(content.Contains("S10100") && cB_gr11.IsChecked == false
                    || content.Contains("S10200") && cB_gr12.IsChecked == false
                    || content.Contains("S10300") && cB_gr13.IsChecked == false
                    || content.Contains("S20200") && cB_gr22.IsChecked == false
                    || content.Contains("S20300") && cB_gr23.IsChecked == false))
                {
                    // Fields whose text begins with "1" or "2" go to mainFieldsName; all others go
                    // to fieldsName. Both use "|" between entries.
                    if (content.StartsWith("1") || content.StartsWith("2"))
                    {
                        kLSSearchFilters.mainFieldsName += "|" + content;
                    }
                    else
                    {
                        kLSSearchFilters.fieldsName += "|" + content;
                    }
                }
            }
        }

        // Drops the leading "|". For example, "|1A|2B" becomes "1A|2B". An empty list stays empty.
        if (!string.IsNullOrEmpty(kLSSearchFilters.mainFieldsName))
            kLSSearchFilters.mainFieldsName = kLSSearchFilters.mainFieldsName.Substring(1);
        if (!string.IsNullOrEmpty(kLSSearchFilters.fieldsName))
            kLSSearchFilters.fieldsName = kLSSearchFilters.fieldsName.Substring(1);

        // Group codes are joined with commas and wrapped in double quotes. Ticking cB_gr11 and
        // cB_gr23 gives "S10100","S20300" once the first comma is removed.
        kLSSearchFilters.groupFieldsName = "";
        if (cB_gr11.IsChecked == true) kLSSearchFilters.groupFieldsName += ",\"S10100\"";
        if (cB_gr12.IsChecked == true) kLSSearchFilters.groupFieldsName += ",\"S10200\"";
        if (cB_gr13.IsChecked == true) kLSSearchFilters.groupFieldsName += ",\"S10300\"";
        if (cB_gr22.IsChecked == true) kLSSearchFilters.groupFieldsName += ",\"S20200\"";
        if (cB_gr23.IsChecked == true) kLSSearchFilters.groupFieldsName += ",\"S20300\"";
        if (!string.IsNullOrEmpty(kLSSearchFilters.groupFieldsName))
            kLSSearchFilters.groupFieldsName = kLSSearchFilters.groupFieldsName.Substring(1);
        
        // The selected items' ToString text is stored unprocessed. These lines throw if a combo
        // box has no selection.
        kLSSearchFilters.kbk = cB_KBK.SelectedItem.ToString()!;
        kLSSearchFilters.oktmo = cB_OKTMO.SelectedItem.ToString()!;
        kLSSearchFilters.okved = cB_OKVED.SelectedItem.ToString()!;
        
        // Выведение единиц изменения из выбранного свойства
        switch (cB_ed.SelectedIndex)
        {
            // Maps the unit combo index to a divisor: 0 gives 1,000,000,000, 1 gives 1,000,000, 2
            // gives 1,000, and 3 and 4 both give 1. Any other index, including -1, leaves
            // measureUnit at whatever KLSSearchFilters starts with.
            case 0:
                kLSSearchFilters.measureUnit = 1000000000;
                break;
            case 1:
                kLSSearchFilters.measureUnit = 1000000;
                break;
            case 2:
                kLSSearchFilters.measureUnit = 1000;
                break;
            case 3:
                kLSSearchFilters.measureUnit = 1;
                break;
            // Index 4 also divides by 1. For this index, cB_ed_SelectionChanged forces the
            // decimal-places combo to index 2 and disables it.
            case 4:
                kLSSearchFilters.measureUnit = 1;
                break;
        }

        // Parses the Content text of the chosen decimal-places item as an integer. Throws if
        // nothing is selected or the content is not numeric.
        kLSSearchFilters.decimalNumbers = Int32.Parse(((ComboBoxItem?)cB_ChDesZn.SelectedItem)?.Content.ToString()!);
        // Reads the checkbox state through a cast. This relies on IsChecked being true or false,
        // not null.
        kLSSearchFilters.isSeparator = (bool)cB_ed_RGR.IsChecked!;
        kLSSearchFilters.isNullString = (bool)cB_ed_ns.IsChecked!;

        // Taxpayer codes become a comma-separated list in single quotes, for example '00','17'. An
        // empty string means no box is ticked.
        kLSSearchFilters.npCode = "";
        if (cB_kn00.IsChecked == true) kLSSearchFilters.npCode += ",'00'";
        if (cB_kn16.IsChecked == true) kLSSearchFilters.npCode += ",'16'";
        if (cB_kn17.IsChecked == true) kLSSearchFilters.npCode += ",'17'";
        if (cB_kn18.IsChecked == true) kLSSearchFilters.npCode += ",'18'";
        if (cB_kn19.IsChecked == true) kLSSearchFilters.npCode += ",'19'";
        if (!string.IsNullOrEmpty(kLSSearchFilters.npCode))
            kLSSearchFilters.npCode = kLSSearchFilters.npCode.Substring(1);

        // Payer statuses use the same single-quoted, comma-separated format as npCode.
        kLSSearchFilters.npStatus = "";
        if (cB_sp00.IsChecked == true) kLSSearchFilters.npStatus += ",'00'";
        if (cB_sp01.IsChecked == true) kLSSearchFilters.npStatus += ",'01'";
        if (cB_sp02.IsChecked == true) kLSSearchFilters.npStatus += ",'02'";
        if (cB_sp09.IsChecked == true) kLSSearchFilters.npStatus += ",'09'";
        if (cB_sp10.IsChecked == true) kLSSearchFilters.npStatus += ",'10'";
        if (cB_sp11.IsChecked == true) kLSSearchFilters.npStatus += ",'11'";
        if (cB_sp12.IsChecked == true) kLSSearchFilters.npStatus += ",'12'";
        if (cB_sp13.IsChecked == true) kLSSearchFilters.npStatus += ",'13'";
        if (cB_sp14.IsChecked == true) kLSSearchFilters.npStatus += ",'14'";
        if (cB_sp21.IsChecked == true) kLSSearchFilters.npStatus += ",'21'";
        if (!string.IsNullOrEmpty(kLSSearchFilters.npStatus))
            kLSSearchFilters.npStatus = kLSSearchFilters.npStatus.Substring(1);

        kLSSearchFilters.KBKElementCode = "";
        if (cB_kd01.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'01'";
        if (cB_kd02.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'02'";
        // This single checkbox adds seven codes at once. Several boxes can add overlapping codes,
        // and duplicates are not removed.
        if (cB_kd03_13.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'03','04','05','10','11','12','13'";
        if (cB_kd06.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'06'";
        if (cB_kd07.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'07'";
        if (cB_kd08.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'08'";
        if (cB_kd09.IsChecked == true) kLSSearchFilters.KBKElementCode += ",'09'";
        if (!string.IsNullOrEmpty(kLSSearchFilters.KBKElementCode))
            kLSSearchFilters.KBKElementCode = kLSSearchFilters.KBKElementCode.Substring(1);

        // Budget boxes map to groups of codes, and cB_b03 and cB_b04 each add several codes.
        kLSSearchFilters.budget = "";
        if (cB_b01.IsChecked == true) kLSSearchFilters.budget += ",'01'";
        if (cB_b02.IsChecked == true) kLSSearchFilters.budget += ",'02'";
        if (cB_b03.IsChecked == true) kLSSearchFilters.budget += ",'03','04','05','10','11','12'";
        if (cB_b04.IsChecked == true) kLSSearchFilters.budget += ",'06','07','08','09','13'";
        // Ticking cB_b00 clears every code appended above, leaving budget empty. This line must
        // stay after the appends for that override to work.
        if (cB_b00.IsChecked == true) kLSSearchFilters.budget = "";
        if (!string.IsNullOrEmpty(kLSSearchFilters.budget))
            kLSSearchFilters.budget = kLSSearchFilters.budget.Substring(1);

        // Payment types are built as an additive expression of double-quoted column names, each
        // group beginning with "+ ". Unlike the other lists, the leading "+" is not stripped. For
        // example, ticking only cB_vp4 gives + "N30140" + "N30240" + "N30340" + "N40140" +
        // "N50400".
        kLSSearchFilters.paymentType = "";
        if (cB_vp1.IsChecked == true) kLSSearchFilters.paymentType += "+ \"N30110\" + \"N30210\" + \"N30310\" + \"N40110\" + \"N40610\" + \"N40710\" + \"N40810\" + \"N50100\"";
        if (cB_vp2.IsChecked == true) kLSSearchFilters.paymentType += "+ \"N30120\" + \"N30220\" + \"N30320\" + \"N40120\" + \"N40620\" + \"N40720\" + \"N40820\" + \"N50200\"";
        if (cB_vp3.IsChecked == true) kLSSearchFilters.paymentType += "+ \"N30130\" + \"N30230\" + \"N30330\" + \"N40130\" + \"N40630\" + \"N40730\" + \"N40830\" + \"N50300\"";
        if (cB_vp4.IsChecked == true) kLSSearchFilters.paymentType += "+ \"N30140\" + \"N30240\" + \"N30340\" + \"N40140\" + \"N50400\"";
        // When no payment type is ticked, the fragment becomes "+ 1" instead of staying empty.
        if (string.IsNullOrEmpty(kLSSearchFilters.paymentType))
            kLSSearchFilters.paymentType = "+ 1";

        // Text box contents are copied as typed, with no trimming or validation. An empty box
        // gives an empty string, and a box whose Text is null passes null through despite the
        // null-forgiving operator.
        kLSSearchFilters.privateFIO = tB_dpr61.Text!;
        kLSSearchFilters.privateInn = tB_dpr62.Text!;
        kLSSearchFilters.privateOKTMO = tB_dpr64.Text!;
        kLSSearchFilters.privateInnEmp = tB_dpr67.Text!;

        kLSSearchFilters.legalFIO = tB_dlg71.Text!;
        kLSSearchFilters.legalInn = tB_dlg72.Text!;
        kLSSearchFilters.legalKBK = tB_dlg74.Text!;
        kLSSearchFilters.legalOKTMO = tB_dlg75.Text!;
        kLSSearchFilters.legalOKVED = tB_dlg76.Text!;
        
        return kLSSearchFilters;
    }

    /// <summary>
    /// Produces one "Label: values" line per filter, each ending in "\n". A section is left out
    /// when it has nothing selected or typed.
    /// </summary>
    private string PrintSearchFilters()
    {
        string searchList = "";
        
        // Year and month are always written, even when nothing is selected. In that case the value
        // part is blank.
        searchList += $"Год: {SelectedYearCB.SelectedItem}" + "\n";
        searchList += $"Месяц: {SelectedMonthCB.SelectedItem}" + "\n";
        
        // The summary uses each checkbox's Content label rather than the codes that
        // CollectSearchFiltersAsync sends. Labels are joined by commas, and the first comma is
        // removed.
        string groupName = "";
        if (cB_gr11.IsChecked == true) groupName += $",{cB_gr11.Content}";
        if (cB_gr12.IsChecked == true) groupName += $",{cB_gr12.Content}";
        if (cB_gr13.IsChecked == true) groupName += $",{cB_gr13.Content}";
        if (cB_gr22.IsChecked == true) groupName += $",{cB_gr22.Content}";
        if (cB_gr23.IsChecked == true) groupName += $",{cB_gr23.Content}";
        if (!string.IsNullOrEmpty(groupName))
            groupName = groupName.Substring(1);
        if (!string.IsNullOrEmpty(groupName))
            searchList += "Группировка по: " + groupName + "\n";

        // The combo text is passed through Prepare.prepareParamName, and a line is added only if
        // the result is non-empty.
        string? kbk = Prepare.prepareParamName(cB_KBK.SelectedItem.ToString()!);
        string? oktmo = Prepare.prepareParamName(cB_OKTMO.SelectedItem.ToString()!);
        string? okved = Prepare.prepareParamName(cB_OKVED.SelectedItem.ToString()!);
        // The unit line shows the selected item's label, not the numeric divisor.
        string? measureUnit = ((ComboBoxItem?)cB_ed.SelectedItem)?.Content.ToString();
        
        if (!string.IsNullOrEmpty(kbk))
            searchList += "КБК: " + kbk + "\n";
        if (!string.IsNullOrEmpty(oktmo))
            searchList += "ОКТМО: " + oktmo + "\n";
        if (!string.IsNullOrEmpty(okved))
            searchList += "ОКВЭД: " + okved + "\n";
        if (!string.IsNullOrEmpty(measureUnit))
            searchList += "Ед. измерения: " + measureUnit + "\n";

        string? cM41_KodyNalogoplatelshik = "";
        if (cB_kn00.IsChecked == true) cM41_KodyNalogoplatelshik += $",{cB_kn00.Content}";
        if (cB_kn16.IsChecked == true) cM41_KodyNalogoplatelshik += $",{cB_kn16.Content}";
        if (cB_kn17.IsChecked == true) cM41_KodyNalogoplatelshik += $",{cB_kn17.Content}";
        if (cB_kn18.IsChecked == true) cM41_KodyNalogoplatelshik += $",{cB_kn18.Content}";
        if (cB_kn19.IsChecked == true) cM41_KodyNalogoplatelshik += $",{cB_kn19.Content}";
        if (!string.IsNullOrEmpty(cM41_KodyNalogoplatelshik))
            cM41_KodyNalogoplatelshik = cM41_KodyNalogoplatelshik.Substring(1);
        if (!string.IsNullOrEmpty(cM41_KodyNalogoplatelshik))
            searchList += "Коды налогоплательщика: " + cM41_KodyNalogoplatelshik + "\n";

        string? cM42_StatusPlatelshika = "";
        if (cB_sp00.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp00.Content}";
        if (cB_sp01.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp01.Content}";
        if (cB_sp02.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp02.Content}";
        if (cB_sp09.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp09.Content}";
        if (cB_sp10.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp10.Content}";
        if (cB_sp11.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp11.Content}";
        if (cB_sp12.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp12.Content}";
        if (cB_sp13.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp13.Content}";
        if (cB_sp14.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp14.Content}";
        if (cB_sp21.IsChecked == true) cM42_StatusPlatelshika += $",{cB_sp21.Content}";
        if (!string.IsNullOrEmpty(cM42_StatusPlatelshika))
            cM42_StatusPlatelshika = cM42_StatusPlatelshika.Substring(1);
        if (!string.IsNullOrEmpty(cM42_StatusPlatelshika))
            searchList += "Статус плательщика: " + cM42_StatusPlatelshika + "\n";

        string? kodDoxodaKBK = "";
        if (cB_kd01.IsChecked == true) kodDoxodaKBK += $",{cB_kd01.Content}";
        if (cB_kd02.IsChecked == true) kodDoxodaKBK += $",{cB_kd02.Content}";
        if (cB_kd03_13.IsChecked == true) kodDoxodaKBK += $",{cB_kd03_13.Content}";
        if (cB_kd06.IsChecked == true) kodDoxodaKBK += $",{cB_kd06.Content}";
        if (cB_kd07.IsChecked == true) kodDoxodaKBK += $",{cB_kd07.Content}";
        if (cB_kd08.IsChecked == true) kodDoxodaKBK += $",{cB_kd08.Content}";
        if (cB_kd09.IsChecked == true) kodDoxodaKBK += $",{cB_kd09.Content}";
        if (!string.IsNullOrEmpty(kodDoxodaKBK))
            kodDoxodaKBK = kodDoxodaKBK.Substring(1);
        if (!string.IsNullOrEmpty(kodDoxodaKBK))
            searchList += "Код дохода КБК: " + kodDoxodaKBK + "\n";

        // Unlike CollectSearchFiltersAsync, cB_b00 does not clear the other budgets here. Its
        // label is listed alongside any other ticked budget.
        string? cM56_Byudzhety = "";
        if (cB_b00.IsChecked == true) cM56_Byudzhety += $",{cB_b00.Content}";
        if (cB_b01.IsChecked == true) cM56_Byudzhety += $",{cB_b01.Content}";
        if (cB_b02.IsChecked == true) cM56_Byudzhety += $",{cB_b02.Content}";
        if (cB_b03.IsChecked == true) cM56_Byudzhety += $",{cB_b03.Content}";
        if (cB_b04.IsChecked == true) cM56_Byudzhety += $",{cB_b04.Content}";
        if (!string.IsNullOrEmpty(cM56_Byudzhety))
            cM56_Byudzhety = cM56_Byudzhety.Substring(1);
        if (!string.IsNullOrEmpty(cM56_Byudzhety))
            searchList += "Бюджеты: " + cM56_Byudzhety + "\n";

        string? cM51_VidyPlatezha = "";
        if (cB_vp1.IsChecked == true) cM51_VidyPlatezha += $",{cB_vp1.Content}";
        if (cB_vp2.IsChecked == true) cM51_VidyPlatezha += $",{cB_vp2.Content}";
        if (cB_vp3.IsChecked == true) cM51_VidyPlatezha += $",{cB_vp3.Content}";
        if (cB_vp4.IsChecked == true) cM51_VidyPlatezha += $",{cB_vp4.Content}";
        if (!string.IsNullOrEmpty(cM51_VidyPlatezha))
            cM51_VidyPlatezha = cM51_VidyPlatezha.Substring(1);
        if (!string.IsNullOrEmpty(cM51_VidyPlatezha))
            searchList += "Виды платежа: " + cM51_VidyPlatezha + "\n";

        // Non-empty text boxes are joined with commas and empty ones are skipped. Entering only
        // the second and fourth boxes gives "inn,innEmp", with no gaps.
        string? cM39_ZadolzhennostFizicheskihLits = "";
        cM39_ZadolzhennostFizicheskihLits += string.IsNullOrEmpty(tB_dpr61.Text) ? "" : "," + tB_dpr61.Text;
        cM39_ZadolzhennostFizicheskihLits += string.IsNullOrEmpty(tB_dpr62.Text) ? "" : "," + tB_dpr62.Text;
        cM39_ZadolzhennostFizicheskihLits += string.IsNullOrEmpty(tB_dpr64.Text) ? "" : "," + tB_dpr64.Text;
        cM39_ZadolzhennostFizicheskihLits += string.IsNullOrEmpty(tB_dpr67.Text) ? "" : "," + tB_dpr67.Text;
        if (!string.IsNullOrEmpty(cM39_ZadolzhennostFizicheskihLits))
            cM39_ZadolzhennostFizicheskihLits = cM39_ZadolzhennostFizicheskihLits.Substring(1);
        if (!string.IsNullOrEmpty(cM39_ZadolzhennostFizicheskihLits))
            searchList += "Задолженность физических лиц: " + cM39_ZadolzhennostFizicheskihLits + "\n";
        
        string? cM40_ZadolzhennostYuridichLits = "";
        cM40_ZadolzhennostYuridichLits += string.IsNullOrEmpty(tB_dlg71.Text) ? "" : "," + tB_dlg71.Text;
        cM40_ZadolzhennostYuridichLits += string.IsNullOrEmpty(tB_dlg72.Text) ? "" : "," + tB_dlg72.Text;
        cM40_ZadolzhennostYuridichLits += string.IsNullOrEmpty(tB_dlg74.Text) ? "" : "," + tB_dlg74.Text;
        cM40_ZadolzhennostYuridichLits += string.IsNullOrEmpty(tB_dlg75.Text) ? "" : "," + tB_dlg75.Text;
        cM40_ZadolzhennostYuridichLits += string.IsNullOrEmpty(tB_dlg76.Text) ? "" : "," + tB_dlg76.Text;
        if (!string.IsNullOrEmpty(cM40_ZadolzhennostYuridichLits))
            cM40_ZadolzhennostYuridichLits = cM40_ZadolzhennostYuridichLits.Substring(1);
        if (!string.IsNullOrEmpty(cM40_ZadolzhennostYuridichLits))
            searchList += "Задолженность юридических лиц и индивидуальных предпринимателей: " + cM40_ZadolzhennostYuridichLits + "\n";

        // Returns an empty string only when no line was added, which cannot happen because the
        // year and month lines are always added.
        return searchList;
    }
    
    /// <summary>
    /// Keeps the decimal-places combo consistent with the unit choice.
    /// </summary>
    private void cB_ed_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Events raised before the window has loaded are ignored, so the initial selection does
        // not change the decimal-places combo.
        if (IsLoaded)
        {
            if (cB_ed.SelectedIndex == 4)
            {
                // Unit index 4 fixes the decimal-places combo at index 2 and locks it. Any other
                // unit unlocks it but keeps its current selection.
                cB_ChDesZn.SelectedIndex = 2;
                cB_ChDesZn.IsEnabled = false;
            }
            else
                cB_ChDesZn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the select-all checkbox state to every item in the field list, including a null
    /// state.
    /// </summary>
    private void cb_SelectAll_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Assumes every item is a ListBoxItem whose Content is a CheckBox. Any other item type
        // makes the cast or the access fail.
        for (var i = 0; i < ListFieldsLB.Items.Count; i++)
            ((CheckBox?)((ListBoxItem?)ListFieldsLB.Items[i])?.Content)!.IsChecked = cb_SelectAll.IsChecked;
    }
    
    /// <summary>
    /// Runs until the token is cancelled, then leaves the bar determinate at 100.
    /// </summary>
    private async Task AnimateProgressBarAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // One pass makes up to 101 waits of 50 ms, about five seconds per cycle. The index is
            // not written to the bar's Value.
            for (var i = 0; i <= 100; i++)
            {
                // Cancellation seen between waits sets the final bar state immediately and ends
                // the pass early.
                if (cancellationToken.IsCancellationRequested)
                {
                    btnFindProgressBar.IsIndeterminate = false;
                    btnFindProgressBar.Value = 100;
                    break;
                }
                // Passing the token means a cancellation during the wait ends Task.Delay with an
                // OperationCanceledException. That exception leaves the method without reaching
                // the lines after the loops.
                await Task.Delay(50, cancellationToken); // Задержка между обновлениями
            }
            // Sets Value back to 0 after each completed or interrupted pass.
            btnFindProgressBar.Value = 0; // Сброс после полного цикла
        }
        // Reached when the outer loop sees cancellation at its check, rather than during a delay.
        btnFindProgressBar.IsIndeterminate = false;
        btnFindProgressBar.Value = 100;
    }
    
    /// <summary>
    /// Restarts the animation, with at most one loop tied to the current token source.
    /// </summary>
    private void StartProgressBarAnimation()
    {
        // Cancelling the stored source stops any earlier loop, so two loops do not drive the same
        // bar. Null-conditional access handles the first call, when no source exists yet.
        _cancellationTokenSource?.Cancel(); // Остановка предыдущей анимации
        _cancellationTokenSource = new CancellationTokenSource();
        // The returned task is not awaited. This method returns at once while the loop continues,
        // and exceptions from the loop stay inside that task.
        AnimateProgressBarAsync(_cancellationTokenSource.Token);
    }
}
