/*
 * Builds the three row templates for the main page's lists in code, registers them as page
 * resources under Template1 to Template3, then loads the XAML and attaches the view model. Each
 * template yields a 100-unit-high grid holding one bordered card: a 110-wide cropped image beside
 * a centred label bound to Nom. The three differ only in the image file and in the model type
 * named in the binding path. Card colours come from the BgColor3 and BgColor2 dynamic resources.
 */
using GeoCampus.Models;
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace GeoCampus.Views
{
    public partial class PagePrincipale : ContentPage
    {
        public PagePrincipale(PagePrincipalViewModel vm)
        {
            // Les trois modèles de ligne que PagePrincipale.xaml demande (Template1 à 3) doivent
            // exister avant le chargement du XAML.
            Resources.Add("Template1", new DataTemplate(new ModeleSurface().LoadDataTemplate));
            Resources.Add("Template2", CreerTemplateSalle());
            Resources.Add("Template3", CreateInfrastructureTemplate());
            InitializeComponent();
            // Set after InitializeComponent, so the bindings declared in the XAML resolve against
            // the view model once the controls exist.
            BindingContext = vm;
        }

        /// <summary>
        /// Has no state; one instance is created in the constructor only to supply the factory
        /// method for Template1.
        /// </summary>
        private sealed class ModeleSurface
        {
            internal object LoadDataTemplate()
            {
                Grid grille = new Grid
                {
                    HeightRequest = 100d
                };

                Border bordure = new Border
                {
                    StrokeShape = new RoundRectangle
                    {
                        CornerRadius = new CornerRadius(0d, 0d, 0d, 30d)
                    },
                    Margin = new Thickness(10d),
                    StrokeThickness = 2d
                };
                // Dynamic rather than fixed values, so a later change to these resource keys (for
                // instance a theme switch) re-colours cards that are already displayed.
                bordure.SetDynamicResource(Border.StrokeProperty, "BgColor3");
                bordure.SetDynamicResource(VisualElement.BackgroundColorProperty, "BgColor2");
                Grid.SetColumn(bordure, 0);

                HorizontalStackLayout pile = new HorizontalStackLayout
                {
                    Spacing = 20d
                };

                // AspectFill scales the picture to cover the full 110-unit width and the row
                // height, cropping whatever overflows.
                Image photo = new Image
                {
                    Source = ImageSource.FromFile("photosurface.jpg"),
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 110d
                };
                pile.Children.Add(photo);

                Label nom = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // nameof only yields the path string "Nom", and the binding resolves it against
                // each row's item at run time. Any item exposing a Nom property displays, whatever
                // its type.
                nom.SetBinding(Label.TextProperty, nameof(SurfaceLite.Nom));
                pile.Children.Add(nom);

                bordure.Content = pile;
                grille.Children.Add(bordure);
                return grille;
            }
        }

        private static DataTemplate CreateInfrastructureTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid { HeightRequest = 100 };

                var border = new Border
                {
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 0, 0, 30) },
                    Margin = new Thickness(10),
                    StrokeThickness = 2
                };
                border.SetDynamicResource(Border.StrokeProperty, "BgColor3");
                border.SetDynamicResource(VisualElement.BackgroundColorProperty, "BgColor2");
                Grid.SetColumn(border, 0);

                var layout = new HorizontalStackLayout { Spacing = 20 };

                var image = new Image
                {
                    Source = ImageSource.FromFile("photoinfralist.jpg"),
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 110
                };
                layout.Children.Add(image);

                var label = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // Same path string as the other templates; InfrastructureLite only fixes the name
                // checked at compile time.
                label.SetBinding(Label.TextProperty, nameof(InfrastructureLite.Nom));
                layout.Children.Add(label);

                border.Content = layout;
                grid.Children.Add(border);
                return grid;
            });
        }

        // Modèle d'affichage d'une salle dans la liste des résultats de recherche
        private static DataTemplate CreerTemplateSalle()
        {
            // Builds the same tree as the other two templates, but from the inside out, with the
            // stack's children set in its initializer; the order of construction does not change
            // the resulting layout.
            return new DataTemplate(() =>
            {
                var image = new Microsoft.Maui.Controls.Image
                {
                    Source = ImageSource.FromFile("photosallelist.jpg"),
                    Aspect = Microsoft.Maui.Aspect.AspectFill,
                    WidthRequest = 110
                };

                var nom = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                nom.SetBinding(Label.TextProperty, nameof(SalleLite.Nom));

                var cadre = new Border
                {
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 0, 30) },
                    Margin = new Thickness(10),
                    StrokeThickness = 2,
                    Content = new HorizontalStackLayout
                    {
                        Spacing = 20,
                        Children = { image, nom }
                    }
                };
                cadre.SetDynamicResource(Border.StrokeProperty, "BgColor3");
                cadre.SetDynamicResource(VisualElement.BackgroundColorProperty, "BgColor2");
                Grid.SetColumn(cadre, 0);

                // Created last, yet it still becomes the root returned for each row, holding the
                // card as its only child.
                var grille = new Grid { HeightRequest = 100 };
                grille.Children.Add(cadre);
                return grille;
            });
        }
    }
}
