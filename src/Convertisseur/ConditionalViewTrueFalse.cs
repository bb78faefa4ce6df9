/*
 * Swaps the control's Content between two views according to a bool. All three bindable properties
 * share one change handler, so setting Condition, True or False in any order, including from XAML,
 * re-evaluates which view is shown.
 */
namespace GeoCampus.Convertisseur;

/// <summary>
/// Shows the True view when Condition is true, else the False view, like ConditionalView does
/// with its four views.
/// </summary>
public class ConditionalViewTrueFalse : ContentView
{
    /// <summary>
    /// Defaults to false, so the False view shows until Condition is set.
    /// </summary>
    public static readonly BindableProperty ConditionProperty = BindableProperty.Create(nameof(Condition), typeof(bool), typeof(ConditionalViewTrueFalse), false, propertyChanged: OnContentDependentChanged);

    public static readonly BindableProperty TrueProperty = BindableProperty.Create(nameof(True), typeof(View), typeof(ConditionalViewTrueFalse), default(View), propertyChanged: OnContentDependentChanged);

    public static readonly BindableProperty FalseProperty = BindableProperty.Create(nameof(False), typeof(View), typeof(ConditionalViewTrueFalse), default(View), propertyChanged: OnContentDependentChanged);

    public bool Condition
    {
        get => (bool)GetValue(ConditionProperty);
        set => SetValue(ConditionProperty, value);
    }

    public View True
    {
        get => (View)GetValue(TrueProperty);
        set => SetValue(TrueProperty, value);
    }

    public View False
    {
        get => (View)GetValue(FalseProperty);
        set => SetValue(FalseProperty, value);
    }

    /// <summary>
    /// Reads the current values of all three properties instead of oldValue and newValue. For
    /// example, setting False while Condition is true keeps True as the Content.
    /// </summary>
    private static void OnContentDependentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (ConditionalViewTrueFalse)bindable;
        // A missing view leaves the control empty.
        control.Content = control.Condition ? control.True : control.False;
    }
}
