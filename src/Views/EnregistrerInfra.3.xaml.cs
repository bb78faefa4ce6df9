using Android.Hardware.Lights;
using GeoCampus.Models;
using GeoCampus.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GeoCampus.Views;

public partial class EnregistrerInfra : ContentPage
{
	public EnregistrerInfra()
	{
		InitializeComponent();
		BindingContext = new EnregistrerInfraViewModel();

        var viewModel = BindingContext as EnregistrerInfraViewModel;
        if (viewModel != null)
        {
            // The command is set only after BindingContext is assigned, so the view model it
            // captures is the one the page binds to.
            viewModel.CommandImageTap = new Command(async () => await OnImageTappedAsync(viewModel));

        }
    }

    private void InitializeComponent()
    {
        var photoTap = new TapGestureRecognizer();
        photoTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(EnregistrerInfraViewModel.CommandImageTap));

        var photo = new Image { HeightRequest = 200, Aspect = Aspect.AspectFill };
        photo.SetBinding(Image.SourceProperty, nameof(EnregistrerInfraViewModel.PathToImage));

        var photoCadre = new Border { Content = photo };
        photoCadre.SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: this));
        photoCadre.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));
        photoCadre.GestureRecognizers.Add(photoTap);

        var nomEntry = new Entry { Placeholder = "Nom" };
        nomEntry.SetBinding(Entry.TextProperty, nameof(EnregistrerInfraViewModel.NomField));
        nomEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));

        var descriptionEditor = new Editor { Placeholder = "Description", AutoSize = EditorAutoSizeOption.TextChanges };
        descriptionEditor.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));
        descriptionEditor.SetBinding(Editor.TextProperty, nameof(EnregistrerInfraViewModel.DescripField));

        var typePicker = CreerPicker("Type d'infrastructure",
            nameof(EnregistrerInfraViewModel.TypesInfra),
            nameof(EnregistrerInfraViewModel.SelectedTypeIndex),
            nameof(EnregistrerInfraViewModel.SelectedType));

        var dateCreationPicker = new DatePicker();
        dateCreationPicker.SetBinding(DatePicker.DateProperty, nameof(EnregistrerInfraViewModel.DateCreationEcole));
        dateCreationPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));

        var dirigeantEntry = new Entry { Placeholder = "Nom du dirigeant" };
        dirigeantEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));
        dirigeantEntry.SetBinding(Entry.TextProperty, nameof(EnregistrerInfraViewModel.NomDirigeant));

        var sectionEcole = new VerticalStackLayout
        {
            Spacing = 10,
            IsVisible = false,
            Children =
            {
                new Label { Text = "Date de création" },
                dateCreationPicker,
                dirigeantEntry
            }
        };
        var triggerEcole = new DataTrigger(typeof(VerticalStackLayout))
        {
            Binding = new Binding(nameof(EnregistrerInfraViewModel.SelectedTypeIndex)),
            Value = 0
        };
        triggerEcole.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
        sectionEcole.Triggers.Add(triggerEcole);

        var proprioPicker = CreerPicker("Propriétaire",
            nameof(EnregistrerInfraViewModel.Proprietaires),
            nameof(EnregistrerInfraViewModel.SelectedProprioIndex),
            nameof(EnregistrerInfraViewModel.SelectedProprio));

        var contenanceEntry = new Entry { Placeholder = "Contenance", Keyboard = Keyboard.Numeric };
        contenanceEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));
        contenanceEntry.SetBinding(Entry.TextProperty, nameof(EnregistrerInfraViewModel.Contenance));

        var proprioPicker2 = CreerPicker("Propriétaire",
            nameof(EnregistrerInfraViewModel.Proprietaires),
            nameof(EnregistrerInfraViewModel.SelectedProprioIndex),
            nameof(EnregistrerInfraViewModel.SelectedProprio));

        var contenanceEntry2 = new Entry { Placeholder = "Contenance", Keyboard = Keyboard.Numeric };
        contenanceEntry2.SetBinding(Entry.TextProperty, nameof(EnregistrerInfraViewModel.Contenance2));
        contenanceEntry2.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));

        var typeSallePicker = CreerPicker("Type de salle",
            nameof(EnregistrerInfraViewModel.TypesDeSalle),
            nameof(EnregistrerInfraViewModel.SelectedTypeSalleIndex),
            nameof(EnregistrerInfraViewModel.SelectedTypeSalle));

        var surfacePicker = CreerPicker("Type de surface",
            nameof(EnregistrerInfraViewModel.TypesDeSurface),
            nameof(EnregistrerInfraViewModel.SelectedSurfaceIndex),
            nameof(EnregistrerInfraViewModel.SelectedSurface));

        var formulaire = new VerticalStackLayout
        {
            Padding = new Thickness(20),
            Spacing = 10,
            Children =
            {
                photoCadre,
                nomEntry,
                descriptionEditor,
                typePicker,
                sectionEcole,
                proprioPicker,
                contenanceEntry,
                proprioPicker2,
                contenanceEntry2,
                typeSallePicker,
                surfacePicker
            }
        };
        formulaire.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));

        Content = new ScrollView { Content = formulaire };
    }

    /// <summary>
    /// Builds a picker bound to a list, an index and a selected item by path, and disabled while a
    /// save runs.
    /// </summary>
    private static Picker CreerPicker(string titre, string source, string index, string selection)
    {
        var picker = new Picker { Title = titre };
        picker.SetBinding(Picker.ItemsSourceProperty, source);
        picker.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));
        picker.SetBinding(Picker.SelectedIndexProperty, index);
        picker.SetBinding(Picker.SelectedItemProperty, selection);
        return picker;
    }

    private async Task OnImageTappedAsync(EnregistrerInfraViewModel viewModel)
    {
        // Any failure is only logged, so an error during capture never escapes the tap command.
        try
        {
            if (viewModel == null)
            {
                Debug.WriteLine("Error: ViewModel is null in OnImageTappedAsync.");
                return;
            }

            var imagePath = await CapturePhotoAsync();
            // A null path keeps the photo already shown.
            if (imagePath != null)
            {
                viewModel.PathToImage = imagePath;
                Debug.WriteLine($"Image path updated to: {imagePath}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error in OnImageTappedAsync: {ex.Message}");
        }
    }


}
