/*
 * Selectable wrapper around KBK for UI binding. Only isSelected raises change notifications
 * through ReactiveUI. The two static methods copy kod, naim and year between the types, so
 * converting back to KBK drops the selection.
 */
using ReactiveUI;

namespace MO_Cross.Entity;

public class KBKFilter : ReactiveObject
{
    public bool isSelected
    {
        get { return _isSelected; }
        // RaiseAndSetIfChanged notifies only when the new value differs, so setting the same value
        // again raises nothing.
        set { this.RaiseAndSetIfChanged(ref _isSelected, value); }
    }

    public string kod { get; set; }
    public string naim { get; set; }
    public int year { get; set; }

    public static KBKFilter ConvertToKBKFilter(KBK kbk)
    {
        return new KBKFilter()
        {
            isSelected = false,
            kod = kbk.kod,
            naim = kbk.naim,
            year = kbk.year
        };
    }

    public static KBK ConvertToKBK(KBKFilter kbk)
    {
        return new KBK()
        {
            kod = kbk.kod,
            naim = kbk.naim,
            year = kbk.year
        };
    }

    private bool _isSelected;
}
