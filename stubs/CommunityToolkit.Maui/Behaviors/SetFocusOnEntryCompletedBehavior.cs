// Stand-in for CommunityToolkit.Maui.Behaviors.SetFocusOnEntryCompletedBehavior: NextElement attached property.
namespace CommunityToolkit.Maui.Behaviors;

/// <summary>
/// Propriété attachée NextElement : quand l'Entry qui la porte déclenche Completed (touche
/// Entrée), l'élément désigné reçoit le focus.
/// </summary>
public class SetFocusOnEntryCompletedBehavior : BaseBehavior<VisualElement>
{
    public static readonly BindableProperty NextElementProperty =
        BindableProperty.CreateAttached("NextElement", typeof(VisualElement), typeof(SetFocusOnEntryCompletedBehavior), null,
            propertyChanged: OnNextElementChanged);

    public static VisualElement GetNextElement(BindableObject view) => (VisualElement)view.GetValue(NextElementProperty);

    public static void SetNextElement(BindableObject view, VisualElement value) => view.SetValue(NextElementProperty, value);

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        if (bindable is Entry entry)
        {
            entry.Completed -= OnCompleted;
            entry.Completed += OnCompleted;
        }
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        if (bindable is Entry entry)
        {
            entry.Completed -= OnCompleted;
        }

        base.OnDetachingFrom(bindable);
    }

    static void OnNextElementChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not Entry entry)
        {
            return;
        }

        entry.Completed -= OnCompleted;
        if (newValue is not null)
        {
            entry.Completed += OnCompleted;
        }
    }

    static void OnCompleted(object sender, EventArgs e)
    {
        if (sender is BindableObject view)
        {
            GetNextElement(view)?.Focus();
        }
    }
}
