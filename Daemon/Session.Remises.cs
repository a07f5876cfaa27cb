/*
 * Implements the console commands that act on the current ticket the way the till calls them: line
 * and ticket discounts, rights the ticket asks of the cashier, vouchers, loyalty cards and their
 * gifts, and prepaid cards sold, reloaded or used as payment. Each command fetches the open ticket
 * with TicketEnCours and calls the MetierDebit method named in its help. It then prints the
 * affected lines or payment and the remainder, computed as line total minus payment total. The
 * list commands read the tables directly through the context's SQLReader. Line and gift numbers
 * are 1-based, and amounts accept a comma or a dot through Nombre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using evroBex;
using IOLicence;
using ralrifen_Clients;
using RepCommon;

namespace Daemon
{
    /// <summary>
    /// Remises et droits (J13), bons (J15), carte de fidélité (J16) et cartes prépayées (J17) sur le ticket en cours,
    /// appelés comme la caisse les appelle.
    /// </summary>
    public partial class Session
    {
        #region Remises et droits
        /// <summary>
        /// The percentage goes through int.Parse, so it must be a whole number. "12.5" throws a
        /// FormatException, which Executer reports as an error line. The line is chosen with
        /// LigneDuTicket, and the printed total is read after SetSolde.
        /// </summary>
        [Commande("remise ligne", "remise ligne <n° de ligne> <pourcentage> : démarque la ligne (0 : la remet à son prix)")]
        private string RemiseLigne(string[] Arguments)
        {
            if (Arguments.Length != 2)
                throw new ArgumentException("usage : remise ligne <n° de ligne> <pourcentage>");
            MetierDebit ticket = TicketEnCours();
            MetierDebit.DetVte ligne = LigneDuTicket(ticket, Arguments[0]);
            ligne.SetSolde(int.Parse(Arguments[1]), ralrifen_GestionStock.QueVeuxTu.TAction.Solde);
            return LigneRemisee(ligne) + Environment.NewLine + string.Format("Total lignes {0:0.00}", ticket.GetTotalDetail());
        }

        [Commande("remise ticket", "remise ticket <montant> | <pourcentage>% : remise sur le ticket, répartie sur les lignes")]
        private string RemiseTicket(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : remise ticket <montant> | <pourcentage>%");
            MetierDebit ticket = TicketEnCours();
            MetierDebit.ModReg remise;
            // A trailing % selects a percentage discount (REMISE_P100, value passed as the third
            // argument with a null second one). Anything else is an amount (REMISE_R). For
            // example, "12,5%" loses its % and becomes 12.5 through Nombre.
            if (Arguments[0].EndsWith("%"))
                remise = ticket.AddModReg(ComportementReglement.REMISE_P100, null, Nombre(Arguments[0].TrimEnd('%')));
            else
                remise = ticket.AddModReg(ComportementReglement.REMISE_R, Nombre(Arguments[0]));
            // AddModReg yields null when no discount payment type of that kind exists. In that
            // case the discount is not distributed and no line is printed.
            if (remise == null)
                return "Aucun type de règlement de remise pour " + Arguments[0];
            // Spreads the discount over the article lines. It runs before the lines are printed,
            // so each line's ticket discount and real total already reflect it.
            ticket.Calcule_Remise_Article();
            StringBuilder s = new StringBuilder();
            s.AppendFormat("Remise {0} {1:0.00}", remise.Type_Reg, remise.Rg).AppendLine();
            foreach (MetierDebit.DetVte ligne in ticket.GetDetVtes())
                s.AppendLine(LigneRemisee(ligne));
            // The cast selects the RechercherRemise overload that takes a ModReg. The amount to
            // pay is the line total minus the total of the ticket's payment entries.
            s.AppendFormat("Total lignes {0:0.00} ; remises {1:0.00} ; à payer {2:0.00}", ticket.GetTotalDetail(), ticket.RechercherRemise((MetierDebit.ModReg)null),
                ticket.GetTotalDetail() - ticket.GetTotalReg());
            return s.ToString();
        }

        [Commande("ticket droits", "ticket droits : les droits que le ticket demande au caissier (GetDroit)")]
        private string TicketDroits(string[] Arguments)
        {
            MetierDebit ticket = TicketEnCours();
            List<QDroit> droits = ticket.GetDroit();
            StringBuilder s = new StringBuilder();
            s.AppendFormat("Droits demandés : {0}", droits.Count);
            foreach (QDroit d in droits)
            {
                s.AppendLine();
                // A right whose P100Solde or P100Remise differs from -1 prints both percentages.
                // Otherwise its Droit and Question are printed.
                if (d.P100Solde != -1 || d.P100Remise != -1)
                    s.AppendFormat("  pourcentage au-delà de la limite du magasin : solde {0:0.##}, remise {1:0.##}", d.P100Solde, d.P100Remise);
                else
                    s.AppendFormat("  {0} / {1}", d.Droit, d.Question);
            }
            return s.ToString();
        }

        /// <summary>
        /// Turns a 1-based line number into a ticket line. With three lines, "3" returns lignes[2],
        /// while "0" or "4" throws an ArgumentException giving the count. Non-numeric text throws
        /// from int.Parse.
        /// </summary>
        private static MetierDebit.DetVte LigneDuTicket(MetierDebit Ticket, string Numero)
        {
            List<MetierDebit.DetVte> lignes = Ticket.GetDetVtes();
            int n = int.Parse(Numero);
            if (n < 1 || n > lignes.Count)
                throw new ArgumentException(string.Format("le ticket a {0} ligne(s)", lignes.Count));
            return lignes[n - 1];
        }

        /// <summary>
        /// One fixed-width row per ticket line so rows align: code, quantity, PV, PVS, PVT, status,
        /// ticket discount and PVTTTC_Reel.
        /// </summary>
        private static string LigneRemisee(MetierDebit.DetVte Ligne)
        {
            return string.Format("  {0,-14} {1,4} x {2,8:0.00} -> {3,8:0.00} = {4,9:0.00}  {5,-6} remise ticket {6,7:0.00}  réel {7,9:0.00}",
                Ligne.Code, Ligne.QT_Vte, Ligne.PV, Ligne.PVS, Ligne.PVT, Ligne.Statut, Ligne.RemiseTTC, Ligne.PVTTTC_Reel);
        }

        /// <summary>
        /// Replaces commas with dots and parses with the invariant culture, so "1,5" and "1.5" both
        /// give 1.5. Text holding both, such as "1,000.5", becomes "1.000.5" and throws.
        /// </summary>
        private static decimal Nombre(string Texte)
        {
            return decimal.Parse(Texte.Replace(',', '.'), CultureInfo.InvariantCulture);
        }
        #endregion

        #region Bons
        [Commande("bon liste", "bon liste : les bons (code, type, montant, retours, membre, validité)")]
        private string BonListe(string[] Arguments)
        {
            StringBuilder s = new StringBuilder("Bons :");
            // The LEFT JOIN keeps vouchers that have no code row, and these print with an empty
            // code. Rows come in no_bon order.
            Contexte.SQLReader("SELECT c.code, b.type_bon, b.montant, b.pourcentage, b.n_retour, b.no_membre, b.date_emis, b.date_validite, b.libelle, b.no_ligvte" +
                " FROM bon AS b LEFT JOIN code AS c ON (c.no_code = b.no_code) ORDER BY b.no_bon", data =>
            {
                var r = data.DataReader;
                s.AppendLine();
                // The "0.##%" format multiplies by 100, so a pourcentage of 0.1 prints "10%". A
                // null percentage prints nothing and a null validity date prints "-". Placeholders
                // 8 and 9 take columns 9 and 8, putting the ligvte number before the label.
                // type_bon is cast to TType_Bon so a defined value prints by name.
                s.AppendFormat(CultureInfo.InvariantCulture, "  {0,-10} {1,-3} {2,8:0.00} {3,5} retours {4}  membre {5}  du {6:yyyy-MM-dd} au {7}  ligvte {8}  {9}",
                    r.GetValue(0), (TemplateObjet.TType_Bon)r.GetInt32(1), r.GetValue(2), r.IsDBNull(3) ? "" : r.GetDecimal(3).ToString("0.##%", CultureInfo.InvariantCulture),
                    r.GetValue(4), r.GetValue(5), r.GetValue(6), r.IsDBNull(7) ? "-" : r.GetDateTime(7).ToString("yyyy-MM-dd"), r.GetValue(9), r.GetValue(8));
            });
            return s.ToString();
        }

        [Commande("bon", "bon <code> : prend un bon (avoir, bon d'achat, chèque cadeau) en paiement")]
        private string Bon(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : bon <code>");
            MetierDebit ticket = TicketEnCours();
            // A null result means the voucher was refused. Otherwise the payment's type and amount
            // are printed with the remainder.
            MetierDebit.ModReg reglement = ticket.AddBonModReg(Contexte, Arguments[0]);
            if (reglement == null)
                return "Bon refusé (inconnu ou dans une autre monnaie) : " + Arguments[0];
            return string.Format("Bon {0} en {1} {2:0.00} ; reste {3:0.00}", Arguments[0], reglement.Type_Reg, reglement.Rg,
                ticket.GetTotalDetail() - ticket.GetTotalReg());
        }
        #endregion

        #region Carte de fidélité
        /// <summary>La journée dont la caisse ajoute les articles offerts par le service de fidélité.</summary>
        private MetierJourneeVente _JourneeArticlesOfferts;

        [Commande("carte liste", "carte liste : les cartes de fidélité et leurs compteurs")]
        private string CarteListe(string[] Arguments)
        {
            StringBuilder s = new StringBuilder("Cartes :");
            // The subquery sums the card's floating points that are not in quarantine (quarantaine
            // = 0), and COALESCE gives 0 when there are none. It comes last as column 14 but is
            // printed right after the points.
            Contexte.SQLReader("SELECT c.code, ca.no_carte, ca.no_membre, t.libelle, ca.n_point, ca.n_passage, ca.n_article, ca.vente, ca.montant_cadeaux," +
                " ca.total_passage, ca.total_article, ca.total_vente, ca.date_validite, ca.date_dernier_passage," +
                " (SELECT COALESCE(sum(point), 0) FROM cartepointflottant AS p WHERE p.no_carte = ca.no_carte AND p.quarantaine = 0)" +
                " FROM carte AS ca LEFT JOIN code AS c ON (c.no_code = ca.no_code) LEFT JOIN typecarte AS t ON (t.no_typecarte = ca.no_typecarte) ORDER BY ca.no_carte", data =>
            {
                var r = data.DataReader;
                s.AppendLine();
                s.AppendFormat(CultureInfo.InvariantCulture, "  {0,-8} carte {1} membre {2} ({3}) : points {4} (+ flottants {14}), passages {5}, articles {6}, vente {7:0.00}," +
                    " cadeaux {8:0.00} ; cumuls {9} passages, {10} articles, {11:0.00} ; validité {12:yyyy-MM-dd}, dernier passage {13:yyyy-MM-dd}",
                    r.GetValue(0), r.GetValue(1), r.GetValue(2), r.GetValue(3), r.GetValue(4), r.GetValue(5), r.GetValue(6), r.GetValue(7), r.GetValue(8),
                    r.GetValue(9), r.GetValue(10), r.GetValue(11), r.GetValue(12), r.GetValue(13), r.GetValue(14));
            });
            return s.ToString();
        }

        [Commande("carte cadeaux", "carte cadeaux : les cadeaux que la carte du ticket propose (GetCadeaux)")]
        private string CarteCadeaux(string[] Arguments)
        {
            MetierDebit ticket = TicketEnCours();
            // Gifts are numbered from 1 in list order. "carte cadeau" calls GetCadeaux again and
            // relies on receiving them in the same order.
            List<MetierCarteClient.InfoCadeaux> cadeaux = ticket.GetCadeaux();
            StringBuilder s = new StringBuilder();
            s.AppendFormat("Cadeaux : {0} ; points disponibles {1}, utilisés {2}", cadeaux.Count, ticket.GetTotalPoint(), ticket.GetTotalPointUse());
            for (int i = 0; i < cadeaux.Count; i++)
                s.AppendLine().AppendFormat("  {0}. {1}", i + 1, Cadeau(cadeaux[i]));
            return s.ToString();
        }

        [Commande("carte cadeau", "carte cadeau <n°> : prend le cadeau n° de la liste (AddCadeaux)")]
        private string CarteCadeau(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : carte cadeau <n°>");
            MetierDebit ticket = TicketEnCours();
            List<MetierCarteClient.InfoCadeaux> cadeaux = ticket.GetCadeaux();
            int n = int.Parse(Arguments[0]);
            // The number is checked against the list just fetched: with two gifts, only 1 and 2
            // are accepted.
            if (n < 1 || n > cadeaux.Count)
                throw new ArgumentException(string.Format("la carte propose {0} cadeau(x)", cadeaux.Count));
            // AddCadeaux may return no line. In that case only the gift and the updated point
            // counts are printed.
            MetierDebit.DetVte ligne = ticket.AddCadeaux(Contexte, cadeaux[n - 1]);
            return string.Format("Cadeau pris : {0}", Cadeau(cadeaux[n - 1])) + (ligne != null ? Environment.NewLine + Ligne(ligne) : "")
                + Environment.NewLine + string.Format("Points disponibles {0}, utilisés {1}", ticket.GetTotalPoint(), ticket.GetTotalPointUse());
        }

        [Commande("carte", "carte <code> : met la carte de fidélité (et son membre) sur le ticket")]
        private string Carte(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : carte <code>");
            MetierDebit ticket = TicketEnCours();
            // L'article qu'un gain du service de fidélité offre est ajouté au ticket, comme la caisse le fait.
            if (!ReferenceEquals(_JourneeArticlesOfferts, Journee))
            {
                // The handler is registered only when Journee is a different object from the one
                // last handled, so repeated "carte" commands on the same journée register it once.
                // It adds the article to the ticket that raised the event, using the event's code,
                // action, quantity and price.
                Journee.AddFiledeAddDetVte((sender, e) => ((MetierDebit)sender).AddDetail(Contexte, e.Code, e.TAction, e.Qte, e.Pv));
                _JourneeArticlesOfferts = Journee;
            }
            // The card is looked up by its code through the named CodeCarte argument. A null
            // result means no card matched.
            MetierCarteClient carte = ticket.AddCarte(Contexte, CodeCarte: Arguments[0]);
            if (carte == null)
                return "Carte inconnue : " + Arguments[0];
            StringBuilder s = new StringBuilder();
            // When the card has no MetierTypeCarteClient, the ?. operator leaves the type empty.
            s.AppendFormat("Carte {0} (carte {1}) : membre {2} {3} {4}, type {5}, valide {6}", Arguments[0], carte.GetCarteClientNoCarte(), carte.GetCarteClientNoMembre(),
                carte.GetMembrePrenom(), carte.GetMembreNom(), carte.MetierTypeCarteClient?.GetOptionCarte().ActionCarte, ticket.IsCarteValide()).AppendLine();
            s.AppendFormat("  compteurs de la carte : points {0}, passages {1}, articles {2}, vente {3:0.00}, cadeaux {4:0.00}",
                carte.GetCarteClientNPoint(), carte.GetCarteClientNPassage(), carte.GetCarteClientNArticle(), carte.GetCarteClientVente(), carte.GetCarteClientMontantCadeaux()).AppendLine();
            s.AppendFormat("  bons du membre : {0}", ticket.LBons.Count);
            // P100 is a fraction, so 0.15 prints "15 %". A validity of DateTime.MaxValue prints no
            // end date.
            foreach (MetierDebit.OBon b in ticket.LBons)
                s.AppendLine().AppendFormat("    {0,-10} {1,-3} {2,8:0.00} {3} émis {4:yyyy-MM-dd} {5}", b.Code, b.TypeBon, b.Montant, b.P100.HasValue ? (b.P100.Value * 100).ToString("0.##") + " %" : "",
                    b.Date_Emis, b.Date_Validite == DateTime.MaxValue ? "" : "valable au " + b.Date_Validite.ToString("yyyy-MM-dd"));
            MetierDebit.EnComptes comptes = ticket.LComptes;
            // Summarizes LComptes by kind, giving each count with its total. For deferred cheques
            // the amount shown is what remains to come.
            s.AppendLine().AppendFormat("  comptes du membre : {0} ligne(s) ; avoirs {1} ({2:0.00}), crédits {3} ({4:0.00}), acomptes {5} ({6:0.00}), arrhes {7} ({8:0.00}), chèques différés {9} (à venir {10:0.00})",
                comptes.Count, comptes.NBAvoir, comptes.TotalAvoir, comptes.NBCredit, comptes.TotalCredit, comptes.NBAcompte, comptes.TotalAcompte,
                comptes.NBArrhes, comptes.TotalArrhes, comptes.NBChequeDif, comptes.TotalCheDifRestant);
            foreach (MetierDebit.EnCompte c in comptes)
                s.AppendLine().AppendFormat("    {0:yyyy-MM-dd} {1,-6} {2,8:0.00} {3}", c.Date_Vte, c.Type_Reg, c.Rg, c.Libelle);
            s.AppendLine().AppendFormat("  cartes prépayées du membre : {0}", ticket.LCPCarte.Count);
            // Fidelite ends the report with what the loyalty programme placed on the ticket after
            // the card was added.
            s.AppendLine().Append(Fidelite(ticket));
            return s.ToString();
        }

        /// <summary>Ce que la fidélité a posé sur le ticket : points, message, remise "rf".</summary>
        private static string Fidelite(MetierDebit Ticket)
        {
            // Looks up payment "rf" on the ticket. When it is absent the report says "aucune";
            // otherwise it gives the amount, marked when TagValide is false.
            MetierDebit.ModReg rf = Ticket.RechercherReg("rf");
            return string.Format("Fidélité du ticket : points {0} (utilisés {1}), message « {2} », remise rf {3}", Ticket.GetTotalPoint(), Ticket.GetTotalPointUse(),
                Ticket.GetLigVteMessage(), rf == null ? "aucune" : string.Format("{0:0.00}{1}", rf.Rg, rf.TagValide ? "" : " (non valide)"));
        }

        private static string Cadeau(MetierCarteClient.InfoCadeaux Cadeau)
        {
            // The first non-null field decides the gift kind, checked in the order barcode, model,
            // amount, percentage. The percentage is a fraction, so 0.1 prints "10 % de remise".
            string quoi = Cadeau.code_barre != null ? "article " + Cadeau.code_barre
                : Cadeau.No_CritMod != null ? "modèle " + Cadeau.No_CritMod
                : Cadeau.Montant != null ? string.Format("{0:0.00} de remise", Cadeau.Montant)
                : Cadeau.Pourcentage != null ? string.Format("{0:0.##} % de remise", Cadeau.Pourcentage * 100) : "rien";
            return string.Format("{0} pour {1} point(s){2}", quoi, Cadeau.Point, Cadeau.cheque ? " (en bon)" : "");
        }
        #endregion

        #region Cartes prépayées
        [Commande("cartecp liste", "cartecp liste : les cartes prépayées (code, valeur, dates, vendue, verrou)")]
        private string CarteCPListe(string[] Arguments)
        {
            StringBuilder s = new StringBuilder("Cartes prépayées :");
            // The LEFT JOINs keep cards that have no code or parameter row. A null date_validite
            // prints "sans fin".
            Contexte.SQLReader("SELECT c.code, cp.no_cp_carte, p.libelle, cp.valeur, cp.date_depart, cp.date_validite, cp.vendue, cp.verrou, cp.no_membre" +
                " FROM cp_carte AS cp LEFT JOIN code AS c ON (c.no_code = cp.no_code) LEFT JOIN cp_param AS p ON (p.no_cp_param = cp.no_cp_param) ORDER BY cp.no_cp_carte", data =>
            {
                var r = data.DataReader;
                s.AppendLine();
                s.AppendFormat(CultureInfo.InvariantCulture, "  {0,-8} carte {1} ({2}) : valeur {3:0.00}, départ {4:yyyy-MM-dd}, validité {5}, vendue {6}, verrou {7}, membre {8}",
                    r.GetValue(0), r.GetValue(1), r.GetValue(2), r.GetValue(3), r.GetValue(4), r.IsDBNull(5) ? "sans fin" : r.GetDateTime(5).ToString("yyyy-MM-dd"),
                    r.GetValue(6), r.GetValue(7), r.GetValue(8));
            });
            return s.ToString();
        }

        [Commande("cartecp vendre", "cartecp vendre <no_cp_param> <valeur> : vend une carte prépayée neuve de cette valeur (AddCPCarte)")]
        private string CarteCPVendre(string[] Arguments)
        {
            if (Arguments.Length != 2)
                throw new ArgumentException("usage : cartecp vendre <no_cp_param> <valeur>");
            MetierDebit ticket = TicketEnCours();
            // Builds a new card request from the parameter number and value. A null result means
            // the store has no article selling cards of that parameter.
            MetierDebit.DetVte ligne = ticket.AddCPCarte(Contexte, new RetourCarteInterne { No_CP_Param = long.Parse(Arguments[0]), Valeur = Nombre(Arguments[1]) });
            if (ligne == null)
                return "Aucun article ne vend les cartes de ce paramètre dans le magasin";
            // DonneeCartePrePayer or its ModReg may be missing, and the ?. operators then leave
            // the card value and payment fields blank.
            MetierDebit.ModReg rpp = ligne.DonneeCartePrePayer?.ModReg;
            return Ligne(ligne) + Environment.NewLine + string.Format("Carte prépayée de {0:0.00} : {1} {2:0.00} ; reste {3:0.00}",
                ligne.DonneeCartePrePayer?.MetierCPCarte.GetCPCarteValeur(), rpp?.Type_Reg, rpp?.Rg, ticket.GetTotalDetail() - ticket.GetTotalReg());
        }

        [Commande("cartecp recharger", "cartecp recharger <code> <montant> : recharge une carte prépayée (AddRechargeCPCarte)")]
        private string CarteCPRecharger(string[] Arguments)
        {
            if (Arguments.Length != 2)
                throw new ArgumentException("usage : cartecp recharger <code> <montant>");
            MetierDebit ticket = TicketEnCours();
            // The code is resolved first, and a null card number means it is unknown. This happens
            // before any reload payment is added to the ticket.
            if (MetierCPCarte.LoadFromCPCarte(Contexte, Arguments[0]).GetCPCarteNoCPCarte() == null)
                return "Carte prépayée inconnue : " + Arguments[0];
            MetierDebit.ModReg reglement = ticket.AddRechargeCPCarte(Contexte, Arguments[0]);
            // The amount is set after the reload payment is created, and the printed Rg reads it
            // back.
            reglement.SetMontant(Nombre(Arguments[1]));
            return string.Format("Recharge {0} de la carte {1} (valeur {2:0.00}) : {3:0.00} ; reste {4:0.00}", reglement.Type_Reg, Arguments[0],
                reglement.MetierCPCarte.GetCPCarteValeur(), reglement.Rg, ticket.GetTotalDetail() - ticket.GetTotalReg());
        }

        [Commande("cartecp payer", "cartecp payer <code> [montant] : paie avec une carte prépayée (AddRegCPCarte ; sans montant ce qui reste, dans la limite de sa valeur)")]
        private string CarteCPPayer(string[] Arguments)
        {
            if (Arguments.Length < 1 || Arguments.Length > 2)
                throw new ArgumentException("usage : cartecp payer <code> [montant]");
            MetierDebit ticket = TicketEnCours();
            // AddRegCPCarte takes the card's internal number rather than its code, so the code is
            // resolved here. A null number means the code is unknown.
            long? numero = MetierCPCarte.LoadFromCPCarte(Contexte, Arguments[0]).GetCPCarteNoCPCarte();
            if (numero == null)
                return "Carte prépayée inconnue : " + Arguments[0];
            MetierDebit.ModReg reglement = ticket.AddRegCPCarte(Contexte, new RetourCarteInterne { No_CP_Carte = numero });
            // Without an amount, the payment keeps the amount AddRegCPCarte chose. With one,
            // SetMontant replaces it.
            if (Arguments.Length > 1)
                reglement.SetMontant(Nombre(Arguments[1]));
            return string.Format("Paiement {0} par la carte {1} (valeur {2:0.00}) : {3:0.00} ; reste {4:0.00}", reglement.Type_Reg, Arguments[0],
                reglement.MetierCPCarte.GetCPCarteValeur(), reglement.Rg, ticket.GetTotalDetail() - ticket.GetTotalReg());
        }
        #endregion
    }
}
