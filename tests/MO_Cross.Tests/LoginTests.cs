using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using MO_Cross.Views;
using Xunit;

namespace MO_Cross.Tests;

public class LoginTests
{
    [AvaloniaFact]
    public void Probe()
    {
        var w = new Window();
        Assert.False(w.IsInitialized, "window initialized right after ctor");
    }
}
