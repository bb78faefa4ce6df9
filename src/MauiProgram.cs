using GeoCampus.DBs;
using GeoCampus.ViewModels;
using GeoCampus.Views;
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using SkiaSharp.Views.Maui.Controls.Hosting;
using Supabase;

#if ANDROID
using Microsoft.Maui.Handlers;
using Android.Widget;
using Android.Graphics;
using Android.Content.Res;
#endif

namespace GeoCampus
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseSkiaSharp(true, false)
                    .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("Ubuntu-Bold.ttf", "Ubuntu");
                    fonts.AddFont("Ubuntu-Light.ttf", "UbuntuLight");
                });

#if ANDROID
            EntryHandler.Mapper.AppendToMapping("Entry", (handler, view) =>
            {
                handler.PlatformView.BackgroundTintList = ColorStateList.ValueOf(Android.Graphics.Color.Transparent);
            });
#endif

            //supabase
            string url = "https://project.supabase.example";
            string key = "YOUR_SUPABASE_ANON_KEY";

            var options = new SupabaseOptions
            {
                AutoConnectRealtime = true
            };

            builder.Services.AddSingleton(provide => new Client(url, key, options));

            //INTERFACE MODIF, CREER ET LISTE INFRA
            builder.Services.AddTransient<ListeInfraViewModel>();
            builder.Services.AddTransient<ListeInfra>();

            //CRÉER, MODIF ET SUPADMIN
            builder.Services.AddTransient<CreerCompteModifCompteViewModel>();
            builder.Services.AddTransient<CreerCompte>();
            builder.Services.AddTransient<ModifierCompte>();
            builder.Services.AddTransient<SupAdminPage>();
            builder.Services.AddTransient<ResetSupAdminPage>();

            //INTERFACES ENREGISTRER ET MODIF INFRA
            builder.Services.AddTransient<EnregistrerInfraViewModel>();
            builder.Services.AddTransient<ModifierInfraViewModel>();
            //J'AI INITIALISE EN SINGLETON POUR QUE L'INSTANCE SOIT UNIQUE
            builder.Services.AddSingleton<EnregistrerInfra>();
            builder.Services.AddSingleton<ModifierInfra>();
            builder.Services.AddTransient<DetailStructureInList>();


            builder.Services.AddSingleton<SolliciterInfraViewModel>();
            builder.Services.AddSingleton<SolliciterInfra>();
            builder.Services.AddTransient<APropos>();

            builder.Services.AddSingleton<SeConnecter>();
            builder.Services.AddTransient<SeConnecterViewModel>();
            builder.Services.AddTransient<MenuEnvoieDemande>();
            builder.Services.AddSingleton<ListeDemandeViewModel>();
            builder.Services.AddSingleton<ListeDemande>();

            builder.Services.AddSingleton<ListeDemanReViewModel>();
            builder.Services.AddSingleton<ListeDemanRecu>();

            builder.Services.AddSingleton<GestDemanViewModel>();
            builder.Services.AddSingleton<GestDeman>();
            builder.Services.AddSingleton<ListeTraitementsViewModel>();
            builder.Services.AddSingleton<ListeTraitements>();

            builder.Services.AddSingleton<ListeTraitementsAdminEViewModel>();
            builder.Services.AddSingleton<ListeTraitementsAdminE>();

            builder.Services.AddSingleton<PagePrincipalViewModel>();
            builder.Services.AddSingleton<GeoCampusLocalDB>();

            return builder.Build();
        }
    }
}
