/*
 * Backs a sign-in screen. CommandConnexion checks that both fields are filled and that the e-mail
 * is well formed. It then asks SupaDataBase for a connection state and routes to one of three
 * Shell pages by that state, disabling the flyout menu. CommandUnlockHamburgerMenu undoes this by
 * going back and re-enabling the flyout. Attempts counts refusals across calls, and the third in a
 * row clears the password and runs a 30-second countdown shown through ConnexionCounter.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Services;
using GeoCampus.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Supabase;

namespace GeoCampus.ViewModels
{
    public partial class SeConnecterViewModel : BaseViewModel
    {
        public static Compte ConnectedAccount;

        [ObservableProperty] private string motDePasse;

        [ObservableProperty] private string eMail;

        /// <summary>
        /// Counts consecutive refusals (state -1) only; it is reset to 0 on any successful route
        /// and after the third refusal.
        /// </summary>
        private int Attempts;

        /// <summary>
        /// Button text: "CONNEXION" normally, "N S" while the lockout countdown runs.
        /// </summary>
        [ObservableProperty]
        string connexionCounter = "CONNEXION";

        [ObservableProperty]
        private bool isConnecting;

        public ICommand CommandConnexion { get; private set; }

        public ICommand CommandUnlockHamburgerMenu { get; private set; }

        [ObservableProperty]
        bool check = true;

        [ObservableProperty]
        bool visible = true;

        private Client SupaClient { get; set; }

        public SeConnecterViewModel(Client client)
        {
            SupaClient = client;
            // RelayCommand calls these async void methods without awaiting them, so Execute
            // returns at their first await.
            CommandConnexion = new RelayCommand(Connexion);
            CommandUnlockHamburgerMenu = new RelayCommand(UnlockHamburgerMenu);
        }

        internal static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            // Normalise l’email pour gérer les caractères internationalisés
            try
            {
                email = Regex.Replace(
                    email,
                    @"(@)(.+)$",
                    DomainMapper,
                    RegexOptions.None,
                    TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Expression régulière pour valider un email
            try
            {
                return Regex.IsMatch(
                    email,
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                    RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }

            string DomainMapper(Match match)
            {
                // Utilise IdnMapping pour gérer les noms de domaines internationalisés
                IdnMapping idn = new IdnMapping();
                string domainName = idn.GetAscii(match.Groups[2].Value);
                return match.Groups[1].Value + domainName;
            }
        }

        private async Task Counter(int seconds)
        {
            // Shows "30 S" and then does 31 one-second waits, each followed by the loop value, so
            // "30 S" shows for two seconds and the lockout lasts about 31 s before the text
            // returns to "CONNEXION".
            ConnexionCounter = seconds.ToString() + " S";
            for (int i = seconds; i >= 0; i--)
            {
                await Task.Delay(1000);
                ConnexionCounter = i.ToString() + " S";
            }
            ConnexionCounter = "CONNEXION";
        }

        private async void Connexion()
        {
            if (!string.IsNullOrWhiteSpace(EMail) && !string.IsNullOrWhiteSpace(MotDePasse))
            {
                if (IsValidEmail(EMail))
                {
                    IsBusy = true;
                    IsConnecting = true;
                    await Task.Delay(300);
                    SupaDataBase supaDataBase = new SupaDataBase(SupaClient);

                    // Only 0, 1, 2 and -1 are handled; any other value ends with the busy flags
                    // cleared and no message.
                    int connectionState = await supaDataBase.CheckConnection(EMail, MotDePasse);
                    if (connectionState == 1)
                    {
                        Attempts = 0;
                        await Shell.Current.GoToAsync("AdminU");
                        // The flyout is turned off after navigation and stays off until
                        // UnlockHamburgerMenu restores it.
                        Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
                        await Pause();
                    }
                    else if (connectionState == 2)
                    {
                        Attempts = 0;
                        await Shell.Current.GoToAsync("AdminE");
                        Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
                        await Pause();
                    }
                    else if (connectionState == 0)
                    {
                        Attempts = 0;
                        await Shell.Current.GoToAsync("SupAdmin");
                        Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
                        await Pause();
                    }
                    else if(connectionState == -1)
                    {
                        IsConnecting = false;
                        await Microsoft.Maui.Controls.Shell.Current.DisplayAlert("Erreur de connexion", "Ces identifiants ne correspondent à aucun de ceux enregistrés, la connexion vous est refusée.", "OK");
                        Attempts++;
                        if (Attempts == 3)
                        {
                            Attempts = 0;
                            MotDePasse = string.Empty;
                            // Awaiting the countdown here keeps IsBusy true for its whole length,
                            // because the flags are only cleared after this branch returns.
                            await Counter(30);
                        }
                    }
                    IsConnecting = false;
                    IsBusy = false;
                }
                else
                {
                    await Microsoft.Maui.Controls.Shell.Current.DisplayAlert("Erreur de connexion", "Veuillez entrer une adresse mail valide.", "OK");
                }
            }
            else
            {
                IsBusy = false;
                await Microsoft.Maui.Controls.Shell.Current.DisplayAlert("Oubli ?", "Veuillez renseigner tous les champs (E-Mail et Mot de passe).", "OK");
            }
            // Runs on every path, so the password is cleared after each attempt, whether it
            // succeeded, was refused or was rejected for empty fields.
            MotDePasse = string.Empty;
        }

        private async void UnlockHamburgerMenu()
        {
            // ".." pops one level off the Shell navigation stack before the flyout is re-enabled.
            await Microsoft.Maui.Controls.Shell.Current.GoToAsync("..");
            Microsoft.Maui.Controls.Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
        }
        
    }
}
