/*
 * Holds the sale-line (ligvte) part of a debit: it applies loyalty-card gifts and recomputes
 * discount payments, marks which sale details a card's filter accepts, reads and writes the sale's
 * own fields, lists the rights a sale needs, and clones a sale for cancellation. Most methods read
 * or write the shared `_LigVte` record, the detail list from `GetDetVtes` and the payment list
 * from `GetModRegs`. Gift discounts are set on a Remise payment by `AddCadeaux`, and their amount
 * is worked out later by the `RfCalcul` event handler. `GetDroit` goes through the same details
 * and payments after filtering to decide which authorisations must be asked for. Ticket counting
 * and label changes made after creation are sent out through the replicator as well as applied
 * locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using RepMetier;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;

using ralrifen_Clients;
using IOLicence;
using Filters;
using TemplateObjet.ParamsControl;
using LoadResources;
using ralrifen_GestionStock;
using ralrifen_GestionStock.Metier.Vente;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        /// <summary>
        /// Turns a card gift into a sale change, checking its fields in this order: barcode,
        /// percentage, amount, model criterion, none. A barcode or criterion gift adds a detail
        /// with quantity 1 and unit price 0, tagged with the gift. A percentage or amount gift is
        /// only attached to the existing Remise payment and marked valid, so no detail is returned.
        /// If no Remise payment exists, that gift is silently dropped.
        /// </summary>
        public DetVte AddCadeaux(ContexteMetier ContexteMetier, MetierCarteClient.InfoCadeaux InfoCadeaux)
        {
            DetVte dv = null;

            // A barcode takes priority, so a gift that also carries a percentage or amount still
            // becomes a free article.
            if (InfoCadeaux.code_barre != null)
            {
                dv = this.AddDetail(ContexteMetier,
                            InfoCadeaux.code_barre,
                            QueVeuxTu.TAction.CHANGER,
                            newquantite: 1,
                            nouveauPvu: 0);
                dv.InfoCadeaux = InfoCadeaux;
            }
            else if (InfoCadeaux.Pourcentage.HasValue)
            {
                ModReg mr = RechercherReg(ComportementReglement.Remise, null);
                if (mr != null)
                {
                    mr.InfoCadeaux = InfoCadeaux;
                    mr.TagValide = true;
                }
            }
            else if (InfoCadeaux.Montant.HasValue)
            {
                ModReg mr = RechercherReg(ComportementReglement.Remise, null);
                if (mr != null)
                {
                    mr.InfoCadeaux = InfoCadeaux;
                    mr.TagValide = true;
                }
            }
            else if (InfoCadeaux.No_CritMod.HasValue)
            {
                dv = this.AddDetail(ContexteMetier,
                            InfoCadeaux.No_CritMod,
                            InfoCadeaux.No_LibTaille,
                            null,
                            QueVeuxTu.TAction.CHANGER,
                            newquantite: 1,
                            nouveauPvu: 0);
                dv.InfoCadeaux = InfoCadeaux;
            }
            else
            {
                // With no usable gift field, any gift left on the Remise payment is removed and
                // the payment is marked invalid, which clears an earlier gift.
                ModReg mr = RechercherReg(ComportementReglement.Remise, null);
                if (mr != null)
                {
                    mr.InfoCadeaux = null;
                    mr.TagValide = false;
                }
            }

            return dv;
        }


        /// <summary>
        /// Event handler that recomputes a gift-based discount payment, so the sender must be a
        /// ModReg. The result is written to `Rg`, and TagValide is then set to whether the stored
        /// rg is non-null and non-zero.
        /// </summary>
        public static void RfCalcul(object sender, EventArgs e)
        {
            MetierDebit.ModReg reg = (MetierDebit.ModReg)sender;

            // While automatic processing is stopped, no amount is recomputed. Only the validity
            // tag is refreshed from the stored rg, and even that is skipped when the end-of-debit
            // stop is also active.
            if (reg.MetierDebit.ArretAutoTraitement())
            {
                if (!reg.MetierDebit.ArretAutoFinDebit())
                {
                    reg.TagValide = reg._ModReg["rg"] != null && (decimal)reg._ModReg["rg"] != 0;
                }

                return;
            }
            lock (reg)
            {
                if (reg.InfoCadeaux != null)
                {
                    // A cheque gift leaves rg at 0, so it gives no discount here.
                    decimal rg = 0;

                    if (reg.InfoCadeaux.cheque == false)
                    {
                        MetierDebit md = reg.MetierDebit;
                        TOptionCarte oCarte = md.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte();

                        decimal totalDetailDuCalcul = decimal.Zero;
                        int nbrRemise = 0;
                        // When a loyalty module is attached, it chooses which detail total the
                        // card applies to. Otherwise the whole detail total is used.
                        if (md.MetierJourneeVente._IFid != null)
                        {
                            md.MetierJourneeVente._IFid.CalculTotalCarte(md, ref totalDetailDuCalcul, ref nbrRemise, oCarte);
                        }
                        else
                        {
                            totalDetailDuCalcul = md.GetTotalDetail();
                        }

                        // The base for the discount is the detail total minus the negative
                        // payments already recorded. For example, 100 of details with 20 of
                        // negative payments gives 80.
                        decimal vteSansReg = totalDetailDuCalcul - md.GetTotalRegNegatif();

                        if (reg.InfoCadeaux != null)
                        {
                            if (reg.InfoCadeaux.Montant != null)
                            {
                                rg = md.ControlRemise(reg.InfoCadeaux.Montant.Value, vteSansReg);
                            }
                            else if (reg.InfoCadeaux.Pourcentage != null)
                            {
                                // The percentage is multiplied directly, then rounded with the
                                // card's rounding at the local decimal size, then passed through
                                // ControlRemise. For example, a base of 80 with Pourcentage 0.1
                                // gives 8, and ControlRemise(8, 80) decides the final rg.
                                rg = md.ControlRemise(md.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().Arrondi.Round(vteSansReg * reg.InfoCadeaux.Pourcentage.Value, md._ParamsValues.LocalComportement.TailleDecimal), vteSansReg);
                            }
                        }
                    }

                    // The locking flag is set to 1 only by the call that finds it clear, and
                    // finally restores it to 0 even if setting Rg throws. A nested call that finds
                    // it already 1 assigns Rg without touching it, so the outer call stays the one
                    // that clears it.
                    if (reg._ModReg["locking"] == null || (int)reg._ModReg["locking"] == 0)
                    {
                        reg._ModReg["locking"] = 1;
                        try
                        {
                            reg.Rg = rg;
                        }
                        finally
                        {
                            reg._ModReg["locking"] = 0;
                        }
                    }
                    else
                    {
                        reg.Rg = rg;
                    }
                }
                reg.TagValide = reg._ModReg["rg"] != null && (decimal)reg._ModReg["rg"] != 0;
            }
        }

        /// <summary>
        /// Single-detail form of the filter: the detail is wrapped in a one-item list.
        /// </summary>
        public void Filtrage(ContexteMetier ContexteMetier, DetVte DetVte)
        {
            List<DetVte> ListVte = new List<DetVte>();
            ListVte.Add(DetVte);

            Filtrage(ContexteMetier, ListVte);
        }

        /// <summary>
        /// Sets each detail's OptionCarteComportement against the card's filter. This only happens
        /// when the sale has a card, the card's date update for this store and sale date returns
        /// true, and the card option enables filtering. Otherwise the details keep whatever
        /// behaviour they had. Details with an unknown code become Inconnue. Model-criterion and
        /// sub-family details become Valide if the filtered query returns their id, and Refuse if
        /// not. Other details are left unchanged.
        /// </summary>
        public void Filtrage(ContexteMetier ContexteMetier, List<DetVte> ListVte)
        {
            if (this.IsCarte())
            {
                if (MetierCarteClient.MiseAJourDate(_MetierJourneeVente.GetEntVteNoMagasin(), _MetierJourneeVente.GetEntVteDateVte()))
                {
                    if (MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().Filtre)
                    {
                        FilterComponent fclient = ContexteMetier.CreateFilter();
                        fclient.XMLFilter = this.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().DonneeFiltre;

                        // Ids are joined with a leading ", " that is cut off later. For example,
                        // ids 12 and 15 build ", 12, 15", which becomes "12, 15" inside the IN
                        // clause.
                        string listCritmodes = "";
                        string listSousFamilles = "";

                        foreach (DetVte detail in ListVte)
                        {
                            if (detail.IsCodeInexistant())
                            {
                                detail.OptionCarteComportement = OptionCarteComportement.Inconnue;
                            }
                            else
                            {
                                if (detail.IsCritMod)
                                {
                                    listCritmodes = listCritmodes + ", " + detail.GetNoCritMod();
                                }
                                else if (detail.IsVteRFS)
                                {
                                    listSousFamilles = listSousFamilles + ", " + detail.GetNoSousFamille();
                                }
                            }
                        }
                        if (listCritmodes.Length > 0)
                        {
                            listCritmodes = listCritmodes.Substring(2);
                            string Query_CritMod = String.Format("SELECT c.no_critmod FROM critmod AS c LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE c.no_critmod IN ({0})", listCritmodes);
                            fclient.FilterQuery(Query_CritMod);
                            string TestFilter = fclient.SQLFilter;
                            // An empty SQLFilter means the card adds no condition, so every listed
                            // criterion that exists in the table is returned and marked Valide.
                            if (TestFilter != "")
                            {
                                Query_CritMod = Query_CritMod + " AND " + TestFilter;
                            }
                            List<long> lstCritmodes = ContexteMetier.SqlQueryListInt64(Query_CritMod);
                            foreach (DetVte detail in ListVte)
                            {
                                if (!detail.IsCodeInexistant())
                                {
                                    if (detail.IsCritMod)
                                    {
                                        detail.OptionCarteComportement = lstCritmodes.Contains(detail.GetNoCritMod().Value) ? OptionCarteComportement.Valide : OptionCarteComportement.Refuse;
                                    }
                                }
                            }
                        }

                        if (listSousFamilles.Length > 2)
                        {
                            listSousFamilles = listSousFamilles.Substring(2);
                            string Query_SousFam = String.Format("SELECT sf.no_sous_famille FROM sous_famille AS sf WHERE sf.no_sous_famille IN ({0})", listSousFamilles);
                            fclient.FilterQuery(Query_SousFam);
                            string TestFilter = fclient.SQLFilter;
                            if (TestFilter != "")
                            {
                                Query_SousFam = Query_SousFam + " AND " + TestFilter;
                            }
                            List<long> lstSousFam = ContexteMetier.SqlQueryListInt64(Query_SousFam);
                            foreach (DetVte detail in ListVte)
                            {
                                if (!detail.IsCodeInexistant())
                                {
                                    if (detail.IsVteRFS)
                                    {
                                        detail.OptionCarteComportement = lstSousFam.Contains(detail.GetNoSousFamille().Value) ? OptionCarteComportement.Valide : OptionCarteComportement.Refuse;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        public object Metierbon { get; private set; }

        /****************************** Lecture ********************************/

        /******************************* LigVte ********************************/
        public DateTime GetLigVteHeure() { return (_LigVte["heure"] != null) ? (DateTime)_LigVte["heure"] : (GetDetVtes().Count > 0) ? GetDetVtes()[0].Heure : DateTime.Now;}
        public long? GetLigVteNoLigVte() { return (long?)_LigVte["no_ligvte"];}
        public string GetLigVteLibelle() { return (string)_LigVte["libelle"]; }
        public string GetLigVteMessage() { return (string)_LigVte["message"]; }
        public string GetLigVteTag() { return (string)_LigVte["tag"]; }
        public void SetLigVteLibelle(string Libelle) { _LigVte["libelle"] = Libelle.Trim();}
        /// <summary>
        /// Once the sale has been created in the database, a label change is written to the NF525
        /// audit log with the old and new label, and is replicated at once with forced priority. A
        /// new sale only gets the local assignment.
        /// </summary>
        public void SetLigVteLibelle(ContexteMetier ContexteMetier, string Libelle)
        {
            if (!IsCreation())
            {
                string phrase = "";
                // An empty or null old label gives the "modified to" wording instead of the
                // "replaced by" wording.
                if ((string)_LigVte["libelle"] != "" && _LigVte["libelle"] != null)
                {
                    phrase = LoadPack.StringFormat("Le libellé de la vente [{0}] est remplacé par [{1}]", _LigVte["libelle"], Libelle);
                }
                else
                {
                    phrase = LoadPack.StringFormat("Le libellé de la vente modifié en [{0}]", Libelle);
                }

                ContexteMetier.Logs.NF525.AuditFonctionEditeur(logger.FonctionEditeurAuditNF525.MODIFICATION_LIBELLE_VENTE, phrase);
                ContexteMetier.SendToReplicateur(
                    new InsUpdateMagic("ligvte", new Field("libelle", Libelle.Trim()), this.GetLigVteNoLigVte()),
                    RepPriorities.Forced,
                    JobTypes.Instantanee);
            }
            SetLigVteLibelle(Libelle);
        }
        public void SetLigVteTag(string tag) { _LigVte["tag"] = tag; }
        public void SetLigVteMessage(string Libelle) { _LigVte["message"] = Libelle; }
        internal void SetLigVteExterieur(bool Exterieur = true) { _LigVte["exterieur"] = Exterieur; }
        public bool GetLigVteExterieur() { return (bool)_LigVte["exterieur"];}
        public string GetLigVteCodePostal() { return (string)_LigVte["code_postal"]; }
        public void SetLigVteCodePostal(string CodePostal) { _LigVte["code_postal"] = CodePostal; }
        public int? GetLigVteNLigne() { return (int?)_LigVte["n_ligne"]; }
        public decimal? GetLigVtePVTHT() { return (decimal?)_LigVte["pvtht"]; }
        public decimal? GetLigVtePVTTTC() { return (decimal?)_LigVte["pvtttc"]; }
        public long? GetLigVteNDebit() { return (long?)_LigVte["n_debit"] ; }
        public long GetLigVteNoRevEntite() { return (long)_LigVte["no_rev_entite"]; }

        int GetFlag() { return (int)_LigVte["flag"];}
        public bool GetLigVteAnnulation() { return (bool)_LigVte["annulation"]; }
        /// <summary>
        /// A sale counts as waiting if its flag has the EnAttente bit set or if it carries a
        /// non-zero temporary number, even when the bit is clear.
        /// </summary>
        public bool GetLigVteDebitEnAttente()
        {
            return (GetFlag() & (int)DebitFlags.EnAttente) == (int)DebitFlags.EnAttente || this.NumeroTmp != 0;
        }
        /// <summary>
        /// Sets or clears only the EnAttente bit and keeps the other flag bits. For example, flag 5
        /// with EnAttente 4 cleared gives 1.
        /// </summary>
        [Obsolete]
        internal void SetLigVteDebitEnAttente(bool Attente = true)
        {
            if (Attente)
            {
                _LigVte["flag"] = (GetFlag() | (int)DebitFlags.EnAttente);
            }
            else
            {
                _LigVte["flag"] = (GetFlag() & ~(int)DebitFlags.EnAttente);
            }
        }

        public TypeDebit GetLigVteTypeDebit() { return (TypeDebit)_LigVte["typevente"]; }
        internal void SetLigVteNoEntVte(long no_entvte) { _LigVte["no_entvte"] = no_entvte; }

        /// <summary>
        /// Builds the list of right/question pairs the sale needs before it can be validated. Each
        /// detail adds at most one pair, because the checks are an else-if chain and only the first
        /// match counts: RFS sale, non-article, active quarantine, negative stock, manual sale or
        /// promotion, changed unit price. Then every payment adds its own pair, plus a voucher pair
        /// when its returned voucher is not usable. The HashSet merges pairs only as far as QDroit
        /// defines equality.
        /// </summary>
        public List<QDroit> GetDroit()
        {
            HashSet<QDroit> hDroit = new HashSet<QDroit>();
            foreach (DetVte dv in this.GetDetVtes())
            {
                if (dv.IsVteRFS)
                {
                    QDroit d = new QDroit(CSTRights.Liaison, CSTRights.Consignation);
                    if (!hDroit.Contains(d)) { hDroit.Add(d); }
                }
                else if (!dv.IsArticle())
                {
                    QDroit d = new QDroit(CSTRights.Service, CSTRights.Device);
                    if (!hDroit.Contains(d)) { hDroit.Add(d); }
                }
                else if (dv.GetQuarantaine() == TypeQuarantaine.Actif)
                {
                    QDroit d = new QDroit(CSTRights.SousToutRayon, CSTRights.SousToutLoc);
                    if (!hDroit.Contains(d)) { hDroit.Add(d); }
                }
                else if (dv.GetStock() < 0 && dv.Defectueux == false && dv.QT_Vte >= 0)
                {
                    QDroit d = new QDroit(CSTRights.SousToutDevant, CSTRights.SousToutFond);
                    if (!hDroit.Contains(d)) { hDroit.Add(d); }
                }
                else if (dv.IsSoldeOrPromo && !dv.IsSoldeAuto)
                {
                    QDroit d = new QDroit(CSTRights.ChantierPromoOuSolde, CSTRights.TravauxEnVenteMagasin);
                    if (!hDroit.Contains(d)) { hDroit.Add(d); }
                }
                else if (dv.IsPVUModifier)
                {
                    QDroit d = new QDroit(CSTRights.PVUModifier, CSTRights.PVUUnitaire);
                    if (!hDroit.Contains(d)) { hDroit.Add(d); }

                }
            }

            foreach (ModReg mr in this.GetModRegs(true))
            {
                CSTRights droit;
                CSTRights question;
                _DroitReglement(mr, out droit, out question);
                QDroit d = new QDroit(droit, question);
                if (!hDroit.Contains(d)) { hDroit.Add(d); }

                MetierBon b = mr.GetMetierRetourBon();
                if (b != null)
                {
                    // A voucher needs no right when it has not been returned, is not expired on
                    // the sale date, was issued on or before that date, and is not under active
                    // quarantine. Any other case asks for BonAchatVente.
                    if (b.GetBonNRetour() == 0 && (b.GetBonDateValidite() == null || b.GetBonDateValidite() >= this._MetierJourneeVente.GetEntVteDateVte()) && b.GetBonDateEmis() <= this._MetierJourneeVente.GetEntVteDateVte() && b.GetBonQuarantaine() != TypeQuarantaine.Actif)
                    {
                        continue;
                    }

                    QDroit dBon = new QDroit(CSTRights.BonAchatVente, CSTRights.RetourBonEliminer);
                    if (!hDroit.Contains(dBon)) { hDroit.Add(dBon); }
                }
            }

            if (this._ControleRemboursement())
            {
                QDroit d = new QDroit(CSTRights.RemboursementEspeces, CSTRights.RemboursementEspeces);
                if (!hDroit.Contains(d)) { hDroit.Add(d); }
            }

            decimal tRemise = 0;
            // Types ru, rf and rb are compared in lower case and left out of the total. Any other
            // discount that sums to non-zero requires a sale label.
            foreach (ModReg mr in this.GetRemises())
            {
                if (mr.Type_Reg.ToLower() != "ru" && mr.Type_Reg.ToLower() != "rf" && mr.Type_Reg.ToLower() != "rb")
                {
                    tRemise += mr.Rg;
                }
            }
            if (tRemise != 0 && (this.GetLigVteLibelle() == "" || this.GetLigVteLibelle() == null))
            {
                QDroit d = new QDroit(CSTRights.DEBIT_LIBELLEVIDE, CSTRights.DEBIT_LIBELLEVIDE);
                if (!hDroit.Contains(d)) { hDroit.Add(d); }
            }
            if (_ParamsValues.LocalComportement.OptionVente.BP100Solde == true)
            {
                foreach (DetVte dv in this.GetDetVtes())
                {
                    // P100Solde is scaled by 100 before comparing with the configured limit. For
                    // example, 0.35 gives 35, which is above a limit of 30 and adds QDroit(35,
                    // -1).
                    if (dv.IsSoldeOrPromo && !dv.IsSoldeAuto
                        && dv.P100Solde * 100 > _ParamsValues.LocalComportement.OptionVente.P100Solde)
                    {
                        hDroit.Add(new QDroit(dv.P100Solde * 100, -1));
                    }
                }
            }
            if (_ParamsValues.LocalComportement.OptionVente.BP100Remise == true)
            {
                decimal totalDetail = this.GetTotalDetail();
                foreach (ModReg mr in this.GetModRegs(true))
                {
                    // Manual discounts of imported journeys are not checked.
                    if (mr.IsRemiseManuel && !MetierJourneeVente.Importation)
                    {
                        if (totalDetail != 0)
                        {
                            // The rate is the absolute discount over the detail total. For
                            // example, Rg -20 on a total of 100 gives 0.2, that is 20, which is
                            // above a limit of 15 and adds QDroit(-1, 20). A zero total cannot
                            // give a rate and always adds QDroit(-1, 0).
                            decimal tauxRemise = Math.Abs(mr.Rg / totalDetail);
                            if (tauxRemise * 100 > _ParamsValues.LocalComportement.OptionVente.P100Remise)
                            {
                                hDroit.Add(new QDroit(-1, tauxRemise * 100));
                            }
                        }
                        else
                        {
                            hDroit.Add(new QDroit(-1, 0));
                        }
                    }
                }
            }

            return hDroit.ToList();
        }
        /// <summary>
        /// True when the sale has a negative Debit payment that is not exactly offset. That means a
        /// Credit payment whose Rg is not its opposite, or, with no Credit, either no positive
        /// Debit or a positive Debit whose Rg is smaller. For example, a negative debit of -50 with
        /// a credit of 50 gives false, and with a credit of 30 gives true.
        /// </summary>
        bool _ControleRemboursement()
        {
            bool ret = false;
            ModReg debitNegatif = this.RechercherReg(ComportementReglement.Debit, "-");
            if (debitNegatif != null)
            {
                ModReg credit = this.RechercherReg(ComportementReglement.Credit, null);
                if (credit != null)
                {
                    if (debitNegatif.Rg != -credit.Rg)
                    {
                        ret = true;
                    }
                }
                else
                {
                    ModReg debitPositif = this.RechercherReg(ComportementReglement.Debit, "+");
                    if (debitPositif != null)
                    {
                        if (debitPositif.Rg < debitNegatif.Rg)
                            ret = true;
                    }
                    else
                        ret = true;
                }
            }
            return ret;
        }
        /******************************** Calculer Vte ********************************/
        public bool IsEquilibrer()
        {
            List<DetVte> lstD = this.GetDetVtes();
            List<ModReg> lstR = this.GetModRegs(true);
            if (lstD.Count != 0 || lstR.Count != 0)
            {
                if (this.GetTotalDetail() - this.GetTotalReg() == 0) { return true; }
            }
            return false;
        }

        public bool IsVide()
        {
            List<DetVte> lstD = this.GetDetVtes();
            if (this.GetModRegs(true).Count == 0 && lstD.Count == 0) { return true; }
            return false;
        }
        /// <summary>
        /// True as soon as any payment is locked by the payment terminal. With no payments it is
        /// false.
        /// </summary>
        public bool IsVerrouTPE()
        {
            bool ret = false;
            foreach (ModReg mr in this.GetModRegs(true))
            {
                ret = ret || mr.IsVerrouTPE;
            }
            return ret;
        }

        public void SetVersionProgramme()
        {
            _LigVte["version"] = ((Int64)LoadPack.ProductVersion.Major << 56)
                + ((Int64)LoadPack.ProductVersion.Minor << 48)
                + ((Int64)LoadPack.ProductVersion.Build << 40)
                + LoadPack.ProductVersion.Revision;
        }

        /// <summary>
        /// Stamps the current program version first if none is stored. Decoding keeps 8 bits each
        /// for Major, Minor and Build, and the low 31 bits for Revision, so 0x0102030000000004
        /// reads back as 1.2.3.4.
        /// </summary>
        public Version GetVersionProgramme()
        {
            if (_LigVte["version"] == null) SetVersionProgramme();
            Int64 vi = (Int64)_LigVte["version"];

            return new Version(
                                (int)(vi >> 56)&0xff,
                                (int)(vi >> 48)&0xff,
                                (int)(vi >> 40)&0xff,
                                (int)(vi)&0x7fffffff);
        }

        /// <summary>
        /// Counts a ticket print for a stored sale line. It reads the sale's store and current
        /// ticket count, replicates a +1 on ligvte.ticket to that store, and records a printed
        /// duplicate when the count was already above 0.
        /// </summary>
        public static void CompteTicket(ContexteMetier ContexteMetier, long no_ligvte)
        {
            long no_magasin = 0;
            long ticket = 0;
            Instructions instructions = new Instructions();

            // If no row matches, store and ticket stay 0, so no duplicate is recorded and the
            // increment is sent with store "0".
            ContexteMetier.SQLReader(string.Format("SELECT no_magasin, ticket FROM magasin LEFT JOIN entvte USING(no_magasin) LEFT JOIN ligvte USING(no_entvte) WHERE no_ligvte = {0}", no_ligvte), delegate(RepGestionSQL.SQLReaderResult data)
            {
                no_magasin = data.DataReader.GetInt64(0);
                ticket = data.DataReader.GetInt64(1);
            });

            instructions.Add(new InsUpdateMagic("ligvte", new UField("ticket", 1, "+", ""), no_ligvte.ToString()));

            // Ne pas mettre ticket=0 pour quaranger une veille qui existe.
            if (ticket > 0)
            {
                // The duplicate is attributed to the revision user of the current profile.
                long no_revuser = Convert.ToInt64(ContexteMetier.SQLReader(string.Format("SELECT no_rev_user FROM profil WHERE no_profil = {0}", ContexteMetier.UserParams.No_Profil)));

                // The MagicField carries the new duplicate's generated id into the signing
                // instruction that follows, so both are sent in the same batch.
                MagicField no_duplicata = new MagicField("no_duplicata");
                instructions.Add(new InsInsertMagic("duplicata",
                                                no_duplicata,
                                                new Field("ticket", ticket),
                                                new Field("no_ligvte", no_ligvte),
                                                new Field("heure", StringSQL.FormatSQLDateTime(DateTime.Now)),
                                                new Field("type_impression", (short)TypeDocumment.Ticket),
                                                new Field("no_rev_user", no_revuser)));
                instructions.Add(new InsSignerVente("duplicata", no_duplicata)); // InsArrondirXxx ne fonctionne pas car pas exécuté sur source
            }

            ContexteMetier.SendToReplicateur(instructions, RepPriorities.Forced, JobTypes.Instantanee, new string[] { no_magasin.ToString() });
        }

        public int GetLigVteTicket() { return (int)_LigVte["ticket"]; }
        /// <summary>
        /// In-memory counterpart: a missing count becomes 1, otherwise it is incremented.
        /// </summary>
        public void CompteTicket() 
        {
            if (_LigVte["ticket"] == null)
            {
                _LigVte["ticket"] = 1;
            }
            else
            {
                _LigVte["ticket"] = GetLigVteTicket() + 1;
            }
        }

        /// <summary>
        /// Refreshes the card filter results on the details before cloning when a card is attached.
        /// The cancellation label is written after cloning, so it is stored on the new copy.
        /// </summary>
        public void CloneNew(ContexteMetier ContexteMetier, string libelle)
        {
            if (this._MetierCarteClient != null)
            {
                this.Filtrage(ContexteMetier, this.GetDetVtes());
            }
            
            this.CloneNew();

            _LigVte["annulationlibelle"] = libelle;
        }
        /// <summary>
        /// Turns the loaded sale into a new cancelling sale. Its ticket count is reset and every
        /// detail and payment voucher is cloned. Unless the sale is itself a cancellation, the
        /// amounts paid from prepaid cards are given back and the card's loyalty counters are
        /// reversed.
        /// </summary>
        public override void CloneNew()
        {
            // Cas plusieurs annulations sur la vente annulée
            if (_LigVte["autoannule_no_ligvte"] == null)
            {
                _LigVte["autoannulation"] = false;
                _LigVte["autoannule_no_ligvte"] = _LigVte["no_ligvte"];
            }

            base.CloneNew();
            _LigVte["ticket"] = 0;

            foreach (DetVte dv in this.GetDetVtes())
            {
                dv.Clone();
            }

            //Reglement
            if (_LigVte["annulation"] == null || !(bool)_LigVte["annulation"])
            {
                foreach (ModReg mr in this.GetModRegs(true))
                {
                    mr.CloneBon();
                    if (mr.MetierCPCarte != null)
                    {
                        // Adding the payment amount back to the card value returns what the sale
                        // had taken, both on the payment's card and on the matching card loaded
                        // from the database.
                        mr.MetierCPCarte.SetCPCarteValeurAbsolue(mr.MetierCPCarte.GetCPCarteValeur() + mr.Rg);       // Cloné
                        foreach (MetierCPCarte mcpc in LCPCarte)
                        {
                            if (mcpc.GetCPCarteNoCPCarte() == mr.MetierCPCarte.GetCPCarteNoCPCarte())
                            {
                                mcpc.SetCPCarteValeurAbsolue(mcpc.GetCPCarteValeur() + mr.Rg);          // MCPCarte de DB
                            }
                        }
                    }
                }

                if (this.IsCarte())
                {
                    TClassTable Carte = _LigVte.GetTable("carte");
                    // This sale's points, visits, articles, sales amount and gift amount are taken
                    // off the card totals before AddFidelite is called.
                    Carte["n_point"] = (int)Carte["n_point"] - (int)_LigVte["n_point"];
                    Carte["n_passage"] = (int)Carte["n_passage"] - (int)_LigVte["n_passage"];
                    Carte["n_article"] = (int)Carte["n_article"] - (int)_LigVte["n_article"];
                    Carte["vente"] = (decimal)Carte["vente"] - (decimal)_LigVte["vente"];
                    Carte["montant_cadeaux"] = (decimal)Carte["montant_cadeaux"] - (decimal)_LigVte["montantcadeaux"];
                    this.AddFidelite();
                }
            }
        }
        /// <summary>
        /// Cancels this sale by its own line number.
        /// </summary>
        public MetierDebit Annulation(ContexteMetier ContexteMetier, string libelle)
        {
            return Annulation(ContexteMetier, this.GetLigVteNoLigVte(), libelle);
        }

        /// <summary>
        /// Loads a stored sale. If its journey no longer accepts entries, a journey for the current
        /// time is created and saved with the same store and the till number modulo 100 (for
        /// example 1203 gives 3), and the sale is cloned into it. Otherwise the loaded sale itself
        /// is returned.
        /// </summary>
        public static MetierDebit LoadLigVteAutoClone(ContexteMetier ContexteMetier, string No_LigVte, bool clone, bool VteExterieur = true, bool Importation = true, string libelle = "")
        {
            MetierDebit medebit = LoadLigVte(ContexteMetier, Convert.ToInt64(No_LigVte), VteExterieur, Importation);
            if (medebit.MetierJourneeVente.IsAutoriseSaisie(ContexteMetier) < 0)
            {
                MetierJourneeVente newjourney = MetierJourneeVente.AutoCreateVente(ContexteMetier, DateTime.Now, medebit.MetierJourneeVente.GetEntVteNoMagasin(), (short)(medebit.MetierJourneeVente.GetEntVteCaisse() % 100), VteExterieur, Importation);
                newjourney.Sauvegarde(ContexteMetier, true);

                medebit = newjourney.CreateCloneDebit(ContexteMetier, medebit);
            }
            return medebit;
        }
    }
}
