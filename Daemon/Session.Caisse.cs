/*
 * Keeps the till's open sales day and current ticket in two properties, and drives the sales
 * engine through commands: open a day, add lines and payments, show and validate a ticket, close
 * the day. Ticket commands need an open day through JourneeOuverte, and line or payment commands
 * need a current ticket through TicketEnCours; both throw InvalidOperationException otherwise. A
 * refused check returns its codes with texts from Refus and leaves the state unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using evroBex;
using RepCommon;
using RepMetier;

namespace Daemon
{
    /// <summary>
    /// Ce que la caisse garde en mémoire : la journée de vente ouverte et le ticket en cours.
    /// Les commandes de la caisse (J10, J12, J14, J24) appellent le moteur de vente comme la caisse le fait.
    /// </summary>
    public partial class Session
    {
        /// <summary>
        /// Set by journee ouvrir and cleared by a successful journee cloturer; null means no day is
        /// open.
        /// </summary>
        public MetierJourneeVente Journee { get; private set; }
        /// <summary>
        /// The ticket being built; null after validation, after putting it on hold, and after
        /// opening or closing a day.
        /// </summary>
        public MetierDebit Ticket { get; private set; }

        #region Journée
        [Commande("journee ouvrir", "journee ouvrir [aaaa-mm-jj] : ouvre (ou reprend) la journée de vente du poste, aujourd'hui sans date")]
        private string JourneeOuvrir(string[] Arguments)
        {
            // The optional date must be exactly yyyy-MM-dd, otherwise ParseExact throws
            // FormatException.
            DateTime date = Arguments.Length > 0 ? DateTime.ParseExact(Arguments[0], "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.Today;
            // La caisse vend au magasin (pas une vente extérieure, pas une importation).
            MetierJourneeVente journee = MetierJourneeVente.AutoCreateVente(Contexte, date, Convert.ToInt64(Contexte.RepNoMagasin), (short)Contexte.RepCaisse, false, false);
            // Any error code stops here: nothing is saved, and the current day and ticket stay as
            // they were.
            List<int> erreurs = journee.ListCheckData(Contexte);
            if (erreurs.Count > 0)
                return Refus("Journée du " + date.ToString("yyyy-MM-dd") + " refusée", journee, erreurs);
            // The day becomes current only after it is saved, and any ticket held in memory is
            // dropped with the switch.
            journee.Sauvegarde(Contexte, true);
            Journee = journee;
            Ticket = null;
            return string.Format("Journée ouverte : entvte {0}, date {1:yyyy-MM-dd}, magasin {2}, caisse {3}, saisie {4}",
                journee.GetEntVteNoEntVte(), journee.GetEntVteDateVte(), journee.GetEntVteNoMagasin(), journee.GetEntVteCaisse(),
                journee.IsAutoriseSaisie(Contexte));
        }

        [Commande("journee cloturer", "journee cloturer : clôture la journée ouverte (grand total signé, archive du jour)")]
        private string JourneeCloturer(string[] Arguments)
        {
            MetierJourneeVente journee = JourneeOuverte();
            // A non-zero code is a refusal: the day and ticket stay current, so the close can be
            // retried.
            int code = journee.Cloture(Contexte);
            if (code != 0)
                return string.Format("Clôture refusée ({0}) : {1}", code, MetierJourneeVente.DescriptionErreurCloture(code));
            Journee = null;
            Ticket = null;
            StringBuilder s = new StringBuilder();
            long noEntVte = journee.GetEntVteNoEntVte().Value;
            s.AppendFormat("Journée {0:yyyy-MM-dd} clôturée : entvte {1}, findejournee {2}, cloture {3}", journee.GetEntVteDateVte(), noEntVte,
                Contexte.SQLReader("SELECT findejournee FROM entvte WHERE no_entvte = " + noEntVte),
                Contexte.SQLReader("SELECT cloture FROM entvte WHERE no_entvte = " + noEntVte)).AppendLine();
            // The grand total code is the sale date as yyyyMMdd followed by the NUR digits, so NUR
            // 1 appends a single 1 and NUR 12 appends 12.
            long codeGT = long.Parse(string.Format("{0:yyyyMMdd}{1}", journee.GetEntVteDateVte(), Contexte.NUR));
            // The callback runs once per matching row; with no grand total row, those two lines
            // are simply absent.
            Contexte.SQLReader("SELECT no_grandtotal, gt, gtp, montantpartaux, terminer, signature FROM grandtotal WHERE code_grandtotal = " + codeGT, data =>
            {
                s.AppendFormat("Grand total {0} (grandtotal {1}) : gt {2}, gtp {3}, taux {4}, terminer {5}", codeGT, data.DataReader.GetInt64(0),
                    data.DataReader.GetValue(1), data.DataReader.GetValue(2), data.DataReader.GetValue(3), data.DataReader.GetValue(4)).AppendLine();
                s.AppendFormat("Signature : {0}", data.DataReader.GetValue(5)).AppendLine();
            });
            // The day's archive is looked for under ZonePath/Archives/Journee, with the same date
            // and NUR in its name; only its presence is reported.
            string archive = Path.Combine(Contexte.Daemon.Config.ZonePath, "Archives", "Journee",
                string.Format("Archive{0:yyyyMMdd}-NUR{1}.zip", journee.GetEntVteDateVte(), Contexte.NUR));
            s.Append("Archive : " + archive + (File.Exists(archive) ? "" : " (absente)"));
            return s.ToString();
        }

        private MetierJourneeVente JourneeOuverte()
        {
            if (Journee == null)
                throw new InvalidOperationException("aucune journée ouverte (journee ouvrir)");
            return Journee;
        }
        #endregion

        #region Ticket
        [Commande("ticket nouveau", "ticket nouveau <no_vendeur> : commence un ticket pour ce caissier")]
        private string TicketNouveau(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : ticket nouveau <no_vendeur>");
            MetierJourneeVente journee = JourneeOuverte();
            MetierJourneeVente.EtatVente etat = journee.IsAutoriseSaisie(Contexte);
            // The test relies on the order of EtatVente: states below Warning refuse the ticket,
            // and Warning and above let it start.
            if (etat < MetierJourneeVente.EtatVente.Warning)
                return "Saisie refusée sur la journée : " + etat;
            // Any ticket already current is replaced without being saved or put on hold.
            Ticket = journee.CreateDebit(Contexte, long.Parse(Arguments[0]));
            MetierDebit.Vendeur caissier = Ticket.GetCaissier();
            // The provisional number sits above the low 14 bits of GetNumeroTmp, so shifting right
            // by 14 keeps only that number.
            return string.Format("Ticket nouveau (provisoire {0}) : caissier {1} {2} {3}", Ticket.GetNumeroTmp() >> 14, caissier.Code_Vendeur, caissier.Prenom, caissier.Nom);
        }

        [Commande("article", "article <code> [quantité] [prix] : ajoute une ligne au ticket (quantité négative : un retour)")]
        private string Article(string[] Arguments)
        {
            if (Arguments.Length < 1 || Arguments.Length > 3)
                throw new ArgumentException("usage : article <code> [quantité] [prix]");
            MetierDebit ticket = TicketEnCours();
            // Quantity defaults to 1. The price is read with the invariant culture, so 12.50 is
            // written with a dot; no price lets AddDetail choose it.
            int quantite = Arguments.Length > 1 ? int.Parse(Arguments[1]) : 1;
            decimal? prix = Arguments.Length > 2 ? decimal.Parse(Arguments[2], CultureInfo.InvariantCulture) : (decimal?)null;
            // Lines past this count are the ones the catch removes if AddDetail fails.
            int avant = ticket.GetDetVtes().Count;
            MetierDebit.DetVte ligne;
            try
            {
                ligne = ticket.AddDetail(Contexte, Arguments[0], ralrifen_GestionStock.QueVeuxTu.TAction.None, quantite, prix);
            }
            catch
            {
                // Un code refusé (groupe de taxe inconnu, ...) ne laisse pas sur le ticket la ligne commencée.
                foreach (MetierDebit.DetVte commencee in ticket.GetDetVtes().Skip(avant))
                    commencee.Remove();
                // throw without an operand passes the original exception on, with its stack, once
                // the started lines are gone.
                throw;
            }
            return Ligne(ligne) + Environment.NewLine + string.Format("Total {0:0.00}", ticket.GetTotalDetail());
        }

        [Commande("reglement", "reglement <type_reg> [montant] : ajoute un paiement (sans montant : ce qui reste dû) ; le trop-perçu est rendu")]
        private string Reglement(string[] Arguments)
        {
            if (Arguments.Length < 1 || Arguments.Length > 2)
                throw new ArgumentException("usage : reglement <type_reg> [montant]");
            MetierDebit ticket = TicketEnCours();
            decimal? montant = Arguments.Length > 1 ? decimal.Parse(Arguments[1], CultureInfo.InvariantCulture) : (decimal?)null;
            // AddModReg returns null for an unknown type; a null amount asks for what is still
            // due.
            MetierDebit.ModReg reglement = ticket.AddModReg(Arguments[0], montant);
            if (reglement == null)
                return "Type de règlement inconnu : " + Arguments[0];
            // Le trop-perçu est rendu : le règlement ne garde que ce qui restait dû (ce que comptent les espèces de la journée,
            // le fond de caisse et les remises en banque) ; l'excédent remis va sur la ligne de rendu « + » et la monnaie
            // rendue sur la ligne « - ».
            decimal restant = ticket.GetTotalDetail() - ticket.GetTotalReg();
            // Only an overpaid ticket with a positive payment is adjusted, and Math.Min never
            // takes more than this payment's own amount, so earlier payments keep theirs.
            if (restant < 0 && reglement.Rg > 0)
            {
                decimal rendu = Math.Min(-restant, reglement.Rg);
                reglement.Rg -= rendu;
                ticket.AddModReg(ComportementReglement.TypeRendu, (ticket.RechercherReg(ComportementReglement.TypeRendu, "+")?.Rg ?? 0) + rendu);
                ticket.AddModReg(ComportementReglement.TypeRendu, ticket.GetRenduMonnaies() - rendu);
            }
            return string.Format("Règlement {0} {1:0.00} ; reste {2:0.00} ; rendu {3:0.00}", reglement.Type_Reg, reglement.Rg,
                ticket.GetTotalDetail() - ticket.GetTotalReg(), -ticket.GetRenduMonnaies());
        }

        [Commande("ticket total", "ticket total : lignes, totaux, paiements, rendu et équilibre du ticket")]
        private string TicketTotal(string[] Arguments)
        {
            MetierDebit ticket = TicketEnCours();
            StringBuilder s = new StringBuilder();
            foreach (MetierDebit.DetVte ligne in ticket.GetDetVtes())
                s.AppendLine(Ligne(ligne));
            s.AppendFormat("Total lignes {0:0.00}", ticket.GetTotalDetail()).AppendLine();
            foreach (MetierDebit.ModReg reglement in ticket.GetModRegs(true))
                s.AppendFormat("  {0,-6} {1,10:0.00}", reglement.Type_Reg, reglement.Rg).AppendLine();
            s.AppendFormat("Total règlements {0:0.00} ; reste {1:0.00} ; rendu {2:0.00} ; équilibré {3}",
                ticket.GetTotalReg(), ticket.GetTotalDetail() - ticket.GetTotalReg(), -ticket.GetRenduMonnaies(), ticket.IsEquilibrer());
            return s.ToString();
        }

        [Commande("ticket valider", "ticket valider : enregistre le ticket (numéro, signature, stock) ou affiche les codes du refus")]
        private string TicketValider(string[] Arguments)
        {
            MetierDebit ticket = TicketEnCours();
            List<int> erreurs = ticket.ListCheckData(Contexte);
            // A refused ticket stays current so it can be changed and validated again.
            if (erreurs.Count > 0)
                return Refus("Ticket refusé", ticket, erreurs);
            ticket.Sauvegarde(Contexte);
            // Cleared only after Sauvegarde returns; if the save throws, the ticket is still
            // current.
            Ticket = null;
            // n_debit packs two numbers: for 81921, 81921 >> 14 gives ticket 5 and 81921 & 16383
            // gives NUR 1.
            long nDebit = ticket.GetLigVteNDebit().Value;
            return string.Format("Ticket validé : n_debit {0} (n° {1}, NUR {2}), ligvte {3}, total {4:0.00}",
                nDebit, nDebit >> 14, nDebit & 16383, ticket.GetLigVteNoLigVte(), ticket.GetLigVtePVTTTC());
        }

        private MetierDebit TicketEnCours()
        {
            if (Ticket == null)
                throw new InvalidOperationException("aucun ticket en cours (ticket nouveau)");
            return Ticket;
        }

        private static string Ligne(MetierDebit.DetVte Ligne)
        {
            // One display line: code, quantity, unit price, line total and first tax rate.
            // Trailing zeros of the rate are dropped, so 20.00 shows as 20.
            return string.Format("  {0,-14} {1,4} x {2,8:0.00} = {3,9:0.00}  TVA {4:0.####}", Ligne.Code, Ligne.QT_Vte, Ligne.PV, Ligne.PVT, Ligne.Taxe1);
        }
        #endregion

        /// <summary>Codes de ListCheckData et leurs textes, lus dans l'[ErreurAttribut] de la méthode.</summary>
        private static string Refus(string Titre, CMetier Metier, List<int> Codes)
        {
            // The attribute is read from the ListCheckData(ContexteMetier) method of the object's
            // runtime type; when it is missing, each code is listed with an empty text.
            ErreurAttribut attribut = Metier.GetType().GetMethod("ListCheckData", new Type[] { typeof(RepGestionBase.ContexteMetier) })
                .GetCustomAttribute<ErreurAttribut>();
            // Codes are joined on new lines indented by two spaces: codes 3 and 7 give "Ticket
            // refusé : 3 : …" then "  7 : …".
            return Titre + " : " + string.Join(Environment.NewLine + "  ", Codes.Select(c => c + " : " + (attribut?.Texte(c) ?? "")));
        }
    }
}
