/*
 * Runs a sales-update pass over a date range for a list of stores. MettreAJour loads store labels,
 * builds an optional cash-register filter, warns about sales lines still flagged as pending debit,
 * then queues detail-update instructions for each store. When asked, it closes the unclosed sales
 * days. Depending on OptionAuto, it then corrects negative stock by generating transfers from
 * other stores, adjustment movements, or both. The private steps share fields that MettreAJour
 * sets first: the store label map, the register SQL fragment, the correction structure and the
 * log. Every step writes to that one log, whose summary is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ralrifen_GestionStock;

using LoadResources;
using logger;
using Parametre;
using Parametre.UserPackageAPI;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.API;

namespace evroBex
{
    public class MAJJourneeNF525
    {
        /// <summary>
        /// Holds the period, store list, cash-register range and options that every step reads; the
        /// constructor sets it once for the instance.
        /// </summary>
        private ParameCaisse _ParameCaisse;
        private ULog _Ulog;
        /// <summary>
        /// Shared by the InstMajDetvteMagic instructions built in _QteVte. MettreAJour sets it, and
        /// it is non-null only when an automatic correction option is chosen, carrying the
        /// configured sub-family.
        /// </summary>
        private InstMajDetvteMagic.StructureCorrection _StructureCorrection;

        /// <summary>
        /// SQL fragment appended after the date bounds in the _QteVte, _DebitEnAttente and _Cloture
        /// queries. It stays empty when all cash registers are included, which leaves those queries
        /// unfiltered by register.
        /// </summary>
        private String _WhereCaisse = "";

        /// <summary>
        /// Maps a store number to its formatted label and is rebuilt at the start of MettreAJour.
        /// The other steps read it with the indexer, so a store number that the magasin query did
        /// not return makes those lookups throw.
        /// </summary>
        private Dictionary<String, String> _Magasin = new Dictionary<string, String>();

        public MAJJourneeNF525(ParameCaisse ParameCaisse)
        {
            _ParameCaisse = ParameCaisse;
        }

        /// <summary>
        /// Runs the steps in a fixed order. Labels and the register filter come first because later
        /// queries and messages depend on them. Then come the pending-debit warning, the detail
        /// updates, the closures and, last, the negative-stock corrections.
        /// </summary>
        public ULogInfo MettreAJour(ContexteReplicateur contextereplicateur)
        {
            // The log scope wraps the whole pass, so every message below, including errors caught
            // at the end, lands in the log whose summary is returned.
            using (contextereplicateur.UseLog("MAJ-VTE", true, true))
            {
                _Ulog = contextereplicateur.Logs;
                _Ulog.Info(LoadPack.StringFormat("Début des mises à jour des ventes du {0:d} au {1:d}", _ParameCaisse.DateDeb, _ParameCaisse.DateFin));

                StringBuilder ListeMagasins = new StringBuilder();

                // Cleared because Add would otherwise throw on keys left from an earlier call on
                // the same instance.
                _Magasin.Clear();
                contextereplicateur.SQLReader(String.Format("SELECT no_magasin, code_magasin, nom, ville, t_nomsociete FROM magasin WHERE no_magasin IN({0})", 
                    StringSQL.GenerationIN(_ParameCaisse.ListMagasin)),
                    delegate(SQLReaderResult data)
                    {
                        // The label is built from the code, name, city and company columns. It is
                        // keyed by the store number as text so it matches the strings in
                        // ListMagasin.
                        String LibelleMagasin = ProcedureFormatage.PMagasin(contextereplicateur.UserParams, null, data.DataReader.GetInt32(1), data.DataReader.GetString(2), data.DataReader.GetString(3), data.DataReader.GetString(4));
                        _Magasin.Add(data.DataReader.GetString(0), LibelleMagasin);
                        // Each label gets a separator in front, and the Substring(2) below drops
                        // the leading one; labels A and B become "A, B".
                        ListeMagasins.Append(", ");
                        ListeMagasins.Append(LibelleMagasin);
                    });

                // Nothing is logged when no store matched.
                if (ListeMagasins.Length > 0)
                {
                    _Ulog.Info(LoadPack.StringFormat("Mise à jour de(s) magasin(s) : {0}", ListeMagasins.ToString().Substring(2)));
                }

                if (!_ParameCaisse.AllCaisse)
                {
                    // Both bounds are converted to Int64 before being written into the SQL, so
                    // non-numeric register codes throw here. The range is inclusive: 3 to 5 keeps
                    // registers 3, 4 and 5.
                    _WhereCaisse = String.Format(" AND e.caisse >= '{0}' AND e.caisse <= '{1}'", Convert.ToInt64(_ParameCaisse.CaisseDeb), Convert.ToInt64(_ParameCaisse.CaisseFin));
                    _Ulog.Info(LoadPack.StringFormat("Mise à jour de la caisse {0} à la caisse {1}", _ParameCaisse.CaisseDeb, _ParameCaisse.CaisseFin));
                }
                else
                    _Ulog.Info(LoadPack.StringFormat("Mise à jour de toutes les caisses"));

                // Only an error message: the run goes on, and transfer lines and adjustment
                // headers then take this empty collection.
                if (contextereplicateur.UserParams.LocalComportement.CollectionDefaut == "")
                    _Ulog.Error(LoadPack.Translate("Attention la collection par défaut n'est pas saisie"));

                // Runs before the updates and only warns. The lines it reports carry the debit
                // flag, and they are exactly the ones _QteVte skips.
                _DebitEnAttente(contextereplicateur);

                // Must be set before _QteVte, which attaches it to each instruction it builds.
                if (_ParameCaisse.OptionAuto != ParameCaisse.TOptionAuto.Aucune)
                {
                    _StructureCorrection = new InstMajDetvteMagic.StructureCorrection()
                            {
                                No_Sous_Famille = _ParameCaisse.No_SousFamille,
                                Actif = true
                            };
                }
                else
                    _StructureCorrection = null;

                // Sends one query and one batch per store.
                foreach (String No in _ParameCaisse.ListMagasin)
                    _QteVte(contextereplicateur, No);

                // Closure runs only after the detail updates of every store have been sent.
                if (_ParameCaisse.Cloture == true)
                    foreach (String No in _ParameCaisse.ListMagasin)
                        _Cloture(contextereplicateur, No);

                // Only the corrections are guarded. An exception from transfer or adjustment is
                // logged and the run still ends normally, while a failure in an earlier step
                // leaves the method.
                try
                {
                    if (_ParameCaisse.OptionAuto != ParameCaisse.TOptionAuto.Aucune)
                    {
                        // Les_Deux runs both corrections, transfers before adjustments.
                        if (_ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.Transfert || _ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.Les_Deux)
                            _Transfert(contextereplicateur, _ParameCaisse.ListMagasin);
                        if (_ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.Ajustement || _ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.Les_Deux)
                            foreach (String No_Mag in _ParameCaisse.ListMagasin)
                                _Ajustement(contextereplicateur, No_Mag);
                    }
                }
                catch (Exception exc)
                {
                    Exception e = exc;
                    // Walks the inner-exception chain so each nested cause gets its own error
                    // entry, with newlines turned into <br/> line breaks.
                    while (e != null)
                    {
                        _Ulog.Error(e.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + e.Source.Replace("\n", "<br/>") + e.StackTrace.Replace("\n", "<br/>") + "</i>");
                        e = e.InnerException;
                    }
                }

                _Ulog.Info(LoadPack.StringFormat("Fin des mises à jour"));

                return SUlogInfo.GetUlogInfo(_Ulog);
            }
        }
         
            #region QteVte

        /// <summary>
        /// Selects, for one store, every sales detail in the period and register range whose maj
        /// differs from 2 and whose line lacks the debit flag. Each one is wrapped in an
        /// InstMajDetvteMagic, and all are sent to the replicator as one batch tagged with that
        /// store.
        /// </summary>
        private void _QteVte(ContexteReplicateur contextereplicateur, String No_Magasin)
            {
                Instructions Insts = new Instructions();

                _Ulog.Info(LoadPack.StringFormat("Mise à jour des articles du magasin : {0}", _Magasin[No_Magasin]));

                // The placeholders are out of order: {3} is the register fragment, {4} the maj
                // value, and {5} the debit bit, whose masked value must be zero for the line to be
                // kept.
                String Sql = String.Format("SELECT d.no_detvte FROM detvte AS d LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} AND e.no_magasin = '{2}' AND d.maj <> '{4}' AND (l.flag & {5}) = 0",
                    StringSQL.FormatSQLDate(_ParameCaisse.DateDeb),
                    StringSQL.FormatSQLDate(_ParameCaisse.DateFin),
                    No_Magasin,
                    _WhereCaisse,
                    2,
                    (int)TFlagLigne.DEBIT);

                contextereplicateur.SQLReader(Sql,
                        delegate(SQLReaderResult data)
                        {
                        		InstMajDetvteMagic inst = new InstMajDetvteMagic(data.DataReader.GetInt64(0));
                            // The correction is attached only when an automatic correction option
                            // is active.
                            if (_StructureCorrection != null)
                                inst._StructureCorrection = _StructureCorrection;
                            Insts.Add(inst);
                        });

                // Called even when no row matched, in which case the batch is empty.
                contextereplicateur.SendToReplicateur(100, Insts, Constantes.RepPriorities.Normal, Constantes.JobTypes.Automatique, new string[] { No_Magasin }, false);
            }
            #endregion

            #region Debit en attente
            /// <summary>
            /// Avertissement des débits en attente (pour compatibilité)
            /// </summary>
        private void _DebitEnAttente(ContexteReplicateur contextereplicateur)
            {
                // Reports the sales lines in the period whose debit flag is set, across all
                // selected stores in one query; no data is changed.
                _Ulog.Info(LoadPack.Translate("Vérification des débits en attente (pour compatibilité)"));

                string Sql = String.Format("SELECT l.no_ligvte, e.date_vte, e.caisse, e.no_magasin, l.n_debit FROM ligvte AS l LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} AND e.no_magasin IN ({2}) AND (l.flag & {5}) <> 0",
                    StringSQL.FormatSQLDate(_ParameCaisse.DateDeb),
                    StringSQL.FormatSQLDate(_ParameCaisse.DateFin),
                    StringSQL.GenerationIN(_ParameCaisse.ListMagasin), _WhereCaisse, 2, (int)TFlagLigne.DEBIT);

                    contextereplicateur.SQLReader(Sql,
                        delegate(SQLReaderResult data)
                        {
                            // The store column is looked up in _Magasin, so the label map must
                            // already be filled; the debit number goes through PCode for display.
                            _Ulog.Warning(LoadPack.StringFormat("{0:d} {1} caisse {2} débit {3} : Débit en attente",
                                data.DataReader.GetDateTime(1),
                                _Magasin[data.DataReader.GetString(3)],
                                data.DataReader.GetInt32(2),
                                ProcedureFormatage.PCode(contextereplicateur.UserParams, null, data.DataReader.GetInt64(4))));
                        });
            }
            #endregion

            #region Transfert
            /// <summary>
            /// Works in two passes. The first gathers, per model and size, the articles with
            /// positive stock in the ListMagasinTra stores for sizes that are negative in a target
            /// store. The second walks the negative articles and draws quantities from those
            /// sources into transfer lines, which ImportationTransfert turns into transfers that
            /// are then logged. Any failure is rethrown as a UEG_Exception carrying the last SQL
            /// text.
            /// </summary>
            private void _Transfert(ContexteReplicateur contextereplicateur, List<String> no_magasins)
            {
                _Ulog.Info(LoadPack.Translate("Correction par transfert"));

                String Sql = "";

                // Passed to ImportationTransfert and read afterwards to log the movements it
                // holds.
                Dictionary<String, ralrifen_GestionStock.Metier.Mouvement.MetierMvt> DicEntMvt = new Dictionary<String, ralrifen_GestionStock.Metier.Mouvement.MetierMvt>();

                try
                {
                    // Selects the sources: positive stock only, in stores whose code is in
                    // ListMagasinTra, for sizes that are negative in at least one target store.
                    Sql = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, a.no_magasin, a.stock, ma.code_magasin FROM article AS a LEFT JOIN magasin AS ma ON(a.no_magasin = ma.no_magasin) "
                         + " WHERE a.no_libtaille IN (SELECT DISTINCT no_libtaille FROM article WHERE article.stock < 0 and article.no_magasin IN({0})) AND a.no_magasin IN(SELECT no_magasin FROM magasin WHERE code_magasin IN({1})) and a.stock > 0"
                         + " ORDER BY a.no_critmod, a.no_libtaille",
                    StringSQL.GenerationIN(no_magasins),
                    StringSQL.GenerationIN(_ParameCaisse.ListMagasinTra));

                    // Maps the key "critmod-libtaille" to the candidate sources for that model and
                    // size.
                    Dictionary<String, InfoTraCrit> listArtTra = new Dictionary<String, InfoTraCrit>();

                    contextereplicateur.SQLReader(Sql,
                    delegate(SQLReaderResult data)
                    {
                        String No_CritMod = data.DataReader.GetString(0);
                        String No_LibTaille = data.DataReader.GetString(1);
                        // The second pass rebuilds this same key format to find the sources.
                        String Cle = String.Format("{0}-{1}", No_CritMod, No_LibTaille);
                        InfoTraCrit item;

                        if (!listArtTra.ContainsKey(Cle))
                        {
                            item = new InfoTraCrit();

                            item.No_Critmod = No_CritMod;
                            item.No_LibTaille = No_LibTaille;

                            listArtTra.Add(Cle, item);
                        }
                        else
                            item = listArtTra[Cle];

                        InfoTra Source = new InfoTra();

                        Source.No_Article = data.DataReader.GetString(2);
                        Source.No_Magasin = data.DataReader.GetString(3);
                        Source.Stock = data.DataReader.GetInt32(4);
                        // The store code is kept, rather than the number, because the comparer
                        // ranks sources by the position of that code in ListMagasinTra.
                        Source.Code_Magasin = data.DataReader.GetInt32(5);

                        item.ListArtMag.Add(Source);
                    });

                    // Selects the targets: every negative article in the target stores, ordered by
                    // model, then size order, then store. Shortages are served in that order, so
                    // earlier ones take stock first.
                    Sql = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, a.no_magasin, lt.ordre, a.stock FROM article AS a LEFT JOIN libtaille As lt ON(lt.no_libtaille = a.no_libtaille) WHERE a.stock < 0 and a.no_magasin IN({0}) ORDER BY a.no_critmod, lt.ordre, a.no_magasin",
                        StringSQL.GenerationIN(no_magasins));

                    InfoTraCrit.SortTra sort = new InfoTraCrit.SortTra(_ParameCaisse.ListMagasinTra);
                    String Libelle = "";

                    // The movement label shows one date when the period is a single day and both
                    // bounds otherwise, followed by today's date.
                    if (_ParameCaisse.DateDeb == _ParameCaisse.DateFin)
                        Libelle = LoadPack.StringFormat("Du {0:d} fait le {1:d}", _ParameCaisse.DateDeb, DateTime.Today);
                    else
                        Libelle = LoadPack.StringFormat("Du {0:d} au {1:d} fait le {2:d}", _ParameCaisse.DateDeb, _ParameCaisse.DateFin, DateTime.Today);

                    // Maps the key "critmod-receiver-emitter" to one transfer line per model and
                    // pair of stores, which collects its sizes.
                    Dictionary<String, ralrifen_GestionStock.Metier.Mouvement.MetierMvt.LigneTra> dicLignes = new Dictionary<String, ralrifen_GestionStock.Metier.Mouvement.MetierMvt.LigneTra>();

                    contextereplicateur.SQLReader(Sql,
                        delegate(SQLReaderResult data)
                        {
                            String No_CritMod = data.DataReader.GetString(0);
                            String No_LibTaille = data.DataReader.GetString(1);
                            String Cle = String.Format("{0}-{1}", No_CritMod, No_LibTaille);

                            // A negative article with no positive source for its model and size is
                            // skipped.
                            if (listArtTra.ContainsKey(Cle))
                            {
                                InfoTraCrit item = listArtTra[Cle];
                                // Orders the sources by the rank of their store code in
                                // ListMagasinTra, so preferred stores give first. A code missing
                                // from the list gets index -1 and sorts ahead of the listed ones.
                                // The sort runs again for every matching row.
                                item.ListArtMag.Sort(sort);

                                String No_Article = data.DataReader.GetString(2);
                                String No_Magasin = data.DataReader.GetString(3);
                                Int32 Ordre = data.DataReader.GetInt32(4);
                                // Manque is the stock negated, the quantity still missing, for
                                // example stock -5 gives 5 to cover.
                                Int32 Manque = -data.DataReader.GetInt32(5);

                                // Draws from each source in turn until the shortage is covered. A
                                // shortage of 5 with sources holding 3 and 4 takes 3, then 2,
                                // leaving the second source with 2.
                                foreach (InfoTra info in item.ListArtMag)
                                {
                                    Int32 qte = Manque;
                                    // Once the shortage is covered, return ends the handling of
                                    // this row only, not the whole read.
                                    if (qte <= 0)
                                        return;
                                    if (info.Stock > 0)
                                        if (info.No_Magasin != No_Magasin)
                                        {
                                            String LN_Ligne = String.Format("{0}-{1}-{2}", No_CritMod, No_Magasin, info.No_Magasin);

                                            Int32 qte_tra = qte;
                                            // Capped at what the source still holds.
                                            if (qte_tra > info.Stock)
                                                qte_tra = info.Stock;

                                            if (!dicLignes.ContainsKey(LN_Ligne))
                                            {
                                                ralrifen_GestionStock.Metier.Mouvement.MetierMvt.LigneTra ligne = new ralrifen_GestionStock.Metier.Mouvement.MetierMvt.LigneTra()
                                                {
                                                    No_MagasinE = info.No_Magasin,
                                                    No_MagasinR = No_Magasin,
                                                    No_CritMod = No_CritMod,
                                                    DateTra = _ParameCaisse.DateDeb,
                                                    No_Collection = contextereplicateur.UserParams.LocalComportement.CollectionDefaut
                                                };

                                                dicLignes.Add(LN_Ligne, ligne);
                                            }

                                            var Tailles = new ralrifen_GestionStock.Metier.Mouvement.MetierMvt.LigneTra.CTailles(Ordre)
                                                {
                                                    Qte = qte_tra,
                                                    No_LibTaille = Convert.ToInt64(No_LibTaille)
                                                };

                                            // Sizes are keyed by article number within the line.
                                            dicLignes[LN_Ligne].Tailles.Add(No_Article, Tailles);

                                            Manque -= qte_tra;
                                            // Lowering the source stock makes later shortages for
                                            // the same key see only what remains.
                                            info.Stock -= qte_tra;
                                        }
                                }
                            }
                        });

                    // No import happens when no shortage could be matched to a source.
                    if (dicLignes.Count > 0)
                    {
                        ralrifen_GestionStock.Metier.Mouvement.MetierMvt.TypeUniversalMvt TypeMvt;

                        // With OptionsCoefAll, the coefficient-multiply flag is added to the
                        // transfer type.
                        if (contextereplicateur.UserParams.LocalComportement.OptionsCoefAll == true)
                            TypeMvt = ralrifen_GestionStock.Metier.Mouvement.MetierMvt.TypeUniversalMvt.Coef_Multiplie | ralrifen_GestionStock.Metier.Mouvement.MetierMvt.TypeUniversalMvt.Transfert;
                        else
                            TypeMvt = ralrifen_GestionStock.Metier.Mouvement.MetierMvt.TypeUniversalMvt.Transfert;

                        ralrifen_GestionStock.Metier.Mouvement.MetierMvt.ImportationTransfert(contextereplicateur, dicLignes, DicEntMvt, Libelle, 1, TypeMvt, ralrifen_GestionStock.Metier.Mouvement.MetierMvt.PolitiqueDeSaisie.Defaut_Valide | ralrifen_GestionStock.Metier.Mouvement.MetierMvt.PolitiqueDeSaisie.Check_Qte_RupGpe, null, _Ulog, true, true);

                        // Each header code of each movement is logged with its collection label.
                        if (DicEntMvt.Count > 0)
                        {
                            Dictionary<Int64, String> dicColName = new Dictionary<long,string>();

                            foreach (ralrifen_GestionStock.Metier.Mouvement.MetierMvt Mvt in DicEntMvt.Values)
                                foreach (Int64 N_ENT_MVT in Mvt.GetListCodeEnt())
                                {
                                    // Collection labels are cached per collection number, so each
                                    // is queried once; the reader result is turned into text with
                                    // ToString.
                                    if (!dicColName.ContainsKey(Mvt.GetMvtEntNoCollection()))
                                        dicColName.Add(Mvt.GetMvtEntNoCollection(), contextereplicateur.SQLReader(String.Format("SELECT libelle FROM collection WHERE no_collection = {0}", Mvt.GetMvtEntNoCollection())).ToString());
                                    _Ulog.Info(LoadPack.StringFormat("Création du transfert {0} dans la collection {1}", ProcedureFormatage.PCode(contextereplicateur.UserParams, null, N_ENT_MVT), dicColName[Mvt.GetMvtEntNoCollection()]));
                                }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Whatever query or call failed, the error carries the SQL text that was last
                    // assigned.
                    throw new UEG_Exception(exc,(UInt32)CodeError.SQL_READER, Sql);
                }
            }

            /// <summary>
            /// Holds the candidate sources for one model and size, together with the comparer that
            /// orders them.
            /// </summary>
            public class InfoTraCrit
            {
                public String No_Critmod = "";
                public String No_LibTaille = "";
                public List<InfoTra> ListArtMag = new List<InfoTra>();

                public class SortTra : Comparer<InfoTra>
                {
                    /// <summary>
                    /// Store codes in preference order, taken from ListMagasinTra.
                    /// </summary>
                    private List<Int32> _ListMag;

                    public SortTra(List<Int32> ListMag)
                    {
                        _ListMag = ListMag;
                    }

                    public override int Compare(InfoTra x, InfoTra y)
                    {
                        // Compares list positions, so two sources of the same store tie.
                        return _ListMag.IndexOf(x.Code_Magasin).CompareTo(_ListMag.IndexOf(y.Code_Magasin));
                    }
                }
            }

            /// <summary>
            /// One source article. _Transfert fills only the number, store number, stock and store
            /// code, and it lowers Stock as quantities are drawn.
            /// </summary>
            public class InfoTra
            {
                public String No_Article = "";
                public String No_Magasin = "";
                public Decimal Pa;
                public Int32 Stock;
                public Decimal Pv;
                public Decimal Taux1;
                public Decimal Taux2;
                public Int32 Code_Magasin;
            }

            #endregion

            #region Ajustement
            /// <summary>
            /// One negative-stock article of the store being adjusted, as read by _Ajustement.
            /// </summary>
            private class ArticleNegatif
            {
                public String No_Article = "";
                public String No_Magasin = "";
                public String No_Critmod = "";
                public Decimal Pa;
                public Decimal Pa_hc;
                public Int32 Stock;
                public Int32 Qvt;
                public Decimal Pv;
                public Decimal Taxe1;
                public Decimal Taxe2;
                public TypeModeles TypeModele = (TypeModeles)15;
            };

        /// <summary>
        /// Builds one adjustment movement for a store: a header, a line per model, and a detail per
        /// negative article whose delivered quantity equals the missing stock, all inside one
        /// transaction. The header's maj is then set to 2, the batch is sent and committed, and the
        /// created documents are logged. The method returns early when the store has no negative
        /// article.
        /// </summary>
        private void _Ajustement(ContexteReplicateur ContexteReplicateur, String no_magasin)
        {
                String NO_ENT_MVT = "";

                _Ulog.Info(LoadPack.Translate("Correction par ajustement"));

                String Requete;
                // Tax rates are taken at DateDeb from the taxes of order 1 and 10 in the model's
                // tax group for the store's country. Each uses the latest tauxtaxe row valid on
                // that date with quarantaine 0, and a missing rate becomes 0. Placeholder {1} is
                // not used.
                Requete = String.Format("SELECT a.no_article, a.no_magasin, a.no_critmod, a.pa, a.pa_hc, a.stock, a.qvt, a.qvs, a.qlv, a.std, a.pva, COALESCE(tt1.taux,0), COALESCE(tt2.taux,0), m.flag FROM article AS a"
                    + " LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod)"
                    + " LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) LEFT JOIN magasin AS ma ON(a.no_magasin = ma.no_magasin)"

                    + " LEFT JOIN taxe AS t1 ON(m.no_groupe_taxe = t1.no_groupe_taxe AND t1.no_pays = ma.no_pays AND t1.ordre = 1)"
                    + " LEFT JOIN tauxtaxe AS tt1 ON(tt1.no_taxe = t1.no_taxe AND tt1.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date_debut <= '{2}' AND tt.date_fin >= '{2}' AND tt.no_taxe = t1.no_taxe AND tt.quarantaine = '{3}'))"

                    + " LEFT JOIN taxe AS t2 ON(m.no_groupe_taxe = t2.no_groupe_taxe AND t2.no_pays = ma.no_pays AND t2.ordre = 10)"
                    + " LEFT JOIN tauxtaxe AS tt2 ON(tt2.no_taxe = t2.no_taxe AND tt2.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date_debut <= '{2}' AND tt.date_fin >= '{2}' AND tt.no_taxe = t2.no_taxe AND tt.quarantaine = '{3}'))"

                    + "  WHERE a.stock < 0 and a.no_magasin = {0} ORDER BY a.no_magasin, a.no_critmod", no_magasin, 0, StringSQL.FormatSQLDate(_ParameCaisse.DateDeb), 0);

                String Libelle = "";
                if (_ParameCaisse.DateDeb == _ParameCaisse.DateFin)
                    Libelle = LoadPack.StringFormat("Correction sur négatif du {0:d} fait le {1:d}", _ParameCaisse.DateDeb, DateTime.Today);
                else
                    Libelle = LoadPack.StringFormat("Correction sur négatif du {0:d} au {1:d} fait le {2:d}", _ParameCaisse.DateDeb, _ParameCaisse.DateFin, DateTime.Today);

                Instructions Insts = new Instructions();
                String LastNoCritmod = "";
                InsInsertMagic InstLigMvt = null;
                List<ArticleNegatif> Donnees = new List<ArticleNegatif>();

                ContexteReplicateur.SQLReader(Requete, delegate(SQLReaderResult data)
                {
                    ArticleNegatif Article = new ArticleNegatif();

                    Article.No_Article = data.DataReader.GetString(0);
                    Article.No_Magasin = data.DataReader.GetString(1);
                    Article.No_Critmod = data.DataReader.GetString(2);
                    Article.Pa = data.DataReader.GetDecimal(3);
                    Article.Pa_hc = data.DataReader.GetDecimal(4);
                    Article.Stock = data.DataReader.GetInt32(5);
                    Article.Qvt = data.DataReader.GetInt32(6);
                    Article.Pv = data.DataReader.GetDecimal(10);
                    // Stored as the rate plus one, so a missing rate gives 1.
                    Article.Taxe1 = data.DataReader.GetDecimal(11) + 1;
                    Article.Taxe2 = data.DataReader.GetDecimal(12) + 1;
                    // Only the low four bits of the model flag are kept; a flag of 35 gives 3.
                    Article.TypeModele = (TypeModeles)(data.DataReader.GetInt32(13) & 15);

                    Donnees.Add(Article);
                });

                // Returns before opening a transaction when nothing is negative.
                if (Donnees.Count == 0) return;

                MagicField ChampEntMvt = null;
                MagicField ChampLigMvt = null;
                try
                {
                    ContexteReplicateur.Transaction(true);
                    foreach (var Donnee in Donnees)
                    {
                        // The quantity to put back is the negated stock: a stock of -4 gives 4.
                        Int32 Qte = -Donnee.Stock;
                        if (Qte > 0)
                        {
                            // The header is created once, along with the first detail.
                            if (Insts.Count == 0)
                            {
                                // The same MagicField object is passed to the lines and to the
                                // final update, which ties them all to this header.
                                ChampEntMvt = new MagicField("no_entmvt");

                                // The header takes the first article's store, the default
                                // collection and DateDeb. It starts with maj -1 until the update
                                // at the end.
                                InsInsertMagic InstEntMvt = new InsInsertMagic("entmvt",
                                                                                    new Field[] {
                                                                                    new Field("no_magasin", Donnee.No_Magasin),
                                                                                    new Field("no_collection", ContexteReplicateur.UserParams.LocalComportement.CollectionDefaut),
                                                                                    new Field("date_ent", _ParameCaisse.DateDeb),
                                                                                    new Field("coef_pa", 1d),
                                                                                    new Field("flag_type", 132),
                                                                                    new Field("libelle", Libelle),
                                                                                    new Field("maj", -1),
                                                                                    ChampEntMvt },
                                                                                    new AutoCalCul[] { new AutoCode("code_ent", "no_collection"), new AutoMulti("entmulti") });

                                Insts.Add(InstEntMvt);
                            }

                            // A new line starts whenever the model changes. The query orders by
                            // model, so each model gets a single line.
                            if (LastNoCritmod != Donnee.No_Critmod)
                            {
                                ChampLigMvt = new MagicField("no_ligmvt");

                                InstLigMvt = new InsInsertMagic("ligmvt",
                                                            new Field[] {
                                                            new Field("no_critmod", Donnee.No_Critmod),
                                                            ChampEntMvt,
                                                            ChampLigMvt },
                                                            new AutoCalCul[] { new AutoCode("code_ligne", "no_entmvt"), new AutoMulti("ligmulti") });

                                LastNoCritmod = Donnee.No_Critmod;

                                Insts.Add(InstLigMvt);
                            }

                            // Each detail points to the current line through ChampLigMvt and
                            // carries the costs, price and tax multipliers read above.
                            Insts.Add(new InsInsertMagic("detmvt",
                                                                new Field("no_article", Donnee.No_Article),
                                                                new Field("qt_liv", Qte),
                                                                new Field("pa_hc", Donnee.Pa_hc),
                                                                new Field("pa", Donnee.Pa),
                                                                new Field("pv", Donnee.Pv),
                                                                new Field("taxe1", Donnee.Taxe1),
                                                                new Field("taxe2", Donnee.Taxe2),
                                                                ChampLigMvt));
                        }
                     }

                    // After all the inserts, the header's maj is set to 2 through the same field.
                    Insts.Add(new InsUpdateMagic("entmvt", new Field[] { new Field("maj", 2) }, ChampEntMvt));

                    ContexteReplicateur.SendToReplicateur(100, Insts, Constantes.RepPriorities.Normal, Constantes.JobTypes.Automatique, new string[] { no_magasin }, false);

                    // Commit returns the internal number of the inserted header; an empty value
                    // means nothing is logged.
                    NO_ENT_MVT = ContexteReplicateur.Commit().ReturnNo_Interne("entmvt");

                    if (NO_ENT_MVT!="")
                    {
                        // Lists every header that shares this header's entmulti, so each created
                        // adjustment is logged with its collection.
                        Requete = String.Format("SELECT e.code_ent, co.libelle FROM entmvt AS e LEFT JOIN collection as co USING(no_collection) WHERE entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')",NO_ENT_MVT);
                        ContexteReplicateur.SQLReader(Requete,
                            delegate(SQLReaderResult data)
                            {
                                _Ulog.Info(LoadPack.StringFormat("Création de l'ajustement {0} dans la collection : {1}", ProcedureFormatage.PCode(ContexteReplicateur.UserParams, null, data.DataReader.GetInt64(0)), data.DataReader.GetString(1)));
                            }
                        );
                    }
                }
                catch (Exception exc)
                {
                    // Rolls back the whole adjustment before rethrowing with the last query text.
                    ContexteReplicateur.RollBack();
                    throw new UEG_Exception(exc, (UInt32)CodeError.SQL_READER, Requete);
                }
            }
            #endregion

            #region Clotûre
            /// <summary>
            /// Closes the unclosed sales days of one store in the period and register range. The
            /// reading query runs on a separate connection from GetNewConnexion, disposed at the
            /// end, while loading and closing go through contextereplicateur.
            /// </summary>
            private void _Cloture(ContexteReplicateur contextereplicateur, String No_Magasin)
            {
                using (DisposableContexteReplicateur ctx = contextereplicateur.GetNewConnexion())
                {
                    _Ulog.Info(LoadPack.StringFormat("Clôture des journées de ventes du magasin : {0}", _Magasin[No_Magasin]));

                    // Ordered by the low bits of no_entvte, masked with NumeroUniqueRepliemt - 1,
                    // and then by the bits above NombreDeBitPourNUR.
                    String Requete = String.Format("SELECT e.no_entvte FROM entvte AS e WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} AND e.no_magasin = '{2}' AND e.cloture = false ORDER BY no_entvte & {4} , no_entvte >> {5} ",
                        StringSQL.FormatSQLDate(_ParameCaisse.DateDeb),
                        StringSQL.FormatSQLDate(_ParameCaisse.DateFin),
                        No_Magasin,
                        _WhereCaisse, Constantes.NumeroUniqueRepliemt - 1, Constantes.NombreDeBitPourNUR);

                    ctx.SQLReader(Requete,
                        delegate(SQLReaderResult data)
                        {
                            Int64 No_EntVte = data.DataReader.GetInt64(0);
                            // Each day is loaded before the check, including days that are only
                            // logged.
                            MetierJourneeVente Journee = MetierJourneeVente.LoadEntVte(contextereplicateur, data.DataReader.GetInt64(0), true, true);
                            // A day whose low bits match this context's NUR is closed. Otherwise
                            // it is closed only when it has no opening value, and in all other
                            // cases it is just noted as NUR incorrect.
                            if ((No_EntVte & (Constantes.NumeroUniqueRepliemt - 1)) == contextereplicateur.NUR)
                            {
                                int err = Journee.Cloture(contextereplicateur);
                                // A non-zero result is logged as a warning with its description,
                                // and the loop goes on.
                                if (err != 0)
                                    _Ulog.Warning(MetierJourneeVente.DescriptionErreurCloture(err));
                            }
                            else if (Journee.GetEntVteOuverture().HasValue == false)
                            {
                                int err = Journee.Cloture(contextereplicateur);
                                if (err != 0)
                                _Ulog.Warning(MetierJourneeVente.DescriptionErreurCloture(err));
                            }
                            else
                                _Ulog.Info(LoadPack.StringFormat("NUR incorrect pour la journée du : {0:d} magasin {2} caisse {1}", Journee.GetEntVteDateVte(), Journee.GetEntVteCaisse(), Journee.GetCodeMagasin()));
                        });
                }
            }
            #endregion
        }
    }
