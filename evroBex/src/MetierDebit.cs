/*
 * Manages a sale ticket's links to customers and vouchers. It builds the automatic voucher created
 * at the end of a ticket from its lines, and adds prepaid-card sale, payment and recharge lines.
 * It adds voucher payments and shares the ticket total among them, attaches a customer card
 * together with the member's vouchers, accounts and prepaid cards, and computes loyalty point and
 * gift totals. Most methods share the ticket row in _LigVte (its "no_carte" and "no_ligvte" values
 * and "modreg" child rows) and the sale day object, which supplies store, sale date, currency and
 * parameters. Loading a card first clears the previous client data through LoadFromCarteClient.
 * AddCarte then resets gifts, removes payments tied to another member and recomputes fidelity.
 * Card fields and voucher recalculation are guarded by lock(this).
 */
using logger;
using ralrifen_GestionStock;
using ralrifen_GestionStock.Metier.Vente;
using ralrifen_GestionStock.QueVeuxTu;
using ralrifen_Clients;
using evroBex.Files;
using RepCommon;
using RepGestionBase;
using RepMetier;
using System;
using System.Collections.Generic;
using TemplateObjet;
using ralrifen_Systeme;
using System.Text;
using RepGestionSQL;
using System.Data;
using ralrifen_GestionStock.Metier;
using System.Linq;
using LoadResources;
using Parametre;
using Filters;
namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
		#region Variables
		/// <summary>
		/// Prepaid cards of the current member; replaced as a whole under lock when a member card
		/// is read, and emptied in place by ClearClient.
		/// </summary>
		private List<MetierCPCarte> _ListeCPCarte;
        /// <summary>
        /// Nesting depth of the voucher redistribution in RecalculMontantBon; redistribution runs
        /// only while it is below 2 and is decremented in a finally block.
        /// </summary>
        private int _reentrance;
        /// <summary>
        /// Customer card attached to the ticket, or null when none; IsMembre and the point totals
        /// read it.
        /// </summary>
        private MetierCarteClient _MetierCarteClient;
		/// <summary>
		/// Base point count returned by GetTotalPoint for stock and flow card types.
		/// </summary>
		private int _Totalpoint;
		/// <summary>
		/// Ticket row; its "no_carte" and "no_ligvte" columns and its "modreg" child tables are
		/// read and written throughout this class.
		/// </summary>
		internal RepMetier.TClassTable _LigVte;
		/// <summary>
		/// Sale day context supplying store number, sale date, currency, rounding, auto-voucher
		/// parameters and prepaid-card parameters.
		/// </summary>
		MetierJourneeVente _MetierJourneeVente;
        /// <summary>
        /// Parameter source for the non-splittable gift voucher flag and the local decimal size,
        /// rounding threshold and behaviour.
        /// </summary>
        ParamsControl.IParamsValues _ParamsValues;
		private Boolean _Annulation;
		private Boolean FinDebit = false;
		private byte _GroupeEdit;
		private bool _IFEntrant;
		internal long NumeroTmp = -1;
		private bool IsPause;

        #endregion
        #region Funtions PET
        /// <summary>
        /// Returns a list holding one end-of-ticket voucher when the auto-voucher rules give a
        /// positive value, otherwise an empty list; the voucher is also linked to the ticket row.
        /// </summary>
        private List<MetierBon> ChequeAutoFinDeTicket(ContexteMetier ContexteMetier)
        {
            List<MetierBon> ListBon = new List<MetierBon>();
            // Without auto-voucher parameters for the day there is nothing to compute.
            if(this._MetierJourneeVente._MetierParamCHAuto == null)
            {
                return ListBon;
            }
            TOptionChAuto ChAutoOption = this._MetierJourneeVente._MetierParamCHAuto.OptionChAuto;
            if(ChAutoOption.TypeChAuto != TypeChAuto.Aucun)
            {
                // An untagged fidelity payment is treated as absent, so it cannot block the
                // voucher through SansFidelite.
                decimal RemiseTicket = RechercherRemise();
                ModReg RTicketFid = RechercherRemise(ComportementReglement.Fidelite);
                if(RTicketFid != null && !RTicketFid.TagValide)
                {
                    RTicketFid = null;
                }
                // SansRemise blocks the voucher only when the ticket carries a discount, and
                // SansFidelite only when a valid fidelity payment exists.
                if (!ChAutoOption.SansRemise || RemiseTicket == 0)
                {
                    if (!ChAutoOption.SansFidelite || RTicketFid == null)
                    {
                        // Hold the model-variant and sub-family ids accepted by the filter; they
                        // stay empty when filtering is off.
                        System.Collections.Generic.HashSet<long> HashFam = new System.Collections.Generic.HashSet<long>();
                        System.Collections.Generic.HashSet<long> HashCrit = new System.Collections.Generic.HashSet<long>();

                        // With filtering on, the model-variant ids of all lines and the sub-family
                        // ids of non-variant lines are each run through a query restricted by the
                        // filter, and only the ids the query returns qualify.
                        if (ChAutoOption.Filtre)
                        {
                            FilterComponent Filter = ContexteMetier.CreateFilter();
                            Filter.XMLFilter = ChAutoOption.DonneeFiltre;
                            List<long> NosCritMod = new List<long>();
                            List<long> NosSousFamille = new List<long>();
                            foreach (DetVte Detail in this.GetDetVtes())
                            {
                                if (Detail.GetNoCritMod().HasValue)
                                {
                                    NosCritMod.Add(Detail.GetNoCritMod().Value);
                                }
                                if (Detail.IsCritMod == false)
                                {
                                    if (Detail.GetNoSousFamille().HasValue)
                                    {
                                        NosSousFamille.Add(Detail.GetNoSousFamille().Value);
                                    }
                                }
                            }

                            if (NosCritMod.Count > 0)
                            {
                                string sql = string.Format("SELECT no_critmod FROM critmod AS c LEFT JOIN modele AS m USING(no_modele) WHERE c.no_critmod IN ({0})", RepCommon.StringSQL.GenerationIN(NosCritMod));
                                Filter.FilterQuery(sql);
                                string SQLFiltre = Filter.SQLFilter;
                                // The filter condition is appended with AND; an empty filter keeps
                                // every listed id.
                                if (SQLFiltre != "") sql += " AND " + SQLFiltre;
                                ContexteMetier.SQLReader(sql, (data) =>
                                {
                                    if (!HashCrit.Contains(data.DataReader.GetInt64(0)))
                                    {
                                        HashCrit.Add(data.DataReader.GetInt64(0));
                                    }
                                });
                            }

                            if (NosSousFamille.Count > 0)
                            {
                                string sql = string.Format("SELECT sf.no_sous_famille FROM sous_famille AS sf WHERE sf.no_sous_famille IN ({0})",
                                    RepCommon.StringSQL.GenerationIN(NosSousFamille));

                                Filter.FilterQuery(sql);
                                string SQLFiltre = Filter.SQLFilter;
                                if (SQLFiltre != "") sql += " AND " + SQLFiltre;
                                ContexteMetier.SQLReader(sql, (data) =>
                                {
                                    if (!HashFam.Contains(data.DataReader.GetInt64(0)))
                                    {
                                        HashFam.Add(data.DataReader.GetInt64(0));
                                    }
                                });
                            }
                        }
                        // MontantSeuil decides which tier is reached, while MontantTotal is the
                        // base a percentage voucher is computed on.
                        decimal MontantSeuil = 0;
                        decimal MontantTotal = 0;
                        foreach (DetVte Detail in GetDetVtes())
                        {
                            // With filtering, a line that is neither RFS nor a model variant
                            // counts only when ArtErr is set; a variant line needs its id in
                            // HashCrit and any other line needs its sub-family in HashFam.
                            if (ChAutoOption.Filtre == true)
                            {
                                if ((Detail.IsVteRFS == false) && (Detail.IsCritMod == false))
                                {
                                    if (ChAutoOption.ArtErr == false)
                                    {
                                        continue;
                                    }
                                }
                                else if (Detail.IsCritMod)
                                {
                                    if (!HashCrit.Contains(Detail.GetNoCritMod().Value))
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (!HashFam.Contains(Detail.GetNoSousFamille().Value))
                                    {
                                        continue;
                                    }
                                }
                            }

                            // Example with a 60 normal line and a 40 promo line: TTC gives
                            // threshold 100 and base 100, HorsPromo gives 60 and 60, TTC_HT gives
                            // 100 and 60. Any other mode leaves both at zero.
                            switch (ChAutoOption.CalculChAuto)
                            {
                                case CalculChAuto.CalculChAutoTTC:
                                    MontantSeuil += Detail.PVT;
                                    MontantTotal += Detail.PVT;
                                    break;
                                case CalculChAuto.HorsPromo:
                                    if (!Detail.IsSoldeOrPromo)
                                    {
                                        MontantSeuil += Detail.PVT;
                                        MontantTotal += Detail.PVT;
                                    }
                                    break;
                                case CalculChAuto.TTC_HT:
                                    MontantSeuil += Detail.PVT;
                                    if (!Detail.IsSoldeOrPromo)
                                    {
                                        MontantTotal += Detail.PVT;
                                    }
                                    break;
                            }

                        }
                        // Tiers are scanned from the last index down, so the highest-index tier
                        // whose threshold is reached is the one applied.
                        decimal ValeurBon = 0;
                        switch (ChAutoOption.TypeChAuto)
                        {

                            // Fixed amount per tier; when the last tier is reached and Repeat is
                            // set, its amount is multiplied by the whole number of times its
                            // threshold fits. Example: threshold 50, amount 5, base 130 gives
                            // Truncate(2.6) = 2, so 10. A non-positive last threshold leaves the
                            // value at 0.
                            case TypeChAuto.SeuilType:
                                for (int SeuilIndex = ChAutoOption.NbPalier - 1; SeuilIndex >= 0; SeuilIndex--)
                                {
                                    if (ChAutoOption.Paliers[SeuilIndex].Seuil <= MontantSeuil)
                                    {
                                        if ((SeuilIndex == ChAutoOption.NbPalier - 1) && ChAutoOption.Repeat)
                                        {
                                            if (ChAutoOption.Paliers[SeuilIndex].Seuil <= 0) { break; }
                                            ValeurBon = (Math.Truncate(MontantSeuil / ChAutoOption.Paliers[SeuilIndex].Seuil) * ChAutoOption.Paliers[SeuilIndex].Remise);
                                            break;
                                        }
                                        else
                                        {
                                            ValeurBon = (ChAutoOption.Paliers[SeuilIndex].Remise);
                                            break;
                                        }
                                    }
                                }
                                break;
                            // Here the value is the tier's percentage, not an amount; it is stored
                            // below with SetBonP100.
                            case TypeChAuto.RemiseDuPourcentage:
                                for (int SeuilIndex = ChAutoOption.NbPalier - 1; SeuilIndex >= 0; SeuilIndex--)
                                {
                                    if (ChAutoOption.Paliers[SeuilIndex].Seuil <= MontantSeuil)
                                    {
                                        ValeurBon = ChAutoOption.Paliers[SeuilIndex].Remise;
                                        break;
                                    }
                                }
                                break;
                            // Percentage of MontantTotal, rounded with the option's rounding to
                            // the user's decimal size. Example: base 60 at 10 gives 6.
                            case TypeChAuto.Pourcentage:
                                for (int SeuilIndex = ChAutoOption.NbPalier - 1; SeuilIndex >= 0; SeuilIndex--)
                                {
                                    if (ChAutoOption.Paliers[SeuilIndex].Seuil <= MontantSeuil)
                                    {
                                        ValeurBon = ChAutoOption.Arrondi.Round((MontantTotal * ChAutoOption.Paliers[SeuilIndex].Remise) / 100, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                                        break;
                                    }
                                }
                                break;
                        }

                        // A zero or negative value creates no voucher.
                        if (ValeurBon > 0)
                        {
                            // The emission date starts as the sale date and the currency is the
                            // store's parity currency.
                            MetierBon BonFin = new MetierBon();
                            BonFin.SetBonDateEmis(ContexteMetier, this._MetierJourneeVente.GetEntVteDateVte());
                            BonFin.SetBonNoMonnaies(this._MetierJourneeVente.MonnaiesMagasin.GetPariteNoMonnaies());
                            switch (ChAutoOption.TypeChAuto)
                            {

                                case TypeChAuto.SeuilType:
                                    BonFin.SetBonMontant(ValeurBon);
                                    break;
                                case TypeChAuto.Spec:
                                    BonFin.SetBonMontant(ValeurBon);
                                    break;
                                case TypeChAuto.Pourcentage:
                                    BonFin.SetBonMontant(ValeurBon);
                                    break;
                                case TypeChAuto.RemiseDuPourcentage:
                                    BonFin.SetBonP100(ValeurBon);
                                    break;
                            }
                            // The new voucher is typed CH, and bit 2 is OR'ed into its flags so
                            // existing flags are kept.
                            BonFin.SetBonTypeBon(ContexteMetier, TemplateObjet.TType_Bon.CH);
                            BonFin.SetBonLibelle(LoadPack.StringFormat("Création en fin de ticket : {0:d}", BonFin.GetBonDateEmis()));
                            BonFin.SetBonFlag(2 | BonFin.GetBonFlag());
                            // A member's voucher is tied to the member number, so
                            // SuppressionRegClient can later match or remove it.
                            if (IsMembre())
                            {
                                BonFin.SetBonNoMembre(this.MetierCarteClient.GetCarteClientNoMembre());
                            }
                            ListBon.Add(BonFin);
                            // The voucher is added to the list and linked to the ticket row before
                            // its dates are adjusted; both refer to the same object.
                            _LigVte.LienTClassTable("no_ligvte", BonFin);
                            #region validiter delai surtout date fixe

                            // DD settings drive the emission date and DF settings the validity
                            // date. When EnJour is set with 0 days, the date is left as is. With
                            // EnJour the date is the sale date plus N days, otherwise the fixed
                            // date. Example: DFEnJour with DFNJour 30 makes the voucher valid
                            // until 30 days after the sale.
                            if (ChAutoOption.DDEnJour == false || ChAutoOption.DDNJour != 0)
                            {
                                if (ChAutoOption.DDEnJour)
                                {
                                    BonFin.SetBonDateEmis(ContexteMetier, this.MetierJourneeVente.GetEntVteDateVte().AddDays(ChAutoOption.DDNJour));
                                }
                                else
                                {
                                    BonFin.SetBonDateEmis(ContexteMetier, ChAutoOption.DDDateFixe);
                                }
                            }

                            if (ChAutoOption.DFEnJour == false || ChAutoOption.DFNJour != 0)
                            {
                                if (ChAutoOption.DFEnJour)
                                {
                                    BonFin.SetBonDateValidite(this.MetierJourneeVente.GetEntVteDateVte().AddDays(ChAutoOption.DFNJour));
                                }
                                else
                                {
                                    BonFin.SetBonDateValidite(ChAutoOption.DFDateFixe);
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
            return ListBon;
        }
        #endregion
        #region Variables PET
        private MetierDebit.Vendeur _Vendeur;
        private ListeBons _ListeBons;
        private EnComptes _EnComptes;
        #endregion
		#region Ajout CPCarte

        /// <summary>
        /// Returns the list reference itself under lock, so callers see later in-place changes such
        /// as ClearClient.
        /// </summary>
        public List<MetierCPCarte> LCPCarte
        {
            get { lock (this) { return this._ListeCPCarte; } }
        }


        /// <summary>
        /// Adds a prepaid-card sale line for the card's parameter and returns it. Returns null when
        /// no article size matches, and throws UEG_Exception when the parameter is unknown to the
        /// sale day.
        /// </summary>
        public DetVte AddCPCarte(ContexteMetier ContexteMetier, RetourCarteInterne CarteInterne)
        {
            if (this._MetierJourneeVente._DicParam.ContainsKey(CarteInterne.No_CP_Param))
            {

                long? No_LibTaille;
                long No_Critmod = this._MetierJourneeVente._DicParam[CarteInterne.No_CP_Param].GetCPParamNoCritMod();
                string Code;
                No_LibTaille = null;
                Code = "";
                // Lists the sizes of the card's model in the current store that have a type 0
                // code, one row per size and price with the highest code, in size order.
                StringBuilder SQL = new StringBuilder();
                SQL.Append("SELECT ");
                SQL.Append("a.no_libtaille, a.pva, MAX(c.code) ");
                SQL.Append("FROM article AS a ");
                SQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
                SQL.Append("LEFT JOIN critcode AS cc ON(cc.no_libtaille = a.no_libtaille AND cc.no_critmod = a.no_critmod) ");
                SQL.Append("LEFT JOIN code AS c ON(cc.no_code = c.no_code) ");
                SQL.AppendFormat("WHERE a.no_magasin = '{0}' AND a.no_critmod = '{1}' AND c.type = 0 ", this._MetierJourneeVente.GetEntVteNoMagasin(), No_Critmod);
                SQL.Append("GROUP BY a.no_libtaille, a.pva, lt.ordre ");
                SQL.Append("ORDER BY lt.ordre ");


                ContexteMetier.SQLReader(SQL.ToString(), (data) =>
                {
                    // The first row is the default, and any later row whose price equals the card
                    // value replaces it, the last match winning. Example: prices 10, 20, 50 with
                    // value 20 pick the 20 size; value 30 keeps the first row.
                    if (No_LibTaille == null)
                    {
                        No_LibTaille = data.DataReader.GetInt64(0);
                        Code = data.DataReader.GetString(2);
                    }
                    if (data.DataReader.GetDecimal(1) == CarteInterne.Valeur)
                    {
                        No_LibTaille = data.DataReader.GetInt64(0);
                        Code = data.DataReader.GetString(2);
                    }
                });
                // When the query returns no rows, no line is added.
                if (No_LibTaille != null)
                {
                    // The line is added as a card deposit, quantity 1, priced at the card value
                    // whatever the article price. The prepaid card record is then created or
                    // loaded on the line.
                    DetVte Detail = AddDetail(ContexteMetier, No_Critmod, No_LibTaille, Code, ralrifen_GestionStock.QueVeuxTu.TAction.DepotCarte, 1, CarteInterne.Valeur);
                    Detail.CreateOrLoadCPCarte(ContexteMetier, CarteInterne.No_CP_Carte);
                    return Detail;
                }
            }
            else
            {
                throw new UEG_Exception(0x01000093);
            }
            return null;

        }


        /// <summary>
        /// Adds a "cpp" payment line backed by the prepaid card; No_CP_Carte must have a value. The
        /// amount is set only after the card is attached.
        /// </summary>
        public ModReg AddRegCPCarte(ContexteMetier ContexteMetier, RetourCarteInterne CarteInterne)
        {
            ModReg ModReg = AddModReg("cpp");
            ModReg.MetierCPCarte = MetierCPCarte.LoadFromCPCarte(ContexteMetier, CarteInterne.No_CP_Carte.Value);
            ModReg.SetMontant();
            return ModReg;
        }

        #endregion
        #region Recharger CPCarte

        /// <summary>
        /// Mode Paiment avec le montant
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="Montant"></param>
        /// <returns></returns>
        public ModReg AddRechargeCPCarte(ContexteMetier ContexteMetier, long No_CP_Carte,decimal? Montant =null)
        {
            // Adds an "rpp" recharge payment line, looking up the card by number; a null amount is
            // passed through to the lookup.
            ModReg ModReg = AddModReg("rpp");
            ModReg.RechercheCPCarte(ContexteMetier, No_CP_Carte, Montant);
            return ModReg;
        }
        /// <summary>
        /// Same as the overload above, but finds the card by its code.
        /// </summary>
        public ModReg AddRechargeCPCarte(ContexteMetier ContexteMetier, string code, decimal? Montant = null)
        {
            ModReg ModReg = AddModReg("rpp");
            ModReg.RechercheCPCarte(ContexteMetier, code, Montant);
            return ModReg;
        }

        #endregion
        #region ListeCPCarte
        /// <summary>
        /// Ids of the member's prepaid cards for the current store that are out of quarantine and
        /// have started by the sale date. Their validity must be unset or not earlier than one
        /// month before the sale date, so a card expired two weeks ago is still listed. Each card
        /// is then loaded one by one.
        /// </summary>
        private List<MetierCPCarte> LoadListCPCarte(ContexteMetier ContexteMetier, long No_Membre)
        {

            List<long> ListIDCPCarte = new List<long>();
			ContexteMetier.SQLReader(
					string.Format("SELECT no_cp_carte " +
                        "FROM cp_carte " +
                        "LEFT JOIN cp_magasin USING(no_cp_param) " +
                        "WHERE no_membre = {0} and (date_validite is null or date_validite >= '{1}') and quarantaine = 0 and date_depart <= '{2}' AND no_magasin = {3}",
                        No_Membre, RepCommon.StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte().AddMonths(-1)), RepCommon.StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte()), this._MetierJourneeVente.GetEntVteNoMagasin()),
					(data) =>	 ListIDCPCarte.Add(data.DataReader.GetInt64(0)));

            List<MetierCPCarte> ListMetierCPCarte = new List<MetierCPCarte>();
            foreach (long No_CP_Carte in ListIDCPCarte)
            {
                ListMetierCPCarte.Add(MetierCPCarte.LoadFromCPCarte(ContexteMetier, No_CP_Carte));
            }
            return ListMetierCPCarte;

        }
        #endregion
        #region ModReg de bon
        public ModReg AddBonModReg(ContexteMetier ContexteMetier, String Code_Bon)
        {
            // The code is trimmed, leading zeros are removed and quotes are doubled before the
            // lookup. Example: " 000123" is searched as "123". Returns null when no voucher has
            // that code.
            long? No_Bon = (long?)ContexteMetier.SQLReader(string.Format("SELECT no_bon FROM bon LEFT JOIN code USING(no_code) WHERE code = '{0}'", Code_Bon.Trim().TrimStart('0').Replace("'", "''")));
            if (No_Bon != null)
            {
                return this.AddBonModReg(ContexteMetier, No_Bon.Value);
            }
            return null;
        }

        /// <summary>
        /// Adds a payment line for a voucher and returns it, or returns null when the voucher's
        /// currency differs from the sale day currency.
        /// </summary>
        public ModReg AddBonModReg(ContexteMetier ContexteMetier, long no_bon)
        {
            MetierBon metierBon = MetierBon.LoadFromBon(ContexteMetier, no_bon);
            ModReg NouveauModReg;

            if (metierBon.GetBonNoMonnaies() != this._MetierJourneeVente.GetNoMonnaies().Value)
            {
                return null;
            }
            // If a payment of the same type already holds a voucher with the same code, it is
            // recalculated and returned instead of adding a duplicate.
            foreach (TClassTable ligne in (TClassTable[])this._LigVte.GetTables("modreg"))
            {
                ModReg Reg = new ModReg(this, ligne);
                if (Reg.TypeReglement == metierBon.GetTypeReglementBon())
                {
                    MetierBon bon = Reg.GetMetierRetourBon();
                    if (bon != null && metierBon.GetBonCode() == bon.GetBonCode())
                    {
                        this.RecalculMontantBon(Reg);
                        return Reg;
                    }
                }
            }

            // The new payment takes the voucher's payment type with the Positive bit OR'ed in and
            // starts at 0. Its EvRg event recalculates the voucher amount each time it fires.
            NouveauModReg = this.AddModReg((ComportementReglement)((int)metierBon.GetTypeReglementBon() | (int)ComportementReglement.Positive), 0);
            NouveauModReg.EvRg += delegate (object sender, EventArgs e)
            {
                ModReg Reg = (ModReg)sender;
                this.RecalculMontantBon(Reg);
            };

            NouveauModReg.SetBon(metierBon);

            this.RecalculMontantBon(NouveauModReg);
            return NouveauModReg;
        }

        /// <summary>
        /// Sets the amount of a voucher payment. Nothing changes when the ticket is cancelled,
        /// already has a row number or ArretAutoFinDebit holds, and fidelity is recomputed at the
        /// end of every other call.
        /// </summary>
        private void RecalculMontantBon(ModReg modreg)
        {
            if (this.GetAnnulation() || this._LigVte["no_ligvte"] != null || ArretAutoFinDebit())
            {
                return;
            }
            MetierBon bon = modreg.GetMetierRetourBon();
            switch (bon.GetBonTypeBon())
            {
                // Credit-note, purchase and CT vouchers always pay their full amount.
                case TType_Bon.AV:
                case TType_Bon.BA:
                case TType_Bon.CT:
                    modreg._ModReg["rg"] = bon.GetBonMontant();
                    break;
                default:
                    // In import mode a voucher pays its full amount.
                    if (this._MetierJourneeVente.Importation && !ArretAutoFinDebit() && this._LigVte["no_ligvte"] == null)
                    {
                        modreg._ModReg["rg"] = bon.GetBonMontant();
                        break;
                    }
                    // A gift voucher pays its full amount unless the non-splittable setting is on,
                    // in which case it joins the shared distribution below.
                    if (bon.GetBonTypeBon() == TType_Bon.FD && !this._ParamsValues.GetBool("ParamsChequecadeauNonSecable"))
                    {
                        modreg._ModReg["rg"] = bon.GetBonMontant();
                        break;
                    }
                    // The depth counter allows at most two nested passes. A deeper call skips
                    // redistribution, leaves the amount unchanged and still reaches AddFidelite.
                    lock (this)
                    {
                        if (this._reentrance < 2)
                        {
                            this._reentrance++;
                            try
                            {

                                List<KeyValuePair<ModReg, MetierBon>> Listbon = new List<KeyValuePair<ModReg, MetierBon>>();


                                // Gathers the CH vouchers, plus gift vouchers when the
                                // non-splittable setting is on, from all payment lines of the
                                // ticket.
                                foreach (TClassTable ligne in (TClassTable[])this._LigVte.GetTables("modreg"))
                                {

                                    ModReg Reg = new ModReg(this, ligne);
                                    MetierBon b = Reg.GetMetierRetourBon();
                                    if (b != null)
                                    {
                                        if (b.GetBonTypeBon() == TType_Bon.CH || (b.GetBonTypeBon() == TType_Bon.FD && this._ParamsValues.GetBool("ParamsChequecadeauNonSecable")))
                                        {
                                            Listbon.Add(new KeyValuePair<ModReg, MetierBon>(Reg, b));
                                        }
                                    }

                                }



                                // Sorts by the amount each voucher gives on a base of 0, so
                                // smaller vouchers are served first.
                                Listbon.Sort((x, y) => { return x.Value.GetBonMontant(0, this._MetierJourneeVente.GetArrondiRemise(), this._ParamsValues.LocalComportement.TailleDecimal).CompareTo(y.Value.GetBonMontant(0, this._MetierJourneeVente.GetArrondiRemise(), this._ParamsValues.LocalComportement.TailleDecimal)); });

                                decimal TotalAvantCalcul = this.GetTotalDetail() - GetTotalRegNegatif(modreg) - RechercherRemiseSansRemiseP100();
                                decimal TotalDivisible = this.GetTotalDetail() - GetTotalRegNegatif(modreg);
                                decimal TotalRestant = TotalDivisible;
                                foreach (KeyValuePair<ModReg, MetierBon> item in Listbon)
                                {
                                    item.Key._ModReg["rg"] = item.Value.GetMontant(TotalAvantCalcul, ref TotalDivisible, TotalRestant, this._MetierJourneeVente.GetArrondiRemise(), this._ParamsValues.LocalComportement.TailleDecimal, this._ParamsValues.GetBool("ParamsChequecadeauNonSecable"), this._ParamsValues.LocalComportement.OptionVente.SeuilRb);
                                    ModReg Reg = new ModReg(this, item.Key._ModReg);
                                    // A voucher payment is tagged valid only when it received a
                                    // non-null, non-zero amount.
                                    Reg.TagValide = item.Key._ModReg["rg"] != null && ((decimal)item.Key._ModReg["rg"]) != 0;
                                }
                                // When no voucher was shared, the payment being recalculated falls
                                // back to its voucher's full amount.
                                if (Listbon.Count > 0)
                                {
                                    break;
                                }
                                modreg._ModReg["rg"] = bon.GetBonMontant();
                                break;
                            }
                            finally
                            {
                                this._reentrance--;
                            }

                        }
                    }
                    break;
            }
            this.AddFidelite();
        }

        #endregion
        #region Generation des metiers Bon

        /// <summary>
        /// ModReg en metierBon 
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <returns></returns>
        public List<MetierBon> GetBonDebit(ContexteMetier ContexteMetier)
        {
            // Collects the vouchers that the payment lines create, then appends the vouchers held
            // in _Listbon.
            List<MetierBon> Bon = new List<MetierBon>();
            foreach (ModReg ModReg in GetModRegs())
            {
                MetierBon Retour = ModReg.GetMetierCreateBon(ContexteMetier);
                if (Retour != null)
                {
                    Bon.Add(Retour);
                }
            }
            Bon.AddRange(this._Listbon);
            return Bon;

        }
        #endregion

        #region Carte Client

        /// <summary>
        /// Tests the ticket row's card number, not the card object.
        /// </summary>
        public Boolean IsCarte()
        {
            return (_LigVte["no_carte"] != null);
        }
        public Boolean IsMembre()
        {
            return (_MetierCarteClient != null && _MetierCarteClient.IsMembre());
        }
        /// <summary>
        /// Renvoie le metier de la carte
        /// </summary>
        public MetierCarteClient MetierCarteClient
        {
            get { lock(this) { return this._MetierCarteClient; } }
        }


        /// <summary>
        /// Loads just that card and attaches the first element of the result.
        /// </summary>
        public MetierCarteClient AddCarte(ContexteMetier ContexteMetier, long No_Carte)
        {
            return AddCarte(ContexteMetier, LoadFromCarteClient(ContexteMetier, null, null, No_Carte)[0]);
        }

		/// <summary>
		/// Looks up cards by the first given criterion and sorts them into normal, archived and
		/// unknown for the store and sale date. The first normal card is attached, else the first
		/// archived, else the first unknown, else null is returned with nothing attached.
		/// </summary>
		public MetierCarteClient AddCarte(ContexteMetier ContexteMetier,long? No_FamilleClient = null,long? No_Membre = null,long? No_Carte = null,string CodeCarte = null,string Mail =null)
		{
            
            List<MetierCarteClient> Inconnu = null;
            List<MetierCarteClient> Archive = null;
            List<MetierCarteClient> Normale = null;


            TriDesCarte(ContexteMetier, LoadFromCarteClient(ContexteMetier, No_FamilleClient, No_Membre, No_Carte, CodeCarte, Mail), out Normale, out Archive, out Inconnu, this._MetierJourneeVente.GetEntVteNoMagasin(), this._MetierJourneeVente.GetEntVteDateVte());
           
            
            if (Normale.Count >= 1)
            {
                return AddCarte(ContexteMetier, Normale[0]);
            }
            else if (Archive.Count >=1)
            {
                return AddCarte(ContexteMetier, Archive[0]);
            }
            else if (Inconnu.Count >= 1)
            {
                return AddCarte(ContexteMetier, Inconnu[0]);
            }
            
            return null;
        }

		/// <summary>
		/// Attaches a card, or detaches with null, and returns the argument. With a card already
		/// present, a non-null card replaces it only when its card number or card magic id differ,
		/// so scanning the same card twice changes nothing.
		/// </summary>
		public MetierCarteClient AddCarte(ContexteMetier ContexteMetier, MetierCarteClient MetierCarteClient)
		{
            
			lock (this)
			{
                bool update = false;
				if (IsCarte () && MetierCarteClient != null)
				{
                    // Si on scanne 2 fois la même carte
                    if ((_MetierCarteClient.GetCarteNoCarte() != MetierCarteClient.GetCarteNoCarte()) || (_MetierCarteClient.GetPrincipalMagicField("no_carte").MagicID != MetierCarteClient.GetPrincipalMagicField("no_carte").MagicID)) 
                    {
					    _MetierCarteClient = MetierCarteClient;
                        update = true;

                    }
				}
				else
				{
                    _MetierCarteClient = MetierCarteClient;
                    update = true;
                    
				}
                if (update)
                {
                    if (_MetierCarteClient != null)
                    {
                        this._LigVte["no_carte"] = _MetierCarteClient.GetCarteClientNoCarte();
                        // Here the parameter and the field refer to the same card.
                        SetLigVteCodePostal(MetierCarteClient.GetMembreCodePostal());
                        // The ticket lines are filtered again, since card-dependent rules may now
                        // apply.
                        this.Filtrage(ContexteMetier, this.GetDetVtes());
                    }
                    else
                    {
                        // Detaching clears the card number and empties the member's vouchers,
                        // accounts, prepaid cards and counters.
                        this._LigVte["no_carte"] = null;
                        ClearClient();
                    }

                    // Remise et cadeaux du tickets
                    this.ResetCadeaux();
                    
                    // Gifts are reset, payments tied to another member are dropped and fidelity is
                    // recomputed after any change of card.
                    this.SuppressionRegClient();
                    this.AddFidelite();
                }
            }
            return MetierCarteClient;
		}
        /// <summary>
        /// Clear les info de la carte
        /// </summary>
        private void ClearClient()
        {
            _ListeBons.Clear();
            _EnComptes.Clear();
            _ListeCPCarte.Clear();
            this.CompteurAZero();
            this.SetLigVteCodePostal("");
        }
        /// <summary>
        /// Suppression de règlement marquer client selon nos options
        /// </summary>
        /// <param name="Force">force la suppression des règlements client</param>
        internal void SuppressionRegClient(Boolean Force = false)
        {
            foreach (ModReg Reg in this.GetModRegs(false))
            {
                MetierBon b = Reg.GetMetierRetourBon();
                if (b != null)
                {
                    if (b.GetBonNoMembre().HasValue || Force)
                    {
                        if ((!IsMembre() || (MetierCarteClient.GetCarteClientNoMembre() != b.GetBonNoMembre())) || Force)
                        {
                            Reg.Remove();
                            continue;
                        }
                    }
                }
                if (Reg.MetierCPCarte != null) {
                    if ((!IsMembre() || (Reg.MetierCPCarte.GetCPCarteNoMembre() != MetierCarteClient.GetCarteClientNoMembre())) || Force)
                    {
                        Reg.Remove();
                        continue;
                    }
                }
                // Fidelity payments are kept but reset to no gift, zero amount and not tagged, so
                // AddFidelite can rebuild them.
                if (Reg.TypeReglement == ComportementReglement.Fidelite) {
                    lock (Reg)
                    {
                        Reg.InfoCadeaux = null;
                        Reg.Rg = 0;
                        Reg.TagValide = false;
                    }
                }
            }
        }
		/// <summary>
		/// Clears the previous client data first, even when nothing is found, then loads cards by
		/// the first criterion present in this order: member, customer family, card code, mail,
		/// card number. Only the first card found has its member data loaded.
		/// </summary>
		public List<MetierCarteClient> LoadFromCarteClient(ContexteMetier ContexteMetier,
			long? No_FamilleClient = null, long? No_Membre = null, long? No_Carte = null, string CodeCarte =null, string Mail =null)
		{
            ClearClient();
				
            List<ralrifen_Clients.MetierCarteClient> ListMetierCarteClient = null;
			if (No_Membre != null)
			{
                ListMetierCarteClient = ralrifen_Clients.MetierCarteClient.LoadFromCarteClient(ContexteMetier, null, No_Membre, null, null, null);
            }
			else if (No_FamilleClient != null)
			{
                ListMetierCarteClient = ralrifen_Clients.MetierCarteClient.LoadFromCarteClient(ContexteMetier, No_FamilleClient);
            }
			else if (CodeCarte != null)
			{
                ListMetierCarteClient = ralrifen_Clients.MetierCarteClient.LoadFromCarteClient(ContexteMetier, null, null, null, CodeCarte);
            }
			else if(Mail != null)
			{
                ListMetierCarteClient = ralrifen_Clients.MetierCarteClient.LoadFromCarteClient(ContexteMetier, null, null, null, null, Mail);
            }
			else if (No_Carte != null)
			{
                // Load juste la carte
                ListMetierCarteClient = new List<ralrifen_Clients.MetierCarteClient>();
                ListMetierCarteClient.Add(ralrifen_Clients.MetierCarteClient.LoadFromCarteClient(ContexteMetier, No_Carte.Value, null));
			}
            if (ListMetierCarteClient.Count > 0)
            {
                _LectureBonEtCarteCP(ContexteMetier, ListMetierCarteClient[0]);
            }


            return ListMetierCarteClient;




		}
        /// <summary>
        /// Lecture des données client aprés le Load de la carte
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="MetierCarteClient"></param>
        private void _LectureBonEtCarteCP(ContexteMetier ContexteMetier, MetierCarteClient MetierCarteClient)
		{
            // Only a member card loads vouchers, accounts and prepaid cards. The three loads run
            // outside the lock and the results are swapped in together under it.
            if (MetierCarteClient.IsMembre())
            {
                ListeBons ListBons = LoadListeBons(ContexteMetier, (long)MetierCarteClient.GetCarteClientNoMembre());
                EnComptes EnComptes = LoadEnComptes(ContexteMetier, (long)MetierCarteClient.GetCarteClientNoMembre());
                List<MetierCPCarte> ListCPCarte = LoadListCPCarte(ContexteMetier, (long)MetierCarteClient.GetCarteClientNoMembre());
                lock (this)
                {
                    _ListeBons = ListBons; 
                    _EnComptes = EnComptes;
                    _ListeCPCarte = ListCPCarte;             
                }
            }
            

        }
        #endregion
        #region Points 

        /// <summary>
        /// Returns 0 without a card or for the NONE card type, the base points for STOCK, and the
        /// base points plus the floating points still valid on the sale date for FLUX.
        /// </summary>
        public int GetTotalPoint()
		{
			int points = 0;
			if (this.IsCarte()) {
				switch (this.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte)
				{
					case TypeCarte.NONE :
						break;
					case TypeCarte.STOCK :
						points = this._Totalpoint;
						break;
					case TypeCarte.FLUX :
						points = this._Totalpoint + this.MetierCarteClient.GetPointFlottantRestant(this._MetierJourneeVente.GetEntVteDateVte());
						break;
				}
			}
			return points;
        }
        /// <summary>
        /// Counts points spent: quantity times points for each gift line, plus the gift payment's
        /// points when it is a cheque or is active and tagged. Example: 2 × 150 plus 500 gives 800.
        /// </summary>
        public int GetTotalPointUse()
        {
            int points = 0;

            if (this.IsCarte())
            {
                foreach (MetierDebit.DetVte detail in this.GetDetVtes())
                {
                    if (detail.InfoCadeaux != null)
                    {
                        points += detail.QT_Vte * detail.InfoCadeaux.Point;
                    }
                }
                MetierDebit.ModReg regCadeaux = this.RechercherReg(ComportementReglement.Cadeaux);
                if (regCadeaux != null && regCadeaux.InfoCadeaux != null)
                {
                    if (regCadeaux.InfoCadeaux.cheque || (!regCadeaux.Desactivation && regCadeaux.TagValide))
                    {
                        points += regCadeaux.InfoCadeaux.Point;
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Get Nb articles cadeaux.
        /// </summary>
        /// <returns>Nb articles cadeaux.</returns>
        public int GetTotalArticleCadeaux()
        {
            // Sums quantities of gift lines, not the number of lines.
            int TotalArticleCadeaux = 0;

            foreach (MetierDebit.DetVte detail in GetDetVtes())
            {
                if (detail.InfoCadeaux != null)
                {
                    TotalArticleCadeaux += detail.QT_Vte;
                }
            }
            return TotalArticleCadeaux;
        }

        /// <summary>
        /// Get total montant bon cadeaux utilisés.
        /// </summary>
        /// <returns>Total montant bon cadeaux utilisés en décimal.</returns>
        public decimal GetTotalMontantBonCadeaux()
        {
            // Only a tagged gift payment whose gift carries an amount counts; otherwise the result
            // is 0.
            decimal MontantBonCadeaux = 0;
            MetierDebit.ModReg bonCadeaux = this.RechercherReg(ComportementReglement.Cadeaux);

            if (bonCadeaux != null && bonCadeaux.InfoCadeaux != null && bonCadeaux.TagValide)
            {
                if (bonCadeaux.InfoCadeaux.Montant != null)
                {
                    MontantBonCadeaux += (decimal)bonCadeaux.InfoCadeaux.Montant;
                }
            }

            return MontantBonCadeaux;
        }

        #endregion
    }
}
