// Stand-in for CommunityToolkit.Maui: UseMauiCommunityToolkit() on the app builder.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>
    /// Initialise le toolkit. Ici les popups sont des pages modales ordinaires et les behaviors
    /// n'ont besoin d'aucun handler : rien d'autre à enregistrer.
    /// </summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder;
    }
}
