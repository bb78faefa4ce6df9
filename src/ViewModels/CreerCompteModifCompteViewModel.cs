/*
 * Manages the account screens: it creates, edits and deletes the AdminE account of an owner chosen
 * in a picker, and it replaces the mail and password of the AdminU and SupAdmin accounts. Each
 * command builds a new SupaDataBase over the shared Supabase client, shows an alert and stops when
 * the device looks offline, and otherwise calls the database. EMail and the picker selection are
 * shared by the create and edit screens. On the edit screen, UpdateUIMailAndPass must load
 * CompteSelected before Modif or Sup will act. Creer, Modif, Sup, SupModif and SupSupModif return
 * at once while IsBusy is set, so only one of them runs at a time.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Models;
using GeoCampus.Services;
using Microsoft.Maui.Controls;
using Supabase;

namespace GeoCampus.ViewModels
{
    /// <summary>
    /// Comptes : création et modification des comptes AdminE (CreerCompte, ModifierCompte), identifiants
    /// de l'AdminU (SupAdminPage) et du super administrateur (ResetSupAdminPage). Les mots de passe
    /// ne sont jamais enregistrés en clair : SupaDataBase.HashPassword avant tout envoi.
    /// </summary>
    public partial class CreerCompteModifCompteViewModel : BaseViewModel
    {
        // Codes de TypeCompte
        private const int TypeSupAdmin = 0;
        private const int TypeAdminU = 1;
        /// <summary>
        /// AdminE is the only type Creer creates and the only type UpdateUIMailAndPass accepts, so
        /// ModifierCompte never loads an AdminU or SupAdmin account, even when the owner name
        /// matches.
        /// </summary>
        private const int TypeAdminE = 2;

        #region CreerCompte / ModifierCompte
        /// <summary>
        /// Shared by both screens: on CreerCompte it is the new account's mail; on ModifierCompte
        /// it is filled from the loaded account and then edited. Modif compares it with
        /// CompteSelected.EMail to decide whether the uniqueness check runs.
        /// </summary>
        [ObservableProperty] private string eMail = string.Empty;

        /// <summary>
        /// Plain text, used only by Creer; it is hashed into the new Compte and cleared after a
        /// successful creation.
        /// </summary>
        [ObservableProperty] private string motDePasse = string.Empty;

        /// <summary>
        /// A blank value keeps the stored hash in Modif; any other value is hashed and replaces it.
        /// </summary>
        [ObservableProperty] private string nouveauMotDePasse = string.Empty;

        // true : mot de passe masqué (comme SeConnecter)
        [ObservableProperty] private bool check = true;

        /// <summary>
        /// Null until LoadProprios succeeds. Once it holds at least one owner it is never reloaded,
        /// so the current picker choice survives a second CommandLoadProprios.
        /// </summary>
        [ObservableProperty] private List<string> proprietaires;

        [ObservableProperty] private string selectedProprio;

        /// <summary>
        /// -1 means no owner is chosen. ChosenProprio reads this index before SelectedProprio, and
        /// Creer and Sup set it back to -1 after they succeed.
        /// </summary>
        [ObservableProperty] private int selectedIndex = -1;

        // Compte du propriétaire choisi dans ModifierCompte
        private Compte CompteSelected;
        #endregion

        #region SupAdminPage (compte AdminU)
        [ObservableProperty] private string supEMail = string.Empty;

        /// <summary>
        /// Cleared by SupModif after a successful update, while SupEMail keeps what was typed.
        /// </summary>
        [ObservableProperty] private string supMotDePasse = string.Empty;
        #endregion

        #region ResetSupAdminPage (compte SupAdmin)
        [ObservableProperty] private string supSupEMail = string.Empty;

        [ObservableProperty] private string supSupMotDePasse = string.Empty;
        #endregion

        /// <summary>
        /// Each command wraps an async void handler in a RelayCommand with no CanExecute, so
        /// Execute returns at the handler's first await. Overlapping runs are stopped only by the
        /// IsBusy checks inside the handlers.
        /// </summary>
        public ICommand CommandLoadProprios { get; private set; }
        public ICommand CommandCreer { get; private set; }
        public ICommand CommandUpdateUIMailAndPass { get; private set; }
        public ICommand CommandModif { get; private set; }
        public ICommand CommandSup { get; private set; }
        public ICommand CommandWarnUser { get; private set; }
        public ICommand SupCommandModif { get; private set; }
        public ICommand SupSupCommandModif { get; private set; }
        public ICommand CommandDeconnexion { get; private set; }

        private Client SupaClient { get; set; }

        public CreerCompteModifCompteViewModel(Client client)
        {
            // Every command creates its own SupaDataBase around this client instead of keeping
            // one.
            SupaClient = client;
            CommandLoadProprios = new RelayCommand(LoadProprios);
            CommandCreer = new RelayCommand(Creer);
            CommandUpdateUIMailAndPass = new RelayCommand(UpdateUIMailAndPass);
            CommandModif = new RelayCommand(Modif);
            CommandSup = new RelayCommand(Sup);
            CommandWarnUser = new RelayCommand(WarnUser);
            SupCommandModif = new RelayCommand(SupModif);
            SupSupCommandModif = new RelayCommand(SupSupModif);
            CommandDeconnexion = new RelayCommand(Deco);
        }

        /// <summary>
        /// Le propriétaire choisi dans le Picker, ou null si aucun.
        /// </summary>
        private string ChosenProprio()
        {
            // A negative index gives null even when SelectedProprio holds text. An index inside
            // the list gives the list item. Otherwise it falls back to SelectedProprio: with
            // Proprietaires null, SelectedIndex 0 and SelectedProprio "X", the result is "X".
            if (SelectedIndex < 0)
                return null;
            if (Proprietaires != null && SelectedIndex < Proprietaires.Count)
                return Proprietaires[SelectedIndex];
            return string.IsNullOrWhiteSpace(SelectedProprio) ? null : SelectedProprio;
        }

        private static Task AlertInternet()
        {
            return Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
        }

        private static Task AlertMailInvalide()
        {
            return Shell.Current.DisplayAlert("Erreur", "Veuillez entrer une adresse mail valide.", "OK");
        }

        private static Task AlertMailUtilise()
        {
            return Shell.Current.DisplayAlert("Erreur", "Cette adresse mail est déjà utilisée par un autre compte.", "OK");
        }

        /// <summary>
        /// Has no IsBusy guard. When offline or when GetProprios returns an empty list,
        /// Proprietaires stays unusable, so the next call tries again.
        /// </summary>
        private async void LoadProprios()
        {
            // Liste déjà chargée : on garde le choix en cours
            if (Proprietaires != null && Proprietaires.Count > 0)
                return;

            IsBusy = true;
            SupaDataBase supa = new SupaDataBase(SupaClient);
            if (supa.CheckInternet())
            {
                Proprietaires = await supa.GetProprios();
            }
            else
            {
                await AlertInternet();
            }
            IsBusy = false;
        }

        /// <summary>
        /// Crée le compte AdminE (type 2) du propriétaire choisi.
        /// </summary>
        private async void Creer()
        {
            if (IsBusy)
                return;

            string proprio = ChosenProprio();
            // All local checks (empty fields, then mail format, then connectivity) come before
            // IsBusy is set, so these early returns never leave it set.
            if (string.IsNullOrWhiteSpace(EMail) || string.IsNullOrWhiteSpace(MotDePasse) || proprio == null)
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez renseigner tous les champs (E-Mail, Mot de passe et Propriétaire).", "OK");
                return;
            }
            if (!SeConnecterViewModel.IsValidEmail(EMail))
            {
                await AlertMailInvalide();
                return;
            }

            SupaDataBase supa = new SupaDataBase(SupaClient);
            if (!supa.CheckInternet())
            {
                await AlertInternet();
                return;
            }

            IsBusy = true;
            // The mail must be unused first. Then the owner must have no account of any type,
            // because a non-null GetAccount blocks creation whatever its IdTypeCompte is.
            if (await supa.CheckMailExist(EMail))
            {
                await AlertMailUtilise();
            }
            else if (await supa.GetAccount(proprio) != null)
            {
                await Shell.Current.DisplayAlert("Erreur", "Ce propriétaire possède déjà un compte.", "OK");
            }
            else
            {
                // No IdCompte is set here; only the owner, the hashed password and the AdminE type
                // go with the mail.
                Compte compte = new Compte
                {
                    EMail = EMail,
                    MotDePasse = SupaDataBase.HashPassword(MotDePasse),
                    Proprietaire = proprio,
                    IdTypeCompte = TypeAdminE
                };
                if (await supa.CreateAccount(compte))
                {
                    await Shell.Current.DisplayAlert("Succès", "Le compte de " + proprio + " a bien été créé.", "OK");
                    // Fields are cleared only on success, so after a failure the user can retry
                    // without retyping.
                    EMail = string.Empty;
                    MotDePasse = string.Empty;
                    // Clears the picker choice but keeps Proprietaires loaded.
                    SelectedIndex = -1;
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de la création de ce compte.", "OK");
                }
            }
            IsBusy = false;
        }

        /// <summary>
        /// ModifierCompte : affiche l'adresse mail du compte du propriétaire choisi.
        /// </summary>
        private async void UpdateUIMailAndPass()
        {
            // Reset before the lookup, so a deselected owner, an offline device or a missing
            // account leaves nothing stale for Modif and Sup to act on.
            CompteSelected = null;
            EMail = string.Empty;
            NouveauMotDePasse = string.Empty;

            string proprio = ChosenProprio();
            if (proprio == null)
                return;

            SupaDataBase supa = new SupaDataBase(SupaClient);
            if (!supa.CheckInternet())
            {
                await AlertInternet();
                return;
            }

            IsBusy = true;
            Compte compte = await supa.GetAccount(proprio);
            // An account of another type is reported like a missing one, and CompteSelected stays
            // null.
            if (compte != null && compte.IdTypeCompte == TypeAdminE)
            {
                CompteSelected = compte;
                EMail = compte.EMail;
            }
            else
            {
                await Shell.Current.DisplayAlert("Aucun compte", "Ce propriétaire ne possède aucun compte.", "OK");
            }
            IsBusy = false;
        }

        /// <summary>
        /// ModifierCompte : nouvelle adresse mail et/ou nouveau mot de passe du compte affiché.
        /// </summary>
        private async void Modif()
        {
            if (IsBusy)
                return;

            if (ChosenProprio() == null || CompteSelected == null)
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez choisir le propriétaire d'un compte.", "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(EMail))
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez renseigner l'adresse mail du compte.", "OK");
                return;
            }
            if (!SeConnecterViewModel.IsValidEmail(EMail))
            {
                await AlertMailInvalide();
                return;
            }

            SupaDataBase supa = new SupaDataBase(SupaClient);
            if (!supa.CheckInternet())
            {
                await AlertInternet();
                return;
            }

            IsBusy = true;
            if (!string.Equals(EMail, CompteSelected.EMail, StringComparison.OrdinalIgnoreCase) && await supa.CheckMailExist(EMail))
            {
                await AlertMailUtilise();
            }
            else
            {
                // A new Compte copies the id, owner and type from CompteSelected, so only the mail
                // and possibly the password change.
                Compte compte = new Compte
                {
                    IdCompte = CompteSelected.IdCompte,
                    EMail = EMail,
                    // Nouveau mot de passe laissé vide : l'ancien est gardé
                    MotDePasse = string.IsNullOrWhiteSpace(NouveauMotDePasse) ? CompteSelected.MotDePasse : SupaDataBase.HashPassword(NouveauMotDePasse),
                    Proprietaire = CompteSelected.Proprietaire,
                    IdTypeCompte = CompteSelected.IdTypeCompte
                };
                if (await supa.UpdateAccount(compte))
                {
                    // Keeping the object that was sent makes the next Modif compare against the
                    // new mail and keep the new hash when the password field is blank.
                    CompteSelected = compte;
                    NouveauMotDePasse = string.Empty;
                    await Shell.Current.DisplayAlert("Succès", "Le compte de " + compte.Proprietaire + " a bien été modifié.", "OK");
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de la modification de ce compte.", "OK");
                }
            }
            IsBusy = false;
        }

        /// <summary>
        /// ModifierCompte : supprime le compte affiché après confirmation.
        /// </summary>
        private async void Sup()
        {
            if (IsBusy)
                return;

            if (ChosenProprio() == null || CompteSelected == null)
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez choisir le propriétaire d'un compte.", "OK");
                return;
            }

            SupaDataBase supa = new SupaDataBase(SupaClient);
            if (!supa.CheckInternet())
            {
                await AlertInternet();
                return;
            }

            // Asked after the connectivity check and before IsBusy is set, so answering "Non"
            // returns with nothing changed.
            if (!await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir supprimer le compte de " + CompteSelected.Proprietaire + " ? Votre choix sera irréversible une fois fait.", "Oui", "Non"))
                return;

            IsBusy = true;
            if (await supa.DeleteAccount(CompteSelected))
            {
                // The message reads CompteSelected.Proprietaire before the lines below clear
                // CompteSelected.
                await Shell.Current.DisplayAlert("Succès", "Le compte de " + CompteSelected.Proprietaire + " a bien été supprimé.", "OK");
                // Clearing the account and the picker means the next Modif or Sup first asks for
                // an owner.
                CompteSelected = null;
                EMail = string.Empty;
                NouveauMotDePasse = string.Empty;
                SelectedIndex = -1;
            }
            else
            {
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de la suppression de ce compte.", "OK");
            }
            IsBusy = false;
        }

        /// <summary>
        /// SupAdminPage, à l'ouverture : rappel de remplacer les identifiants initiaux.
        /// </summary>
        private async void WarnUser()
        {
            await Shell.Current.DisplayAlert("Attention", "Pensez à remplacer les identifiants initiaux (adresse mail et mot de passe) du super administrateur et de l'administrateur de l'université par les vôtres.", "OK");
        }

        /// <summary>
        /// Remplace l'adresse mail et le mot de passe du premier compte du type donné.
        /// </summary>
        private async Task<bool> ModifCompteParType(int idTypeCompte, string email, string motDePasse, string nomCompte)
        {
            // Shared by SupModif and SupSupModif, which check IsBusy before calling it. It returns
            // true only when UpdateAccount succeeds; every alert path returns false, so callers
            // clear the password field only on success.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(motDePasse))
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez renseigner tous les champs (E-Mail et Mot de passe).", "OK");
                return false;
            }
            if (!SeConnecterViewModel.IsValidEmail(email))
            {
                await AlertMailInvalide();
                return false;
            }

            SupaDataBase supa = new SupaDataBase(SupaClient);
            if (!supa.CheckInternet())
            {
                await AlertInternet();
                return false;
            }

            bool done = false;
            IsBusy = true;
            Compte compte = await supa.GetAccountByType(idTypeCompte);
            if (compte == null)
            {
                await Shell.Current.DisplayAlert("Erreur", "Le compte " + nomCompte + " est introuvable.", "OK");
            }
            else if (!string.Equals(email, compte.EMail, StringComparison.OrdinalIgnoreCase) && await supa.CheckMailExist(email))
            {
                await AlertMailUtilise();
            }
            else
            {
                // The fetched Compte is changed in place, so its id, owner and type go back
                // unchanged with the new mail and hash.
                compte.EMail = email;
                compte.MotDePasse = SupaDataBase.HashPassword(motDePasse);
                if (await supa.UpdateAccount(compte))
                {
                    done = true;
                    await Shell.Current.DisplayAlert("Succès", "Les identifiants du compte " + nomCompte + " ont bien été modifiés.", "OK");
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de la modification de ce compte.", "OK");
                }
            }
            IsBusy = false;
            return done;
        }

        /// <summary>
        /// SupAdminPage : identifiants de l'administrateur de l'université (type 1).
        /// </summary>
        private async void SupModif()
        {
            if (IsBusy)
                return;
            // The label is inserted into the alert texts, for example "Le compte de
            // l'administrateur de l'université est introuvable."
            if (await ModifCompteParType(TypeAdminU, SupEMail, SupMotDePasse, "de l'administrateur de l'université"))
            {
                SupMotDePasse = string.Empty;
            }
        }

        /// <summary>
        /// ResetSupAdminPage : identifiants du super administrateur (type 0).
        /// </summary>
        private async void SupSupModif()
        {
            if (IsBusy)
                return;
            // Same flow as SupModif, but on the type-0 account and the ResetSupAdminPage fields.
            if (await ModifCompteParType(TypeSupAdmin, SupSupEMail, SupSupMotDePasse, "du super administrateur"))
            {
                SupSupMotDePasse = string.Empty;
            }
        }

        private async void Deco()
        {
            IsBusy = true;
            bool retoure = await Shell.Current.DisplayAlert("Deconnexion ?", "Voulez-vous vraiment vous déconnectez ?", "OUI", "NON");
            if (retoure)
            {
                // ".." navigates one level back in the Shell route. With "NON" the page stays.
                await Shell.Current.GoToAsync("..", true);
            }
            await Pause();
        }
    }
}
