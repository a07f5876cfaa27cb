/*
 * Checks, saves and loads a sales ticket, and keeps its loyalty counters and discounts. The ticket
 * is the root row _LigVte, with its detvte item lines, modreg settlement lines and tvavte tax
 * lines beneath it. The static loaders first build the MetierJourneeVente of the ticket and then
 * load the ligvte row into a new MetierDebit. ListCheckData returns error codes and also rewrites
 * typevente. Sauvegarde saves inside a transaction and, when that transaction closes, sends gifts,
 * gains and points to an external loyalty API. ArretAutoTraitement and ArretAutoFid gate the
 * automatic promotion and loyalty recalculations, and most properties read or write ligvte columns
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using logger;
using RepCommon;
using RepMetier;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using ralrifen_GestionStock;
using ralrifen_GestionStock.TablesMetier;
using ralrifen_Clients;
using ralrifen_Magasin;
using evroBex.TablesMetier;
using ralrifen_Systeme;
using ralrifen_Systeme.Parametre;
using ralrifen_Systeme.Parametre.TablesMetier;
using ralrifen_Clients.TablesMetier;
using ralrifen_Systeme.Utilitaire;

namespace evroBex {

    public partial class MetierDebit : CMetier {

        /// <summary>
        /// True only when the autoannulation column holds true. A null column gives false.
        /// </summary>
        public bool IsAnnulationEnCours { get { return ((bool?)_LigVte["autoannulation"]) == true; } }

        /// <summary>
        /// Builds a pipe-separated text of the ticket, with "&lt;br/&gt;" between records. First
        /// comes a header record (customer card and member fields), then one record per detvte row,
        /// then one per valid settlement. The record tags are E, D and R, and each gets an extra
        /// leading E for an external sale.
        /// </summary>
        public StringBuilder InfoVente()
        {
            StringBuilder retour = new StringBuilder();
            retour.AppendFormat("|{0}E", (_MetierJourneeVente.VteExterieur) ? "E" : "");
            retour.AppendFormat("|{0:yyyy-MM-dd}", _MetierJourneeVente.GetEntVteDateVte());
            retour.AppendFormat("|{0}", _MetierJourneeVente.GetCodeMagasin());
            retour.AppendFormat("|{0}", _MetierJourneeVente.GetEntVteCaisse());
            // Without a debit number the column is left empty, so later columns keep their
            // positions.
            if (GetLigVteNDebit() != null)
                retour.AppendFormat("|{0}", Signature.FormatNF525DocumentNoInterne(GetLigVteNDebit().Value));
            else
                retour.AppendFormat("|");

            retour.AppendFormat("|\"{0}\"", GetLigVteLibelle());

            // With a card but no member, and with no card at all, the member columns (and the card
            // code) are filled with empty separators so the record keeps its layout.
            if (IsCarte())
            {
                retour.AppendFormat("|{0}", MetierCarteClient.GetCodes()[0].Code.Trim());
                if (IsMembre())
                {
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreIdent());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreNom());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembrePrenom());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreAdresse1());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreAdresse2());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreAdresse3());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreCodePostal());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreVille());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembrePays());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreProvince());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreTel1());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreTel2());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreMail1());
                    retour.AppendFormat("|{0}", MetierCarteClient.GetMembreSexe().ToString());
                }
                else
                {
                    retour.Append("||||||||||||||");
                }
            }
            else
            {
                retour.Append("|||||||||||||||");
            }
            retour.Append("|<br/>");

            // Reads every detvte row, including ones that GetDetVtes might filter, and wraps each
            // one in a DetVte to format it.
            foreach (TClassTable detvte in _LigVte.GetTables("detvte"))
            {
                evroBex.MetierDebit.DetVte mDetvte = new evroBex.MetierDebit.DetVte(this, detvte);
                retour.AppendFormat("|{0}D", (_MetierJourneeVente.VteExterieur) ? "E" : "");
                retour.AppendFormat("|{0}", mDetvte.Code.Trim());
                retour.AppendFormat("|{0}", mDetvte.Code_RFS);
                retour.AppendFormat("|{0}", mDetvte.FormatDescriptif());
                retour.AppendFormat("|{0}", mDetvte.QT_Vte);
                // The amounts use the sale day's number format, so the decimal separator follows
                // the store's settings.
                retour.AppendFormat(_MetierJourneeVente.GetNumberFormatInfo(), "|{0:n}", mDetvte.PV);
                retour.AppendFormat(_MetierJourneeVente.GetNumberFormatInfo(), "|{0:n}", mDetvte.PVT);
                retour.AppendFormat("|{0}", mDetvte.Statut.ToString());
                retour.AppendFormat("|{0}", mDetvte.Defectueux);
                retour.Append("|<br/>");
            }

            foreach (TClassTable modreg in _LigVte.GetTables("modreg"))
            {
                evroBex.MetierDebit.ModReg mModreg = new evroBex.MetierDebit.ModReg(this, modreg);
                // Settlements with TagValide false (for example a zeroed loyalty discount) are
                // left out of the text.
                if (mModreg.TagValide)
                {

                    retour.AppendFormat("|{0}R", (_MetierJourneeVente.VteExterieur) ? "E" : "");
                    retour.AppendFormat("|{0}", mModreg.Type_Reg);
                    retour.AppendFormat(_MetierJourneeVente.GetNumberFormatInfo(), "|{0:n}", mModreg.Rg);
                    if (mModreg.Date_Dif != null)
                        retour.AppendFormat("|{0:yyyy-MM-dd}", mModreg.Date_Dif);
                    else
                        retour.Append("|");
                    // A currency settlement fills two columns, label then foreign value. Otherwise
                    // both columns are written empty.
                    if (mModreg.ValeurDevise != null)
                    {
                        if (mModreg.LibelleDevise != null)
                            retour.AppendFormat("|{0}", mModreg.LibelleDevise);
                        else
                            retour.Append("|");
                        retour.AppendFormat(_MetierJourneeVente.GetNumberFormatInfo(), "|{0:n}", mModreg.ValeurDevise);
                    }
                    else
                    {
                        retour.Append("||");
                    }
                    if (mModreg.IsBonRetour)
                        retour.AppendFormat("|{0}", mModreg.GetMetierRetourBon().GetBonCode());
                    else
                        retour.Append("|");
                    // Unlike header and detail records, the settlement record ends with "<br/>"
                    // and no trailing pipe.
                    retour.Append("<br/>");
                }
            }
            return retour;
        }

        /// <summary>
        /// Returns the in-memory cancellation flag set by SetAnnulation. This flag is separate from
        /// the autoannulation column read by IsAnnulationEnCours.
        /// </summary>
        internal bool GetAnnulation()
        {
            return _Annulation;
        }

        /// <summary>
        /// ne jamais aller en promo ou %
        /// </summary>
        internal bool ArretAutoTraitement()
        {
            // True during import, when the cancellation flag is set, when the ticket already has a
            // no_ligvte (it was loaded or saved), or when FinDebit is set. Any one of these stops
            // automatic promotion and percentage processing.
            return this._MetierJourneeVente.Importation 
                || GetAnnulation() || this._LigVte["no_ligvte"] != null || ArretAutoFinDebit();
        }

        /// <summary>
        /// les modes de regelement MODIFIENT les promos et prix.
        /// </summary>
        internal void ValidePromo(bool modReg = false)
        {
            // Promotions are recalculated only on a ticket that is still being entered. modReg
            // tells the promotion engine that a settlement triggered the call.
            if (!ArretAutoTraitement())
            {
                _MetierJourneeVente._Promo.ValidePromo(modReg);
            }
        }

        internal bool ArretAutoFid()
        {
            // Same as ArretAutoTraitement except for the import flag, so loyalty still runs on
            // imported tickets.
            return GetAnnulation() || _LigVte["no_ligvte"] != null || ArretAutoFinDebit();
        }

        internal bool ArretAutoFinDebit()
        {
            return FinDebit;
        }

        internal void SetAnnulation(bool activationAnnulation)
        {
            _Annulation = activationAnnulation;
        }

        /// <summary>
        /// Chains to the parameterless constructor, then shares the sale day's parameters. The
        /// lists of accounts and vouchers are built for the sale date, and the prepaid-card list
        /// starts empty.
        /// </summary>
        internal MetierDebit(MetierJourneeVente MetierJourneeVente): this()
        {
            _MetierJourneeVente = MetierJourneeVente;
            _ParamsValues = MetierJourneeVente._ParamsValues;
            lock (this)
            {
                _EnComptes = new EnComptes(MetierJourneeVente.GetEntVteDateVte());
                _ListeBons = new ListeBons(MetierJourneeVente.GetEntVteDateVte());
                _ListeCPCarte = new List<MetierCPCarte>();
            }
        }

        /// <summary>
        /// Returns every error code the ticket breaks, but codes 3 and 2 return on their own. It
        /// also sets typevente as a side effect: the fee-ticket type when a ModeRegTrappe
        /// settlement exists, otherwise the plain sale type. The cancellation type is always kept.
        /// </summary>
        [ErreurAttribut(
          @"1 : Erreur sur les frais de caisse 
                         2 : Débit déséquilibré
                         3 : Débit vide
                         4 : La remise accordée est trop importante (Obsolète)
                         5 : Les soldes, les promotion ou les remises articles est trop importante (Obsolète) 
                         6 : La carte prépayée à recharger n'existe pas
                         7 : La carte prépayée à recharger n'est pas rechargeable 
                         8 : La carte prépayée à recharger n'a jamais été vendue 
                         9 : La carte prépayée à recharger n'est pas encore valide
                         10 : La carte prépayée à recharger n'est plus valide
                         11 : La carte prépayée est utilisée deux foix dans le même débit 
                         12 : La fin de journée est déjà faite
                         13 : Le nombre de points de fidélité dépensé dépasse celui acquit
                         14 : Le règlement EB ne plus être utilisé
                         15 : Il n'est pas possible d'acheter en point
                         16 : Un des articles achetés en point a un prix insuffisant
                         17 : Le nombre de points cumulé est insuffisant pour autoriser une vente en point
                         18 : La valeur quantitative et monétaire est trop importante")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            DescriptionError(1);
            List<int> retour = new List<int>();
            List<DetVte> ListeDetVteAff = GetDetVtes();
            List<ModReg> ListeModRegAff = GetModRegs(true, null);
            decimal TotalDetail = GetTotalDetail();
            decimal TotalReg = GetTotalReg();
            ModReg AModRegEncaisse = RechercherReg(ComportementReglement.ModeRegTrappe, metierdevise: null);

            // Error 3: no displayed item line and no displayed settlement.
            if (ListeDetVteAff.Count + ListeModRegAff.Count == 0)
            {
                retour.Add(3);
                return retour;
            }

            // Error 2: items and settlements must balance exactly. For example, items of 30.00
            // paid with 29.99 fail here and no other check runs.
            if (TotalDetail != TotalReg)
            {
                retour.Add(2);
                return retour;
            }

            if (AModRegEncaisse != null)
            {
                if ((int)_LigVte["typevente"] != (int)TypeDebit.TypeAnnulation)
                    _LigVte["typevente"] = (int)TypeDebit.TypeFlash;
                // Each rule that a fee ticket breaks adds to nbEcarts: it must have no item lines, no
                // customer card, exactly two settlements, and one of them must be a change-return
                // settlement. Any failure gives error 1.
                int nbEcarts = 0;
                if (ListeDetVteAff.Count != 0)
                    nbEcarts++;
                if (_LigVte["no_carte"] != null)
                    nbEcarts++;
                if (ListeModRegAff.Count != 2)
                    nbEcarts++;
                if (RechercherReg((ComportementReglement.RetourMonnaie), metierdevise: null) == null)
                    nbEcarts++;
                if (nbEcarts > 0)
                    retour.Add(1);
            }
            else
            {
                // Ordinary sale branch. Every remaining check below runs and may add several
                // codes.
                if ((int)_LigVte["typevente"] != (int)TypeDebit.TypeAnnulation)
                    _LigVte["typevente"] = (int)TypeDebit.Vente;
                bool IsPoint = false;
                int NPoint = 0;
                // Sums the gift points of the lines sold for points. It also flags each line whose
                // absolute quantity times unit price exceeds 1,000,000. For example, 3 × 400000 =
                // 1.2M adds error 18, once per offending line.
                foreach (DetVte ADetVte in ListeDetVteAff)
                {
                    if (ADetVte.VenteEnPoint)
                    {
                        IsPoint = true;
                        NPoint += ADetVte.PointCadeaux;
                    }
                    if (Math.Abs(ADetVte.QT_Vte * ADetVte.PV) > 1000000)
                    {
                        retour.Add(18);
                    }
                }
                if (IsPoint)
                {
                    // The point rules are skipped while the ticket is being auto-cancelled.
                    if (!IsAnnulationEnCours)
                    {
                        // il faut avoir des cumul de point licite
                            if (IsCarte())
                            {
                                // Error 15 is added when there is no card, when the card type's
                                // action is not FideliteActive, or when its point options forbid
                                // selling for points.
                                if (MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte == ralrifen_Clients.TypeCarte.FideliteActive)
                                {
                                ralrifen_Clients.TPoint TPointOption = MetierCarteClient.MetierTypeCarteClient.GetOptionPoint();
                                    if (TPointOption.VenteEnPoint)
                                    {
                                        // Error 17 when the available points are below PointMin and
                                        // points are actually spent (NPoint > 0).
                                        if (GetTotalPoint() < TPointOption.PointMin) //forcer le calcul des points dispos
                                        {
                                          if (NPoint>0) retour.Add(17);
                                        }
                                    foreach (DetVte ADetVte in ListeDetVteAff)
                                    {
                                        if (ADetVte.VenteEnPoint)
                                        {
                                            // Error 16 for each point line whose absolute gift
                                            // points stay below the CptMin threshold.
                                            if (Math.Abs(ADetVte.PointCadeaux)< TPointOption.CptMin)
                                            {
                                                retour.Add(16);
                                            }
                                        }
                                    }
                                    }
                                    else
                                    {
                                        retour.Add(15);
                                    }
                                }
                                else
                                {
                                    retour.Add(15);
                                }
                            }
                            else
                            {
                                retour.Add(15);
                            }
                    }
                }

                // Prepaid-card numbers already seen in this ticket. A card that appears a second
                // time, whether recovered or recharged, gives error 11.
                HashSet<long> NosCPCarteVus = new HashSet<long>();

                foreach (ModReg AModReg in ListeModRegAff)
                {
                    if (AModReg.TypeReglement == ComportementReglement.CP_Recupere)
                    {
                        MetierCPCarte AMetierCPCarte = AModReg.MetierCPCarte;
                        if (NosCPCarteVus.Contains((long)AMetierCPCarte.GetCPCarteNoCPCarte()))
                            retour.Add(11);
                        else
                            NosCPCarteVus.Add((long)AMetierCPCarte.GetCPCarteNoCPCarte());
                    }
                    else
                    {
                        // Recharging an existing card is checked in order: rechargeable (7), sold
                        // (8), already started (9), not expired (10). Only the first failed rule
                        // is reported for that card.
                        if (AModReg.TypeReglement == ComportementReglement.CP_Vendue)
                        {
                            if (!AModReg.IsCreationCPCarte)
                            {
                                MetierCPCarte AMetierCPCarte = AModReg.MetierCPCarte;
                                MetierCPParam AMetierCPParam = AMetierCPCarte.MetierCPParam;
                                if (NosCPCarteVus.Contains((long)AMetierCPCarte.GetCPCarteNoCPCarte()))
                                    retour.Add(11);
                                else
                                {
                                    NosCPCarteVus.Add((long)AMetierCPCarte.GetCPCarteNoCPCarte());
                                    if (!AMetierCPParam.OptionCP.Rechargeable)
                                    {
                                        retour.Add(7);
                                    }
                                    else
                                    {
                                        if (!AMetierCPCarte.GetCPCarteVendue())
                                        {
                                            retour.Add(8);
                                        }
                                        else
                                        {
                                            if (AMetierCPCarte.GetCPCarteDateDepart() > _MetierJourneeVente.GetEntVteDateVte())
                                            {
                                                retour.Add(9);
                                            }
                                            else
                                            {
                                                // An expired card is accepted when its parameters
                                                // ask for the validity date to be recalculated. A
                                                // null validity date never expires.
                                                if (AMetierCPCarte.GetCPCarteDateValidite() != null && AMetierCPCarte.GetCPCarteDateValidite() < _MetierJourneeVente.GetEntVteDateVte())
                                                {
                                                    if (!AMetierCPParam.OptionCP.RecalculValidite)
                                                        retour.Add(10);
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            else if (AModReg.MetierCPCarte == null)
                                retour.Add(6);
                        }
                    }
                    // Error 14 for any settlement whose type is "eb" in any case. The check is
                    // skipped when automatic processing is stopped, for example on import or on a
                    // loaded ticket.
                    if (!ArretAutoTraitement())
                    {
                        if (AModReg.Type_Reg.ToLower() == "eb") //P16006
                            retour.Add(14);
                    }

                }

                // Error 12 comes from the in-memory end-of-day flag first. Otherwise the
                // findejournee column of the sale day is read from the database, and a null column
                // counts as false.
                if (_MetierJourneeVente.IsFinDeJournee)
                {
                    retour.Add(12);
                }
                else if ((bool)ContexteMetier.SQLReader(string.Format("SELECT COALESCE(findejournee, false) FROM entvte WHERE no_entvte = {0}", _MetierJourneeVente.GetEntVteNoEntVte())))
                {
                    retour.Add(12);
                }

                // Error 13 when points are spent and spending them would bring the available total
                // below zero. For example, 120 available and 150 used gives -30.
                int n_pointuse = GetTotalPointUse();
                if (n_pointuse > 0 && GetTotalPoint() - n_pointuse < 0)
                {
                    retour.Add(13);
                }
            }
            return retour;
        }

        // C'est le metier ligvte (le mètier racine dans l'arbre) qui doit fournit les classes au différent metier "sous" lui dans l'arbre
        protected override RepMetier.TClassTable[] NewClass(TClassTable Parent, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
        {
            // Creates the ligvte root table and keeps it in _LigVte, which every ticket property
            // and sub-object reads from.
            _LigVte = new TClassTable(Parent, new Ref_LigVte(), ContexteCMetier);
            return new TClassTable[] { _LigVte };
        }

        /// <summary>
        /// Converts the text with Convert.ToInt64, so text that is not a number throws before
        /// anything is loaded.
        /// </summary>
        public static MetierDebit LoadLigVte(ContexteMetier ContexteMetier, string No_Ligvte, bool VteExterieur = true, bool Importation = true)
        {
            return LoadLigVte(ContexteMetier, Convert.ToInt64(No_Ligvte), VteExterieur, Importation);
        }

        public static MetierDebit LoadLigVte(ContexteMetier ContexteMetier, long No_Ligvte, bool VteExterieur = true, bool Importation = true)
        {
            // The sale day is loaded for this ticket first, because the constructor needs it. Then
            // only the ligvte row with this number is loaded.
            MetierDebit metierligvte = new MetierDebit(evroBex.MetierJourneeVente.LoadLigVte(ContexteMetier, No_Ligvte, VteExterieur, Importation));
            metierligvte.Load(ContexteMetier, new ChampWhere("ligvte", string.Format("ligvte.no_ligvte = {0}", No_Ligvte)));
            return metierligvte;
        }

        /// <summary>
        /// Permet de charger une journée de vente à partir d'un tag
        /// si "Tag" contitent un %, l'opération retournera la liste de ligvte ayant un tag correspondant
        /// </summary>
        public static List<MetierDebit> LoadTag(ContexteMetier ContexteMetier, string Tag, bool VteExterieur = true, bool Importation = true)
        {
            List<MetierDebit> ListeDebits = new List<MetierDebit>();
            // recupération du no_ligvte
            string req;
            // A tag containing % is matched with LIKE, otherwise by equality. The tag is escaped
            // in both cases. Each match is loaded on its own through LoadLigVte, and no match
            // gives an empty list.
            if (Tag.Contains("%")) // format LIKE
                req = String.Format("SELECT no_ligvte FROM ligvte WHERE tag LIKE '{0}'", FormatString.SqlEscape(Tag));
            else // format =
                req = String.Format("SELECT no_ligvte FROM ligvte WHERE tag = '{0}'", FormatString.SqlEscape(Tag));
            foreach (long no_ligvte in ContexteMetier.SqlQueryListInt64(req))
            {
                ListeDebits.Add(LoadLigVte(ContexteMetier, no_ligvte, VteExterieur, Importation));
            }
            return ListeDebits;
        }

        /// <summary>
        /// Permet de charger une journée de vente à partir d'un numéro de reglement
        /// récupération automatique du ticket correspondant
        /// </summary>
        public static MetierDebit LoadModReg(ContexteMetier ContexteMetier, long No_ModReg, bool VteExterieur = true, bool Importation = true)
        {
            // Finds the ticket that owns the settlement. When the lookup gives null, null is
            // returned and nothing is loaded.
            long? No_Ligvte = (long?)ContexteMetier.SQLReader(string.Format("SELECT no_ligvte FROM modreg WHERE no_modreg = {0}", No_ModReg));
            if (No_Ligvte != null)
            {
                MetierDebit metierligvte = new MetierDebit(evroBex.MetierJourneeVente.LoadLigVte(ContexteMetier, No_Ligvte.Value, VteExterieur, Importation));
                metierligvte.Load(ContexteMetier, new ChampWhere("ligvte", string.Format("ligvte.no_ligvte = {0}", No_Ligvte)));
                return metierligvte;
            }
            return null;
        }

        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            // Only a ticket still being created, on a day that allows entry (a code of 0 or more),
            // can be saved. Anything else throws UEG_Exception.
            if ((IsCreation() == false) || ((int)MetierJourneeVente.IsAutoriseSaisie(ContexteMetier) < 0))
                throw new UEG_Exception(16777388);

            RepGestionBase.ContexteMetier.ContexteTransaction ContexteTransaction = ContexteMetier.Transaction(true);
            try
            {
                // The loyalty work runs when the transaction closes, after the ticket rows are
                // written. It applies only to a member on a sale that is not external, with the
                // loyalty service turned on in the user parameters. Each call logs a warning on
                // failure instead of throwing, so a loyalty failure never undoes the sale.
                ContexteTransaction.EvCloture += (object sender, ContexteMetier.ContextEventCommitArgs e) =>
                {
                    if (IsMembre()&& GetLigVteExterieur() == false && FidelisaApi.IsFidelisa(ContexteMetier.UserParams))
                    {
                        // Created lazily and shared by the three steps below, so at most one API
                        // client is built per save.
                        FidelisaApi FidelisaApi = null;
                        if (ContexteMetier.UserParams.GetBool("FidelisaCodeCadeauxActif") && MetierCarteClient.Card != null)
                        {
                            // Counts the quantity of free gift lines, meaning lines with the
                            // configured gift code and a total price of 0. For example, two lines
                            // of quantity 1 and 2 give 3, and the client record is then posted
                            // with the card's expiry date.
                            int nombre = 0;
                            foreach (var detvte in GetDetVtes())
                            {
                                // The ticket line code and the parameter are both trimmed and
                                // lowered, so the match ignores case.
                                if (detvte.Code.Trim().ToLower() == ContexteMetier.UserParams.GetString("FidelisaCodeCadeaux").ToLower().Trim())
                                {
                                    if (detvte.PVT == 0) //sur cadeaux offert
                                        nombre += detvte.QT_Vte;
                                }
                            }
                            if (nombre>0)
                            {
                                try {
                                    if (FidelisaApi == null) FidelisaApi = new FidelisaApi(ContexteMetier, true);
                                    FidelisaApi.PostClient(ContexteMetier, MetierCarteClient.GetCarteClientNoMembre().Value, MetierCarteClient.Card.expired_at);
                                }
                                catch (Exception e2) {
                                    ContexteMetier.Logs.Warning(e2, "Fidélisa Consommation Gain : ");
                                }
                            }
                            
                        }
                        // Gains are consumed only when the autoannulation column is null. After
                        // each consumed gain, an increment of 1000 to ligvte.fidelite is sent to
                        // the replicator for the store.
                        if (_LigVte["autoannulation"] == null)
                        { //ne pas annuler un ticket de BR
                          //Pour la consommation des gains
                            foreach (var modreg in GetModRegs(true, null))
                            {
                                if (modreg.Gain != null)
                                {
                                    try
                                    {
                                        if (FidelisaApi == null) FidelisaApi = new FidelisaApi(ContexteMetier, true);
                                        FidelisaApi.ConsommationGain(modreg.Gain.customer_id, modreg.Gain.uuid);
                                        //consommer les gains met à jour la date d'expiration des autres gains !
                                        //transmettre le nouveau gain de 1000 points !
                                        ContexteMetier.SendToReplicateur(new InsUpdateMagic("ligvte", new Field[] { new UField("fidelite", 1000, "+", "0") }, _LigVte.GetMagicField("no_ligvte")),
                                            Constantes.RepPriorities.Automate, Constantes.JobTypes.Export, new string[] { _MetierJourneeVente.GetEntVteNoMagasin().ToString() });
                                    }
                                    catch (Exception e2)
                                    {
                                        ContexteMetier.Logs.Warning(e2, "Fidélisa Consommation Gain : ");
                                    }
                                }
                            }
                        }
                        //Pour la création de points
                        try
                        {
                            if (FidelisaApi == null) FidelisaApi = new FidelisaApi(ContexteMetier, true);
                            // The debit number is split in two. The low bits are masked with
                            // NumeroUniqueRepliemt - 1, and the high bits are shifted right by
                            // NombreDeBitPourNUR and padded to six digits. Both parts, with the
                            // till, store and date, make the comment attached to the points.
                            string comment = $"Sur la vente {Convert.ToInt64(GetLigVteNDebit()) & (Constantes.NumeroUniqueRepliemt - 1)}-{Convert.ToInt64(GetLigVteNDebit()) >> Constantes.NombreDeBitPourNUR:000000} caisse {_MetierJourneeVente.GetEntVteCaisse()} magasin {_MetierJourneeVente.GetCodeMagasin()} du {_MetierJourneeVente.GetEntVteDateVte():d}";
                            // Posts the full point count, including floating points. When the post
                            // succeeds, ligvte.fidelite gets an increment of 1 through the
                            // replicator.
                            if (FidelisaApi.PostPoint(ContexteMetier, MetierCarteClient.GetCarteClientNoCarte().Value, N_PointFull, comment))
                            {
                                ContexteMetier.SendToReplicateur(new InsUpdateMagic("ligvte", new Field[] { new UField("fidelite", 1, "+", "0") }, _LigVte.GetMagicField("no_ligvte")),
                                    Constantes.RepPriorities.Automate, Constantes.JobTypes.Export, new string[] { _MetierJourneeVente.GetEntVteNoMagasin().ToString() });
                            }
                        }
                        catch (Exception e2)
                        {
                            ContexteMetier.Logs.Warning(e2, "Fidélisa Point : ");
                        }
                    };
                    return;
                };
                // The base save always runs with reload true, whatever value the caller gave for
                // Reload.
                base.Sauvegarde(ContexteMetier, true);
            }
            finally
            {
                // The commit runs in finally, so the transaction opened above is committed even
                // when the base save throws.
                ContexteMetier.Commit();
            }
        }

        public object GetVariableLocal(string nom)
        {
          // Appel dans les scripts lorsque l'on charge un ticket pour récupérer la valeur de la variable temporaire.
          return _LigVte[nom];
        }

        /// <summary>
        /// Writes any ligvte column by name. The counterpart of GetVariableLocal for scripts.
        /// </summary>
        public void SetVariableLocal(string nom, object obj)
        {
            _LigVte[nom] = obj;
        }

        public long? GetLigVteCompteCarte()
        {
          // Account number of the card, read straight from the no_carte_compte column. It can be
          // null.
          return (long?)_LigVte["no_carte_compte"];
        }

        /// <summary>
        /// Sets the next edit group to one above the highest group on the lines, or to 0 when there
        /// are no lines. For example, groups 0, 2 and 1 give 3.
        /// </summary>
        public void AddGroupeEdit()
        {
            int i = 0;
            byte MaxGroupe = 0;
            foreach (evroBex.MetierDebit.DetVte ADetVte in GetDetVtes())
            {
                i++;
                if (MaxGroupe < ADetVte.GroupeEdit)
                    MaxGroupe = ADetVte.GroupeEdit;
            }
            if (i == 0)
            {
                _GroupeEdit = 0;
                return;
            }

            _GroupeEdit = ++MaxGroupe;
        }

        /// <summary>
        /// remet à blanc les remises articles auto (pour recalcul du ticket)
        /// </summary>
        public void ResetRemiseAuto()
        {
            // Zeroes both automatic discounts on every line, so the next ticket calculation
            // rebuilds them from scratch.
            foreach (MetierDebit.DetVte ADetVte in GetDetVtes())
            {
                ADetVte.RemiseAutoArticle = 0;
                ADetVte.RemiseAutoRu = 0;
            }
        }

        internal MagicNumber MagicNumber
        {
            get { return _LigVte.MagicNumber; }
        }

        internal bool IsPrimaryKey
        {
            get { return _LigVte.IsPrimaryKey; }
        }

        public MetierJourneeVente MetierJourneeVente
        {
            get { return _MetierJourneeVente; }
            set { _MetierJourneeVente = value; }
        }


        /// <summary>
        /// A ticket counts as entered as soon as a card is attached, even with no lines. Otherwise
        /// it needs at least one detvte or modreg row in the raw tables.
        /// </summary>
        public bool IsSaisie()
        {
            if (IsCarte())
                return true;
            if (_LigVte.GetTable("detvte").Count == 0 && _LigVte.GetTable("modreg").Count == 0)
                return false;
            else
                return true;
        }

        public bool IsCorrection() {
            // A ticket is a correction when it points to the ticket it cancels.
            return _LigVte["autoannule_no_ligvte"] != null;
        }

        /// <summary>
        /// Article discounts are recalculated first, because the TVA of each line depends on them.
        /// The line TVAs are then summed and, when the DetaxeSup option is on, rounded up to the
        /// whole unit.
        /// </summary>
        private decimal _CalCulDetaxe()
        {
            Decimal TotalDetaxe;
            TotalDetaxe = 0;

            Calcule_Remise_Article();

            foreach (DetVte ADetVte in GetDetVtes())
            {
                TotalDetaxe += ADetVte.TVA;
            }
            if (_ParamsValues.LocalComportement.OptionVente.DetaxeSup)
                TotalDetaxe = _DeviseSup(TotalDetaxe);
            return TotalDetaxe;
        }

        /// <summary>
        /// Rounds up toward positive infinity. For example, 12.30 gives 13, 12 stays 12, and -2.5
        /// truncates to -2, which is already above it.
        /// </summary>
        private Decimal _DeviseSup(Decimal ValeurDevise)
        {
            decimal ValeurArrondie = Math.Truncate(ValeurDevise);
            if (ValeurArrondie < ValeurDevise)
                ValeurArrondie++;
            return ValeurArrondie;
        }

        public List<TVAVte> GetTVAVtes()
        {
            List<TVAVte> retour = new List<TVAVte>();
            // Only displayed tax rows are returned, sorted by rate in ascending order.
            foreach (TClassTable tvavte in _LigVte.GetTables("tvavte").A_Afficher)
            {
                retour.Add(new TVAVte(this, tvavte));
            }
            retour.Sort((TVAVte x, TVAVte y) => { return x.Taxe.CompareTo(y.Taxe); });
            return retour;
        }

        public void AddFidelite()
        {
            // Installs the standard loyalty engine on the sale day when none is set, then skips
            // the work when ArretAutoFid holds.
            if (MetierJourneeVente._IFid == null)
                MetierJourneeVente._IFid = new StandardIFid();
            if (ArretAutoFid()) return;
            lock (MetierJourneeVente)
            {
                // Re-entry guard under the sale day's lock. A call that comes back from inside the
                // engine returns at once, and the finally clears the flag even when the engine
                // throws.
                if (_IFEntrant) return; _IFEntrant = true;
                try
                {
                    MetierJourneeVente._IFid.AddFidelite(this);
                }
                finally
                {
                    _IFEntrant = false;
                }
            }
        }

        /// <summary>
        /// Clears every loyalty counter, then cancels the loyalty discount settlement, if there is
        /// one, by removing its gift info, zeroing it and marking it invalid.
        /// </summary>
        private void AnnuleBonusCarte()
        {
            CompteurAZero();
            ModReg AModReg = RechercherRemise(ComportementReglement.RemFid);
            if (AModReg != null)
            {
                AModReg.InfoCadeaux = null; //P14017      
                AModReg.Rg = 0;
                AModReg.TagValide = false;
            }
        }

        /// <summary>
        /// Resets the stored counters and the temporary ones together, so a later loyalty pass
        /// starts from zero.
        /// </summary>
        private void CompteurAZero()
        {
            N_Article = 0;
            N_Passage = 0;
            SetNPoint(0);
            MontantCadeaux = 0;
            Vente = 0;
            _Totalpoint = 0;
            TmpN_Article = 0;
            TmpN_Passage = 0;
            TmpMontantCadeaux = 0;
            TmpVente = 0;
            ResetCadeaux();
        }

        /// <summary>
        /// These properties cast the ligvte columns directly. The non-Tmp getters expect non-null
        /// columns, while the Tmp getters read a null column as 0.
        /// </summary>
        int N_Point { get { return (int)_LigVte["n_point"]; } set { _LigVte["n_point"] = value; } }
        /// <summary>
        /// Total points, whole plus floating. For example, n_point 0 and pointflottant 40 give 40,
        /// and a null pointflottant counts as 0.
        /// </summary>
        int N_PointFull { get { return (int)_LigVte["n_point"] + (_LigVte["pointflottant"] == null ? 0 : (int)_LigVte["pointflottant"]); } }
        int N_Article { get { return (int)_LigVte["n_article"]; } set { _LigVte["n_article"] = value; } }
        int N_Passage { get { return (int)_LigVte["n_passage"]; } set { _LigVte["n_passage"] = value; } }
        decimal MontantCadeaux { get { return (Decimal)_LigVte["montantcadeaux"]; } set { _LigVte["montantcadeaux"] = value; } }
        Decimal Vente { get { return (Decimal)_LigVte["vente"]; } set { _LigVte["vente"] = value; } }
        int TmpN_Article { get { if (_LigVte["tmpn_article"] != null) return (int)_LigVte["tmpn_article"]; else return 0; } set { _LigVte["tmpn_article"] = value; } }
        int TmpN_Passage { get { if (_LigVte["tmpn_passage"] != null) return (int)_LigVte["tmpn_passage"]; else return 0; } set { _LigVte["tmpn_passage"] = value; } }
        decimal TmpMontantCadeaux { get { if (_LigVte["tmpmontantcadeaux"] != null) return (decimal)_LigVte["tmpmontantcadeaux"]; else return 0; } set { _LigVte["tmpmontantcadeaux"] = value; } }
        decimal TmpVente { get { if (_LigVte["tmpvente"] != null) return (decimal)_LigVte["tmpvente"]; else return 0; } set { _LigVte["tmpvente"] = value; } }

        /// <summary>
        /// Both point columns are cleared first. A positive value goes to pointflottant or to
        /// n_point depending on the card's point option. With no card or no option, both stay 0. A
        /// negative value always goes to n_point. For example, 25 with floating points stores
        /// pointflottant 25, and -10 stores n_point -10.
        /// </summary>
        public void SetNPoint(int Point)
        {
            N_Point = 0;
            _LigVte["pointflottant"] = 0;

            if (Point > 0)
            {
                if (IsCarte())
                {
                  TPoint OptionPoint = MetierCarteClient.MetierTypeCarteClient.GetOptionPoint();
                  if (OptionPoint != null)
                  {
                    if (OptionPoint.PointFlottant)
                    {
                      _LigVte["pointflottant"] = Point;
                      N_Point = 0;
                    }
                    else
                    {
                      N_Point = Point;
                      _LigVte["pointflottant"] = 0;
                    }
                  }
                }
            }
            else
            {
                if (Point < 0)
                {
                    N_Point = Point;
                }
            }
        }

        /// <summary>
        /// True when the points used exceed the points available, or when a valid loyalty-use
        /// settlement is larger than the item total.
        /// </summary>
        public bool IsErreurFid()
        {
            bool Retour = false;

            //si n_point superieur aux cumul dispos
            if (GetTotalPoint() - GetTotalPointUse() < 0)
            {
                Retour = true;
            }
            // Si somme utilisait plus grande que le montant à regler
            ModReg AModReg = RechercherReg(ComportementReglement.remfid_util, null);
            if (AModReg != null && AModReg.TagValide == false) AModReg = null;
            if (AModReg != null && AModReg.Rg > GetTotalDetail())
            {
                Retour = true;
            }
            return Retour;
        }

        /// <summary>
        /// Writes the loyalty discount amount to montantremise only when the settlement is valid.
        /// Otherwise the ref value is left as passed and false is returned.
        /// </summary>
        public bool IsFidActive(ref decimal montantremise)
        {
            ModReg AModReg = RechercherReg(ComportementReglement.remfid_util, null);
            if (AModReg != null)
            {
                if (!AModReg.TagValide) AModReg = null;
                else
                    montantremise = AModReg.Rg;
            }
            return AModReg != null;
        }
        /// <summary>
        /// Also accepts a settlement that was switched off through RFDesactive, so its amount can
        /// be shown again when it is switched back on.
        /// </summary>
        public bool IsFidDesActive(ref decimal montantremise)
        {
            ModReg AModReg = RechercherReg(ComportementReglement.remfid_util, null);
            if (AModReg != null)
            {
                if (!AModReg.TagValide && !AModReg.Desactivation) AModReg = null;
                else
                    montantremise = AModReg.Rg;
            }
            return AModReg != null;
        }
        /// <summary>
        /// Clears the Desactivation flag of the loyalty-use settlement. Without such a settlement
        /// the call does nothing, and the same holds for RFDesactive below.
        /// </summary>
        public void RFActive()
        {
            ModReg AModReg = RechercherReg(ComportementReglement.remfid_util, null);
            if (AModReg != null)
            {
                AModReg.Desactivation = false;
            }
        }
        public void RFDesactive()
        {
            ModReg AModReg = RechercherReg(ComportementReglement.remfid_util, null);
            if (AModReg != null)
            {
                AModReg.Desactivation = true;
            }
        }
        /// <summary>
        /// Finds or adds the loyalty discount settlement. A percentage takes priority: the gift
        /// info keeps only the percentage and Rg is left unchanged. Otherwise Rg takes the amount.
        /// </summary>
        private ModReg GestionRemiseRF(decimal? Montant, decimal? P100)
        {
            ModReg AModReg = RechercherRemise(ComportementReglement.RemFid);
            if (AModReg == null)
            {
                AModReg = AddModReg(ComportementReglement.RemFid, Montant);
            }
            ralrifen_Clients.MetierCarteClient.InfoCadeaux Infomodreg = new ralrifen_Clients.MetierCarteClient.InfoCadeaux();
            Infomodreg.Montant = Montant;
            Infomodreg.Pourcentage = P100;
            if (Infomodreg.Pourcentage != null)
            {
                Infomodreg.Montant = null;
            }
            else
            {
                AModReg.Rg = (decimal)Montant;
            }
            AModReg.InfoCadeaux = Infomodreg;
            // Only an amount of exactly 0 marks the discount invalid. A null amount compares
            // unequal to 0, so the discount stays valid.
            AModReg.TagValide = Montant == 0 ? false : true;
            return AModReg;
        }

        /// <summary>
        /// Finds or adds the RU discount settlement.
        /// </summary>
        private ModReg GestionRemiseRU(decimal Montant)
        {
            ModReg AModReg = RechercherRemise(ComportementReglement.RemRu);
            if (AModReg == null)
                AModReg = AddModReg(ComportementReglement.RemRu, Montant);

            // en mode autoannulation on force la remise directement
            if (ArretAutoTraitement())
            {
                AModReg.TagValide = AModReg.Rg != 0;
                return AModReg;
            }
            AModReg.Rg = Montant;
            AModReg.TagValide = Montant != 0;
            return AModReg;
        }

        /// <summary>
        /// Caps a discount at the ticket amount, taking the sign into account. With Rg 50 and
        /// amount 30 the result is 30. With Rg -50 and amount -30, -50 is below -30, so -30 is
        /// returned. With Rg 20 and amount 30 the result is 20.
        /// </summary>
        private decimal ControlRemise(decimal Rg, decimal MontantDebit)
        {
            if (Rg >= 0 && MontantDebit >= 0)
            {
                if (Rg > MontantDebit)
                    return MontantDebit;
            }
            else
            {
                if (Rg < MontantDebit)
                    return MontantDebit;
            }

            return Rg;
        }

    }
}
