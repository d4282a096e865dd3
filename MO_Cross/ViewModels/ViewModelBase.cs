/*
 * Shared base for view models, giving them ReactiveUI property-change notification.
 */
using ReactiveUI;

namespace MO_Cross.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
