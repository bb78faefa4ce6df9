// Stand-in for the Android platform layer: the handler MAUI attaches to the application, window, Shell and
// each page shown (there is no native view behind it), and the service provider the MauiContext is built
// on, which adds the dialog service the Android platform would supply (MAUI asks for the keyed
// "Microsoft.Maui.Controls.DisplayAlert" delegate when the window's page gets its handler).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace GeoCampus.Host;

internal sealed class HostHandler(IMauiContext context) : IViewHandler
{
    public object PlatformView { get; } = new();
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext MauiContext { get; private set; } = context;
    public bool HasContainer { get; set; }
    public object ContainerView => null;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

    public void SetVirtualView(IElement view)
    {
        if (VirtualView == view) return;
        VirtualView = view;
        if (view.Handler != this) view.Handler = this;
    }

    public void UpdateValue(string property) { }
    public void Invoke(string command, object args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }

    /// <summary>Gives <paramref name="element"/> a handler, as the platform does when it shows it.</summary>
    public static void Attach(Element element, IMauiContext context)
    {
        if (element != null && ((IElement)element).Handler == null)
            element.Handler = new HostHandler(context);
    }
}

internal sealed class HostServices(IServiceProvider inner, Func<Page, AlertArguments, Task<bool>> alert)
    : IServiceProvider, IKeyedServiceProvider
{
    private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public object GetService(Type serviceType) => inner.GetService(serviceType);

    public object GetKeyedService(Type serviceType, object serviceKey) =>
        AlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
            ? alert
            : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No service for type '{serviceType}' and key '{serviceKey}'.");
}

/// <summary>Android's sizes for XAML's named font sizes (FontSize="Title"…), a service the platform registers.</summary>
internal sealed class HostFontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Body => 16,
        NamedSize.Caption => 12,
        NamedSize.Header => 96,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 16,
        _ => 14,
    };
}
