using GeoCampus.Models;
using GeoCampus.Services;
using Microsoft.Maui.Controls;
using GeoCampus.Utils;
using CommunityToolkit.Maui.Alerts;

namespace GeoCampus.Views;

public partial class ModifierInfra : ContentPage
{
    /// <summary>
    /// These original values are captured in the constructor, before any edit, so that saving can
    /// compare the entries against them.
    /// </summary>
    private Infrastructure _modifiedInfra;
    private string _originalNom;
    private string _originalType;
    private string _originalDescription;
    private int _originalBatimentId;

    // Champs pour les salles existantes
    private List<Salle> _existingSalles;

    /// <summary>
    /// The page is pushed modally. Both save and cancel close it with PopModalAsync.
    /// </summary>
    public ModifierInfra(Infrastructure infrastructure)
    {
        InitializeComponent();
        _modifiedInfra = infrastructure;
        
        _originalNom = _modifiedInfra.Nom;
        _originalType = _modifiedInfra.Type;
        _originalDescription = _modifiedInfra.Description;
        _originalBatimentId = _modifiedInfra.BatimentId;

        // This is async void, so the constructor does not wait for it. Everything it runs before
        // its first await runs on the spot.
        LoadExistingData();
    }

    private async void LoadExistingData()
    {
        EntryNom.Text = _modifiedInfra.Nom;
        EntryType.Text = _modifiedInfra.Type;
        EntryDescription.Text = _modifiedInfra.Description;

        // Charger les salles actuelles si c'est un bâtiment
        if (_modifiedInfra is Batiment batiment)
        {
            // ToList gives the page its own list, so adding or removing rooms here does not change
            // the building's Salles collection. A null Salles becomes an empty list.
            _existingSalles = batiment.Salles?.ToList() ?? new List<Salle>();
            DisplaySalles();
        }
    }

    /// <summary>
    /// The whole room list is rebuilt from _existingSalles on every change, which is why every add
    /// and every remove calls this again.
    /// </summary>
    private void DisplaySalles()
    {
        // Clearing first stops rows and the add button from piling up when the list is redrawn.
        SallesList.Children.Clear();

        // Afficher les salles existantes
        foreach (var salle in _existingSalles)
        {
            var salleFrame = new Frame
            {
                BorderColor = Colors.LightGray,
                CornerRadius = 5,
                Padding = 10,
                Margin = new Thickness(0, 5),
                HasShadow = false
            };

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            // Champ pour le nom de la salle (modifiable)
            var nomEntry = new Entry
            {
                Placeholder = "Nom de la salle",
                BackgroundColor = Colors.Transparent,
                Text = salle.Nom,
                BindingContext = salle
            };
            // The room is read back from BindingContext rather than the loop variable, so each
            // handler edits the room it was built for.
            nomEntry.TextChanged += (s, e) => 
            {
                // Typing writes the name straight into the Salle object held in _existingSalles.
                if (s is Entry entry && entry.BindingContext is Salle salleItem)
                    salleItem.Nom = entry.Text;
            };

            // Bouton pour supprimer
            var deleteButton = new Button
            {
                Text = "X",
                BackgroundColor = Colors.Red,
                TextColor = Colors.White,
                WidthRequest = 30,
                HeightRequest = 30,
                BindingContext = salle
            };
            deleteButton.Clicked += (s, e) => 
            {
                if (s is Button btn && btn.BindingContext is Salle salleItem)
                {
                    // Only the local list changes. No request is built from a removal when saving.
                    _existingSalles.Remove(salleItem);
                    DisplaySalles();
                }
            };

            Grid.SetColumn(nomEntry, 0);
            Grid.SetColumn(deleteButton, 2);

            grid.Children.Add(nomEntry);
            grid.Children.Add(deleteButton);
            salleFrame.Content = grid;
            SallesList.Children.Add(salleFrame);
        }

        // Ajouter le bouton pour ajouter une salle
        var addSalleButton = new Button
        {
            Text = "+ Ajouter une salle",
            BackgroundColor = Colors.LightGray,
            TextColor = Colors.DarkGreen,
            Margin = new Thickness(0, 10, 0, 0)
        };
        addSalleButton.Clicked += async (s, e) => await AddNewSalle();
        SallesList.Children.Add(addSalleButton);
    }

    private async Task AddNewSalle()
    {
        // The suggested name counts the current rooms. With 3 rooms listed, the prompt starts at
        // "Salle 4".
        string nomSalle = await DisplayPromptAsync(
            "Nouvelle salle", 
            "Nom de la salle :", 
            keyboard: Keyboard.Text,
            placeholder: "Ex: Salle informatique 201",
            initialValue: $"Salle {_existingSalles.Count + 1}");

        // Cancelling the prompt or entering only whitespace adds nothing.
        if (!string.IsNullOrWhiteSpace(nomSalle))
        {
            // A new room keeps the default Guid. Saving relies on that to tell it apart from
            // stored rooms.
            var newSalle = new Salle
            {
                Nom = nomSalle,
                BatimentId = _modifiedInfra.Id
            };
            _existingSalles.Add(newSalle);
            DisplaySalles();
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        string nouveauNom = EntryNom.Text;
        string nouveauType = EntryType.Text;
        string nouvelleDescription = EntryDescription.Text;

        var modifications = new List<ModificationData>();

        // Sauvegarder les nouvelles salles si c'est un bâtiment
        if (_modifiedInfra is Batiment batiment && _existingSalles != null)
        {
            foreach (var salle in _existingSalles)
            {
                // A default Guid marks a room created on this page and not yet stored.
                if (salle.Id == default(Guid)) // Nouvelle salle
                {
                    var modification = new ModificationData
                    {
                        Infrastructure = _modifiedInfra,
                        ModifierId = 1, 
                        ModificationType = "AjoutSalle",
                        NewNom = salle.Nom,
                        NewType = "salle",
                        NewBatimentId = _modifiedInfra.Id,
                        NewDescription = null
                    };
                    modifications.Add(modification);
                }
                else // Salle existante modifiée
                {
                    // Vérifier si la salle a été modifiée
                    var originalSalle = batiment.Salles?.FirstOrDefault(s => s.Id == salle.Id);
                    if (originalSalle != null && originalSalle.Nom != salle.Nom)
                    {
                        var modification = new ModificationData
                        {
                            Infrastructure = salle,
                            ModifierId = 1,
                            ModificationType = "ModificationSalle",
                            OriginalNom = originalSalle.Nom,
                            NewNom = salle.Nom,
                            NewType = "salle",
                            NewBatimentId = _modifiedInfra.Id,
                            NewDescription = null
                        };
                        modifications.Add(modification);
                    }
                }
            }
        }

        // Vérifier les changements dans les infos générales
        bool changementsGeneraux = _originalNom != nouveauNom || 
                                  _originalType != nouveauType || 
                                  _originalDescription != nouvelleDescription;

        if (changementsGeneraux)
        {
            var modification = new ModificationData
            {
                Infrastructure = _modifiedInfra,
                ModifierId = 1,
                ModificationType = "ModificationInfra",
                OriginalNom = _originalNom,
                OriginalType = _originalType,
                OriginalDescription = _originalDescription,
                OriginalBatimentId = _originalBatimentId,
                NewNom = nouveauNom,
                NewType = nouveauType,
                NewDescription = nouvelleDescription
            };
            modifications.Add(modification);
        }

        // Nothing is sent, and the page stays open, when no change is found.
        if (modifications.Count > 0)
        {
            try
            {
                // Requests are sent one by one. If one fails, those already sent remain, the alert
                // is shown and the page stays open.
                foreach (var modif in modifications)
                {
                    await SqlService.CreateModificationAsync(modif);
                }
                Toast.Make("Demande de modification envoyée !").Show();
                // The page closes only after every request has been sent without an exception.
                await Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur : " + ex.Message);
                await DisplayAlert("Erreur", "Erreur lors de l'envoi de la modification.", "OK");
            }
        }
        else
        {
            await DisplayAlert("Information", "Aucune modification détectée.", "OK");
        }
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
