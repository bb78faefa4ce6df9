// Stand-in for CommunityToolkit.Maui.Behaviors.EventToCommandBehavior: runs a command when a named event of the view fires.
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

/// <summary>
/// S'abonne par réflexion à l'événement <see cref="EventName"/> de la vue (quel que soit son type de
/// délégué) et exécute <see cref="Command"/> à chaque déclenchement, avec <see cref="CommandParameter"/>
/// ou, à défaut, l'argument de l'événement.
/// </summary>
public class EventToCommandBehavior : BaseBehavior<VisualElement>
{
    public static readonly BindableProperty EventNameProperty =
        BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null,
            propertyChanged: OnEventNamePropertyChanged);

    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

    static readonly MethodInfo triggerMethod =
        typeof(EventToCommandBehavior).GetMethod(nameof(OnTriggerHandled), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    EventInfo eventInfo;
    Delegate eventHandler;

    public string EventName
    {
        get => (string)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        RegisterEvent();
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        UnregisterEvent();
        base.OnDetachingFrom(bindable);
    }

    static void OnEventNamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var behavior = (EventToCommandBehavior)bindable;
        if (behavior.View is null)
        {
            return;
        }

        behavior.UnregisterEvent();
        behavior.RegisterEvent();
    }

    void RegisterEvent()
    {
        var view = View;
        if (view is null || string.IsNullOrWhiteSpace(EventName))
        {
            return;
        }

        eventInfo = view.GetType().GetRuntimeEvent(EventName)
            ?? throw new ArgumentException($"{nameof(EventToCommandBehavior)}: Couldn't resolve the event.", nameof(EventName));

        eventHandler = CreateHandler(eventInfo.EventHandlerType);
        eventInfo.AddEventHandler(view, eventHandler);
    }

    void UnregisterEvent()
    {
        if (eventInfo is not null && eventHandler is not null && View is not null)
        {
            eventInfo.RemoveEventHandler(View, eventHandler);
        }

        eventInfo = null;
        eventHandler = null;
    }

    // Construit un délégué du type exact de l'événement : (a, b, …) => this.OnTriggerHandled(a, b).
    Delegate CreateHandler(Type delegateType)
    {
        var invoke = delegateType.GetMethod("Invoke")
            ?? throw new ArgumentException($"{nameof(EventToCommandBehavior)}: {delegateType} is not a delegate type.");

        var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression sender = parameters.Length > 0
            ? Expression.Convert(parameters[0], typeof(object))
            : Expression.Constant(null, typeof(object));
        Expression args = parameters.Length > 1
            ? Expression.Convert(parameters[1], typeof(object))
            : Expression.Constant(null, typeof(object));

        Expression body = Expression.Call(Expression.Constant(this), triggerMethod, sender, args);
        if (invoke.ReturnType != typeof(void))
        {
            body = Expression.Block(body, Expression.Default(invoke.ReturnType));
        }

        return Expression.Lambda(delegateType, body, parameters).Compile();
    }

    protected virtual void OnTriggerHandled(object sender = null, object eventArgs = null)
    {
        // This stub has no EventArgsConverter property, so when CommandParameter is null the raw
        // event argument is passed to the command; the toolkit's class also has an
        // EventArgsConverter that can turn the event argument into the command parameter.
        var parameter = CommandParameter ?? eventArgs;
        var command = Command;
        if (command?.CanExecute(parameter) ?? false)
        {
            command.Execute(parameter);
        }
    }
}
