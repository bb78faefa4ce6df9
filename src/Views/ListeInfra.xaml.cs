/*
 * Builds the ListeInfra page from its XAML and binds it to the supplied view model.
 */
using GeoCampus.Models;
using GeoCampus.Services;
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;
public partial class ListeInfra : ContentPage
{
	public ListeInfra(ListeInfraViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
	}
}
