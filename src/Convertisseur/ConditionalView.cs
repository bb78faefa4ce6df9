/*
 * Shows one of four child views picked by an integer Condition. All five bindable properties share
 * one change callback that recomputes Content, so the condition and the candidate views can be set
 * in any order and the displayed child still ends up matching. Values 0 to 3 select Ecole, Salle,
 * SalleParti and Surface in turn, and any other value clears Content.
 */
using GeoCampus.Convertisseur;
using Microsoft.Maui.Controls;

namespace GeoCampus.Convertisseur;

public class ConditionalView : ContentView
{
    // Proprietes pour binder les vues
    public static readonly BindableProperty ConditionProperty = BindableProperty.Create(nameof(Condition), typeof(int), typeof(ConditionalView), -1, propertyChanged: OnContentDependentChanged);

    /// <summary>
    /// Changing any candidate view reruns the selection, so replacing the view that is currently
    /// chosen updates what is displayed at once.
    /// </summary>
    public static readonly BindableProperty EcoleProperty = BindableProperty.Create(
     nameof(Ecole),
     typeof(View),
     typeof(ConditionalView),
     default(View), propertyChanged: OnContentDependentChanged);

    public static readonly BindableProperty SalleProperty = BindableProperty.Create(
        nameof(Salle),
        typeof(View),
        typeof(ConditionalView),
        default(View),
        propertyChanged: OnContentDependentChanged);

    public static readonly BindableProperty SallePartiProperty = BindableProperty.Create(
        nameof(SalleParti),
        typeof(View),
        typeof(ConditionalView),
        default(View), propertyChanged: OnContentDependentChanged);    

    public static readonly BindableProperty SurfaceProperty = BindableProperty.Create(
        nameof(Surface),
        typeof(View),
        typeof(ConditionalView),
        default(View), propertyChanged: OnContentDependentChanged);


    public int Condition
    {
        get => (int)GetValue(ConditionProperty);

        set => SetValue(ConditionProperty, value);
    }

    public View Ecole
    {
        get => (View)GetValue(EcoleProperty);

        set => SetValue(EcoleProperty, value);
    }

    public View Salle
    {
        get => (View)GetValue(SalleProperty);

        set => SetValue(SalleProperty, value);
    }

    public View SalleParti
    {
        get => (View)GetValue(SallePartiProperty);

        set => SetValue(SallePartiProperty, value);
    }

    public View Surface
    {
        get => (View)GetValue(SurfaceProperty);

        set => SetValue(SurfaceProperty, value);
    }


    // Méthode appelée quand une propriété change
    private static void OnContentDependentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // The callback is static, so the instance comes from the bindable argument.
        var control = (ConditionalView)bindable;
        control.UpdateContent();
    }

    // Met à jour le contenu en fonction de la condition
    private void UpdateContent()
    {
        // Example: Condition 2 shows SalleParti, while 5 or -1 falls through to the else and
        // clears Content. A selected view that is still null also leaves Content null.
        if (Condition == 0)
        {
            Content = Ecole;
        }
        else if (Condition == 1)
        {
            Content = Salle;
        }
        else if (Condition == 2)
        {
            Content = SalleParti;
        }
        else if (Condition == 3)
        { 
            Content = Surface;
        }
        else
        {
            Content = null;
        }
    }
}
