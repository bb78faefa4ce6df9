using System.Globalization;
using System.Net.Mail;
using System.Text;
using GeoCampus.Handlers;
using GeoCampus.Models;

namespace GeoCampus.Services
{
    /// <summary>
    /// E-mails of the request workflow. Server and sender are settings: GEOCAMPUS_SMTP_HOST,
    /// GEOCAMPUS_SMTP_PORT (SSL on port 587) and GEOCAMPUS_SMTP_SENDER.
    /// </summary>
    public static class GestMail
    {
        //prévient le propriétaire d'une salle d'une nouvelle demande
        public static Task<bool> SendMail(Demande demande, string toEmail)
        {
            string body =
                $"{demande.MessageDemande}\n\n" +
                $"Période demandée : du {demande.DateDebut} au {demande.DateFin}\n" +
                $"Envoyée le {demande.DateEnvoie} par : {demande.NomEcole}\n\n" +
                "GeoCampus";
            return Send(toEmail, demande.Objet, body);
        }

        //prévient le demandeur du verdict donné à sa demande
        public static Task<bool> SendMailToAdminE(Demande demande, string toEmail, Traitement traitement)
        {
            string verdict = traitement.Verdict ? "ACCEPTÉE" : "REFUSÉE";
            string body =
                $"Votre demande « {demande.Objet} » pour la période du {demande.DateDebut} au {demande.DateFin} a été {verdict}.\n\n" +
                $"{traitement.MessageDeReponse}\n\n" +
                $"Traitée le {traitement.DateDuTraitement} par : {demande.NomCompteReceveur}\n\n" +
                "GeoCampus";
            return Send(toEmail, traitement.Objet, body);
        }

        private static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        // True once the SMTP server has accepted the message.
        private static async Task<bool> Send(string toEmail, string subject, string body)
        {
            try
            {
                string host = Setting("GEOCAMPUS_SMTP_HOST", "smtp.gmail.com");
                int port = int.Parse(Setting("GEOCAMPUS_SMTP_PORT", "587"), CultureInfo.InvariantCulture);
                string sender = Setting("GEOCAMPUS_SMTP_SENDER", "no-reply@geocampus.example");

                using var message = new MailMessage(new MailAddress(sender, "GeoCampus"), new MailAddress(toEmail))
                {
                    // Un objet ne tient que sur une ligne.
                    Subject = (subject ?? string.Empty).ReplaceLineEndings(" "),
                    SubjectEncoding = Encoding.UTF8,
                    Body = body,
                    BodyEncoding = Encoding.UTF8,
                    IsBodyHtml = false
                };

                using var client = new SmtpClient(host, port)
                {
                    EnableSsl = port == 587,
                    DeliveryMethod = SmtpDeliveryMethod.Network
                };

                // Les appelants relancent l'envoi en boucle : un serveur muet ne doit pas bloquer.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await client.SendMailAsync(message, timeout.Token);
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }
    }
}
