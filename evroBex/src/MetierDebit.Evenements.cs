/*
 * Gives MetierDebit, a sale ticket, its load and save behaviour through handlers attached in the
 * private constructor. After load, a handler sorts payment and detail rows, restores gift info and
 * automatic sale prices, and fills the fields with linked customer orders, bons and service
 * follow-ups; it also sets the seller and ensures two remise payment rows exist. Before save, a
 * handler rebuilds the VAT breakdown, totals and automatic cheques and prepares a loyalty-card
 * update. Further handlers set the store, handle cancellations and gather replication instructions
 * into the shared batch ins, sent at the end of EvApresSauvegardeAvantCommit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using logger;
using ralrifen_Clients;
using ralrifen_Systeme;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using LoadResources;

using RepCommon;
using PlugIns;
using ralrifen_GestionStock.QueVeuxTu;
using System.Diagnostics.Contracts;

namespace evroBex
{
        public partial class MetierDebit : CMetier
        {
            Dictionary<long, int> _DicVte = new Dictionary<long, int>();
            /// <summary>
            /// Bons tied to this ticket: those found by no_ligvte at load, plus the automatic
            /// end-of-ticket cheques added before save. Every entry is saved again in the
            /// pre-commit handler when the ticket is not a cancellation.
            /// </summary>
            List<ralrifen_GestionStock.Metier.Vente.MetierBon> _Listbon = new List<ralrifen_GestionStock.Metier.Vente.MetierBon>();
            /// <summary>
            /// The automatic end-of-ticket cheques of the last save, taken out of _Listbon when a
            /// failed save is tried again.
            /// </summary>
            List<ralrifen_GestionStock.Metier.Vente.MetierBon> _ListbonAuto = new List<ralrifen_GestionStock.Metier.Vente.MetierBon>();
            /// <summary>
            /// Numbers of the bons returned by GetBonDebit at load. They are used only when the
            /// ticket is saved as an auto-cancellation, where each one is put in quarantine.
            /// </summary>
            List<long> _ListbonRemove = new List<long>();
            /// <summary>
            /// Service follow-ups reached from this ticket's detail lines at load. On cancellation,
            /// only those that are not new creations are quarantined.
            /// </summary>
            List<ralrifen_GestionStock.Metier.Vente.MetierSuiviService> _ListSuiviService = new List<ralrifen_GestionStock.Metier.Vente.MetierSuiviService>();
            /// <summary>
            /// Customer-order numbers taken from the si_lienvte rows. Being a set, an order linked
            /// by several rows still gets a single InstMajCdeCliMagic in the pre-commit batch.
            /// </summary>
            HashSet<long> _NoEntcdeclis = new HashSet<long>();


            /// <summary>
            /// Constructeur inaccessible car synchronisé avec les données sur la base de données
            /// </summary>
            private MetierDebit()
            {

                // These base settings are in place before any handler is attached. RepPriorities
                // is also the priority of both replicator sends below.
                TransactionClient = true;
                SegmentationMagasin = true;
                RepPriorities = Constantes.RepPriorities.UsualOperation;

                // Mise en place des données pour le type de carte client et le sous métier
                /// A l'ouverture de la sauvegarde de ticket
                EvApresLoad += delegate(object sender, ContexteMetierForLoadEventArgs e)
                {
                    /// Si le niveau de carte client est correct, on charge le métier carte client 
                    if (IsCarte())
                    {
                        // The card business object is built only when IsCarte is true, from the
                        // "carte" sub-table. It is read together with the card's bons right away,
                        // so later steps can use MetierCarteClient.
                        _MetierCarteClient = new MetierCarteClientInterne(e.ContexteMetier, _LigVte.GetTable("carte"));
                        _LectureBonEtCarteCP(e.ContexteMetier, _MetierCarteClient);
                    }
               
                    /// Vérification de base que l'on a un ent magasin indiqué sur le bon
                    if (_LigVte["no_rev_entite"] == null)
                        throw new UEG_Exception(150995079);


                    #region On trie les moyens de paiment et les detvte
                    // Payment rows are ordered by ascending no_modreg, and detail rows by
                    // no_detvte below, so every later loop sees them in number order. A null
                    // number would fail the unboxing to long.
                    _LigVte.GetTables("modreg").Sort(delegate(TClassTable t1, TClassTable t2)
                    {
                        return ((long)t1["no_modreg"]).CompareTo((long)t2["no_modreg"]);
                    }
                    );
                    _LigVte.GetTables("detvte").Sort(delegate(TClassTable t1, TClassTable t2)
                    {
                        return ((long)t1["no_detvte"]).CompareTo((long)t2["no_detvte"]);
                    }
                    );
                    #endregion


                    // chargement des bons 
                    List<long> bons = new List<long>();
              
                    List<long> ts_suivis = new List<long>();



                    #region pour chaque moyen de règlement qui a un no_bon il faut avoir un rg renseigné correspondant à cette même signification. S'il n'y pas de rg affecté au bon on affecte le montant du bon à rg.
                    // For each payment row that references a bon whose linked row has no amount
                    // yet, the bonlie row is read by no_bon. A ModReg is then attached whose EvRg
                    // handler recalculates the bon amount whenever rg changes. Rows that already
                    // carry an amount get no handler.
                    foreach (TClassTable Mrg in (TClassTable)_LigVte.GetTables("modreg"))
                    {
                        if (Mrg["no_bon"] != null)
                        {
                            TClassTable BonLie = Mrg.GetTable("bonlie");
                            if (BonLie["montant"] == null)
                            {
                                BonLie.Read(e.ContexteMetier, new ChampWhere("bonlie", String.Format("bonlie.no_bon = {0}", Mrg["no_bon"])));
                                ModReg Mr = new ModReg(this, Mrg);
                                Mr.EvRg += delegate(object sender2, EventArgs e2)
                                {
                                    RecalculMontantBon((ModReg)sender2);
                                };
                            }
                        }
                        if (Mrg["infovte"] != null)
                        {
                            try
                            {
                                // Any error while parsing the stored XML is swallowed, so a
                                // malformed infovte leaves infocadeaux unchanged instead of
                                // stopping the load.
                                InfoVte iv = SerializableXml<InfoVte>.LoadFromXML((string)Mrg["infovte"]);
                                // on met le dernier sur l'info cadeaux
                                if (iv.InfoCadeaux != null)
                                    Mrg["infocadeaux"] = iv.InfoCadeaux;
                            }
                            catch { }
                        }
                    }
                    #endregion



                    #region On charge les lignes DetVtes
                    foreach (TClassTable Tdetvte in (TClassTable)_LigVte.GetTables("detvte"))
                    {
                        // Null and empty infovte are both skipped. As for payments, a parse
                        // failure is ignored.
                        if ((string)Tdetvte["infovte"] != "" && (string)Tdetvte["infovte"] != null )
                        {
                            try
                            {
                                InfoVte iv = SerializableXml<InfoVte>.LoadFromXML((string)Tdetvte["infovte"]);
                                // on met le dernier sur l'info cadeaux
                                if (iv.InfoCadeaux != null )
                                    Tdetvte["infocadeaux"] = iv.InfoCadeaux;
                            }
                            catch { }
                        }

                        DetVte d = new DetVte(this, Tdetvte);
                        // Restores the automatic-sale marking of a sale or promo line. If the line
                        // total equals the sale price times quantity, pvsauto takes that price;
                        // otherwise the promo price is tried. Example: PVS 8.00, quantity 3, PVT
                        // 24.00 gives issoldeauto true and pvsauto 8.00. PVS is checked first, so
                        // it wins when both prices give the same total.
                        if (d.IsSoldeOrPromo && Tdetvte["no_article"] != null)
                        {

                            decimal PVS = P_PVS(e.ContexteMetier, (long)Tdetvte["no_article"], false);
                            decimal PVP = P_PVP(e.ContexteMetier, (long)Tdetvte["no_article"], false);

                            if (d.PVT == PVS * d.QT_Vte)
                            {
                                Tdetvte["issoldeauto"] = true; Tdetvte["pvsauto"] = PVS;
                            }
                            else if (d.PVT == PVP * d.QT_Vte)
                            {
                                Tdetvte["issoldeauto"] = true;  Tdetvte["pvsauto"] = PVP;
                            }
                        }

                    }
                    #endregion

                    foreach (TClassTable Tsilienvte in (TClassTable)_LigVte.GetTables("si_lienvte"))
                    {
                        // Each si_lienvte row must have a no_si_entcdecli, since a null value
                        // cannot be unboxed to long.
                        long No_si_entcdecli = (long)Tsilienvte["no_si_entcdecli"];
                        if (!_NoEntcdeclis.Contains(No_si_entcdecli))
                            _NoEntcdeclis.Add(No_si_entcdecli);
                    }

                    // Chargement des bons de l'entete vente
                    e.ContexteMetier.SQLReader(String.Format("SELECT no_bon FROM bon WHERE no_ligvte = {0}", GetLigVteNoLigVte()), delegate(SQLReaderResult data)
                    {
                        bons.Add(data.DataReader.GetInt64(0)); 
                    });

                    // Bons are read in two steps: the numbers are collected first, then each one
                    // is loaded as a full MetierBon.
                    foreach (long No_Bon in bons)
                        _Listbon.Add(ralrifen_GestionStock.Metier.Vente.MetierBon.LoadFromBon(e.ContexteMetier, No_Bon));

                    // Chargement des bons liées à la vente, c'est à dire les bons liés à la vente
                    foreach (ralrifen_GestionStock.Metier.Vente.MetierBon B in GetBonDebit(e.ContexteMetier))
                    {
                        // GetBonNoBon().Value throws if a debit bon has no number.
                        _ListbonRemove.Add(B.GetBonNoBon().Value);
                    }
                    
                    // Chargement des suiv services de l'entete vente
                    e.ContexteMetier.SQLReader(String.Format("SELECT no_ts_suivis FROM ts_suivis LEFT JOIN detvte USING(no_detvte) WHERE no_ligvte = {0}", GetLigVteNoLigVte()), delegate(SQLReaderResult data)
                    {
                        ts_suivis.Add(data.DataReader.GetInt64(0)); 
                    });

                    // Follow-ups are found through a join of ts_suivis with detvte on this
                    // ticket's no_ligvte, then loaded one by one.
                    foreach(long No_ts_suivis in ts_suivis)
                        _ListSuiviService.Add(ralrifen_GestionStock.Metier.Vente.MetierSuiviService.LoadFromSuiviService(e.ContexteMetier, No_ts_suivis));

                    #region Chargement du vendeur
                    // no_vendeur must be set on the loaded ticket, because the cast to long fails
                    // on null.
                    SetVendeur(e.ContexteMetier, (long)_LigVte["no_vendeur"]);
                    #endregion



                    // gestion de l'autre remise
                    ModReg MrRg = RechercherRemise(ComportementReglement.RegiendRemiseEspece);
                    // Makes sure a cash-remise payment row exists. One created here is flagged
                    // TagValide false, and rows whose tagvalide is false are deleted before save,
                    // so an unused remise is never stored.
                    if (MrRg == null)
                    {
                        MrRg = AddModReg(ComportementReglement.RegiendRemiseEspece);
                        MrRg.TagValide = false;
                    }

                    // RfCalcul is attached only to the cash remise, whether it was found or
                    // created. The RemiseSurBon row set up below gets no handler.
                    MrRg.EvRg += RfCalcul;

                    // gestion de l'autre remise
                    MrRg = RechercherRemise(ComportementReglement.RemiseSurBon);
                    if (MrRg == null)
                    {
                        MrRg = AddModReg(ComportementReglement.RemiseSurBon);
                        MrRg.TagValide = false;
                    }
                };  //evApresLoad

                #region evAvantSauvegardeBlock, SAUVEGARDE DU TICKET
                EvAvantSauvegardeBlock +=
                    delegate(object sender, ContexteMetierNoReturnsEnTransactionEventArgs e)
                    {
                        // The save context works on the store of the current sale day.
                        e.ContexteDeSauvegarde.SetMagasin(_MetierJourneeVente.GetEntVteNoMagasin());
                    };

                // A single instruction batch shared by every save handler: the card update, magic
                // updates, signature and large-ticket entries all go out together in
                // EvApresSauvegardeAvantCommit. It is emptied when a save begins, so a failed save
                // tried again does not send its instructions twice.
                Instructions ins = new Instructions();

                EvAvantSauvegarde += delegate(object sender, ContexteMetierEventArgs e)
                {
                    ins.Clear();
                    // FinDebit stays true for the whole pre-save computation, even when it throws,
                    // until the finally block resets it.
                    FinDebit = true;

                    try
                    {
                        // Stores the user revision of the current profile on the ticket as
                        // no_rev_profil.
                        _LigVte["no_rev_profil"] = Convert.ToInt64(e.ContexteMetier.SQLReader(String.Format("SELECT no_rev_user FROM profil WHERE no_profil = {0}", e.ContexteMetier.UserParams.No_Profil)));


                        Calcule_Remise_Article();
                        DateTime heure = DateTime.Now;


                        // A null autoannulation counts as false and takes the normal-sale path,
                        // which recalculates everything. The cancellation path only filters
                        // payments.
                        if ((_LigVte["autoannulation"] == null) || ((bool)_LigVte["autoannulation"] == false))
                        {

                            #region AUTOANNULATION FALSE
                            _LigVte["heure"] = heure;
                            /// Eclatement de la TVA sur le ticket de vente
                            TClassTables tvavtes = _LigVte.GetTables("tvavte");
                            // Existing tvavte rows are all deleted and rebuilt from the detail
                            // lines, so repeated saves never add amounts twice.
                            foreach (TClassTable tv in tvavtes)
                            {
                                tv.Delete();
                            }
                            // One tvavte row per distinct Taxe1 rate. Example: lines taxed 20, 5.5
                            // and 20 produce two rows, and the 20 row sums the first and third
                            // lines.
                            Dictionary<decimal, TClassTable> dicTvaDetVte = new Dictionary<decimal, TClassTable>();
                            decimal pvtht = 0, pvtttc = 0, ecotaxeht = 0, ecotaxettc = 0;
                            int code_ligne = 0;
                            foreach (TClassTable Tdetvte in (TClassTable)_LigVte.GetTables("detvte"))
                            {

                                DetVte d = new DetVte(this, Tdetvte);

                                // Si il y a une remise sur bon sur l'article, on abaisse le PVT
                                if (d.RemiseAutoArticle != 0)
                                {
                                    d.Statut = StatutVte.BonDeRemise;
                                    Tdetvte["pvt"] = (decimal)Tdetvte["pvt"] - d.RemiseAutoArticle;
                                    d.RemiseAutoArticle = 0;
                                }

                                d.CalCulSurModification(false);
                                Tdetvte["heure"] = heure;
                                Tdetvte["code_ligne"] = ++code_ligne;

                                // A second DetVte is built on the same row after
                                // CalCulSurModification, and its values feed the ticket totals and
                                // the per-rate sums.
                                DetVte DVTmp = new DetVte(this, Tdetvte);
                                pvtht += DVTmp.PVTHT_Reel;
                                pvtttc += DVTmp.PVTTTC_Reel;
                                ecotaxeht += DVTmp.EcoTaxeHT;
                                ecotaxettc += DVTmp.EcoTaxeTTC;

                                TClassTable tvtmp = null;
                                if (!dicTvaDetVte.ContainsKey(DVTmp.Taxe1))
                                {
                                    tvtmp = tvavtes.AddNewClassTable();
                                    tvtmp["taxe1"] = DVTmp.Taxe1;
                                    tvtmp["code_tva"] = DVTmp.CodeTva;
                                    dicTvaDetVte.Add(DVTmp.Taxe1, tvtmp);
                                }
                                else
                                    tvtmp = dicTvaDetVte[DVTmp.Taxe1];

                                tvtmp["remisettc"] = (decimal)tvtmp["remisettc"] + DVTmp.RemiseTTC;
                                tvtmp["remiseht"] = (decimal)tvtmp["remiseht"] + DVTmp.RemiseHT;

                                tvtmp["remiseartttc"] = (decimal)tvtmp["remiseartttc"] + DVTmp.RemiseArtTTC;
                                tvtmp["remiseartht"] = (decimal)tvtmp["remiseartht"] + DVTmp.RemiseArtHT;

                                tvtmp["tva"] = (decimal)tvtmp["tva"] + DVTmp.TVA;

                                tvtmp["ecotaxeht"] = (decimal)tvtmp["ecotaxeht"] + DVTmp.EcoTaxeHT;
                                tvtmp["ecotaxettc"] = (decimal)tvtmp["ecotaxettc"] + DVTmp.EcoTaxeTTC;

                                tvtmp["pvtttc"] = (decimal)tvtmp["pvtttc"] + DVTmp.PVTTTC_Reel;
                                tvtmp["pvtht"] = (decimal)tvtmp["pvtht"] + DVTmp.PVTHT_Reel;
                                
                                DVTmp.CalculInfoVte();
                            }

                            // VAT rows are sorted by ascending rate and then renumbered 1..n.
                            // Example: a 5.5 row gets 1 and a 20 row gets 2.
                            tvavtes.Sort(delegate(TClassTable x, TClassTable y)
                            {
                                return ((decimal)x["taxe1"]).CompareTo((decimal)y["taxe1"]);
                            }
                             );

                            code_ligne = 0;
                            foreach (TClassTable tv in tvavtes)
                            {
                                tv["code_ligne"] = ++code_ligne;
                            }

                            _LigVte["pvtht"] = pvtht;
                            _LigVte["pvtttc"] = pvtttc;
                            _LigVte["ecotaxeht"] = ecotaxeht;
                            _LigVte["ecotaxettc"] = ecotaxettc;

                            _LigVte["n_ligne"] = _LigVte.GetTables("detvte").Count;
                            // soldepoint starts at 0 and is set again only when a valid card is
                            // present, near the end of this handler.
                            _LigVte["soldepoint"] = 0;


                            if (IsCarte())
                                _LigVte["no_carte_compte"] = MetierCarteClient.GetCarteClientNoCarte();

                            // Pour chaque modreg
                            foreach (TClassTable Tmodreg in (TClassTable)_LigVte.GetTables("modreg"))
                            {
                                // Drops every payment row with a null or zero rg, with tagvalide
                                // false, or with desactivation true. CalculInfoVte still runs on
                                // each row, including those just deleted.
                                if (Tmodreg["rg"] == null || ((decimal)Tmodreg["rg"] == 0 || ((Tmodreg["tagvalide"] != null && (bool)Tmodreg["tagvalide"] == false) || ((Tmodreg["desactivation"] != null && (bool)Tmodreg["desactivation"] == true)))))
                                {
                                    Tmodreg.Delete();
                                }

                                new ModReg(this, Tmodreg).CalculInfoVte();

                            }
                            // On rajoute les informations nécessaire au caisse virtuelle
                            e.ContexteMetier.SQLReader(String.Format("SELECT no_rev_entite FROM magasin WHERE no_magasin = {0}", _MetierJourneeVente.GetEntVteNoMagasin()),
                                delegate(SQLReaderResult data)
                            {
                                // on recupère la version de l'entite courante
                                _LigVte["no_rev_entite"] = data.DataReader.GetInt64(0);
                            });


                            /// Créations des bons liée à la vente

                            _Listbon.RemoveAll(_ListbonAuto.Contains);
                            // _ListbonAuto is reassigned right after its old entries leave
                            // _Listbon, so the next retry removes exactly this set and nothing
                            // else.
                            _ListbonAuto = ChequeAutoFinDeTicket(e.ContexteMetier);
                            _Listbon.AddRange(_ListbonAuto);
                            #endregion
                        }
                        else
                        {
                            #region AUTOANNULATION TRUE
                            // The cancellation path applies the same payment filter, but leaves
                            // the VAT rows, totals and automatic cheques untouched.
                            foreach (TClassTable Tmodreg in (TClassTable)_LigVte.GetTables("modreg"))
                            {
                                if (Tmodreg["rg"] == null || ((decimal)Tmodreg["rg"] == 0 || ((Tmodreg["tagvalide"] != null && (bool)Tmodreg["tagvalide"] == false) || ((Tmodreg["desactivation"] != null && (bool)Tmodreg["desactivation"] == true)))))
                                    Tmodreg.Delete();
                            }
                            // Journalisation de l'annulation
                            if (_LigVte["autoannule_no_ligvte"] != null)
                            {
                                // The NF525 audit records the cancellation of the original ticket,
                                // and only when autoannule_no_ligvte is set.
                                ULog.ThreadLog.NF525.Audit190_AnnulationComptableTicket(Signature.FormatNF525DocumentTicket((long)_LigVte["autoannule_no_ligvte"]));
                            }
                            #endregion
                        }

                        // calcul des totaux passages/articles
                        int Tot_articles = 0;
                        int Tot_retourArt = 0;
                        decimal Montant_vente = decimal.Zero;

                        // Positive quantities add to Tot_articles and negative ones to
                        // Tot_retourArt. A criteria-modified line that is not counted in units
                        // counts as one article whatever its quantity. Example: a metric line of 3
                        // adds 1, a unit line of 3 adds 3, and a metric return of -2 adds -1.
                        // Montant_vente sums PVT over all lines, returns included.
                        foreach (TClassTable Tdetvte in (TClassTable)_LigVte.GetTables("detvte"))
                        {
                            DetVte DtvteTmp = new DetVte(this, Tdetvte);
                            if (DtvteTmp.QT_Vte > 0)
                            {
                                if (DtvteTmp.IsCritMod)
                                {
                                    if (DtvteTmp.SystemeMetrique != SystemeMetrique.Unite)
                                    {
                                        Tot_articles++;
                                    }
                                    else
                                    {
                                        Tot_articles += DtvteTmp.QT_Vte;
                                    }
                                }
                                else
                                {
                                    Tot_articles += DtvteTmp.QT_Vte;
                                }
                                    
                            }
                            else if (DtvteTmp.QT_Vte < 0)
                            {
                                if (DtvteTmp.IsCritMod)
                                {
                                    if (DtvteTmp.SystemeMetrique != SystemeMetrique.Unite)
                                    {
                                        Tot_retourArt--;
                                    }
                                    else
                                    {
                                        Tot_retourArt += DtvteTmp.QT_Vte;
                                    }
                                }
                                else
                                {
                                    Tot_retourArt += DtvteTmp.QT_Vte;
                                }

                                
                            }
                            Montant_vente += DtvteTmp.PVT;
                        }
                        // The card update is prepared only for a card that is both present and
                        // valid.
                        if (IsCarte() && IsCarteValide())
                        {
                            TOptionCarte optionCarte = MetierCarteClient.MetierTypeCarteClient.GetOptionCarte();

                            InstMajCarte instCarte = new InstMajCarte(MetierCarteClient.GetCarteClientNoCarte().HasValue ? MetierCarteClient.GetCarteClientNoCarte().GetValueOrDefault().ToString() : null);

                            if ((_LigVte["autoannulation"] == null) || ((bool)_LigVte["autoannulation"] == false))
                            {
                                #region Calcul des points

                                // Points are recalculated only for Euro cards. With ResetPoint and
                                // used points, N_PointFull minus all points is kept; otherwise
                                // N_PointFull minus the used points. Other card types keep their
                                // current value.
                                int points = 0;

                                /// Première condition, si le type de carte est en mode euro
                                if (MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Euro)
                                {
                                    points = GetTotalPointUse();
                                    
                                    if (MetierCarteClient.MetierTypeCarteClient.GetOptionPoint().ResetPoint == true && points > 0)
                                    {
                                        SetNPoint(N_PointFull - GetTotalPoint());
                                    }
                                    else
                                    {
                                        SetNPoint(N_PointFull - points);
                                    }
                                }
            
                                #endregion
                                
                                instCarte.TotalArticle = Tot_articles;
                                // A sale counts one visit and its articles. A cancellation counts
                                // -1 visit and the return total, which is zero or negative.
                                instCarte.TotalPassage = 1;
                            }
                            else
                            {
                                instCarte.TotalArticle = Tot_retourArt;
                                instCarte.TotalPassage = -1;
                            }






                            instCarte.TotalVente = Montant_vente;

                            decimal NPointMoisEncours = 0;
                            // Only the middle branch differs: it sends the Tmp counters and also
                            // copies them back onto this object. The first and last branches send
                            // the same current counters.
                            if (IsFidActive(ref NPointMoisEncours))
                            {
                                instCarte.N_Point = N_Point;
                                instCarte.N_Passage = N_Passage;
                                instCarte.N_Article = N_Article;
                                instCarte.Vente = Vente;
                                instCarte.MontantCadeaux = MontantCadeaux;
                            }
                            else if (IsFidDesActive(ref NPointMoisEncours))
                            {
                                instCarte.N_Point = N_Point;
                                instCarte.N_Passage = TmpN_Passage;
                                instCarte.N_Article = TmpN_Article;
                                instCarte.Vente = TmpVente;
                                instCarte.MontantCadeaux = TmpMontantCadeaux;

                                N_Passage = TmpN_Passage;
                                N_Article = TmpN_Article;
                                Vente = TmpVente;
                                MontantCadeaux = TmpMontantCadeaux;
                            }
                            else
                            {
                                instCarte.N_Point = N_Point;
                                instCarte.N_Passage = N_Passage;
                                instCarte.N_Article = N_Article;
                                instCarte.Vente = Vente;
                                instCarte.MontantCadeaux = MontantCadeaux;
                            }

                            
                            instCarte.Date_Vte = _MetierJourneeVente.GetEntVteDateVte();

                            TOptionPoint optionPoint = MetierCarteClient.MetierTypeCarteClient.GetOptionPoint();
                            // Floating-point settings are copied only when the card type has point
                            // options.
                            if (optionPoint != null)
                            {
                                instCarte.PointFlottant = optionPoint.PointFlottant;
                                instCarte.NMoisPointFlottant = optionPoint.NMoisPointFlottant;
                            }
                            #region Remise à niveau de la date de validité

                            // Renewable-on-sale cards always get a new validity of NbJour days.
                            // Fixed-date and fixed-day cards are updated only with
                            // AutoModifValidite and a card Reset, and copy the card's current
                            // validity date when it has one.
                            if (optionCarte.Validite == Validite.RenouvelableSurVente)
                            {
                                instCarte.ModifDateValidite = true;
                                instCarte.NBJour = optionCarte.NbJour;
                                instCarte.IsDateFix = false;
                                instCarte.Reset = MetierCarteClient.Reset;
                            }
                            else if (optionCarte.Validite == Validite.DateFix && optionCarte.AutoModifValidite == true && MetierCarteClient.Reset == true)
                            {
                                instCarte.ModifDateValidite = true;
                                instCarte.IsDateFix = true;
                                if (MetierCarteClient.GetCarteClientDateValidite().HasValue)
                                    instCarte.DateFix = (DateTime)MetierCarteClient.GetCarteClientDateValidite();
                                instCarte.Reset = true;
                            }
                            else if (optionCarte.Validite == Validite.JourFix && optionCarte.AutoModifValidite == true && MetierCarteClient.Reset == true)
                            {
                                instCarte.ModifDateValidite = true;
                                instCarte.NBJour = optionCarte.NbJour;
                                instCarte.IsDateFix = false;

                                if (MetierCarteClient.GetCarteClientDateValidite().HasValue)
                                    instCarte.DateFix = (DateTime)MetierCarteClient.GetCarteClientDateValidite();

                                instCarte.Reset = MetierCarteClient.Reset;
                            }

                            #endregion


                            // Mettre à jour la table cartepoint 
                            ins.Add(instCarte);
                            // Example: a card holding 120 points and a ticket worth 30 gives a
                            // soldepoint of 150.
                            _LigVte["soldepoint"] = MetierCarteClient.GetCarteClientNPoint() + N_PointFull;
                        }

                        SetVersionProgramme();
                    }
                    finally
                    {
                        FinDebit = false; // très important qu'on remette à false car sinon la sauvegarde ne dépende plus de l'utilisateur qui reprend le ticket en cours
                    }
                };
                #endregion
                EvAvantSauvegardeBlock += delegate(object sender, ContexteMetierNoReturnsEnTransactionEventArgs e)
                {
                    // A null autoannulation does nothing here. True sends, straight to the
                    // replicator and outside ins, an update flagging the original ticket as
                    // cancelled. False marks this ticket as a change of the original and saves a
                    // cancellation of that original in the same context.
                    if (_LigVte["autoannulation"] != null)
                    {
                        if ((bool)_LigVte["autoannulation"] == true)
                        {
                            e.ContexteMetier.SendToReplicateur(new InstructionUpdate("ligvte", new Field("annulation", true), Convert.ToString(_LigVte["autoannule_no_ligvte"])), RepPriorities, Constantes.JobTypes.Groupage, _MetierJourneeVente.GetEntVteNoMagasin().ToString());
                        }
                        else
                        {
                            _LigVte["no_ligvteann"] = null;
                            _LigVte["no_ligvtemodif"] = _LigVte["autoannule_no_ligvte"];

                            // Annulation may return null, and then nothing is saved.
                            MetierDebit MetierDebitAnnulation = Annulation(e.ContexteMetier, (long?)_LigVte["autoannule_no_ligvte"], (string)_LigVte["annulationlibelle"]);
                            if (MetierDebitAnnulation != null)
                                MetierDebitAnnulation.Sauvegarde(e.ContexteMetier, false);
                        }
                    }
                };
                EvApresSauvegardeAvantCommit += delegate(object sender, ContexteMetierNoReturnsEnTransactionEventArgs e)
                {
                    // Envoi des mouvements dans les magics

                    #region _LigVte

                    #region détail vente
                    foreach (TClassTable Tdetvte in (TClassTable)_LigVte.GetTables("detvte"))
                    {
                        // One magic update for each detail line.
                        ins.Add(new InstMajDetvteMagic(Tdetvte.GetMagicField("no_detvte")));
                    }
                    #endregion

                    #region cde cli

                    foreach(long No_Entcdecli in _NoEntcdeclis)
                    {
                        // Each linked customer order is tied to this ticket's no_ligvte.
                        ins.Add(new InstMajCdeCliMagic(No_Entcdecli.ToString(), _LigVte.GetMagicField("no_ligvte")));
                    }
                    
                                #endregion
                #endregion
                #region modreg
                
                foreach (ModReg Mr in GetModRegs(true))
                {
                    /// Gestion des bons de retour, (demande d'avoir argent ou produit)
                    ralrifen_GestionStock.Metier.Vente.MetierBon metierBon = Mr.GetMetierCreateBon(e.ContexteMetier);
                    // A bon created by a payment is saved, gets the member when there is one, and
                    // is linked back to the payment row. If it belongs to a customer order, that
                    // order returns to state 0 with no cancellation date, and each of its lines
                    // gets qte_annul 0.
                    if (metierBon != null)
                    {
                        if (IsMembre())
                            metierBon.SetBonNoMembre(MetierCarteClient.GetCarteClientNoMembre());
                        metierBon.Sauvegarde(e.ContexteMetier, true);
                        ins.Add(new InsUpdateMagic("modreg", metierBon.GetPrincipalMagicField("no_bon"), Mr._ModReg.GetMagicField("no_modreg")));

                        // Mise à jour du statut de la commande si le moyen de règlement et de type avoir
                        long? NoSiEntCdeCli = metierBon.GetBonNoSiEntCdeCli();
                        if (NoSiEntCdeCli != null)
                        {
                            ins.Add(new InsUpdateMagic("si_entcdecli", new Field("etat", 0), new Field("date_annulation", "%nil%"), metierBon.GetBonNoSiEntCdeCli()));
                            // On remet les quantités d'origine dans la commande client a expédier
                            e.ContexteMetier.SQLReader(String.Format("SELECT no_si_detcdecli, qte_cde - qte_exp FROM si_detcdecli LEFT JOIN" +
                                                                       " si_ligcdecli USING(no_si_ligcdecli) WHERE" +
                                                                       " no_si_entcdecli = {0}",
                                metierBon.GetBonNoSiEntCdeCli()),
                            delegate(SQLReaderResult data)
                            {
                                // Only column 0, no_si_detcdecli, is used here; the
                                // remaining-quantity column is read only in the cancellation
                                // branch.
                                ins.Add(new InsUpdateMagic("si_detcdecli", new Field("qte_annul", 0), data.DataReader.GetInt32(0)));
                            });
                        }
                    }

                    metierBon = Mr.GetMetierRetourBon();
                    if (metierBon != null)
                    {
                        // The flag is true for a normal sale and false for a cancellation.
                        ins.Add(new InstMajBon(metierBon.GetBonNoBon().Value, (_LigVte["autoannulation"] == null || (bool)_LigVte["autoannulation"] == false)));
                    }
                    else if( (_LigVte["autoannulation"] != null && (bool)_LigVte["autoannulation"] == true))
                    {
                        // On cancellation, an emitted bon that already existed is quarantined. Its
                        // customer order goes to state 50 with a cancellation date, and each line
                        // gets qte_annul equal to qte_cde minus qte_exp, floored at 0. Example: 5
                        // ordered and 2 shipped gives 3; 5 ordered and 6 shipped gives 0.
                        metierBon = Mr.GetMetierEmissionBon();

                        if (metierBon != null && metierBon.IsCreation() == false)
                        {
                            ins.Add(new InstructionQuarantaine("bon", metierBon.GetBonNoBon().ToString(), TypeQuarantaine.Conserve));

                            // Mise à jour du statut de la commande si le moyen de règlement et de type avoir
                            long? NoSiEntCdeCli = metierBon.GetBonNoSiEntCdeCli();
                            if (NoSiEntCdeCli != null)
                            {
                                ins.Add(new InsUpdateMagic("si_entcdecli", new Field("etat", 50), 
                                    new Field("date_annulation", DateTime.Now), 
                                    metierBon.GetBonNoSiEntCdeCli()));
                                // On remet les quantités d'origine dans la commande client a expédier
                                /* car sinon qte_annul ne remet pas à jour la qte_cde dans la commande client */
                                e.ContexteMetier.SQLReader(String.Format("SELECT no_si_detcdecli, qte_cde - qte_exp FROM si_detcdecli LEFT JOIN" +
                                                                           " si_ligcdecli USING(no_si_ligcdecli) WHERE" +
                                                                           " no_si_entcdecli = {0}",
                                    metierBon.GetBonNoSiEntCdeCli()),
                                delegate(SQLReaderResult data)
                                {
                                    ins.Add(new InsUpdateMagic("si_detcdecli", new Field("qte_annul", 
                                        Math.Max(0,data.DataReader.GetInt32(1))), data.DataReader.GetInt32(0)));

                                });
                            }
                        }
                    }

                    if ((int)Mr.TypeReglement == (int)ComportementReglement.MoyenDePaiementCarte)
                    {
                        MetierCPCarte mcpc = Mr.MetierCPCarte;
                        // A card sold with this ticket is saved as sold, with its OFF amount, and
                        // linked to the payment row.
                        if ( Mr.IsCreationCPCarte)
                        {
                            mcpc.SauveMontantOFF();
                            mcpc.SetCPCarteVendue(true);
                            mcpc.Sauvegarde(e.ContexteMetier, true);
                            ins.Add(new InsUpdateMagic("modreg", mcpc.GetPrincipalMagicField("no_cp_carte"), Mr._ModReg.GetMagicField("no_modreg")));
                        }
                        else
                        {
                            if (mcpc.MetierCPParam.OptionCP.Rechargeable)
                            {
                            /// Remise à jour la valeur carte position à 0 si la carte est rechargeable et qu'on effectue pas de recharge

                            if (mcpc.MetierCPParam.OptionCP.ResetMontantSiRechercheDatePerime && mcpc.GetCPCarteDateValidite() < _MetierJourneeVente.GetEntVteDateVte())
                            {
                                // The UField adds the negated current value, bringing the card to
                                // 0. Example: a value of 40 gets +(-40).
                                ins.Add(new InsUpdateMagic("cp_carte", new UField("valeur", -mcpc.GetCPCarteValeur(), "+"), mcpc.GetPrincipalMagicField("no_cp_carte")));
                            }

                            /// Mise à jour des dates de validités de la cp carte
                            if (mcpc.MetierCPParam.OptionCP.RecalculValidite )
                            {
                                /// Recalcul de la validité de la cpcarte
                                DateTime? Nouvelledatevalid = mcpc.GetCalculDateValidite(_MetierJourneeVente.GetEntVteDateVte());

                                // The validity is recomputed from the sale date; a null result
                                // clears it with "%nil%".
                                if (Nouvelledatevalid.HasValue == true)
                                {
                                    ins.Add(new InsUpdateMagic("cp_carte", new Field("date_validite", StringSQL.FormatSQLDate(Nouvelledatevalid.Value)) , mcpc.GetPrincipalMagicField("no_cp_carte")));
                                }
                                else
                                {
                                    ins.Add(new InsUpdateMagic("cp_carte", new Field("date_validite", "%nil%"), mcpc.GetPrincipalMagicField("no_cp_carte")));
                                }


                            }

                            }
                        }

                        // The bonus applies only when enabled and when the sale date falls within
                        // the optional start and end dates. It adds -rg × P100 / 100, rounded to
                        // TailleDecimal. Example: rg 50, P100 10, two decimals gives -5.00.
                        if (mcpc.MetierCPParam.OptionCP.ActiverBonus == true
                            && (mcpc.MetierCPParam.OptionCP.ADateDebut == false || mcpc.MetierCPParam.OptionCP.DateDebut <= _MetierJourneeVente.GetEntVteDateVte())
                            && (mcpc.MetierCPParam.OptionCP.ADateFin == false || mcpc.MetierCPParam.OptionCP.DateFin >= _MetierJourneeVente.GetEntVteDateVte()))
                        {
                            ins.Add(new InsUpdateMagic("cp_carte", new UField("valeur", Math.Round(-Mr.Rg * mcpc.MetierCPParam.OptionCP.P100 / 100, e.ContexteMetier.UserParams.LocalComportement.TailleDecimal), "+"), mcpc.GetPrincipalMagicField("no_cp_carte")));
                        }

                    }
                    else if ((int)Mr.TypeReglement == (int)ComportementReglement.ChequeCadeau)
                    {
                        // verrou à true si carte utilisable une fois
                        MetierCPCarte mcpc = Mr.MetierCPCarte;
                        // A gift cheque usable only once is locked once it is used.
                        if (mcpc.MetierCPParam.OptionCP.UtilisableUneFois)
                        {
                            ins.Add(new InsUpdateMagic("cp_carte", new Field("verrou", true), mcpc.GetPrincipalMagicField("no_cp_carte")));
                        }
                    }

                }

                // On cancellation, every bon in _ListbonRemove is quarantined, along with the
                // service follow-ups that are not new. For each floating-point row of the original
                // ticket, quarantine instructions conditioned on its no_ligvte are added.
                if ((_LigVte["autoannulation"] != null && (bool)_LigVte["autoannulation"] == true))
                {


                    /// On met en quarantaine les bons
                    foreach (long No_Bon in _ListbonRemove)
                    {
                        // Si le bon et une création alors il n'est pas replicable
                        ins.Add(new InstructionQuarantaine("bon", No_Bon.ToString(), TypeQuarantaine.Conserve));
                    }

                    /// on met la quarantaine les suivis services
                    foreach (ralrifen_GestionStock.Metier.Vente.MetierSuiviService Ts in _ListSuiviService)
                    {
                        // Si le bon et une création alors il n'est pas replicable
                        if (Ts.IsCreation() == false)
                            ins.Add(new InstructionQuarantaine("ts_suivis", Ts.GetTSSuivieNoTSSuivis().ToString(), TypeQuarantaine.Conserve));
                    }

                    /// Il faut mettre le point precedemment enregistrer en quarantaine et les bons
                    e.ContexteMetier.SQLReader(String.Format("SELECT point FROM cartepointflottant WHERE no_ligvte = {0}", Convert.ToString(_LigVte["autoannule_no_ligvte"])),
                        delegate(SQLReaderResult Data)
                    {
                        int points = Data.DataReader.GetInt32(0);
                        ins.Add(new InstQuanrantaineWithCondition("cartepointflottant", "cartepointflottant.no_ligvte = {0}", TypeQuarantaine.Conserve,
                                new Field("no_ligvte", Convert.ToString(_LigVte["autoannule_no_ligvte"]))));
                        ins.Add(new InstQuanrantaineWithCondition("cartepointflottant", "cartepointflottant.no_ligvte = {0}", TypeQuarantaine.Conserve,
                                new Field("no_ligvte", Convert.ToString(_LigVte["autoannule_no_ligvte"]))));
                    });

                }
                else
                {
                    /// Création des points flottant s'il ne rentre pas dans la totalité des points sortants
                    // Floating points are recorded only when they are not zero, and they are
                    // linked to this ticket so a later cancellation can quarantine them by
                    // no_ligvte.
                    if (_LigVte["pointflottant"] != null && ((int)_LigVte["pointflottant"]) != 0)
                    {
                        ins.Add(new InsInsertMagic("cartepointflottant",
                                new Field("point", (int)_LigVte["pointflottant"]),
                                new Field("no_carte", MetierCarteClient.GetCarteClientNoCarte().HasValue ? MetierCarteClient.GetCarteClientNoCarte().GetValueOrDefault().ToString() : null),
                                new Field("datecreation", _MetierJourneeVente.GetEntVteDateVte()),
                                _LigVte.GetMagicField("no_ligvte")));
                    }

                    /// Sauvegarde des bons crées
                    foreach (ralrifen_GestionStock.Metier.Vente.MetierBon B in _Listbon)
                    {
                        // Saves every bon in _Listbon, both those reloaded at load and the
                        // automatic cheques of this save.
                        B.Sauvegarde(e.ContexteMetier, true);
                    }
                    /// Création d'un bon d'achat automatique
                    ModReg Mr = RechercherReg(ComportementReglement.Cheque, null);
                    // A voucher is created automatically when the cheque payment's gift info asks
                    // for one. It has the sale date, the store currency and a dated label, and it
                    // is linked to this ticket. It takes the gift amount when given, else the
                    // percentage; with neither, no value is set.
                    if (Mr != null)
                    {
                        if (Mr.InfoCadeaux != null && Mr.InfoCadeaux.cheque)
                        {
                            ralrifen_GestionStock.Metier.Vente.MetierBon BonAutomatique = new ralrifen_GestionStock.Metier.Vente.MetierBon();
                            BonAutomatique.SetBonTypeBon(e.ContexteMetier, TType_Bon.Bon);
                            BonAutomatique.SetBonDateEmis(e.ContexteMetier, _MetierJourneeVente.GetEntVteDateVte());
                            BonAutomatique.SetBonNoMonnaies(_MetierJourneeVente.MonnaiesMagasin.GetPariteNoMonnaies());

                            BonAutomatique.SetBonLibelle(LoadPack.StringFormat("Création Automatique : {0:d}", BonAutomatique.GetBonDateEmis()));

                            if (Mr.InfoCadeaux.Montant != null)
                            {
                                BonAutomatique.SetBonMontant((decimal)Mr.InfoCadeaux.Montant);
                            }
                            else if (Mr.InfoCadeaux.Pourcentage != null)
                            {
                                BonAutomatique.SetBonPourcentage((decimal)Mr.InfoCadeaux.Pourcentage);
                            }

                            if (IsMembre())
                                BonAutomatique.SetBonNoMembre(MetierCarteClient.GetCarteClientNoMembre());

                            BonAutomatique.SetBonNoLigVte(_LigVte.GetMagicField("no_ligvte"));
                            BonAutomatique.Sauvegarde(e.ContexteMetier, true);
                        }
                    }
                }

                #endregion

                #region fondamentaux

                // Signature and large-ticket entries are added on every path, after all the
                // others. The whole batch then goes to the replicator in one send, as a grouped
                // job for the store.
                ins.Add(new InsSignerVente("ligvte", _LigVte.GetMagicField("no_ligvte")));

                ins.Add(new InsGrandTicket(_LigVte.GetMagicField("no_ligvte")));

                e.ContexteMetier.SendToReplicateur(ins, RepPriorities, Constantes.JobTypes.Groupage, _MetierJourneeVente.GetEntVteNoMagasin().ToString());
                #endregion

            }; // fin évènement EvApresSauvarderAvantCommit

            EvApresSauvegarde += delegate(object sender, ContexteMetierNoReturnsEventArgs e)
            {
                using (e.ContexteMetier.UseLog("Vte", true, true, false, false))
                {
                    // After the save, an InfoVente summary is written to the "Vte" log.
                    e.ContexteMetier.Logs.Info(InfoVente().ToString());
                }
            };
        }
    }
}
