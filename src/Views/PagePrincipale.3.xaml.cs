using GeoCampus.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace GeoCampus.Views
{
    public partial class PagePrincipale : ContentPage
    {
        private sealed class ModeleSurface
        {
            /// <summary>
            /// Builds a fresh view tree on each call, because every list row needs its own
            /// elements.
            /// </summary>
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
                // Dynamic resources follow theme changes at run time; if a key is missing, the
                // colour stays at its default.
                bordure.SetDynamicResource(Border.StrokeProperty, "BgColor3");
                bordure.SetDynamicResource(VisualElement.BackgroundColorProperty, "BgColor2");
                Grid.SetColumn(bordure, 0);

                HorizontalStackLayout pile = new HorizontalStackLayout
                {
                    Spacing = 20d
                };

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
                // Binds to the row's SurfaceLite item.
                nom.SetBinding(Label.TextProperty, nameof(SurfaceLite.Nom));
                pile.Children.Add(nom);

                bordure.Content = pile;
                grille.Children.Add(bordure);
                return grille;
            }
        }
    }
}
