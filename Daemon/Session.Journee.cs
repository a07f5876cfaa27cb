/*
 * Till and ticket-history commands on the open day. The float and the bank deposit take either one
 * amount or Name=count pairs parsed by Detail; they save the day, then reread its gestioncaisse
 * rows through LignesCaisse. The blind deposit keeps one MetierRBAveugle in _RemiseAveugle across
 * calls until a save succeeds. Hold and resume move the current ticket in and out of the day's
 * held list. Cancel, correct and reprint act on saved ligvte rows and show them as read back from
 * the database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using evroBex;
using logger;
using Npgsql;
using RepCommon;

namespace Daemon
{
    /// <summary>
    /// Le fond de caisse, la remise en banque (saisie ou en aveugle), le tiroir (J11, J21, J22, J23), et les tickets mis en
    /// attente, annulés, corrigés ou réimprimés (J18, J19, J20).
    /// </summary>
    public partial class Session
    {
        /// <summary>La remise en aveugle en cours de saisie : elle compte les essais faux jusqu'à sa sauvegarde.</summary>
        private MetierRBAveugle _RemiseAveugle;

        #region Fond de caisse et remise en banque
        [Commande("journee fondcaisse", "journee fondcaisse [montant | B050=3 P002=5 PC50=4 ...] : fond de caisse proposé et calculé ; avec un montant ou un détail des pièces et billets, le fond saisi")]
        private string JourneeFondCaisse(string[] Arguments)
        {
            MetierJourneeVente journee = JourneeOuverte();
            StringBuilder s = new StringBuilder();
            // With no argument nothing changes; only the current rows are shown.
            if (Arguments.Length > 0)
            {
                decimal montant;
                // One argument that parses as a number with the invariant culture, such as 150.50,
                // is an amount. Anything else, such as B050=3 P002=5, goes to Detail, which throws
                // on a bad pair before anything is set.
                if (Arguments.Length == 1 && decimal.TryParse(Arguments[0], NumberStyles.Number, CultureInfo.InvariantCulture, out montant))
                    journee.SetEntVteFondCaisse(montant);
                else
                    journee.SetEntVteFondCaisse(Detail(Arguments));
                // The engine's messages for the new float are listed before the save.
                foreach (MetierJourneeVente.UMsgLogFondCaisse message in journee.GetMessageImpression())
                    s.AppendLine("Message :" + message);
                journee.Sauvegarde(Contexte, true);
            }
            // Whether or not a float was given, the rows are reread after any save, so they show
            // what reached the database.
            return s.Append(LignesCaisse(journee)).ToString();
        }

        [Commande("journee remisebanque", "journee remisebanque [montant | B050=3 ...] : espèces attendues par monnaie ; avec un montant ou un détail, la remise en banque saisie")]
        private string JourneeRemiseBanque(string[] Arguments)
        {
            MetierJourneeVente journee = JourneeOuverte();
            StringBuilder s = new StringBuilder();
            MetierJourneeVente.GestionCaisse caisse = journee.GetGestionCaisse();
            // Computed before any new input, so the first line describes the till before this
            // deposit, and GetNewFond below works from these same figures.
            MetierJourneeVente.DonneesRemiseBanque donnees = journee.CalCulRemiseEnBanque(Contexte, caisse, caisse.No_Monnaies);
            s.AppendFormat("Monnaie {0} : fond {1:0.00}, espèces {2:0.00}, frais de caisse {3:0.00}, en caisse {4:0.00}, à remettre (calculé) {5:0.00}",
                caisse.Monnaies, donnees.FondDeCaisse, donnees.TotalEspece, donnees.TotalFraisDeCaisse, donnees.EspeceEnCaisse, caisse.TotalCalCulRemiseBanque).AppendLine();
            if (Arguments.Length > 0)
            {
                // The previous deposit is read before the change, so the log message can carry
                // both the old and the new amounts.
                decimal ancienne = journee.GetEntVteRemiseEspece(caisse.No_Monnaies);
                decimal montant;
                if (Arguments.Length == 1 && decimal.TryParse(Arguments[0], NumberStyles.Number, CultureInfo.InvariantCulture, out montant))
                    journee.SetEntVteRemiseEspece(montant, caisse.No_Monnaies);
                else
                    journee.SetEntVteRemiseEspece(Detail(Arguments), caisse.No_Monnaies);
                // Read back rather than taken from the input, so an amount given as a detail is
                // logged as the day holds it.
                decimal remise = journee.GetEntVteRemiseEspece(caisse.No_Monnaies);
                // Le message de la remise, comme l'écran de fin de journée l'écrit dans le journal des ventes.
                ULog vte = Contexte.Logs.CreateLogOperation("Vte");
                // The message goes to the Vte operation log with Propagate set, and is inserted
                // before the day is saved.
                vte.Propagate = true;
                MetierJourneeVente.UMsgLogRemiseBanque message = new MetierJourneeVente.UMsgLogRemiseBanque(vte, journee.GetEntVteDateVte(),
                    journee.GetCodeMagasin() ?? 0, journee.GetEntVteCaisse(), !journee.IsCreation(), remise, ancienne, journee.GetSymboleMonnaie(caisse.No_Monnaies));
                message.InsertLog();
                journee.Sauvegarde(Contexte, true);
                s.AppendLine("Message :" + message);
                s.AppendFormat("Nouveau fond après la remise : {0:0.00}", donnees.GetNewFond(remise)).AppendLine();
            }
            return s.Append(LignesCaisse(journee)).ToString();
        }

        /// <summary>Détail des pièces et billets : des Nom=nombre (noms des propriétés de DetailMonnaies).</summary>
        private static MetierJourneeVente.DetailMonnaies Detail(string[] Arguments)
        {
            MetierJourneeVente.DetailMonnaies detail = new MetierJourneeVente.DetailMonnaies();
            foreach (string argument in Arguments)
            {
                string[] parties = argument.Split('=');
                // Each argument must be exactly Name=count. The name matches a public int property
                // ignoring case, so b050=3 sets B050 to 3. B050=3=1 or an unknown name throws
                // ArgumentException, and a non-numeric count throws FormatException from
                // int.Parse.
                PropertyInfo propriete = parties.Length == 2
                    ? typeof(MetierJourneeVente.DetailMonnaies).GetProperty(parties[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    : null;
                if (propriete == null || propriete.PropertyType != typeof(int))
                    throw new ArgumentException("montant, ou détail Nom=nombre parmi B500 B200 B100 B050 B020 B010 B005 P025 P010 P005 P002 P001 PC50 PC20 PC10 PC05 PC02 PC01 : " + argument);
                propriete.SetValue(detail, int.Parse(parties[1], CultureInfo.InvariantCulture));
            }
            return detail;
        }

        /// <summary>Les lignes gestioncaisse de la journée, relues en base.</summary>
        private string LignesCaisse(MetierJourneeVente Journee)
        {
            StringBuilder s = new StringBuilder();
            // The LEFT JOIN keeps rows whose currency is missing from monnaies; they show an empty
            // symbol.
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT g.no_gestioncaisse, m.symbole, g.fondcaisse, g.totalculcul, g.detailfc, g.remiseespece, g.remisebanquetotalculcul, g.detailre " +
                "FROM gestioncaisse AS g LEFT JOIN monnaies AS m USING(no_monnaies) WHERE g.no_entvte = @e ORDER BY g.no_gestioncaisse"))
            {
                // The day must already have its number; .Value throws when it is null.
                cmd.Parameters.AddWithValue("e", Journee.GetEntVteNoEntVte().Value);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        s.AppendFormat("gestioncaisse {0} ({1}) : fondcaisse {2} (calculé {3}) {4}; remiseespece {5} (calculé {6}) {7}",
                            r.GetInt64(0), r[1], r[2], r[3], Pieces(r[4]), r[5], r[6], Pieces(r[7])).AppendLine();
            }
            // No row gives a fixed text; otherwise the final newline is trimmed.
            return s.Length == 0 ? "Aucune ligne gestioncaisse" : s.ToString().TrimEnd();
        }

        /// <summary>Les nombres non nuls d'un détail XML, sinon rien.</summary>
        private static string Pieces(object Xml)
        {
            // A NULL column arrives as DBNull, which the as cast turns into null, giving an empty
            // string.
            string xml = Xml as string;
            if (string.IsNullOrEmpty(xml))
                return "";
            MetierJourneeVente.DetailMonnaies detail = MetierJourneeVente.DetailMonnaies.LoadFromXML(xml);
            // Only non-zero int properties are listed, so a detail holding just B050=3 shows as
            // "détail [B050=3] ".
            IEnumerable<string> pieces = typeof(MetierJourneeVente.DetailMonnaies).GetProperties()
                .Where(p => p.PropertyType == typeof(int) && (int)p.GetValue(detail) != 0)
                .Select(p => p.Name + "=" + p.GetValue(detail));
            return "détail [" + string.Join(" ", pieces) + "] ";
        }

        [Commande("journee aveugle", "journee aveugle [montant ...] : remise en banque en aveugle, un montant par règlement dans l'ordre de la liste (sans montant : la liste)")]
        private string JourneeAveugle(string[] Arguments)
        {
            MetierJourneeVente journee = JourneeOuverte();
            // Created once and kept across calls until a save succeeds, so each refused try counts
            // against the same object.
            if (_RemiseAveugle == null)
                _RemiseAveugle = journee.CreateMetierRBAveugle(Contexte);
            List<MetierRBAveugle.RemiseAveugle> lignes = _RemiseAveugle.GetRemiseAveugles();
            StringBuilder s = new StringBuilder();
            if (Arguments.Length == 0)
            {
                // Numbered from 1 in list order; the amounts given later must follow this same
                // order.
                for (int i = 0; i < lignes.Count; i++)
                    s.AppendFormat("{0} : {1} ({2}) saisi {3:0.00}", i + 1, lignes[i].Libelle, lignes[i].SymboleMonnaies, lignes[i].Montant).AppendLine();
                return s.Length == 0 ? "Aucun règlement en remise aveugle" : s.ToString().TrimEnd();
            }
            // Exactly one amount per payment line is required.
            if (Arguments.Length != lignes.Count)
                throw new ArgumentException(string.Format("{0} montant(s) attendu(s), un par règlement (journee aveugle : la liste)", lignes.Count));
            for (int i = 0; i < lignes.Count; i++)
                lignes[i].Montant = decimal.Parse(Arguments[i], CultureInfo.InvariantCulture);
            try
            {
                // Une seule sauvegarde par essai : ListCheckData compte l'essai faux.
                _RemiseAveugle.Sauvegarde(Contexte);
            }
            catch (UEG_Exception e) when (e.Code == (uint)CodeError.CONTROLE_DONNEES)
            {
                // Only the data-check refusal is caught. The object is kept, so the
                // remaining-tries counter goes on falling; any other exception reaches the caller.
                return string.Format("Remise en aveugle refusée : {0} ; essais restants {1}", e.Arguments.FirstOrDefault(), _RemiseAveugle.GetValeurCptReste());
            }
            foreach (string ligne in _RemiseAveugle.LogImpression)
                s.AppendLine(ligne);
            s.AppendFormat("Essais restants {0}", _RemiseAveugle.GetValeurCptReste()).AppendLine();
            // Dropped after success, so the next blind deposit starts from a fresh object created
            // by the open day.
            _RemiseAveugle = null;
            // The day's stored blind-deposit rows are reread, with the payment type taken through
            // a LEFT JOIN.
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT a.no_remiseaveugle, r.type_reg, a.montant FROM remiseaveugle AS a LEFT JOIN reglement AS r USING(no_reglement) WHERE a.no_entvte = @e ORDER BY a.no_remiseaveugle"))
            {
                cmd.Parameters.AddWithValue("e", journee.GetEntVteNoEntVte().Value);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        s.AppendFormat("remiseaveugle {0} ({1}) : {2}", r.GetInt64(0), r[1], r[2]).AppendLine();
            }
            return s.Append(LignesCaisse(journee)).ToString();
        }

        [Commande("journee tiroir", "journee tiroir : compte une ouverture du tiroir du poste (caisses_log) et relit le compteur")]
        private string JourneeTiroir(string[] Arguments)
        {
            // The counter is increased first, then the row for this machine hash is read back.
            MetierJourneeVente.CptOpenTiroir(Contexte);
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT tiroir, datetiroir FROM caisses_log WHERE machash = @m"))
            {
                // A null machine hash is sent as an empty string.
                cmd.Parameters.AddWithValue("m", Contexte.macHash ?? "");
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                {
                    r.Read();
                    return string.Format("Tiroir du poste {0} : {1} ouverture(s), la dernière le {2:yyyy-MM-dd}", Contexte.macHash, r[0], r[1]);
                }
            }
        }
        #endregion

        #region Tickets en attente, annulés, corrigés, réimprimés
        [Commande("ticket attente", "ticket attente : met le ticket en cours en attente")]
        private string TicketAttente(string[] Arguments)
        {
            MetierDebit ticket = TicketEnCours();
            // Pause runs before Ticket is cleared; the reply then counts the day's held tickets.
            ticket.Pause();
            Ticket = null;
            return string.Format("Ticket en attente (provisoire {0}) : caissier {1} ; {2} ticket(s) en attente sur la journée",
                ticket.GetNumeroTmp() >> 14, ticket.GetCaissier().Code_Vendeur, JourneeOuverte().GetDebitPause().Count);
        }

        [Commande("ticket reprise", "ticket reprise [no_vendeur] : reprend le ticket en attente du caissier (sans caissier : la liste des tickets en attente)")]
        private string TicketReprise(string[] Arguments)
        {
            MetierJourneeVente journee = JourneeOuverte();
            // Without a cashier only the list is returned, and the current ticket is untouched.
            if (Arguments.Length == 0)
            {
                StringBuilder s = new StringBuilder();
                foreach (MetierDebit attente in journee.GetDebitPause())
                    s.AppendFormat("En attente : provisoire {0}, caissier {1} ({2}), total {3:0.00}", attente.GetNumeroTmp() >> 14,
                        attente.GetCaissier().No_Vendeur, attente.GetCaissier().Code_Vendeur, attente.GetTotalDetail()).AppendLine();
                return s.Length == 0 ? "Aucun ticket en attente" : s.ToString().TrimEnd();
            }
            // Resuming would replace the current ticket, so a ticket in progress is refused first.
            if (Ticket != null)
                throw new InvalidOperationException("un ticket est en cours : ticket attente ou ticket valider d'abord");
            long vendeur = long.Parse(Arguments[0]);
            int nombre = 0;
            // A null return means nothing was resumed, and the reply then reports the count
            // written into nombre.
            MetierDebit ticket = journee.GetMetierDebit(vendeur, ref nombre);
            if (ticket == null)
                return string.Format("Caissier {0} : {1} ticket(s) en attente, aucun repris", vendeur, nombre);
            // RepriseDebit is called on the day before the ticket becomes current; the reply then
            // counts what is still held.
            journee.RepriseDebit(Contexte, ticket);
            Ticket = ticket;
            return string.Format("Ticket repris (provisoire {0}) : caissier {1}, total {2:0.00} ; {3} ticket(s) encore en attente",
                ticket.GetNumeroTmp() >> 14, ticket.GetCaissier().Code_Vendeur, ticket.GetTotalDetail(), journee.GetDebitPause().Count);
        }

        [Commande("ticket annuler", "ticket annuler <no_ligvte> [motif] : annule un ticket enregistré par un ticket opposé signé")]
        private string TicketAnnuler(string[] Arguments)
        {
            if (Arguments.Length < 1 || Arguments.Length > 2)
                throw new ArgumentException("usage : ticket annuler <no_ligvte> [motif]");
            long noLigVte = long.Parse(Arguments[0]);
            // The reason defaults to annulation when none is given.
            MetierJourneeVente.AnnuleLigVte(Contexte, noLigVte, false, false, Arguments.Length > 1 ? Arguments[1] : "annulation");
            // The rows read back are the cancelled ticket itself and any row whose no_ligvteann
            // points to it, so the opposite ticket shows beside the original.
            return LignesTicket("no_ligvte = @n OR no_ligvteann = @n", noLigVte);
        }

        [Commande("ticket corriger", "ticket corriger <no_ligvte> [motif] : reprend un ticket enregistré en ticket nouveau (à modifier puis ticket valider : l'annulation de l'ancien est enregistrée avec lui)")]
        private string TicketCorriger(string[] Arguments)
        {
            if (Arguments.Length < 1 || Arguments.Length > 2)
                throw new ArgumentException("usage : ticket corriger <no_ligvte> [motif]");
            // Refused while a ticket is current, because the copy below would replace it.
            if (Ticket != null)
                throw new InvalidOperationException("un ticket est en cours : ticket attente ou ticket valider d'abord");
            long noLigVte = long.Parse(Arguments[0]);
            // Le ticket est repris dans sa journée, qui choisit où le copier (elle-même, ou une journée ouverte si elle est close).
            Ticket = MetierJourneeVente.LoadLigVte(Contexte, noLigVte, false, false)
                .LoadCloneDebit(Contexte, noLigVte, true, Arguments.Length > 1 ? Arguments[1] : "correction");
            StringBuilder s = new StringBuilder();
            // The copy can belong to a different day from Journee, so the day shown is the one the
            // ticket itself reports.
            s.AppendFormat("Correction du ticket ligvte {0} (journée entvte {1}) :", noLigVte, Ticket.MetierJourneeVente.GetEntVteNoEntVte()).AppendLine();
            foreach (MetierDebit.DetVte ligne in Ticket.GetDetVtes())
                s.AppendLine(Ligne(ligne));
            s.AppendFormat("Total {0:0.00} ; modifiez le ticket puis ticket valider", Ticket.GetTotalDetail());
            return s.ToString();
        }

        [Commande("ticket imprimer", "ticket imprimer <no_ligvte> : compte une impression du ticket (un duplicata signé dès la deuxième)")]
        private string TicketImprimer(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : ticket imprimer <no_ligvte>");
            long noLigVte = long.Parse(Arguments[0]);
            // The print is counted first, then the ligvte counter and every duplicata row of that
            // ticket are read back in number order.
            MetierDebit.CompteTicket(Contexte, noLigVte);
            StringBuilder s = new StringBuilder();
            s.AppendFormat("Ticket ligvte {0} : imprimé {1} fois", noLigVte, Contexte.SQLReader("SELECT ticket FROM ligvte WHERE no_ligvte = " + noLigVte));
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT no_duplicata, ticket, heure, no_rev_user, signature FROM duplicata WHERE no_ligvte = @n ORDER BY no_duplicata"))
            {
                cmd.Parameters.AddWithValue("n", noLigVte);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        s.AppendLine().AppendFormat("duplicata {0} : ticket {1}, {2:yyyy-MM-dd HH:mm:ss}, rev_user {3}, signature {4}", r.GetInt64(0), r[1], r[2], r[3], r[4]);
            }
            return s.ToString();
        }

        /// <summary>Les tickets (ligvte) choisis par la condition (paramètre @n), relus en base.</summary>
        private string LignesTicket(string Condition, long N)
        {
            // Condition is put into the SQL text as given and must use @n, the only parameter
            // bound. Rows come back in ligvte order, and the signature is shown only as whether
            // the column is filled.
            StringBuilder s = new StringBuilder();
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT no_ligvte, n_debit, no_entvte, typevente, annulation, no_ligvteann, no_ligvtemodif, pvtttc, libelle, signature " +
                "FROM ligvte WHERE " + Condition + " ORDER BY no_ligvte"))
            {
                cmd.Parameters.AddWithValue("n", N);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        s.AppendFormat("ligvte {0} : n_debit {1}, entvte {2}, typevente {3}, annulation {4}, annule {5}, corrige {6}, total {7}, libellé {8}, signé {9}",
                            r.GetInt64(0), r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r.IsDBNull(9) ? "non" : "oui").AppendLine();
            }
            return s.ToString().TrimEnd();
        }
        #endregion
    }
}
