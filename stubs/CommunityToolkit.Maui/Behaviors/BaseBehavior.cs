// Stand-in for CommunityToolkit.Maui.Behaviors.BaseBehavior<TView>: behavior that knows its view and its binding context.
using System.ComponentModel;

namespace CommunityToolkit.Maui.Behaviors;

/// <summary>
/// Base des behaviors du toolkit : garde la vue attachée et, si le XAML ne fixe pas lui-même le
/// BindingContext du behavior, le lie à celui de la vue.
/// </summary>
public abstract class BaseBehavior<TView> : Behavior<TView> where TView : VisualElement
{
    bool bindingContextFromView;

    protected TView View { get; private set; }

    protected virtual void OnViewPropertyChanged(TView sender, PropertyChangedEventArgs e)
    {
    }

    protected override void OnAttachedTo(TView bindable)
    {
        base.OnAttachedTo(bindable);
        View = bindable;
        bindable.PropertyChanged += OnViewPropertyChanged;

        if (!IsSet(BindingContextProperty))
        {
            SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: bindable));
            bindingContextFromView = true;
        }
    }

    protected override void OnDetachingFrom(TView bindable)
    {
        bindable.PropertyChanged -= OnViewPropertyChanged;
        if (bindingContextFromView)
        {
            RemoveBinding(BindingContextProperty);
            bindingContextFromView = false;
        }

        View = null;
        base.OnDetachingFrom(bindable);
    }

    void OnViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is TView view)
        {
            OnViewPropertyChanged(view, e);
        }
    }
}
