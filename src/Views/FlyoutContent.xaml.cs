/*
 * Builds a content view whose layout is declared in XAML.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class FlyoutContent : ContentView
{
	public FlyoutContent()
	{
		// Named XAML elements stay null until this call builds them.
		InitializeComponent();
	}
}
