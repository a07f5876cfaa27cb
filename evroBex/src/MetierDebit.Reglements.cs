/*
 * Handles the payment rows ("modreg" tables) of a sale line held in _LigVte, and builds the line
 * that cancels an earlier debit. Annulation cancels any invoice for the line and reloads the line.
 * It then clones the line into a sale day that accepts entries and negates every amount on it, so
 * the new line offsets the old one. The RechercherReg and RechercherRemise overloads find rows by
 * behaviour flags masked with COMPORTEMENT_MASKCOMPORTEMENT, by sign or by type code, and wrap
 * each row in a ModReg. AddModReg either reuses a row found that way or creates one linked to the
 * day's payment definition. The totals read rows through GetModRegs, which also deletes every row
 * whose quarantine state is not Entree. Smaller helpers read the tab-separated signature and the
 * internet-sale bit of flag, write pause audit entries, and map a payment's flags to a pair of
 * licence rights.
 */
using logger;
using ralrifen_Clients;
using ralrifen_GestionStock.Metier.Mouvement;
using ralrifen_GestionStock.QueVeuxTu;
using RepCommon;
using RepGestionBase;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Linq;
using TemplateObjet.ParamsControl;
using ralrifen_GestionStock.Metier.Vente;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        // ------------ Annule uniquement la ligne de vente le Dt

        #region Annulation d'un Débit
        private MetierDebit Annulation(ContexteMetier ContexteMetier, long? No_LigVte, string libelle)
        {
            // Stays null when No_LigVte is null, so the method then returns null and changes
            // nothing; otherwise it ends as the negated cancelling line.
            MetierDebit vNew = null;

            // Steps for a non-null line number: cancel any invoice, reload the line, refuse one
            // already cancelled, choose the day that will host the copy, clone, mark the clone as
            // a cancellation and negate its amounts. No save follows the negation inside this
            // method.
            if (No_LigVte != null)
            {

                // On supprime la facture si elle existe
                MetierFacture vFacture = MetierFacture.ModifyFromNoLigVte(ContexteMetier, Convert.ToString(No_LigVte.Value));

                // Recherche si une facture existe
                if (vFacture.GetFactureNoLastFacture() != null)
                {
                    // GetFactureNoLastFacture returning non-null is taken as "an invoice exists";
                    // only then is AnnulationFacture called, with false as its second argument.
                    vFacture.AnnulationFacture(ContexteMetier, false);
                }

                // Recupére la ligne pour lui faire un clone new
                vNew = _MetierJourneeVente.LoadAnnulationDebit(ContexteMetier, No_LigVte.Value);
                
                // 2018-01-08 : Potentiellement, la ligne de vente a déjà étè annulée
                if (vNew._LigVte["annulation"] != null && ((bool)vNew._LigVte["annulation"]) == true)
                {
                    // A null annulation column counts as not cancelled. A true value means this
                    // line is already a cancelled one, and throwing here stops a second cancelling
                    // line from being built for it.
                    throw new UEG_Exception(16777396);
                }

                // The label is set on the line as loaded, and set again below, because vNew may be
                // replaced by the reload or by CreateCloneDebit before the end.
                vNew.SetLigVteLibelle(ContexteMetier, libelle);

                // Si la journée n'est pas modifiable on doit récupérer la journée modifiable et pas charger la ligne de vente puisque la ligne
                // n'est pas dans le contexte, on doit la charger, donc on récupére la journée de l'opérateur pour la modifier !!
                MetierJourneeVente vMetierJourneeVente = _MetierJourneeVente;
                // IsPrimaryKey false means the loaded line is not held by the current day object.
                // The day that holds it is loaded by line number, keeping the current day's
                // VteExterieur value, and the line is loaded again from that day.
                if (vNew.IsPrimaryKey == false)
                {
                    vMetierJourneeVente = MetierJourneeVente.LoadLigVte(ContexteMetier, No_LigVte.Value, _MetierJourneeVente.VteExterieur, false);
                    vNew = vMetierJourneeVente.LoadAnnulationDebit(ContexteMetier, No_LigVte.Value);
                }

                // Si non autoriser à créer alors il faut recupérer la bonne journée modifiable
                if (vMetierJourneeVente.IsAutoriseSaisie(ContexteMetier) < 0)
                {
                    // Runs only when the day holding the line refuses entries (IsAutoriseSaisie
                    // below zero). SQLReader yields the latest date_vte of days that were opened
                    // and are closed and whose no_entvte, masked to its low 14 bits, equals
                    // ContexteMetier.NUR, or null when no day matches.
                    var vLastVente = ContexteMetier.SQLReader(
                        String.Format("SELECT Max(date_vte) FROM entvte WHERE ouverture is not null and  COALESCE(cloture, false) and no_entvte & 16383 = {0}",
                                      ContexteMetier.NUR,
                                      RepCommon.StringSQL.FormatSQLDate(vNew.MetierJourneeVente.GetEntVteDateVte())));

                    // Starts from the VteExterieur value of the sale's own day; the check below
                    // may force it to true.
                    Boolean vbExterieur = vNew.MetierJourneeVente.VteExterieur;

                    // Target date for the new day. With no matching closed day, it is the sale
                    // date. With a sale date on or after the last closed day, it is the sale date.
                    // Otherwise it is today. Example: sale on day 10 and last closed day 12 gives
                    // today; sale on day 12 and last closed day 10 gives day 12.
                    if (vLastVente == null)
                    {
                        vLastVente = vNew.MetierJourneeVente.GetEntVteDateVte();
                    }
                    else
                    {
                        if (vNew.MetierJourneeVente.GetEntVteDateVte() >= (DateTime)vLastVente)
                        {
                            vLastVente = vNew.MetierJourneeVente.GetEntVteDateVte();
                        }
                        else
                        {
                            vLastVente = System.DateTime.Now.Date;
                        }
                    }

                    // vbExterieur is forced to true unless the target date equals the original sale date
                    // and that date is today. A cancellation on the same day as the sale keeps the
                    // original day's VteExterieur value.
                    if ((DateTime)vLastVente != vNew.MetierJourneeVente.GetEntVteDateVte()
                        || vNew.MetierJourneeVente.GetEntVteDateVte() != System.DateTime.Now.Date)
                    {
                        vbExterieur = true;
                    }

                    // Clamps the target date to the user's LimitDate: a date before it is raised
                    // to it, and a later one is kept.
                    if (((DateTime)vLastVente) < ContexteMetier.UserParams.LimitDate)
                    {
                        vLastVente = ContexteMetier.UserParams.LimitDate;
                    }


                    // Creates the hosting day for the sale's shop at the chosen date. The register
                    // number is mapped into 100..199 by taking the last two digits and adding 100,
                    // e.g. register 3 gives 103 and register 105 gives 105.
                    vMetierJourneeVente = MetierJourneeVente.AutoCreateVente(ContexteMetier,
                                                                             (DateTime)vLastVente,
                                                                             vMetierJourneeVente.GetEntVteNoMagasin(),
                                                                             (short)((vMetierJourneeVente.GetEntVteCaisse() % 100) + 100),
                                                                             vbExterieur,
                                                                             false);

                    // On sauvegarde pour avoir les no_entvte et no_lignevte, indispensable pour le "CloneNew"
                    vMetierJourneeVente.Sauvegarde(ContexteMetier, true);


                    // Copies the loaded line into the new day as a new debit, with null as the
                    // third argument; the result replaces vNew, so later steps act on the copy.
                    vNew = vMetierJourneeVente.CreateCloneDebit(ContexteMetier, vNew, null);
                }
                else
                {
                    // Path for a day that accepts entries: the loaded line itself becomes a new
                    // record through CloneNew and stays in its own day.
                    vNew.CloneNew();
                }

                // Marks the new line as an automatic cancellation and stores the number of the
                // line it cancels in no_ligvteann. Its own annulation flag is set true as well.
                vNew._LigVte["autoannulation"] = true;
                vNew._LigVte["no_ligvteann"] = No_LigVte;
                vNew._LigVte["annulation"] = true;
                vNew.SetLigVteLibelle(ContexteMetier, libelle);

                // CloneNew met les données en courant, il faut tout modifier

                // Doit être modifiale maintenant
                var time = DateTime.Now;
                // Every detail row gets the same timestamp as the header, and its quantity and
                // each amount change sign, so the detail sums of the new line equal minus the
                // original ones. Example: qt_vte 2 and pvtttc 19.90 become -2 and -19.90. Gift and
                // sale info are cleared. Each cast needs a non-null value of that exact type, or
                // an exception ends the cancellation.
                foreach (TClassTable vDetVte in vNew._LigVte.GetTables("detvte"))
                {
                    vDetVte["heure"]     = time;
                    vDetVte["qt_vte"]    = -(int)vDetVte["qt_vte"];
                    vDetVte["pvt"]       = -(decimal)vDetVte["pvt"];
                    vDetVte["pvtht"]     = -(decimal)vDetVte["pvtht"];
                    vDetVte["pvtttc"]    = -(decimal)vDetVte["pvtttc"];
                    vDetVte["tva"]       = -(decimal)vDetVte["tva"];
                    vDetVte["remise"]    = -(decimal)vDetVte["remise"];
                    vDetVte["remiseht"]  = -(decimal)vDetVte["remiseht"];
                    vDetVte["remiseartttc"] = -(decimal)vDetVte["remiseartttc"];
                    vDetVte["remiseartht"] = -(decimal)vDetVte["remiseartht"];
                    vDetVte["ecotaxeht"] = -(decimal)vDetVte["ecotaxeht"];
                    vDetVte["ecotaxettc"] = -(decimal)vDetVte["ecotaxettc"];
                    vDetVte["infocadeaux"] = null;
                    vDetVte["infovte"] = null;
                }

                // VAT breakdown rows are negated column by column, so they stay consistent with
                // the negated detail rows.
                foreach (TClassTable vTva in vNew._LigVte.GetTables("tvavte"))
                {
                    vTva["remisettc"]    = -(decimal)vTva["remisettc"];
                    vTva["remiseht"]     = -(decimal)vTva["remiseht"];
                    vTva["remiseartttc"] = -(decimal)vTva["remiseartttc"];
                    vTva["remiseartht"]  = -(decimal)vTva["remiseartht"];
                    vTva["tva"]          = -(decimal)vTva["tva"];
                    vTva["pvtttc"]       = -(decimal)vTva["pvtttc"];
                    vTva["pvtht"]        = -(decimal)vTva["pvtht"];
                    vTva["ecotaxeht"]     = -(decimal)vTva["ecotaxeht"];
                    vTva["ecotaxettc"]    = -(decimal)vTva["ecotaxettc"];
                }

                // Payment rows are negated too. valeurdevise may be null, so it is negated only
                // when present; gift and sale info are cleared as on the detail rows.
                foreach (TClassTable vModReg in vNew._LigVte.GetTables("modreg"))
                {
                    vModReg["rg"] = -(decimal)vModReg["rg"];

                    if (vModReg["valeurdevise"] != null)
                        vModReg["valeurdevise"] = -(decimal)vModReg["valeurdevise"];

                    vModReg["infocadeaux"] = null;
                    vModReg["infovte"] = null;
                }

                // Header totals get the same timestamp and the same sign change as the rows above.
                vNew._LigVte["heure"]        = time;
                vNew._LigVte["pvtht"]        = -(decimal)vNew._LigVte["pvtht"];
                vNew._LigVte["pvtttc"]       = -(decimal)vNew._LigVte["pvtttc"];
                vNew._LigVte["ecotaxeht"]     = -(decimal)vNew._LigVte["ecotaxeht"];
                vNew._LigVte["ecotaxettc"]    = -(decimal)vNew._LigVte["ecotaxettc"];
                // soldepoint is computed from n_point before n_point is negated; the order
                // matters. Example: soldepoint 150 and n_point 20 give soldepoint 130 and n_point
                // -20. Negating n_point first would give 170.
                vNew._LigVte["soldepoint"]   = (int)vNew._LigVte["soldepoint"] - (int)vNew._LigVte["n_point"];
                vNew._LigVte["n_point"]      = -(int)vNew._LigVte["n_point"];
                vNew._LigVte["n_passage"]    = -(int)vNew._LigVte["n_passage"];
                vNew._LigVte["n_article"]    = -(int)vNew._LigVte["n_article"];
                vNew._LigVte["vente"]        = -(decimal)vNew._LigVte["vente"];
                vNew._LigVte["montantcadeaux"] = -(decimal)vNew._LigVte["montantcadeaux"];
                // Typed as a cancellation, so code reading typevente can tell it from an ordinary
                // debit.
                vNew._LigVte["typevente"]    = (int)TypeDebit.TypeAnnulation;
            }

            return vNew;
        }
        #endregion

        /// <summary>
        /// The signature column is read as tab-separated fields: index 0 is tested against "O",
        /// index 1 feeds the "avant" getters and index 2 the others. A null signature or one with
        /// fewer than three fields throws. This getter passes field 2 through Crypte.CodeCleDebit.
        /// </summary>
        public string GetCodeCleDebit()
        {
            return Crypte.CodeCleDebit(((string)_LigVte["signature"]).Split('\t')[2]);
        }

        /// <summary>
        /// Same as the getter above, but on field 1.
        /// </summary>
        public string GetCodeCleAvantDebit()
        {
            return Crypte.CodeCleDebit(((string)_LigVte["signature"]).Split('\t')[1]);
        }

        /// <summary>
        /// Returns field 2 as stored, without passing it through Crypte.CodeCleDebit.
        /// </summary>
        public string GetSignatureDebit()
        {
            return ((string)_LigVte["signature"]).Split('\t')[2];
        }

        /// <summary>
        /// Returns field 1 as stored.
        /// </summary>
        public string GetSignatureAvantDebit()
        {
            return ((string)_LigVte["signature"]).Split('\t')[1];
        }

        /// <summary>
        /// True only when field 0 is exactly "O"; any other text, such as "o" or "N", gives false.
        /// </summary>
        public bool GetCodeCleFirstDebit()
        {
            return ((string)_LigVte["signature"]).Split('\t')[0] == "O";
        }

        /// <summary>
        /// Reads and writes the integer flag column of the sale line; the getter's cast needs the
        /// column to hold a non-null int.
        /// </summary>
        private int Flag
        {
            get
            {
                return (int)_LigVte["flag"];
            }
            set
            {
                _LigVte["flag"] = value;
            }
        }

        /// <summary>
        /// Tests bit 0x4 alone. Example: flag 5 gives true and flag 3 gives false.
        /// </summary>
        public bool GetVenteInternet()
        {
            return (this.Flag & 0x4) == 0x4;
        }

        /// <summary>
        /// Sets or clears bit 0x4 only, leaving the other bits as they are. Example: setting on
        /// flag 1 gives 5, and clearing on flag 7 gives 3.
        /// </summary>
        public void SetVenteInternet(bool venteInternet)
        {
            if (venteInternet)
            {
                this.Flag = this.Flag | 0x4;
            }
            else
            {
                this.Flag = this.Flag & ~0x4;
            }
        }

        /// <summary>
        /// True as soon as one detail row for the code has a zero unit price. An unknown code gives
        /// an empty list and so false.
        /// </summary>
        public bool IsCadeaux(string code)
        {
            foreach ( var vDetVte in RetourDetvteArticle(code) )
            {
                if (vDetVte.PVT == 0m)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// The code is lowered and trimmed before an exact comparison with DetVte.Code, so only
        /// stored codes already in that form can match. A null code throws here.
        /// </summary>
        public List<DetVte> RetourDetvteArticle(string code)
        {           
            code = code.ToLower().Trim();


            List<DetVte> result = new List<DetVte>();

            foreach (DetVte vDetVte in GetDetVtes())
            {
                if (vDetVte.Code == code)
                {
                    result.Add(vDetVte);
                }
            }
            return result;
        }

        /// <summary>
        /// True only for a member whose card has IsMail set and whose GetMembreOkMail value is
        /// true. The &amp;&amp; order means the card is not consulted for a non-member, and the
        /// bool cast needs a non-null value.
        /// </summary>
        public bool IsPostEMail
        {
            get
            {
                if (IsMembre() && MetierCarteClient.IsMail && (bool)MetierCarteClient.GetMembreOkMail())
                {
                    return true;
                }
                return false;
            }
        }


        // -------------- 2016-06-23 - Recupérer les carte client dans la table de liaison
        public void AddCdeClis(long No_SiEntCdeCli)
        {
            // Keeps _NoEntcdeclis and the si_lienvte rows in step: a number already in the list
            // adds no second row, so calling this twice with the same number is harmless.
            if (!_NoEntcdeclis.Contains(No_SiEntCdeCli))
            {
                _NoEntcdeclis.Add(No_SiEntCdeCli);
                TClassTable vNew = _LigVte.GetTables("si_lienvte").AddNewClassTable();
                vNew["no_si_entcdecli"] = No_SiEntCdeCli;
            }

        }

        #region Mise en attente
        public void Pause()
        {
            // Putting the debit on hold is done by the day object, which receives this debit.
            _MetierJourneeVente.DebitPause(this);
        }

        /// <summary>
        /// Shifts NumeroTmp left by NombreDeBitPourNUR bits, leaving those low bits at zero. With a
        /// width of n bits, NumeroTmp 5 gives 5 × 2^n.
        /// </summary>
        public long GetNumeroTmp() { return NumeroTmp << Constantes.NombreDeBitPourNUR; }

        public void SetMemAttente(bool EnPause)
        {
            // Only records the state. PauseLog and RecupeLog write their audit entries only while
            // IsPause is true, so this must be called with true before them.
            IsPause = EnPause;
        }

        public void PauseLog()
        {
            if (IsPause)
            {
                    // Writes an NF525 editor-function audit entry for putting the sale on hold,
                    // carrying the text of InfoVente.
                    ULog.ThreadLog.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.MiseEnPause, InfoVente().ToString());
            }
        }

        public void RecupeLog()
        {
            if (IsPause)
            {
                // Writes the matching NF525 audit entry for resuming the sale.
                ULog.ThreadLog.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.Repris, InfoVente().ToString());
            }
        }
        #endregion



        #region Rechercher, Modifier, et ajouter

        // ---------- 2015-04-28 - Si la détaxe était calculée, il faut la recalculer si elle n'a pas été modifiée à la main. Elle peut leur servir du signalement
        public void ReCalcul()
        {
            // Tax-refund rows are found by sign: "+" takes the first refund row with rg >= 0.
            // Without DetaxeFlottant each amount is always recomputed; with it only a zero amount
            // is, so a hand-entered 15 stays 15.
            var vDetaxePlus = RechercherReg(ComportementReglement.COMPORTEMENT_DETAXE, "+");

            if (vDetaxePlus != null)
            {
                if (!this._ParamsValues.LocalComportement.OptionVente.DetaxeFlottant || vDetaxePlus.Rg == 0)
                {
                    vDetaxePlus.Rg = _CalCulDetaxe();
                }
            }

            var vDetaxeMoins = RechercherReg(ComportementReglement.COMPORTEMENT_DETAXE, "-");

            if (vDetaxeMoins != null)
            {
                if (!this._ParamsValues.LocalComportement.OptionVente.DetaxeFlottant || vDetaxeMoins.Rg == 0)
                {
                    // The row found with rg <= 0 gets the negated amount, so it stays on the
                    // refund side of zero.
                    vDetaxeMoins.Rg = -_CalCulDetaxe();
                }
            }
        }


        /// <summary>
        /// Wraps every displayed payment row whose quarantine state is Entree. SansLui is left out
        /// by Equals, and by default only rows whose _TagValide is set are kept. Each call has a
        /// side effect: rows in any other quarantine state are deleted.
        /// </summary>
        public List<ModReg> GetModRegs(bool QueLesValides = true, ModReg SansLui = null)
        {
            // recupère tous les modregs pour ceux qui les veulent
            List<ModReg> vModRegs = new List<ModReg>();

            // The displayed rows are copied into a list first, because the second loop deletes
            // rows and must not enumerate the table it changes.
            List<TClassTable> vList = new List<TClassTable>();

            foreach (TClassTable vModReg in _LigVte.GetTables("modreg").A_Afficher)
            {
                vList.Add(vModReg);
            }


            foreach (TClassTable vModReg in vList)
            {
                if ((TypeQuarantaine)vModReg["quarantaine"] == TypeQuarantaine.Entree)
                {
                    ModReg vMod = new ModReg(this, vModReg);

                    //  Si sansLui
                    if ((SansLui == null || !vMod.Equals(SansLui)) && (!QueLesValides || vMod._TagValide))
                    {
                        vModRegs.Add(vMod);
                    }
                }
                else
                {
                    // Deleting here means any caller of GetModRegs or of the totals built on it
                    // purges rows outside Entree from the sale line.
                    vModReg.Delete();
                }
            }
            return vModRegs;
        }



        /// <summary>
        /// Only valid payments of the REGLEMENT or DEBIT_DOIT behaviour are checked, and their card
        /// number must equal No_CP_Carte. No match, or no payments, gives false.
        /// </summary>
        public bool IsCPCarteExiste(long No_CP_Carte)
        {
            foreach (ModReg vModReg in GetModRegs())
            {
                if (
                    vModReg.IsReg(ComportementReglement.COMPORTEMENT_REGLEMENT)
                    || vModReg.IsReg(ComportementReglement.COMPORTEMENT_DEBIT_DOIT)
                    )
                {
                    if (vModReg.MetierCPCarte.GetCPCarteNoCPCarte() == No_CP_Carte)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsCPCarteExiste(string Code)
        {
            // 2018-03-16 - correction : les codes ne devraient jamais être formatés avec 0000000000000000 en premier dans le code mais c'est des java, voilà.
            Code = Code.Trim().TrimStart('0');

            // Compares the card code after trimming spaces and leading zeros from the argument,
            // e.g. " 0012345" is compared as "12345"; the stored code is compared as GetCodeCode
            // returns it.
            foreach (ModReg vModReg in GetModRegs())
            {
                if (
                    vModReg.IsReg(ComportementReglement.COMPORTEMENT_REGLEMENT)
                    || vModReg.IsReg(ComportementReglement.COMPORTEMENT_DEBIT_DOIT)
                    )
                {
                    if (vModReg.MetierCPCarte.GetCodeCode() == Code)
                    {
                        return true;
                    }
                }
            }
            return false;
        }




        public ModReg AddModReg(string Type_Reg,
                                decimal? Montant = null,
                                decimal? Pourcentage = null,
                                ralrifen_GestionStock.QueVeuxTu.TAction? Action = null)
        {
            // The type code is lowered before lookup. An unknown code returns null without adding
            // a row; a known one goes to the overload taking the payment number.
            TClassTable vTable = _MetierJourneeVente.TGetReglement(Type_Reg.ToLower());
            if (vTable == null)
            {
                return null;
            }

            return AddModReg((long)vTable["no_reglement"], Montant, Pourcentage, Action);
        }


        public ModReg AddModReg(ComportementReglement ComportementReglement,
                                decimal? Montant = null,
                                decimal? Pourcentage = null,
                                ralrifen_GestionStock.QueVeuxTu.TAction? Action = null)
        {
            // Same path as the type-code overload, looked up by behaviour instead; null when the
            // day has no payment for it.
            TClassTable vTable = _MetierJourneeVente.TGetReglement(ComportementReglement);
            if (vTable == null)
            {
                return null;
            }

            return AddModReg((long)vTable["no_reglement"], Montant, Pourcentage, Action);
        }



        public ModReg AddModReg(long No_Reglement,
                                decimal? Montant = null,
                                decimal? Pourcentage = null,
                                ralrifen_GestionStock.QueVeuxTu.TAction? Action = null)
        {
            // Main overload. A payment number unknown to the day returns null. Tax-refund,
            // multi-payment and change payments may reuse an existing row; every other kind always
            // gets a new row.
            MetierJourneeVente.Reglement vReglement = _MetierJourneeVente.GetReglement(No_Reglement);
            if (vReglement == null)
            {
                return null;
            }

            ModReg vNewModReg = null;

            // Tax refund: a missing amount is computed. Its sign then follows the REMBOURSEMENT
            // bit, e.g. -30 becomes 30 for a plain refund and 30 becomes -30 for a reimbursing
            // one.
            if (vReglement.TypeReglement == ComportementReglement.COMPORTEMENT_DETAXE)
            {
                // calcul detaxe, stocker si detaxe pour bloquer le change de règlement
                if (!Montant.HasValue)
                {
                    Montant = _CalCulDetaxe();
                }

                // ---- 07/02/2006 passer en négatif si c'est un remboursement
                if ((vReglement.ComportementReglement & ComportementReglement.COMPORTEMENT_REMBOURSEMENT) == ComportementReglement.COMPORTEMENT_REMBOURSEMENT)
                {
                    // passer en négatif
                    Montant = -Math.Abs((decimal)Montant);
                }
                else
                {
                    Montant = Math.Abs((decimal)Montant);
                }


                // Faire le +
                vNewModReg = RechercherReg(ComportementReglement.COMPORTEMENT_DETAXE, "+");

                // The "+" row (rg >= 0) is looked at first, and the "-" row only when none exists,
                // so at most one tax-refund row is updated per call.
                if (vNewModReg != null)
                {
                    // With DetaxeFlottant on, a non-zero amount on an existing line counts as
                    // entered by hand and is kept, also as the amount set below.
                    if (!_ParamsValues.LocalComportement.OptionVente.DetaxeFlottant || vNewModReg.Rg == 0)
                    {
                        vNewModReg.Rg = (decimal)Montant;
                    }
                    else
                    {
                        Montant = vNewModReg.Rg;
                    }
                }
                else
                {
                    // Faire le -
                    vNewModReg = RechercherReg(ComportementReglement.COMPORTEMENT_DETAXE, "-");

                    if (vNewModReg != null)
                    {
                        if (!_ParamsValues.LocalComportement.OptionVente.DetaxeFlottant || vNewModReg.Rg == 0)
                        {
                            vNewModReg.Rg = (decimal)Montant;
                        }
                        else
                        {
                            // As on the "+" side, a kept hand-entered amount becomes Montant, so
                            // the final assignment below writes the same value back.
                            Montant = vNewModReg.Rg;
                        }
                    }
                }
            }
            else if ((vReglement.ComportementReglement & ComportementReglement.COMPORTEMENT_MULTIREGLEMENT) != 0)
            {
                // Multi-payment types reuse the first row of the same type_reg, so a later call
                // replaces that row's amount rather than adding a second row.
                vNewModReg = RechercherReg(vReglement.Type_Reg);
            }
            else if (vReglement.TypeReglement == ComportementReglement.COMPORTEMENT_RENDU_MONNAIE)
            {
                // A missing or non-negative amount targets a change row with rg >= 0; a negative
                // amount targets one with rg <= 0. A zero row matches both searches.
                if (!Montant.HasValue || Montant.Value >= 0)
                {
                    vNewModReg = RechercherReg(ComportementReglement.COMPORTEMENT_RENDU_MONNAIE, "+");
                }
                else if (Montant.HasValue && Montant.Value < 0)
                {
                    vNewModReg = RechercherReg(ComportementReglement.COMPORTEMENT_RENDU_MONNAIE, "-");
                }
            }



            if (vNewModReg == null)
            {
                // A new row is created when nothing was reused. Its rev_reglement sub-table is
                // linked to the payment definition through a reading context rebuilt from the sale
                // line, which is where the RechercherReg overloads later read flag and type_reg.
                ContexteDeLecture vContexteDeLecture = ContexteDeLecture.ReBuildContexteDeLecture(new TClassTable[] { _LigVte });
                vNewModReg = new ModReg(this, _LigVte.GetTables("modreg").AddNewClassTable());

                vNewModReg._ModReg.GetTable("rev_reglement").LienTClassTable(vContexteDeLecture, vReglement._Reglement.GetTable("rev_reglement"));
                vNewModReg._ModReg["no_reglement"] = vReglement._Reglement["no_reglement"];
            }


            // Amount precedence: an explicit Montant wins, then Pourcentage, and otherwise
            // SetMontant(null) decides the amount.
            if (Montant != null)
            {
                vNewModReg.Rg = (decimal)Montant;
            }
            else if (Pourcentage != null)
            {
                // ValidePromo(true) runs before GetTotalDetail is read. The amount is rounded to
                // whole hundredths with default banker's rounding: total 87.65 at 10 gives 876.5,
                // which rounds to 876, giving 8.76.
                ValidePromo(true);

                // Pour ne pas arrondir sur 2 zeros en Caisse.
                vNewModReg.Rg = Math.Round(GetTotalDetail() * ((decimal)Pourcentage)) / 100;

            }
            else
            {
                ValidePromo(true);

                // Neither an amount nor a percentage was given, so the amount is left to
                // SetMontant with null, after ValidePromo(true) has run.
                vNewModReg.SetMontant(null);
            }

            // Only a non-zero amount marks the row valid; a zero amount leaves TagValide as it
            // was.
            if (vNewModReg.Rg != 0)
            {
                vNewModReg.TagValide = true;
            }

            return vNewModReg;
        }


        /// <summary>
        /// Sum of rg over the valid rows, leaving out SansLui. Example: 50, 20 and -5 give 65; with
        /// no rows the total is 0.
        /// </summary>
        public decimal GetTotalReg(ModReg SansLui = null)
        {
            decimal vTotal = 0;
            var vRegs = GetModRegs(true, SansLui);

            foreach (ModReg modreg in vRegs)
            {
                if (SansLui == null || !modreg.Equals(SansLui))
                {
                    vTotal += modreg.Rg;
                }
            }

            return vTotal;
        }


        /// <summary>
        /// Sum of the negative rg values only, skipping change, voucher returns and the two
        /// cheque-cadeau R behaviours whatever their sign. Example: rows 50, -10 (payment) and -5
        /// (change) give -10.
        /// </summary>
        public decimal GetTotalRegNegatif(ModReg SansLui = null)
        {
            decimal vTotal = 0;
            var vRegs = GetModRegs(true, SansLui);

            foreach (ModReg vModReg in vRegs)
            {
                if (SansLui == null || !vModReg.Equals(SansLui))
                {
                    switch (vModReg.TypeReglement)
                    {
                        // These behaviours fall to a bare break, so their amounts never enter the
                        // total.
                        case ComportementReglement.COMPORTEMENT_RENDU_MONNAIE:
                        case ComportementReglement.COMPORTEMENT_RETOUR_BON:
                        case ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_R:
                        case ComportementReglement.REMISE_CHEQ_CADEAU_R:
                            break;

                        default:
                            // Reads the raw rg column of the row; only strictly negative amounts
                            // are added.
                            if ((decimal)vModReg._ModReg["rg"] < 0)
                            {
                                vTotal += (decimal)vModReg._ModReg["rg"];
                            }
                            break;
                    }
                }
            }

            return vTotal;
        }

        // Dans les cas de R p100 puis R r on met lien a null donc il faut deux comportements qd meme
        public ModReg RechercherReg(ComportementReglement RC, ComportementReglement autre)
        {
            // Scans every modreg row, with no quarantine or validity filter, and returns the first
            // whose masked behaviour equals RC's and whose flags contain all the bits of autre. If
            // autre is zero, the first row with that behaviour matches; no match gives null.
            var vModRegs = _LigVte.GetTables("modreg");

            foreach (TClassTable vModReg in vModRegs)
            {
                var vTRevReg = vModReg.GetTable("rev_reglement");

                var vComportement = (ComportementReglement)vTRevReg["flag"];

                if ((vComportement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == (RC & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT)
                    && (vComportement & autre) == autre)
                {
                    return new ModReg(this, vModReg);
                }
                
            }

            return null;
        }

        public ModReg RechercherReg(ComportementReglement RC, string Type = null)
        {
            // Scans every row in table order, with no quarantine or validity filter. With Type "+"
            // the first matching row with rg >= 0 wins, with "-" the first with rg <= 0, and with
            // any other Type, null included, the first matching row. A zero row satisfies both
            // signs.
            var vModRegs = _LigVte.GetTables("modreg");

            foreach (TClassTable vModReg in vModRegs)
            {
                var vTRevReg = vModReg.GetTable("rev_reglement");
                
                var vComportement = (ComportementReglement)vTRevReg["flag"];

                if ((vComportement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == (RC & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT))
                {
                    if (Type == "+")
                    {
                        if ((decimal)vModReg["rg"] >= 0)
                        {
                            return new ModReg(this, vModReg);
                        }
                    }
                    else if (Type == "-")
                    {
                        if ((decimal)vModReg["rg"] <= 0)
                        {
                            return new ModReg(this, vModReg);
                        }
                    }
                    else
                    {
                        return new ModReg(this, vModReg);
                    }
                }
            }

            return null;
        }


        public ModReg RechercherReg(string Type)
        {
            // Exact, case-sensitive match on type_reg. Unlike AddModReg(string), which lowers the
            // code before lookup, the argument is compared as given.
            var vModRegs = _LigVte.GetTables("modreg");

            foreach (TClassTable vModReg in vModRegs)
            {
                var vTRevReg = vModReg.GetTable("rev_reglement");


                if ((string)vTRevReg["type_reg"] == Type)
                {
                    return new ModReg(this, vModReg);
                }
            }

            return null;
        }




        public ModReg RechercherRemise(ComportementReglement Remise)
        {
            // Only the CDEC bit or one of the three P100 voucher behaviours is accepted; any other
            // behaviour returns null without scanning.
            if ((Remise & ComportementReglement.COMPORTEMENT_CDEC) != ComportementReglement.COMPORTEMENT_CDEC
                && (Remise & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) != ComportementReglement.REMISE_BR_P100
                && (Remise & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) != ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_P100
                && (Remise & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) != ComportementReglement.REMISE_CHEQ_CADEAU_P100
                )
            {
                return null;
            }

            var vModRegs = _LigVte.GetTables("modreg");

            foreach (TClassTable vModReg in vModRegs)
            {
                var vTRevReg = vModReg.GetTable("rev_reglement");

                var vComportement = (ComportementReglement)vTRevReg["flag"];

                // Returns the first row whose masked behaviour equals the requested one, from all
                // rows, valid or not.
                if ((vComportement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == (Remise & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT))
                {
                    return new ModReg(this, vModReg);

                }

            }

            return null;
        }


        public void Remove(ModReg ModReg)
        {
            // The row removes itself; this method only forwards the call.
            ModReg.Remove();
        }

        #endregion




        private void _DroitReglement(ModReg modreg, out IOLicence.CSTRights DroitRc, out IOLicence.CSTRights QuestionRc)
        {
            // Both rights start as Droit_inconnu and each case sets a pair: the right itself and
            // its "_questions" counterpart.
            ComportementReglement RC = modreg.ComportementReglement;
            DroitRc = IOLicence.CSTRights.Droit_inconnu;
            QuestionRc = IOLicence.CSTRights.Droit_inconnu;

            // A discount is detected when all the COMPORTEMENT_REMISE bits are present.
            // REMISE_P100 and REMISE_R are then mapped to discount rights, while outside this
            // branch the same behaviours map to voucher rights.
            if ((RC & ComportementReglement.COMPORTEMENT_REMISE) == ComportementReglement.COMPORTEMENT_REMISE)
            {
                switch (RC & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT)
                {
                    case ComportementReglement.REMISE_P100:
                        if ((RC & ComportementReglement.REMISE_ARTICLE) == ComportementReglement.REMISE_ARTICLE)
                        {
                            DroitRc = IOLicence.CSTRights.Remise_article_pourcent;
                            QuestionRc = IOLicence.CSTRights.Remise_article_pourcent_questions;
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Remise_pourcent_sur_vente;
                            QuestionRc = IOLicence.CSTRights.Remise_pourcent_sur_vente_questions;
                        }
                        break;

                    case ComportementReglement.REMISE_R:
                        DroitRc = IOLicence.CSTRights.Remise_montant_sur_vente;
                        QuestionRc = IOLicence.CSTRights.Remise_montant_sur_vente_questions;
                        break;

                    default:
                        DroitRc = IOLicence.CSTRights.Remise_manuelle;
                        QuestionRc = IOLicence.CSTRights.Remise_manuelle_questions;
                        break;
                }
            }
            else
            {
                // Non-discount payments are mapped by masked behaviour. For voucher-like cases the
                // MASKIMPORTANT bits decide between the identified and the non-identified rights.
                switch (RC & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT)
                {
                    case ComportementReglement.COMPORTEMENT_REGLEMENT:
                        DroitRc = IOLicence.CSTRights.Reglements;
                        QuestionRc = IOLicence.CSTRights.Reglements_questions;
                        break;

                    case ComportementReglement.COMPORTEMENT_DEBIT_DOIT:
                        DroitRc = IOLicence.CSTRights.Compte_Cumul;
                        QuestionRc = IOLicence.CSTRights.Compte_Cumul_questions;
                        break;

                    case ComportementReglement.COMPORTEMENT_RENDU_MONNAIE:
                        DroitRc = IOLicence.CSTRights.Remise_rendu_monnaies;
                        QuestionRc = IOLicence.CSTRights.Remise_rendu_monnaies_questions;
                        break;

                    case ComportementReglement.COMPORTEMENT_RETOUR_BON:
                        // With MASKIMPORTANT set and no voucher, or a voucher whose code is null
                        // or "", the identified-voucher right is required. A voucher carrying a
                        // code needs no right; the other cheque-cadeau and credit cases below
                        // follow the same rule.
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            ralrifen_GestionStock.Metier.Vente.MetierBon vMetierRetourBon = modreg.GetMetierRetourBon();

                            if (vMetierRetourBon == null || vMetierRetourBon.GetBonCode() == null || vMetierRetourBon.GetBonCode() == "")
                            {
                                DroitRc = IOLicence.CSTRights.Retour_bon_d_achat_identifie;
                                QuestionRc = IOLicence.CSTRights.Retour_bon_d_achat_identifie_questions;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.Aucun_droit;
                                QuestionRc = IOLicence.CSTRights.Aucun_droit;
                            }
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Retour_bon_d_achat_identifiant;
                            QuestionRc = IOLicence.CSTRights.Retour_bon_d_achat_identifiant_questions;
                        }
                        break;

                    case ComportementReglement.COMPORTEMENT_AVOIR_POINT:
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            DroitRc = IOLicence.CSTRights.Generer_avoir_points;
                            QuestionRc = IOLicence.CSTRights.Generer_avoir_points_questions;
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Generer_avoir_euro;
                            QuestionRc = IOLicence.CSTRights.Generer_avoir_euro_questions;
                        }
                        break;

                    case ComportementReglement.REMISE_R:
                        DroitRc = IOLicence.CSTRights.Remise_bon_d_achat_euro;
                        QuestionRc = IOLicence.CSTRights.Remise_bon_d_achat_euro_questions;
                        break;

                    case ComportementReglement.COMPORTEMENT_DETAXE:
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            DroitRc = IOLicence.CSTRights.Remise_Detaxe;
                            QuestionRc = IOLicence.CSTRights.Remise_Detaxe_questions;
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Remise_Detaxe_manuelle;
                            QuestionRc = IOLicence.CSTRights.Remise_Detaxe_manuelle_questions;
                        }
                        break;

                    case ComportementReglement.REMISE_P100:
                        if ((RC & ComportementReglement.REMISE_ARTICLE) == ComportementReglement.REMISE_ARTICLE)
                        {
                            DroitRc = IOLicence.CSTRights.Remise_article_bon_d_achat;
                            QuestionRc = IOLicence.CSTRights.Remise_article_bon_d_achat_questions;
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Remise_bon_d_achat_pourcent;
                            QuestionRc = IOLicence.CSTRights.Remise_bon_d_achat_pourcent_questions;
                        }
                        break;

                    case ComportementReglement.RENDU_MONNAIE_P100:
                        DroitRc = IOLicence.CSTRights.Remise_rendu_monnaies_p100;
                        QuestionRc = IOLicence.CSTRights.Remise_rendu_monnaies_p100_questions;
                        break;

                    case ComportementReglement.COMPORTEMENT_REGLEMENT_CLUB:
                        DroitRc = IOLicence.CSTRights.Club_consommations;
                        QuestionRc = IOLicence.CSTRights.Club_consommations_questions;
                        break;

                    case ComportementReglement.COMPORTEMENT_REMBOURSEMENT_CLUB:
                        DroitRc = IOLicence.CSTRights.Club_consommations_remboursements;
                        QuestionRc = IOLicence.CSTRights.Club_consommations_remboursements_questions;
                        break;

                    case ComportementReglement.REMISE_CHEQ_CADEAU_R:
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            ralrifen_GestionStock.Metier.Vente.MetierBon vMetierRetourBon = modreg.GetMetierRetourBon();

                            if (vMetierRetourBon == null || vMetierRetourBon.GetBonCode() == null || vMetierRetourBon.GetBonCode() == "")
                            {
                                DroitRc = IOLicence.CSTRights.Remise_BR_identifie;
                                QuestionRc = IOLicence.CSTRights.Remise_BR_identifie_questions;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.Aucun_droit;
                                QuestionRc = IOLicence.CSTRights.Aucun_droit;
                            }
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Remise_BR_non_identifie;
                            QuestionRc = IOLicence.CSTRights.Remise_BR_non_identifie_questions;
                        }
                        break;

                    case ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_R:
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            ralrifen_GestionStock.Metier.Vente.MetierBon vMetierRetourBon = modreg.GetMetierRetourBon();

                            if (vMetierRetourBon == null || vMetierRetourBon.GetBonCode() == null || vMetierRetourBon.GetBonCode() == "")
                            {
                                DroitRc = IOLicence.CSTRights.Remise_BR_NC_identifie;
                                QuestionRc = IOLicence.CSTRights.Remise_BR_NC_identifie_questions;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.Aucun_droit;
                                QuestionRc = IOLicence.CSTRights.Aucun_droit;
                            }
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Remise_BR_NC_non_identifie;
                            QuestionRc = IOLicence.CSTRights.Remise_BR_NC_non_identifie_questions;
                        }
                        break;

                    case ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE:
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            ralrifen_GestionStock.Metier.Vente.MetierBon vMetierRetourBon = modreg.GetMetierRetourBon();

                            if (vMetierRetourBon == null || vMetierRetourBon.GetBonCode() == null || vMetierRetourBon.GetBonCode() == "")
                            {
                                DroitRc = IOLicence.CSTRights.Retour_bon_d_achat_NC_identifie;
                                QuestionRc = IOLicence.CSTRights.Retour_bon_d_achat_NC_identifie_questions;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.Aucun_droit;
                                QuestionRc = IOLicence.CSTRights.Aucun_droit;
                            }
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Retour_bon_d_achat_NC_non_identifie;
                            QuestionRc = IOLicence.CSTRights.Retour_bon_d_achat_NC_non_identifie_questions;
                        }
                        break;

                    case ComportementReglement.COMPORTEMENT_CREDIT_PRESENTATION_BON:
                        if ((RC & ComportementReglement.COMPORTEMENT_MASKIMPORTANT) == ComportementReglement.COMPORTEMENT_MASKIMPORTANT)
                        {
                            ralrifen_GestionStock.Metier.Vente.MetierBon vMetierRetourBon = modreg.GetMetierRetourBon();

                            if (vMetierRetourBon == null || vMetierRetourBon.GetBonCode() == null || vMetierRetourBon.GetBonCode() == "")
                            {
                                DroitRc = IOLicence.CSTRights.Credit_bon_d_achat_identifie;
                                QuestionRc = IOLicence.CSTRights.Credit_bon_d_achat_identifie_questions;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.Aucun_droit;
                                QuestionRc = IOLicence.CSTRights.Aucun_droit;
                            }
                        }
                        else
                        {
                            DroitRc = IOLicence.CSTRights.Credit_bon_d_achat_non_identifie;
                            QuestionRc = IOLicence.CSTRights.Credit_bon_d_achat_non_identifie_questions;
                        }
                        break;

                    default:
                        // Unlisted behaviours: CDEC with CDECISION needs no right, and CDEC
                        // without it needs the manual register-decision right. Without CDEC, the
                        // EXTERNES bits select the external-software right, and anything else
                        // falls back to the card and cheque right.
                        if ((RC & ComportementReglement.COMPORTEMENT_CDEC) == ComportementReglement.COMPORTEMENT_CDEC)
                        {
                            if ((RC & ComportementReglement.COMPORTEMENT_CDECISION) == ComportementReglement.COMPORTEMENT_CDECISION)
                            {
                                DroitRc = IOLicence.CSTRights.Aucun_droit;
                                QuestionRc = IOLicence.CSTRights.Aucun_droit;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.Caisse_decision_manuelle;
                                QuestionRc = IOLicence.CSTRights.Caisse_decision_manuelle_questions;
                            }
                        }
                        else
                        {
                            if ((RC & ComportementReglement.COMPORTEMENT_EXTERNES) == ComportementReglement.COMPORTEMENT_EXTERNES)
                            {
                                DroitRc = IOLicence.CSTRights.Logiciel_exterieur;
                                QuestionRc = IOLicence.CSTRights.Logiciel_exterieur_questions;
                            }
                            else
                            {
                                DroitRc = IOLicence.CSTRights.CB_CC_Cheques;
                                QuestionRc = IOLicence.CSTRights.CB_CC_Cheques_questions;
                            }
                        }
                        break;
                }
            }
        }





        public decimal GetRenduMonnaies()
        {
            // Returns the rg of the first change row with rg <= 0, so the result is zero or
            // negative. It returns 0 when there is no such row, or when a RENDU_MONNAIE_P100 row
            // exists.
            ModReg vRendu = RechercherReg(ComportementReglement.COMPORTEMENT_RENDU_MONNAIE, "-");

            ModReg vRenduP100 = RechercherReg(ComportementReglement.RENDU_MONNAIE_P100);

            if (vRendu != null && vRenduP100 == null)
            {
                return vRendu.Rg;
            }

            return 0;
        }

        public bool RechercherRemiseCaisse(bool SansRB)
        {
            bool Trouve = false;
            // Checks valid rows only, through GetModRegs, so this call also purges rows outside
            // Entree.
            System.Collections.Generic.List<ModReg> vRegs = GetModRegs();

            for (int i = 0; i < vRegs.Count; i++)
            {
                ModReg vModReg = vRegs[i];

                // With SansRB, a non-accounting voucher return counts as found. A CDEC row without
                // CDECISION always does. The loop does not stop early, but the result is the same
                // as if it did.
                if (SansRB && ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE))
                {
                    Trouve = true;
                }
                if ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_CDEC) == ComportementReglement.COMPORTEMENT_CDEC
                    && (vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_CDECISION) != ComportementReglement.COMPORTEMENT_CDECISION)
                {
                    Trouve = true;
                }

            }

            return Trouve;
        }
        /// <summary>
        /// Soldes rouge le total des rg de la modreg qui utilise la comportement rs = remise caisse
        /// </summary>
        public decimal RechercherRemise(ModReg SansLui = null)
        {
            // Sum of rg over valid rows that have the CDEC bit or are non-accounting voucher
            // returns, leaving out SansLui. Example: a CDEC row of -4 and a return of -6 give -10.
            decimal vTotal = 0;
            var vRegs = GetModRegs();

            foreach (ModReg vModReg in vRegs)
            {
                if ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_CDEC) == ComportementReglement.COMPORTEMENT_CDEC
                    || (vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE)
                {
                    if (SansLui == null || !vModReg.Equals(SansLui))
                    {
                        vTotal += vModReg.Rg;
                    }
                }
            }

            return vTotal;
        }

        /// <summary>
        /// Soldes rouge le total des rg de la modreg qui utilise la comportement rs = remise caisse
        /// Mais pas celle des bons R qui sont en P100
        /// </summary>
        public decimal RechercherRemiseSansRemiseP100(ModReg SansLui = null)
        {
            // Same selection as RechercherRemise, minus two kinds of row skipped below. Example: a
            // CDEC row of -4 plus a percentage voucher return of -6 gives -4.
            decimal vTotal = 0;
            var vRegs = GetModRegs();

            foreach (ModReg vModReg in vRegs)
            {
                if ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_CDEC) == ComportementReglement.COMPORTEMENT_CDEC
                    || (vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE)
                {
                    if (SansLui == null || !vModReg.Equals(SansLui))
                    {
                        // si la remise aété faite en R 
                        if ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE)
                        {
                            // MAIS en P100
                            ralrifen_GestionStock.Metier.Vente.MetierBon vMetierRetourBon = vModReg.GetMetierRetourBon();
                            // A return row is skipped only when it has a voucher that is a
                            // percentage; a row without a voucher is still counted.
                            if (vMetierRetourBon != null && vMetierRetourBon.IsPourcentage())
                            {
                                continue;
                            }
                        }

                        // on la prend pas si il ne s'agit pas d'un réglement BC qui est validé
                        if ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == ComportementReglement.REMISE_CHEQ_CADEAU_P100
                            && (!vModReg.TagValide || (vModReg.InfoCadeaux != null && vModReg.InfoCadeaux.Pourcentage.HasValue))
                            )
                        {
                            // For rows that passed the outer test, a REMISE_CHEQ_CADEAU_P100 row
                            // is skipped when it is not validated or when its gift info carries a
                            // percentage.
                            continue;
                        }

                        vTotal += vModReg.Rg;
                    }
                }
            }

            return vTotal;
        }

        /// <summary>
        /// Pour récupérer les remises dont on a besoin de décompter le montant dénominateur de la TVA dans la Compta Pocket
        /// </summary>
        public List<ModReg> GetRemises()
        {
            // Same filter as RechercherRemise, but it returns the rows themselves rather than
            // their sum, and it has no SansLui exclusion.
            List<ModReg> vRemises = new List<ModReg>();
            var vRegs = GetModRegs();

            foreach (ModReg vModReg in vRegs)
            {
                if ((vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_CDEC) == ComportementReglement.COMPORTEMENT_CDEC
                    || (vModReg.ComportementReglement & ComportementReglement.COMPORTEMENT_MASKCOMPORTEMENT) == ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE)
                {
                    vRemises.Add(vModReg);
                }
            }

            return vRemises;
        }
    }
}
