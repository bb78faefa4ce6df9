/*
 * Popup whose XAML-defined bindings read from the view model handed to its constructor.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class DetailStructureSolliciter : CommunityToolkit.Maui.Views.Popup
{
    public DetailStructureSolliciter(SolliciterInfraViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
