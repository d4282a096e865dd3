/*
 * Starts the Avalonia application. It loads the XAML and points ReactiveUI's main-thread scheduler
 * at the synchronization context current at this point. It then gives either a desktop window or a
 * single view the same MainView.mvm instance as data context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MO_Cross.Views;
using ReactiveUI;
using System.Reactive.Concurrency;

namespace MO_Cross;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Commands' canExecute reach the controls on the UI thread.
        RxApp.MainThreadScheduler = new SynchronizationContextScheduler(SynchronizationContext.Current!, false);
        // A lifetime of any other kind gets no window or view here. Because the data context is
        // shared, both shells show the same state.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = MainView.mvm,
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView
            {
                 DataContext = MainView.mvm,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
