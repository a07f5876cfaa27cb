/*
 * Loads, checks and saves blind bank-deposit amounts per payment method for one sales day, and
 * logs each change. LoadRBAveugle runs first: it stores the sales-day object, resets the error
 * count, fills one deposit row per payment method from a query, and reads that day's
 * cash-management rows. ListCheckData compares each entered amount with the day's payment totals
 * and counts failed attempts against a user limit. Before saving, cash deposits are copied into
 * the cash-management row for their currency. After saving, the start, the error count, each
 * amount and the end are logged and kept in LogImpression.
 */
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Text;
using TemplateObjet.API;

namespace evroBex {
    public class MetierRBAveugle : CMetier {

        /// <summary>
        /// Lines written during the last save, in the order they were logged, so they can be
        /// printed; the list is cleared at the start of each after-save-before-commit step.
        /// </summary>
        public List<string> LogImpression { get { return _LogImpression; } }

        private List<string> _LogImpression = new List<string>();

        private MetierJourneeVente _MetierJourneeVente;

        private TClassTables _RemiseAveugle;
        private TClassTables _GestionCaisse;

        /// <summary>
        /// Counts failed checks since the last LoadRBAveugle; _NbEssaisRestants is the value
        /// GetValeurCptReste reports.
        /// </summary>
        private int _NbErreurs;
        private int _NbEssaisRestants;

        internal MetierRBAveugle() {

            SegmentationMagasin = true;

            // For each cash deposit, a deposit with no currency falls back to the day's main
            // currency. The first cash-management row with the same no_monnaies gets the amount in
            // remiseespece. If no row matches, a new one is added with a zero float and linked to
            // the day. Because the amount is assigned rather than added, two cash deposits that
            // map to the same currency leave only the later amount.
            EvAvantSauvegarde += (sender, e) => {
                foreach (var remiseAveugle in GetRemiseAveugles()) {
                    if (remiseAveugle.IsEspece()) {
                        bool exist = false;
                        var noMonnaieRemise = remiseAveugle.No_Monnaies ?? _MetierJourneeVente.GetNoMonnaies();
                        foreach (TClassTable caisse in _GestionCaisse) {
                            var noMonnaieCaisse = (long?)caisse["no_monnaies"];
                            if (noMonnaieCaisse == noMonnaieRemise) {
                                caisse["remiseespece"] = remiseAveugle.Montant;
                                exist = true;
                                break;
                            }
                        }
                        if (!exist) {
                            var newCaisse = _GestionCaisse.AddNewClassTable();
                            newCaisse["no_monnaies"] = noMonnaieRemise;
                            newCaisse["remiseespece"] = remiseAveugle.Montant;
                            newCaisse["fondcaisse"] = 0m;
                            newCaisse["no_entvte"] = _MetierJourneeVente.GetEntVteNoEntVte();
                        }
                    }
                }
            };

            EvApresSauvegardeAvantCommit += (sender, e) => {
                // Clearing here keeps the list to one save's lines; the after-save handler then
                // appends the closing line to this same list.
                _LogImpression.Clear();
                using (e.ContexteMetier.UseLog("Vte", true, false, false, false, null)) {
                    LogEtImpression(e.ContexteMetier, _LogImpression, LoadPack.StringFormat("Début de remise en banque en aveugle : {0}", _MetierJourneeVente.GetUMsgLogEntVte()));
                    e.ContexteMetier.Logs.Info(_LogImpression[0]);

                    if (_NbErreurs != 0) {
                        LogEtImpression(e.ContexteMetier, _LogImpression, LoadPack.StringFormat("Nombre d'erreur de saisie de remise en banque : {0}", _NbErreurs));
                    }

                    foreach (var remiseAveugle in GetRemiseAveugles()) {
                        var nfi = _MetierJourneeVente.GetNumberFormatInfo(remiseAveugle.No_Monnaies);
                        // When GetOldValue gives a previous amount, the line reports the old and
                        // new values; otherwise it reports only the amount set. Both use the
                        // currency format of the deposit's own currency.
                        if (remiseAveugle.OldMontant != null) {
                            LogEtImpression(e.ContexteMetier, _LogImpression, LoadPack.StringFormat("Changement de la remise en banque du règlement {2} de {0} vers {1}",
                            String.Format(nfi, "{0:c}", remiseAveugle.OldMontant),
                            String.Format(nfi, "{0:c}", remiseAveugle.Montant),
                            FormatString.Style(remiseAveugle.Libelle)));
                        } else {
                            LogEtImpression(e.ContexteMetier, _LogImpression, LoadPack.StringFormat("Remise en banque du règlement {1} définie à : {0}",
                            String.Format(nfi, "{0:c}", remiseAveugle.Montant),
                            FormatString.Style(remiseAveugle.Libelle)));
                        }
                    };
                }
            };

            EvApresSauvegarde += (sender, e) => {
                using (e.ContexteMetier.UseLog("Vte", true, false, false, false, null)) {
                    LogEtImpression(e.ContexteMetier, _LogImpression, LoadPack.StringFormat("Fin de remise en banque en aveugle : {0}", _MetierJourneeVente.GetUMsgLogEntVte()));
                }
            };
        }

        /// <summary>
        /// Writes the same text to the business log and to the given list, so the printed lines
        /// match the log.
        /// </summary>
        private void LogEtImpression(RepGestionBase.ContexteMetier ContexteMetier, List<string> impression, string info) {
            ContexteMetier.Logs.Info(info);
            impression.Add(info);
        }

        public int GetValeurCptReste() {
            return _NbEssaisRestants;
        }

        /// <summary>
        /// Stops at the first incorrect amount. Example with ErreurAveugle = 3: the first failure
        /// gives _NbErreurs 1, 2 tries left and code 1. The second gives 2, 1 left and code 1. On
        /// the third, 2 + 1 &lt; 3 is false, so the remaining tries drop to 0 and the list comes
        /// back empty, the same result as when every amount matches.
        /// </summary>
        [ErreurAttribut(" 1 : Tous les montant ne sont pas correctement saisie")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier) {
            var result = new List<int>();
            foreach (var data in GetRemiseAveugles()) {
                if (!data.IsCorrecte()) {
                    if (_NbErreurs + 1 < ContexteMetier.UserParams.LocalComportement.OptionVente.ErreurAveugle) {
                        _NbErreurs++;
                        _NbEssaisRestants = ContexteMetier.UserParams.LocalComportement.OptionVente.ErreurAveugle - _NbErreurs;
                        result.Add(1);
                        break;
                    }
                    _NbEssaisRestants = 0;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Both table fields are created here, and every other method reads them.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier) {
            _RemiseAveugle = new TClassTables(Parent, new Ref_RemiseAveugle(), ContexteCMetier);
            _GestionCaisse = new TClassTables(Parent, new MetierJourneeVente.Ref_GestionCaisse(), ContexteCMetier);
            return new TClassTable[]{
                _RemiseAveugle,
                _GestionCaisse
            };
        }

        internal void LoadRBAveugle(ContexteMetier contextMetier, MetierJourneeVente MetierJourneeVente) {
            _NbErreurs = 0;
            _MetierJourneeVente = MetierJourneeVente;
            // Gives one row per payment method flagged for blind deposit. mr_rg and
            // mr_valeurdevise are the sums of that method's payments on lines of this sales
            // header. The existing deposit row for the same header is joined if there is one. {0}
            // stands for the header number and is filled in later.
            string sql = @"SELECT r.no_reglement, ra.no_remiseaveugle, ra.montant, mr_rg, mr_valeurdevise, r.libelle, r.flag, r.no_monnaies FROM reglement AS r 
FULL JOIN (
SELECT SUM(COALESCE(mr.rg, 0)) AS mr_rg, SUM(COALESCE(mr.valeurdevise, 0)) AS mr_valeurdevise, mr.no_reglement 
FROM modreg AS mr 
LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte)
WHERE l.no_entvte = {0} GROUP BY mr.no_reglement) AS mod ON(mod.no_reglement = r.no_reglement) 
FULL JOIN remiseaveugle AS ra ON(ra.no_reglement = r.no_reglement AND ra.no_entvte = {0}) WHERE r.remiseaveugle = true AND ";
            // The currency clause drops payment methods in the day's main currency, and in its
            // second currency when there is one. Methods with no currency are kept.
            if (_MetierJourneeVente.GetSecondNoMonnaies() != null) {
                sql += String.Format("((r.no_monnaies <> {0} AND r.no_monnaies <> {1}) OR r.no_monnaies IS null)", _MetierJourneeVente.GetNoMonnaies(), _MetierJourneeVente.GetSecondNoMonnaies());
            } else {
                sql += String.Format("(r.no_monnaies <> {0} OR r.no_monnaies IS null)", _MetierJourneeVente.GetNoMonnaies());
            }
            // The currency clause is already formatted and holds no braces, so this format call
            // only fills the two {0} placeholders with the header number.
            contextMetier.SQLReader(String.Format(sql, _MetierJourneeVente.GetEntVteNoEntVte()),
            (data) => {
                TClassTable remiseAveugle = _RemiseAveugle.AddNewClassTable();
                // The filter on r.remiseaveugle drops joined rows that have no payment method, so
                // column 0 is present.
                remiseAveugle["no_reglement"] = data.DataReader.GetInt64(0);
                remiseAveugle["no_entvte"] = _MetierJourneeVente.GetEntVteNoEntVte();
                // An existing deposit keeps its number and amount and is marked as read with
                // SetLectureAll. Otherwise the row starts at 0 as a new deposit.
                if (!data.DataReader.IsDBNull(1)) {
                    remiseAveugle["no_remiseaveugle"] = data.DataReader.GetInt64(1);
                    remiseAveugle["montant"] = data.DataReader.GetDecimal(2);
                    remiseAveugle.SetLectureAll();
                } else {
                    remiseAveugle["montant"] = 0m;
                }
                remiseAveugle["mr_rg"] = data.DataReader.GetDecimal(3);
                remiseAveugle["mr_libelle"] = data.DataReader.GetString(5);
                remiseAveugle["flag"] = data.DataReader.GetInt32(6);
                // With a currency, the row keeps the currency total and that currency's symbol.
                // Without one, the currency total is 0 and the day's default symbol is used. A
                // total of 0 makes IsCorrecte compare against mr_rg instead.
                if (!data.DataReader.IsDBNull(7)) {
                    remiseAveugle["no_monnaies"] = data.DataReader.GetInt64(7);
                    remiseAveugle["mr_valeurdevise"] = data.DataReader.GetDecimal(4);
                    remiseAveugle["symbolemonnaies"] = _MetierJourneeVente.GetSymboleMonnaie((long?)remiseAveugle["no_monnaies"]);
                } else {
                    remiseAveugle["mr_valeurdevise"] = 0m;
                    remiseAveugle["symbolemonnaies"] = _MetierJourneeVente.GetSymboleMonnaie();
                }
            });
            // Reads the cash-management rows of the same header, which the before-save handler
            // updates or adds to.
            _GestionCaisse.Read(contextMetier, new ChampWhere("gestioncaisse", String.Format("gestioncaisse.no_entvte = {0}", MetierJourneeVente.GetEntVteNoEntVte()), "", ""));
        }

        /// <summary>
        /// A new wrapper is built for each row on every call. Setting Montant on a wrapper writes
        /// straight to the underlying row.
        /// </summary>
        public List<RemiseAveugle> GetRemiseAveugles() {
            var result = new List<RemiseAveugle>();
            foreach (TClassTable remiseAveugle in _RemiseAveugle) {
                result.Add(new RemiseAveugle(remiseAveugle, _RemiseAveugle));
            }
            return result;
        }

        private class Ref_RemiseAveugle : TRefTable {
            public Ref_RemiseAveugle() : base("remiseaveugle") { EvConstruction += (sender, e) => { }; }
        }

        public class RemiseAveugle : MetierData {
            private TClassTable _RB;

            public RemiseAveugle(TClassTable rb, TClassTable Parent) : base(Parent) {
                _RB = rb;
            }

            public string Libelle {
                get {
                    return (string)_RB["mr_libelle"];
                }
            }

            public decimal Montant {
                get {
                    return (decimal)_RB["montant"];
                }
                set {
                    _RB["montant"] = value;
                }
            }

            public decimal? OldMontant {
                get {
                    return (decimal?)_RB.GetOldValue("montant");
                }
            }

            public long? No_Monnaies {
                get {
                    return (long?)_RB["no_monnaies"];
                }
            }

            public string SymboleMonnaies {
                get {
                    return (string)_RB["symbolemonnaies"];
                }
            }

            /// <summary>
            /// A method counts as cash when its type bits equal ESPECE. It also counts as cash when
            /// bit 256 is set, its type is neither RENDU nor RENDUBOURSE, and the COMPORTEMENT_CDEC
            /// bits are not all set.
            /// </summary>
            public bool IsEspece() {
                ComportementReglement flag = (ComportementReglement)_RB["flag"];
                if (((int)flag & (int)ComportementReglement.MaskTypeComportementReglement) == (int)ComportementReglement.ESPECE) {
                    return true;
                }
                if (((int)flag & 256) == 256 && ((int)flag & (int)ComportementReglement.MaskTypeComportementReglement) != (int)ComportementReglement.RENDU && ((int)flag & (int)ComportementReglement.MaskTypeComportementReglement) != (int)ComportementReglement.RENDUBOURSE && ((int)flag & (int)ComportementReglement.COMPORTEMENT_CDEC) != (int)ComportementReglement.COMPORTEMENT_CDEC) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The amount is checked against the currency total when that total is not 0, and
            /// against mr_rg otherwise. Example: with mr_rg 120.50 and a currency total of 0, the
            /// amount 120.50 passes. With a currency total of 80, the same 120.50 fails even though
            /// it equals mr_rg.
            /// </summary>
            public bool IsCorrecte() {
                decimal montant = Montant;
                decimal totalDevise = (decimal)_RB["mr_valeurdevise"];
                decimal totalRg = (decimal)_RB["mr_rg"];
                if ((montant != totalRg && totalDevise == 0) || (montant != totalDevise && totalDevise != 0)) {
                    return false;
                }
                return true;
            }
        }
    }
}
