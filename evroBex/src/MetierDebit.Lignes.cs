/*
 * Manages the lines of a sale and the gift data tied to its client-card payment. Lines are
 * "detvte" rows in _LigVte. The AddDetail overloads turn a barcode, an article id or a sub-family
 * into article, model and tax rows, then price the line from the sale and promo database functions
 * and from the requested TAction. GetDetVtes is the read path for the other methods: each call
 * drops quarantined rows and rebuilds _DicVte. Gift data sits on the payment that RechercherReg
 * finds for ComportementReglement.FullCarteclient, and on individual lines.
 */
using logger;
using evroBex.QueVeuxTu;
using ralrifen_GestionStock.QueVeuxTu;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepCommon.Rtf;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using ralrifen_Clients;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {

        /// <summary>
        /// Returns the percentage gift on the card payment. It returns 0 when there is no card
        /// payment, no gift info or no percentage, or when TagValide is false. An amount-only gift
        /// also gives 0.
        /// </summary>
        public Decimal GetTotalP100BonCadeaux()
        {
            Decimal retour = 0;
            ModReg reg = RechercherReg(ComportementReglement.FullCarteclient, null);
            if (reg != null && reg.InfoCadeaux != null && reg.InfoCadeaux.Pourcentage != null && reg.TagValide)
            {
                retour = reg.InfoCadeaux.Pourcentage.Value;
            }

            return retour;
        }

        /// <summary>
        /// Clears the gift on the card payment only; gift lines among the details stay, unlike
        /// ResetCadeaux, which removes both.
        /// </summary>
        public void RemoveCadeauBon()
        {
            ModReg reg = RechercherReg(ComportementReglement.FullCarteclient, null);
            if (reg != null && reg.InfoCadeaux != null)
            {
                reg.InfoCadeaux = null;
            }
        }

        /// <summary>
        /// Replaces the gift on the card payment with a new voucher (cheque set to true). An amount
        /// takes precedence over a percentage, so AddCadeauBonEnFin(10, 5) stores only Montant 10.
        /// With neither value the gift is cleared. Nothing is changed when no card payment exists.
        /// </summary>
        public void AddCadeauBonEnFin(decimal? montant = null, decimal? P100 = null)
        {
            var infocadeau = new MetierCarteClient.InfoCadeaux();
            var reg = RechercherReg(ComportementReglement.FullCarteclient, null);

            if (reg == null)
            {
                return;
            }

            if (montant.HasValue)
            {
                infocadeau.Montant = montant;
                infocadeau.cheque = true;
                reg.InfoCadeaux = infocadeau;
            }
            else if (P100.HasValue)
            {
                infocadeau.Pourcentage = P100;
                infocadeau.cheque = true;
                reg.InfoCadeaux = infocadeau;
            }
            else
            {
                reg.InfoCadeaux = null;
            }
        }

        /// <summary>
        /// True only for a card sale with a gift on any line or on the card payment. It calls
        /// GetDetVtes, so it also deletes quarantined lines and refills _DicVte.
        /// </summary>
        public bool IsCadeauxEnCours()
        {
            if (this.IsCarte() == true)
            {
                foreach (var detail in GetDetVtes())
                {
                    if (detail.InfoCadeaux != null)
                    {
                        return true;
                    }
                }
                var reg = RechercherReg(ComportementReglement.FullCarteclient, null);
                if (reg != null && reg.InfoCadeaux != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike IsCadeauxEnCours, this ignores the lines and whether the sale has a card: only a
        /// voucher (cheque true) on the card payment counts.
        /// </summary>
        public bool IsBonCadeaux()
        {
            var reg = RechercherReg(ComportementReglement.FullCarteclient, null);
            if (reg != null && reg.InfoCadeaux != null && reg.InfoCadeaux.cheque)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts from the card's own gifts. When the card type's action is Suppression, it appends
        /// a copy of the voucher on the card payment. The copy gets the payment's amount and
        /// percentage, with Point -1 and cheque true, so the payment's own object is not put in the
        /// list.
        /// </summary>
        public List<MetierCarteClient.InfoCadeaux> GetCadeaux()
        {
            List<MetierCarteClient.InfoCadeaux> cadeaux = new List<MetierCarteClient.InfoCadeaux>();

            if (this.IsCarte())
            {
                cadeaux.AddRange(this.MetierCarteClient.GetCadeaux());
                if (this.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Suppression)
                {
                    ModReg regCadeaux = RechercherReg(ComportementReglement.FullCarteclient, null);
                    if (regCadeaux != null && regCadeaux.InfoCadeaux != null && regCadeaux.InfoCadeaux.cheque)
                    {
                        var info = new MetierCarteClient.InfoCadeaux();
                        info.Pourcentage = regCadeaux.InfoCadeaux.Pourcentage;
                        info.Montant = regCadeaux.InfoCadeaux.Montant;
                        info.Point = -1;
                        info.cheque = true;
                        cadeaux.Add(info);
                    }
                }
            }

            return cadeaux;
        }

        /// <summary>
        /// Instance form of the sort: it takes the store number and sale date from the current sale
        /// header.
        /// </summary>
        public void TriDesCarte(
            ContexteMetier Contexte,
            List<MetierCarteClient> Cartes,
            out List<MetierCarteClient> CarteValide,
            out List<MetierCarteClient> CarteMagasin,
            out List<MetierCarteClient> AutreCarte
            )
        {
            TriDesCarte(
                Contexte,
                Cartes,
                out CarteValide,
                out CarteMagasin,
                out AutreCarte,
                this._MetierJourneeVente.GetEntVteNoMagasin(),
                this._MetierJourneeVente.GetEntVteDateVte()
                );
        }

        /// <summary>
        /// Splits the cards into three new lists and leaves the input list unchanged. Cards of
        /// another store go to AutreCarte. A store card goes to CarteMagasin when its quarantine is
        /// Active, or when its validity date is before the sale date and the peremption check is
        /// off. Every other store card goes to CarteValide.
        /// </summary>
        public static void TriDesCarte(
             ContexteMetier Contexte,
             List<MetierCarteClient> Cartes,
             out List<MetierCarteClient> CarteValide,
             out List<MetierCarteClient> CarteMagasin,
             out List<MetierCarteClient> AutreCarte,
             long no_magasin, DateTime DateVte
             )
        {
            List<MetierCarteClient> carteMagasin = new List<MetierCarteClient>();
            List<MetierCarteClient> cartevalide = new List<MetierCarteClient>();
            List<MetierCarteClient> autreCarte = new List<MetierCarteClient>();
            foreach (MetierCarteClient metierCarte in Cartes)
            {
                if (metierCarte.MetierTypeCarteClient.IsMagasin(no_magasin))
                {
                    // True only when Fidelisa is active and the "FidelisaPeremption" user setting
                    // is on; it is computed again for each store card.
                    var checkPeremption = FidelisaApi.IsFidelisa(Contexte.UserParams) && Contexte.UserParams.GetBool("FidelisaPeremption");

                    // && binds tighter than ||, so an active quarantine alone sends the card to
                    // CarteMagasin. Example: a card valid until yesterday, a sale today and the
                    // check off gives CarteMagasin; the same card with the check on and no
                    // quarantine gives CarteValide. A missing validity date never counts as
                    // expired.
                    if ((
                        metierCarte.GetCarteClientDateValidite().HasValue &&
                        metierCarte.GetCarteClientDateValidite() < DateVte) && checkPeremption == false
                        || metierCarte.GetCarteQuarantaine() == TypeQuarantaine.Active)
                    {
                        carteMagasin.Add(metierCarte);
                    }
                    else
                    {
                        cartevalide.Add(metierCarte);
                    }
                }
                else
                {
                    autreCarte.Add(metierCarte);
                }
            }
            CarteMagasin = carteMagasin;
            CarteValide = cartevalide;
            AutreCarte = autreCarte;
        }

        /// <summary>
        /// False when the sale has no card; otherwise the card checks itself against the current
        /// store and sale date.
        /// </summary>
        public bool IsCarteValide()
        {
            return this.IsCarte()
                && this.MetierCarteClient.IsCarteValide(
                this.MetierJourneeVente.GetEntVteNoMagasin(),
                this.MetierJourneeVente.GetEntVteDateVte()
                );
        }

        /// <summary>
        /// Wraps each displayed detvte row in a new DetVte. As side effects it deletes quarantined
        /// rows and refills _DicVte with the summed quantity per article. Example: two lines of
        /// article 42 with quantities 2 and -1 give _DicVte[42] = 1.
        /// </summary>
        public List<DetVte> GetDetVtes()
        {
            List<DetVte> liste = new List<DetVte>();
            // Cleared first so that totals never carry over between calls; only the loop below
            // fills it again.
            _DicVte.Clear();
            foreach (TClassTable ligvte in _LigVte.GetTables("detvte").A_Afficher)
            {
                // Any quarantine value other than Aucune deletes the row, and the row is left out
                // of the returned list.
                if ((TypeQuarantaine)ligvte["quarantaine"] != TypeQuarantaine.Aucune)
                {
                    ligvte.Delete();
                    continue;
                }
                DetVte detail = new DetVte(this, ligvte);
                liste.Add(detail);
                TClassTable tableArt = ligvte.GetTable("article");
                // Only lines bound to an article row and not marked Supprime count in _DicVte.
                // Lines without an article, and deleted ones, are still returned.
                if (tableArt.IsPrimaryKey && (OpMaj)ligvte["maj"] != OpMaj.Supprime)
                {
                    long no_article = (long)tableArt["no_article"];
                    if (_DicVte.ContainsKey(no_article))
                    {
                        _DicVte[no_article] += detail.QT_Vte;
                    }
                    else
                    {
                        _DicVte.Add(no_article, detail.QT_Vte);
                    }
                }
            }
            return liste;
        }
        /// <summary>
        /// Entry point for a scanned code. The code is trimmed and its leading zeros removed, so "
        /// 000123 " becomes "123". A code of only zeros or spaces throws UEG_Exception. The
        /// stripped form is what the lookup compares and what the line stores.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, string Code, TAction Action, int Qte = 1, decimal? Pv = null)
        {
            Code = Code.Trim().TrimStart(new char[] { '0' });
            if (Code == "")
            {
                throw new UEG_Exception(16777397);
            }

            long? critmod = null;
            long? libtaille = null;
            // Code types 0, 1 and 2 are accepted. If no row matches, critmod stays null, and the
            // line is added as a product without an article, using the default tax group.
            ContexteMetier.SQLReader("SELECT a.no_critmod, a.no_libtaille, c.code FROM article as a " +
                "LEFT JOIN critcode AS cc ON(a.no_critmod = cc.no_critmod and a.no_libtaille = cc.no_libtaille) " +
                "LEFT JOIN code AS c USING(no_code) WHERE (c.type = 0 or c.type = 1 or c.type = 2) and " +
                "c.code = '" + Code.Replace("'", "''") + "' LIMIT 1", delegate(SQLReaderResult data)
                {
                    // LIMIT 1 caps the result at one row; the third selected column, the code, is
                    // not read.
                    critmod = data.DataReader.GetInt64(0);
                    libtaille = data.DataReader.GetInt64(1);                    
                });

            // No article id is passed, so the core method finds the article from model and size in
            // the current store.
            return this.AddDetail(ContexteMetier, critmod, libtaille, Code, Action, Qte, Pv);
        }

        /// <summary>
        /// Entry point for an article id. It reads that article's model and size. If the article
        /// does not exist, critmod and libtaille stay 0 rather than null, so the line still takes
        /// the model path.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, long No_Article, TAction Action, int Qte = 1, decimal? Pv = null)
        {
            long critmod = 0;
            long libtaille = 0;
            string code = null;
            // Only the type 0 code of the article is read, and it becomes the code stored on the
            // line. Without one the code stays null and the lookup by model fills it.
            ContexteMetier.SQLReader("SELECT a.no_critmod, a.no_libtaille, c.code FROM article as a " +
                "LEFT JOIN critcode AS cc ON(a.no_critmod = cc.no_critmod and a.no_libtaille = cc.no_libtaille) " +
                "LEFT JOIN code AS c ON(c.no_code = cc.no_code and c.type = 0) WHERE " +
                "a.no_article = " + No_Article + " ORDER BY c.code LIMIT 1", delegate(SQLReaderResult data)
            {
                critmod = data.DataReader.GetInt64(0);
                libtaille = data.DataReader.GetInt64(1);             
                // Null when no type 0 code joins, because the LEFT JOIN leaves that column empty.
                code = data.DataReader.IsDBNull(2) ? null : data.DataReader.GetString(2);
            });
            // The target overload passes no_article as null, so the article is looked up again
            // from model and size in the current store, not from No_Article.
            return this.AddDetail(ContexteMetier, critmod, libtaille, code, Action, Qte, Pv);
        }
        /// <summary>
        /// Forwards with no_article null; this is the only caller of the private overload, so its
        /// article lookup always runs when both model and size are set.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Critmod, long? No_LibTaille, string Code = null, TAction Action = TAction.None, int Qte = 1, decimal? Pv = null)
        {
            return this.AddDetail(ContexteMetier,No_Critmod, No_LibTaille, null, Code, Action, Qte, Pv);
        }
        /// <summary>
        /// Creates a new detvte row in _LigVte and resolves article, model and sub-family. It then
        /// sets taxes, quantity and status, prices the line from the sale and promo functions, and
        /// finally applies the TAction adjustments. The order matters: the automatic sale or promo
        /// price is set before the switch, and the switch branches use pvs_a or pvs_p only when
        /// IsSoldeOrPromo is still false.
        /// </summary>
        private DetVte AddDetail(
                                 ContexteMetier ContexteMetier, 
                                 long? No_Critmod, 
                                 long? No_LibTaille,
                                 long? no_article, 
                                 string Code = null, 
                                 TAction Action = TAction.None, 
                                 int Qte = 1,
                                 decimal? Pv = null)
        {
            TClassTable ligvte = _LigVte.GetTables("detvte").AddNewClassTable();
            long no_groupetaxe = 0;
            // With a model, the tax group comes from the model row. Without one, for example an
            // unknown barcode, it comes from the user's default tax setting.
            if (No_Critmod != null)
            {
                //code a barre                
                if (No_LibTaille != null && no_article == null)
                {
                    //recup article par rapport crit mode taille
                    ContexteMetier.SQLReader("SELECT a.no_article, min(co.code) FROM article as a " +
                    "LEFT JOIN critcode AS c ON(a.no_critmod = c.no_critmod and a.no_libtaille = c.no_libtaille) " +
                    "LEFT JOIN code as co USING(no_code) WHERE a.no_magasin = " +
                    this._MetierJourneeVente.GetEntVteNoMagasin() + " AND a.no_critmod = " + No_Critmod +
                    " AND a.no_libtaille = " + No_LibTaille + " and co.type <= 1 GROUP BY a.no_article", (data) =>
                    {
                        // The article's smallest type 0 or 1 code becomes the line code,
                        // lowercased, only when the caller gave no code.
                        no_article =  data.DataReader.GetInt64(0);
                        if (Code == null)
                        {
                            Code = data.DataReader.GetString(1).ToLower();
                        }
                    });
                }
                // When no article was found, only the size row under the article table is read, so
                // the line keeps its size without an article.
                if (no_article != null)
                {
                    ligvte.GetTable("article").Read(ContexteMetier,
                        new ChampWhere(
                            "article",
                            "article.no_article = " + no_article.Value
                            ));
                }
                else if (No_LibTaille != null)
                {
                    ligvte.GetTable("article").GetTable("libtaille").Read(ContexteMetier,
                            new ChampWhere(
                                "libtaille",
                                "libtaille.no_libtaille = " + No_LibTaille.Value
                                ));
                }
                // The model row hangs under critmod. Its sub-family selects the vterfs row, and
                // its tax group drives taxe1, taxe2 and code_tva below.
                TClassTable CritMod = ligvte.GetTable("critmod");
                CritMod.Read(ContexteMetier,
                    new ChampWhere(
                            "critmod",
                            "critmod.no_critmod = " + No_Critmod
                        ));


                TClassTable Modele = CritMod.GetTable("modele");
                ligvte.GetTable("vterfs").Read(ContexteMetier,
                    new ChampWhere(
                            "vterfs",
                            "vterfs.no_sous_famille = " + (long)Modele["no_sous_famille"]
                        ));

                no_groupetaxe = (long)Modele["no_groupe_taxe"];
				
				ligvte["no_collection"] = (long)CritMod["no_collection"];

                if (Modele["ecotaxeht"] != null)
                {
                    decimal? ecoTaxe = (decimal)Modele["ecotaxeht"];                  
                    
                }

               
            }

            else
            {
                // Any failure to convert TaxeDefault falls back to a fixed group number.
                try
                {
                    no_groupetaxe = Convert.ToInt64(ContexteMetier.UserParams.LocalComportement.TaxeDefault);
                }
                catch
                {
                    no_groupetaxe = 16384;
                }
            }
            decimal pvs_p = 0;
            decimal pvs_a = 0;

            DetVte detVte = new DetVte(this, ligvte);
            detVte.SetVendeur(this.GetVendeur());

            // Both taxes and the VAT code are looked up by tax group from the sale day.
            ligvte["taxe1"] = this._MetierJourneeVente.GetTaxe1(no_groupetaxe);
            ligvte["taxe2"] = this._MetierJourneeVente.GetTaxe2(no_groupetaxe);

            ligvte["code_tva"] = this._MetierJourneeVente.GetCodeTva(no_groupetaxe);

            // Defaults before pricing: the given quantity, Normal status, not defective, and no
            // automatic sale price.
            detVte.QT_Vte = Qte;
            detVte.Statut = StatutVte.Normal;
            detVte.Defectueux = false;
            ligvte["issoldeauto"] = false;
            ligvte["pvsauto"] = Decimal.Zero;
			// Here Filtrage runs before the article price is read; in the sub-family overload it
			// runs last, after ValidePromo.
			Filtrage(ContexteMetier, detVte);
            if (no_article != null)
            {
                ligvte.GetTable("article").Read(ContexteMetier,
                    new ChampWhere(
                            "article",
                            "article.no_article = " + no_article
                        ));

                // The list price pva becomes PV; Pv from the caller may override it further down.
                detVte.PV = (decimal)ligvte.GetTable("article")["pva"];

                // The flags are tested in order LivraisonPaye, PayePromo, then RetourAbsolu, so
                // for a combined action the first match wins. pvs_p and pvs_a come from the next
                // and previous sale functions, with Promo false for LivraisonPaye and true for
                // PayePromo.
                if ((Action & TAction.LivraisonPaye) == TAction.LivraisonPaye)
                {
                    pvs_p = this.PVS_P(ContexteMetier, no_article.Value, false); 
                    pvs_a = this.PVS_A(ContexteMetier, no_article.Value, false);
                }
                else if ((Action & TAction.PayePromo) == TAction.PayePromo)
                {
                    pvs_p = this.PVS_P(ContexteMetier, no_article.Value, true);
                    pvs_a = this.PVS_A(ContexteMetier, no_article.Value, true);                   
                }
                else if ((Action & TAction.RetourAbsolu) == TAction.RetourAbsolu)
                {
                    detVte.Statut = StatutVte.Retour;
                    detVte.PVS = 0;
                }
                else
                {
                    // Plain sale: both the current sale price and the promo price are read. When
                    // both are non-zero the lower one is kept and the other is zeroed. Example:
                    // pvs 30 and pvp 25 zero pvs, so the line becomes Promo at 25. Equal prices
                    // keep the sale price.
                    Decimal pvs = P_PVS(ContexteMetier, no_article.Value);
                    Decimal pvp = P_PVP(ContexteMetier, no_article.Value);

                    if (pvs != 0 && pvp != 0)
                    {
                        if (pvs <= pvp)
                            pvp = 0;
                        else
                            pvs = 0;
                    }

                    // A remaining non-zero price sets the status and records the price as
                    // automatic in issoldeauto and pvsauto. When both prices are 0 the line stays
                    // Normal at list price.
                    if (pvs != 0)
                    {
                        detVte.Statut = StatutVte.Solde;
                        detVte.PVS = pvs;
                        ligvte["issoldeauto"] = true;
                        ligvte["pvsauto"] = pvs;
                    }
                    else if (pvp != 0)
                    {
                        detVte.Statut = StatutVte.Promo;
                        detVte.PVS = pvp;
                        ligvte["issoldeauto"] = true;
                        ligvte["pvsauto"] = pvp;
                    }

                }

               
            }
            else if ((Action & TAction.RetourAbsolu) == TAction.RetourAbsolu)
            {
                // Without an article, only RetourAbsolu changes the status, and no sale price is
                // looked up.
                detVte.Statut = StatutVte.Retour;
                detVte.PVS = 0;
            }

            // Code must be set by now, either by the caller or by the model lookup, because it is
            // trimmed without a null check.
            ligvte["code"] = Code.Trim();
            ligvte["pvs_p"] = pvs_p;
            ligvte["pvs_a"] = pvs_a;

            // A caller price replaces the list price but leaves PVS alone, so an automatic sale
            // price found above still applies.
            if (Pv != null)
            {
                detVte.PV = Pv.Value;            
            }

            ligvte["heure"] = DateTime.Now;

            detVte.GroupeEdit = _GroupeEdit;

            // The switch compares the whole Action value, so combined flags match only the
            // combinations listed; any other value keeps the settings above. The negative cases
            // set quantity -1 whatever Qte was.
            switch (Action)
            {
                case TAction.OptionNegatifRouge:
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Retour;
                    detVte.Defectueux = true;
                    break;
                case TAction.Echange:
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Retour;
                    break;
                case TAction.NegatifRouge:
                    detVte.QT_Vte = -1;
                    detVte.Defectueux = true;
                    break;
                case TAction.OptionNegatifNoir:
                    detVte.QT_Vte = -1;
                    break;
                case TAction.EchangePaye:
                    detVte.QT_Vte = -1;
                    detVte.VenteEnPoint = true;
                    break;
                // pvs_a and pvs_p are non-zero only when one of the flag tests above matched. When
                // no sale or promo price is set yet, the previous price pvs_a is tried before the
                // next one, pvs_p.
                case TAction.PaiementSoldeAuto:
                    if (detVte.IsSoldeOrPromo == false)
                    {
                        if (pvs_a != 0)
                        {
                            detVte.PVS = pvs_a;
                        }
                        else if (pvs_p != 0)
                        {
                            detVte.PVS = pvs_p;
                        }
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Solde;
                    detVte.Defectueux = true;
                    break;
                case TAction.PaiementPromoAuto:
                    if (detVte.IsSoldeOrPromo == false)
                    {
                        if (pvs_a != 0)
                        {
                            detVte.PVS = pvs_a;
                        }
                        else if (pvs_p != 0)
                        {
                            detVte.PVS = pvs_p;
                        }
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Promo;
                    detVte.Defectueux = true;
                    break;
                case TAction.OptionNegatifNoir | TAction.LivraisonPaye:
                    if (detVte.IsSoldeOrPromo == false)
                    {
                        if (pvs_a != 0)
                        {
                            detVte.PVS = pvs_a;
                        }
                        else if (pvs_p != 0)
                        {
                            detVte.PVS = pvs_p;
                        }
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Solde;
                    break;
                case TAction.OptionNegatifNoir | TAction.PayePromo:
                    if (detVte.IsSoldeOrPromo == false)
                    {
                        if (pvs_a != 0)
                        {
                            detVte.PVS = pvs_a;
                        }
                        else if (pvs_p != 0)
                        {
                            detVte.PVS = pvs_p;
                        }
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Promo;
                    break;
                // A free line keeps its quantity and only takes Retour status.
                case TAction.OptionGratuit:
                    detVte.Statut = StatutVte.Retour;
                    break;
                case TAction.VenteEnPoint:
                    detVte.VenteEnPoint = true;
                    break;
                // Unlike the negative and automatic cases, the next price pvs_p is tried first.
                // Example: pvs_p 20 and pvs_a 18 give PVS 20 here, but 18 under PaiementSoldeAuto.
                case TAction.LivraisonPaye:
                    if (detVte.IsSoldeOrPromo == false)
                    {
                        if (pvs_p != 0)
                        {
                            detVte.PVS = pvs_p;
                        }
                        else if (pvs_a != 0)
                        {
                            detVte.PVS = pvs_a;
                        }
                    }
                    detVte.Statut = StatutVte.Solde;
                    break;
                case TAction.PayePromo:
                    if (detVte.IsSoldeOrPromo == false)
                    {
                        if (pvs_p != 0)
                        {
                            detVte.PVS = pvs_p;
                        }
                        else if (pvs_a != 0)
                        {
                            detVte.PVS = pvs_a;
                        }
                    }
                    detVte.Statut = StatutVte.Promo;
                    break;
            }
           

             // The label is set after all pricing, and then ValidePromo(false) re-evaluates
             // promotions with the new line included.
             detVte._AffecteLibelleProduit(ContexteMetier);
             ValidePromo(false);

            return detVte;
        }

        /// <summary>
        /// Entry point for a line without article or code. The tax group comes from the
        /// sub-family's vterfs row, else from the user default, else from a fixed fallback. Code,
        /// pvs_p and pvs_a are stored as null here, whereas the article path stores zeros.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Sous_Famille, int Qte = 1, decimal? Pv = null)
        {
            TClassTable ligvte = _LigVte.GetTables("detvte").AddNewClassTable();

            long? no_groupetaxe = null;
            if (No_Sous_Famille != null)
            {

                ligvte.GetTable("vterfs").Read(ContexteMetier,
                        new ChampWhere(
                            "vterfs",
                            "vterfs.no_sous_famille = " + No_Sous_Famille
                        ));

                // Read as long? so that a sub-family without a tax group falls through to the
                // default below.
                no_groupetaxe = (long?)ligvte.GetTable("vterfs")["no_groupe_taxe"];
            }

            if (no_groupetaxe == null)
            {
                try
                {
                    no_groupetaxe = Convert.ToInt64(ContexteMetier.UserParams.LocalComportement.TaxeDefault);
                }
                catch
                {
                    no_groupetaxe = 16384;
                }
            }

            DetVte detvte = new DetVte(this, ligvte);
            detvte.SetVendeur(this.GetVendeur());

            ligvte["taxe1"] = this._MetierJourneeVente.GetTaxe1(no_groupetaxe.Value);
            ligvte["taxe2"] = this._MetierJourneeVente.GetTaxe2(no_groupetaxe.Value);
            ligvte["code_tva"] = this._MetierJourneeVente.GetCodeTva(no_groupetaxe.Value);

            detvte.QT_Vte = Qte;
            if (Pv != null)
            {
                detvte.PV = Pv.Value;
            }
            detvte.Statut = StatutVte.Normal;
            detvte.Defectueux = false;
            ligvte["issoldeauto"] = false;
            ligvte["pvsauto"] = Decimal.Zero;
            ligvte["code"] = null;
            ligvte["pvs_p"] = null;
            ligvte["pvs_a"] = null;

            detvte.GroupeEdit = _GroupeEdit;

            detvte._AffecteLibelleProduit(ContexteMetier);
            ValidePromo(false);
			Filtrage(ContexteMetier, detvte);

            return detvte;
        }

        /// <summary>
        /// Calls returnprochainsolde for the article at the sale date. The first two flags are
        /// complementary: the sale flag is on when Promo is false, the promo flag when Promo is
        /// true. C# writes the bools as True or False. The result stays 0 when no row is returned.
        /// </summary>
        private Decimal PVS_P(ContexteMetier ContexteMetier, long no_article, bool Promo ,bool ReadFull = false)
        {
            Decimal pvs = 0;
            string req = "SELECT returnprochainsolde(" + no_article + ", '" + StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte()) + "' :: date, "+(!Promo)+", "+Promo+", "+ReadFull+", true)";
            ContexteMetier.SQLReader(req, delegate(SQLReaderResult data)
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        /// <summary>
        /// Same as PVS_P but calls returnanciensolde, the previous price that the negative and
        /// automatic cases prefer.
        /// </summary>
        private Decimal PVS_A(ContexteMetier ContexteMetier, long no_article, bool Promo, bool ReadFull = false)
        {
            Decimal pvs = 0;
            string req = "SELECT returnanciensolde(" + no_article + ", '" + StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte()) + "' :: date, " + (!Promo) + ", "+Promo+", "+ReadFull+", true)";
            ContexteMetier.SQLReader(req, delegate(SQLReaderResult data)
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        /// <summary>
        /// Calls returnsolde with the sale flag on and the promo flag off; P_PVP below swaps the
        /// two flags.
        /// </summary>
        private Decimal P_PVS(ContexteMetier ContexteMetier, long no_article , bool ReadFull = false)
        {
            Decimal pvs = 0;
            string req = "SELECT returnsolde(" + no_article + ", '" + StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte()) + "'::date, true, false, "+ReadFull+", true, '')";
            ContexteMetier.SQLReader(req, delegate(SQLReaderResult data)
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        private Decimal P_PVP(ContexteMetier ContexteMetier, long no_article ,  bool ReadFull = false)
        {
            Decimal pvs = 0;
            string req = "SELECT returnsolde(" + no_article + ", '" + StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte()) + "'::date, false, true, " + ReadFull + ", true, '')";
            ContexteMetier.SQLReader(req, delegate(SQLReaderResult data)
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        /// <summary>
        /// Sums PVT over the current lines, after GetDetVtes has dropped quarantined rows.
        /// </summary>
        public decimal GetTotalDetail()
        {
            decimal retour = 0;

            foreach (DetVte detail in GetDetVtes())
            {
                retour += detail.PVT;
            }
            return retour;
        }

        /// <summary>
        /// Quantities are summed with their sign, so returns lower the count: three sold and one
        /// exchange give 2.
        /// </summary>
        public int GetTotalArticle()
        {
            int retour = 0;           

            foreach (DetVte detail in GetDetVtes())
            {
                retour += detail.QT_Vte;
            }

            return retour;
        }

        /// <summary>
        /// Removes every line that carries a gift, then the gift on the card payment. GetDetVtes
        /// returns a separate list, so removing lines does not disturb the loop.
        /// </summary>
        private void ResetCadeaux()
        {           

            // Suppression des cadeaux dans les détails
            foreach (DetVte det in GetDetVtes())
            {
                if (det.InfoCadeaux != null)
                {
                    det.Remove();
                }
            }

            // Suppression des cadeaux dans les règlements
            ModReg reg = RechercherReg(ComportementReglement.FullCarteclient, null);
            if (reg != null)
            {
                reg.InfoCadeaux = null;
            }
        }

       
        /// <summary>
        /// Spreads the sale-wide discount over the lines in proportion to their totals, and only
        /// while the sale is being created. Lines with a zero total get nothing. RemiseAutoRu is
        /// taken off the total first and added back to each line. The lines are sorted by absolute
        /// total, and the largest takes the remainder so that rounding never changes the sum.
        /// Example: a discount of 10 on lines of 30 and 70 gives 3 and 7.
        /// </summary>
        public void Calcule_Remise_Article()
        {

            if (this.IsCreation() == false)
            {
                return;
            }

            int taille_decimal = _MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal;

            decimal remiseTotale = RechercherRemise(null);

            // No sale discount: both discount fields are reset on every line.
            if (remiseTotale == 0)
            {
                foreach (DetVte det in GetDetVtes())
                {
                    det.RemiseTTC = 0;
                    det.RemiseAutoRu = 0;
                }
            }
            else
            {
                decimal pvt = 0;
                decimal remiseAutoRu = 0;
                List<DetVte> lignes = new List< DetVte>();                
                foreach (DetVte det in GetDetVtes())
                {
                    if (det.PVT == Decimal.Zero)
                    {
                        det.RemiseAutoRu = 0;
                        det.RemiseTTC = 0;
                    }
                    else
                    {
                        pvt += det.PVT;
                        remiseAutoRu += det.RemiseAutoRu;
                        lignes.Add(det);
                    }
                }

                // Only the part not already covered by automatic line discounts is spread.
                // Example: a total of 10 with 2 of RemiseAutoRu leaves 8.
                remiseTotale = remiseTotale - remiseAutoRu;

                decimal ratio;
                if (pvt != 0)
                {
                    ratio = remiseTotale / pvt;
                }
                else
                {
                    ratio = 0;
                }
                decimal remiseRepartie = 0;

                lignes.Sort(delegate(DetVte x1, DetVte x2)
                {
                    return Math.Abs(x1.PVT).CompareTo(Math.Abs(x2.PVT));
                });
                

                foreach (DetVte det in lignes)
                {
                    // Every line except the last, which is the largest by absolute total, gets a
                    // rounded share. Example: 10 over 33.33, 33.33 and 33.34 gives 3.33, 3.33, and
                    // then 3.34 as the remainder.
                    if (!ReferenceEquals(det, lignes[lignes.Count - 1]))
                    {
                        det.RemiseTTC = Math.Round((det.PVT * ratio), taille_decimal);
                        remiseRepartie += det.RemiseTTC;
                        det.RemiseTTC += det.RemiseAutoRu;
                    }
                    else
                    {
                        det.RemiseTTC = remiseTotale - remiseRepartie;
                        det.RemiseTTC += det.RemiseAutoRu;
                    }
                    
                }
            }
        }
        /// <summary>
        /// Percentage of all discounts, per-article and sale-wide, against the gross PV times
        /// QT_Vte. Example: a gross of 200 and discounts of 20 give 10. It returns 0 when the gross
        /// is 0; negative lines lower the gross.
        /// </summary>
        public Decimal PourcentageRemiseTotal()
        {
            Decimal pvt = 0;
            Decimal remise = 0;
            foreach (DetVte detvte in this.GetDetVtes())
            {
                pvt += (detvte.PV * detvte.QT_Vte);
                remise += (detvte.RemiseArtTTC + detvte.RemiseTTC);
            }
            if (pvt != decimal.Zero)
            {
                return remise / pvt * 100;
            }
            else
            {
                return 0;
            }
        }

    }
}
