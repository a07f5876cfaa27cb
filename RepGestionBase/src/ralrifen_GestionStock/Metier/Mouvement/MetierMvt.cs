/*
 * Turns import lines into stock-transfer documents and sends them to the replicator.
 * ImportationTransfert groups the lines by emitter, receiver, collection and day. For each group
 * it builds one ordered list of insert instructions: two entmvt headers, two ligmvt per
 * model-colour and two detmvt per size. Emitter details carry negative quantities and receiver
 * details positive ones. _Taille finds the emitter article and its prices, and can cap each
 * quantity at that article's stock minus what earlier sizes of the same call took. The map of
 * taken quantities is shared by every group of one call. Each group is sent in its own
 * transaction, then its header codes are stored in Documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using logger;
using Npgsql;
using RepGestionBase;
using RepGestionBase.Replication;

namespace ralrifen_GestionStock.Metier.Mouvement
{
    /// <summary>
    /// Un document de mouvement de stock. Un transfert est un groupe de deux en-têtes entmvt de même
    /// entmulti : la sortie du magasin émetteur (quantités négatives) et l'entrée du magasin récepteur
    /// (quantités positives), une ligne ligmvt par modèle-coloris, un detmvt par taille.
    /// </summary>
    public class MetierMvt
    {
        /// <summary>
        /// The value is cast to int and written to flag_type on both headers of a transfer.
        /// </summary>
        [Flags]
        public enum TypeUniversalMvt
        {
            Transfert = 0x1,
            /// <summary>Le coefficient de prix d'achat s'applique à toutes les lignes.</summary>
            Coef_Multiplie = 0x2
        }

        /// <summary>
        /// Both flags are tested separately with a bitwise AND, so they can be combined.
        /// </summary>
        [Flags]
        public enum PolitiqueDeSaisie
        {
            /// <summary>Le document est validé à sa création : le stock des deux magasins bouge.</summary>
            Defaut_Valide = 0x1,
            /// <summary>Une quantité ne dépasse jamais le stock du magasin émetteur.</summary>
            Check_Qte_RupGpe = 0x2
        }

        /// <summary>
        /// Une ligne de transfert : un modèle-coloris d'un magasin émetteur vers un magasin récepteur, ses
        /// tailles rangées par article du récepteur.
        /// </summary>
        public class LigneTra
        {
            public string No_MagasinE = "";
            public string No_MagasinR = "";
            public string No_CritMod = "";
            public DateTime DateTra;
            public string No_Collection = "";
            /// <summary>
            /// The key is the receiver article number as text; it must parse as a long. Sizes are
            /// processed in ascending Ordre.
            /// </summary>
            public Dictionary<string, CTailles> Tailles = new Dictionary<string, CTailles>();

            public class CTailles
            {
                public int Ordre;
                public int Qte;
                /// <summary>
                /// Used with the emitter shop and no_critmod to find the emitter article of the
                /// same size.
                /// </summary>
                public long No_LibTaille;

                public CTailles(int Ordre)
                {
                    this.Ordre = Ordre;
                }
            }
        }

        /// <summary>
        /// Each sent group adds two codes, emitter first, then receiver. A key found again in
        /// Documents appends to the same list.
        /// </summary>
        private readonly List<long> _CodesEnt = new List<long>();
        private readonly long _No_Collection;

        private MetierMvt(long No_Collection)
        {
            _No_Collection = No_Collection;
        }

        /// <summary>Codes (code_ent) des en-têtes créés.</summary>
        public IEnumerable<long> GetListCodeEnt()
        {
            return _CodesEnt;
        }

        public long GetMvtEntNoCollection()
        {
            return _No_Collection;
        }

        /// <summary>
        /// Prices are three-element arrays (pa_hc, pa, pva), with null for a database null.
        /// </summary>
        private class Taille
        {
            public long No_ArticleE;
            public long No_ArticleR;
            public int Qte;
            public object[] PrixE;
            public object[] PrixR;
        }

        /// <summary>
        /// Crée un transfert par magasin émetteur, magasin récepteur, collection et date ; Documents reçoit
        /// chaque transfert sous la clé "émetteur-récepteur-collection-date".
        /// </summary>
        public static void ImportationTransfert(ContexteReplicateur Contexte, Dictionary<string, LigneTra> Lignes, Dictionary<string, MetierMvt> Documents,
            string Libelle, int NbExemplaire, TypeUniversalMvt Type, PolitiqueDeSaisie Politique, object Filtre, ULog Logs, bool Envoyer, bool Journaliser)
        {
            // Quantités déjà prises à chaque article émetteur pendant cet appel.
            Dictionary<long, int> pris = new Dictionary<long, int>();

            // Times of day are dropped by the key format, so lines of one day share a transfer.
            // The same key names the document in Documents.
            foreach (var groupe in Lignes.Values.GroupBy(l => string.Format("{0}-{1}-{2}-{3:yyyyMMdd}", l.No_MagasinE, l.No_MagasinR, l.No_Collection, l.DateTra)))
            {
                LigneTra premiere = groupe.First();
                // An empty collection writes null to no_collection and gives 0 in
                // GetMvtEntNoCollection. Non-numeric text throws.
                object collection = string.IsNullOrEmpty(premiere.No_Collection) ? null : (object)Convert.ToInt64(premiere.No_Collection);
                bool valide = (Politique & PolitiqueDeSaisie.Defaut_Valide) == PolitiqueDeSaisie.Defaut_Valide;

                Instructions insts = new Instructions();
                MagicField entE = new MagicField("no_entmvt");
                MagicField entR = new MagicField("no_entmvt");
                // The emitter header owns entE; the receiver header gets entE as its group so both
                // share one entmulti.
                InsInsertMagic instE = _EnTete(premiere.No_MagasinE, collection, premiere.DateTra, Type, Libelle, entE, null);
                InsInsertMagic instR = _EnTete(premiere.No_MagasinR, collection, premiere.DateTra, Type, Libelle, entR, entE);
                insts.Add(instE);
                insts.Add(instR);

                // Counts the sizes actually kept in the whole group. A group with none is skipped,
                // and none of its instructions are sent.
                int nbTailles = 0;
                foreach (LigneTra ligne in groupe)
                {
                    List<Taille> tailles = new List<Taille>();
                    foreach (KeyValuePair<string, LigneTra.CTailles> t in ligne.Tailles.OrderBy(t => t.Value.Ordre))
                    {
                        Taille taille = _Taille(Contexte, ligne, Convert.ToInt64(t.Key), t.Value, Politique, pris);
                        if (taille != null)
                            tailles.Add(taille);
                    }
                    // A line whose sizes were all dropped gets no ligmvt rows.
                    if (tailles.Count == 0)
                        continue;

                    MagicField ligE = new MagicField("no_ligmvt");
                    MagicField ligR = new MagicField("no_ligmvt");
                    insts.Add(_Ligne(ligne.No_CritMod, entE, ligE));
                    insts.Add(_Ligne(ligne.No_CritMod, entR, ligR));
                    foreach (Taille taille in tailles)
                    {
                        // For example, a quantity of 3 writes -3 on the emitter article and +3 on
                        // the receiver article.
                        insts.Add(_Detail(taille.No_ArticleE, -taille.Qte, taille.PrixE, ligE));
                        insts.Add(_Detail(taille.No_ArticleR, taille.Qte, taille.PrixR, ligR));
                        nbTailles++;
                    }
                }
                if (nbTailles == 0)
                    continue;

                // Validé (maj 2), le mouvement entre dans les quantités livrées et le stock de ses articles (base).
                insts.Add(new InsUpdateMagic("entmvt", new Field[] { new Field("maj", valide ? 2 : 0) }, entE));
                // Headers are inserted with maj -1. These updates come after all lines and details
                // in the list, so they set the final state last.
                insts.Add(new InsUpdateMagic("entmvt", new Field[] { new Field("maj", valide ? 2 : 0) }, entR));

                // A failure rolls back this group only and rethrows. Groups already committed stay
                // in Documents, and the failing group is not added.
                Contexte.Transaction(true);
                try
                {
                    Contexte.SendToReplicateur(insts, RepCommon.Constantes.RepPriorities.Normal, RepCommon.Constantes.JobTypes.Automatique, premiere.No_MagasinE, premiere.No_MagasinR);
                    Contexte.Commit();
                }
                catch
                {
                    Contexte.RollBack();
                    throw;
                }

                MetierMvt mvt;
                if (!Documents.TryGetValue(groupe.Key, out mvt))
                {
                    mvt = new MetierMvt(collection == null ? 0 : (long)collection);
                    Documents.Add(groupe.Key, mvt);
                }
                // code_ent is produced by the AutoCode calculation and read from the instruction's
                // fields after the send.
                mvt._CodesEnt.Add(Convert.ToInt64(instE.Fields.ValeurChamp("code_ent"), CultureInfo.InvariantCulture));
                mvt._CodesEnt.Add(Convert.ToInt64(instR.Fields.ValeurChamp("code_ent"), CultureInfo.InvariantCulture));
                // Logging needs both a logger and Journaliser.
                if (Logs != null && Journaliser)
                    Logs.Debug("Transfert du magasin {0} vers le magasin {1} : {2} taille(s)", premiere.No_MagasinE, premiere.No_MagasinR, nbTailles);
            }
        }

        /// <summary>
        /// Cle is the header's own key. Groupe is null for the emitter and entE for the receiver.
        /// </summary>
        private static InsInsertMagic _EnTete(string No_Magasin, object Collection, DateTime Date, TypeUniversalMvt Type, string Libelle, MagicField Cle, MagicField Groupe)
        {
            List<Field> champs = new List<Field>
            {
                new Field("no_magasin", No_Magasin),
                new Field("no_collection", Collection),
                new Field("date_ent", Date.Date),
                new Field("coef_pa", 1m),
                new Field("flag_type", (int)Type),
                new Field("libelle", Libelle),
                new Field("maj", -1),
                Cle
            };
            // code_ent is numbered within no_collection.
            List<AutoCalCul> calculs = new List<AutoCalCul> { new AutoCode("code_ent", "no_collection") };
            // L'entrée prend pour entmulti la clé de la sortie : les deux en-têtes forment un groupe.
            if (Groupe == null)
                calculs.Add(new AutoMulti("entmulti"));
            else
                champs.Add(new MagicField("entmulti", "", Groupe.MagicID));
            return new InsInsertMagic("entmvt", champs.ToArray(), calculs.ToArray());
        }

        /// <summary>
        /// The line is attached to its header through the header's MagicID.
        /// </summary>
        private static InsInsertMagic _Ligne(string No_CritMod, MagicField EnTete, MagicField Cle)
        {
            return new InsInsertMagic("ligmvt",
                new Field[] { new Field("no_critmod", No_CritMod), new MagicField("no_entmvt", "", EnTete.MagicID), Cle },
                new AutoCalCul[] { new AutoCode("code_ligne", "no_entmvt"), new AutoMulti("ligmulti") });
        }

        /// <summary>
        /// Prix must hold three values, mapped in order to pa_hc, pa and pv.
        /// </summary>
        private static InsInsertMagic _Detail(long No_Article, int Qte, object[] Prix, MagicField Ligne)
        {
            return new InsInsertMagic("detmvt",
                new Field("no_article", No_Article),
                new Field("qt_liv", Qte),
                new Field("pa_hc", Prix[0]),
                new Field("pa", Prix[1]),
                new Field("pv", Prix[2]),
                new MagicField("no_ligmvt", "", Ligne.MagicID));
        }

        /// <summary>
        /// Une taille à transférer : l'article du même modèle-coloris et de la même taille chez l'émetteur,
        /// la quantité (au plus son stock restant avec Check_Qte_RupGpe) ; null s'il n'y a rien à prendre.
        /// </summary>
        private static Taille _Taille(ContexteMetier Contexte, LigneTra Ligne, long No_ArticleR, LigneTra.CTailles CTaille, PolitiqueDeSaisie Politique, Dictionary<long, int> Pris)
        {
            // Starts from the requested quantity, which may be capped below.
            Taille taille = new Taille { No_ArticleR = No_ArticleR, Qte = CTaille.Qte };
            using (NpgsqlCommand cmd = Contexte.CreateCommand(
                "SELECT no_article, stock, pa_hc, pa, pva FROM article WHERE no_magasin = @m AND no_critmod = @c AND no_libtaille = @t ORDER BY no_article LIMIT 1"))
            {
                // The shop and model-colour are text and must parse as long, or the call throws.
                cmd.Parameters.AddWithValue("m", Convert.ToInt64(Ligne.No_MagasinE));
                cmd.Parameters.AddWithValue("c", Convert.ToInt64(Ligne.No_CritMod));
                cmd.Parameters.AddWithValue("t", CTaille.No_LibTaille);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                {
                    // With no matching emitter article, the size is dropped.
                    if (!r.Read())
                        return null;
                    taille.No_ArticleE = r.GetInt64(0);
                    // A null stock counts as 0.
                    int stock = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                    int dejaPris;
                    Pris.TryGetValue(taille.No_ArticleE, out dejaPris);
                    // For example, stock 5, 3 already taken and 4 requested gives min(4, 2) = 2.
                    // With stock used up, the result is 0 or less and the size is dropped.
                    if ((Politique & PolitiqueDeSaisie.Check_Qte_RupGpe) == PolitiqueDeSaisie.Check_Qte_RupGpe)
                        taille.Qte = Math.Min(taille.Qte, stock - dejaPris);
                    taille.PrixE = new object[] { _Valeur(r, 2), _Valeur(r, 3), _Valeur(r, 4) };
                }
            }
            // Without Check_Qte_RupGpe, only a requested quantity of zero or less is dropped here.
            if (taille.Qte <= 0)
                return null;
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT pa_hc, pa, pva FROM article WHERE no_article = @a"))
            {
                cmd.Parameters.AddWithValue("a", No_ArticleR);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    taille.PrixR = r.Read() ? new object[] { _Valeur(r, 0), _Valeur(r, 1), _Valeur(r, 2) } : new object[3];
            }
            // Only kept sizes are added to Pris. Two receivers drawing on one emitter article in
            // the same call therefore share its stock.
            int total;
            Pris.TryGetValue(taille.No_ArticleE, out total);
            Pris[taille.No_ArticleE] = total + taille.Qte;
            return taille;
        }

        private static object _Valeur(NpgsqlDataReader r, int i)
        {
            // Converts a database null to a plain null for the Field values.
            return r.IsDBNull(i) ? null : r.GetValue(i);
        }
    }
}
