using GeoCampus.ViewModels;
using GeoCampus.Services;
using GeoCampus.Models;
using Microsoft.Maui.Controls.Shapes;

namespace GeoCampus.Views;

public partial class PagePrincipale : ContentPage
{
    public PagePrincipale(PrincipaleViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private static DataTemplate CreateInfrastructureTemplate()
    {
        // The factory runs once per card, so no two items share a view.
        return new DataTemplate(() =>
        {
            var grid = new Grid { HeightRequest = 100 };

            // CornerRadius takes top-left, top-right, bottom-left, bottom-right, so only the
            // bottom-left corner is rounded, at 30.
            var border = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 0, 0, 30) },
                Margin = new Thickness(10),
                StrokeThickness = 2
            };
            // Dynamic resources are looked up again when the theme dictionary changes, so the
            // card's stroke and background follow a theme switch without rebuilding the list.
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
            // Resolves against each item's binding context, expected to be an InfrastructureLite.
            label.SetBinding(Label.TextProperty, nameof(InfrastructureLite.Nom));
            layout.Children.Add(label);

            border.Content = layout;
            grid.Children.Add(border);
            return grid;
        });
    }
}
