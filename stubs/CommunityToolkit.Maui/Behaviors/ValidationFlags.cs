// Stand-in for CommunityToolkit.Maui.Behaviors.ValidationFlags: when a validation behavior validates.
namespace CommunityToolkit.Maui.Behaviors;

[Flags]
public enum ValidationFlags
{
    None = 0,
    ValidateOnAttaching = 1,
    ValidateOnFocusing = 2,
    ValidateOnUnfocusing = 4,
    ValidateOnValueChanged = 8,
    ForceMakeValidWhenFocused = 16
}
