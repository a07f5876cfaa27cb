/*
 * Scheduled task that runs MetierGrandTotalPeriode.ArchivageAuto, then builds an HTML message body
 * from translated text and an optional link taken from the context's log info. The body is stored
 * in OutArgs.Message.
 */
using System.Text;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using LoadResources;
using TemplateObjet.API;

namespace evroBex
{
    public class TacheCronArgsGrandTotalPeriode : CronTacheWithArgs<CronArgsGrandTotalPeriode>
    {
        public TacheCronArgsGrandTotalPeriode()
        {
        }

        override protected void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            // Archiving runs before any message text is built.
            MetierGrandTotalPeriode.ArchivageAuto(ctx, OutArgs);

            StringBuilder Message = new StringBuilder();
            Message.AppendLine("<p class=\"hello\">");
            Message.AppendLine(LoadPack.Translate("Bonjour,"));
            Message.AppendLine("</p>");
            Message.AppendLine("<p>");
            Message.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
            
            Message.AppendLine("</p>");
            Message.AppendLine(LoadPack.Translate("Voici la liste des mois clôturés :"));
            // When no log info exists, the link line is skipped and the heading stays with no list
            // under it.
            if (SUlogInfo.GetUlogInfo(ctx.Logs) != null)
                Message.AppendLine(SUlogInfo.GetUlogInfo(ctx.Logs).GetLien());
            Message.AppendLine("<p>");
            Message.AppendLine("</p>");
            Message.AppendLine("<p class=\"sign\">");
            Message.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
            Message.AppendLine("</p>");
            // The HTML fragment is returned only through OutArgs; nothing here sends it.
            OutArgs.Message = Message.ToString();
        }
    }
}
