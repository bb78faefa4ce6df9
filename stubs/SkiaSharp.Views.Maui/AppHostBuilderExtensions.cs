// Stand-in for SkiaSharp.Views.Maui.Controls.Hosting.AppHostBuilderExtensions: UseSkiaSharp on the app builder.
namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    /// <summary>
    /// Enregistre les vues SkiaSharp. Aucune vue Skia n'est dessinée ici (la carte n'a pas de
    /// moteur de rendu) : il n'y a donc rien à enregistrer, le builder est rendu tel quel.
    /// </summary>
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder, bool registerRenderers = true, bool replaceHandlers = true)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder;
    }
}
