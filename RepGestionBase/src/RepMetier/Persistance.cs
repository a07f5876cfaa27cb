/*
 * Maps trees of TClassTable lines to PostgreSQL through the caller's ContexteMetier. Reads fill
 * lines from dictionaries built by Selection, starting with the line, then single child tables by
 * their key and collections by a no_<parent table> column; Rafraichir re-reads into the same
 * objects. Writes build INSERT, UPDATE and DELETE text from the table's known columns, with every
 * value bound as a numbered parameter. Each line they touch is recorded in a JournalDeSauvegarde,
 * so that CMetier.Sauvegarde can restore values after a failure or mark lines as read after the
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Lecture et écriture des arbres métier sur PostgreSQL, par le contexte de l'appelant.
    /// Lecture : « SELECT * FROM table AS alias », puis les tables mères par leur clé no_&lt;table&gt; et les collections
    /// par la clé no_&lt;table parente&gt; de leurs lignes. Écriture : tables mères d'abord, la ligne, puis ses collections ;
    /// les valeurs passent en paramètres et seules les colonnes de la table sont écrites.
    /// </summary>
    internal static class Persistance
    {
        #region SQL
        private static NpgsqlCommand Commande(ContexteMetier Contexte, string Sql, IList<object> Parametres)
        {
            NpgsqlCommand cmd = Contexte.CreateCommand(Sql);
            for (int i = 0; i < Parametres.Count; i++)
            {
                object v = Parametres[i];
                // Texte de type inconnu : PostgreSQL le convertit dans le type de la colonne.
                if (v == null || v is string)
                    cmd.Parameters.Add(new NpgsqlParameter("p" + i, NpgsqlDbType.Unknown) { Value = (object)v ?? DBNull.Value });
                else
                    cmd.Parameters.AddWithValue("p" + i, Valeurs.PourLaBase(v));
            }
            return cmd;
        }

        private static string Parametre(List<object> Parametres, object Valeur)
        {
            Parametres.Add(Valeur);
            return "@p" + (Parametres.Count - 1);
        }

        /// <summary>Lignes lues en entier avant toute autre requête (une seule requête ouverte par connexion).</summary>
        private static List<Dictionary<string, object>> Selection(ContexteMetier Contexte, string Sql, List<object> Parametres)
        {
            List<Dictionary<string, object>> lignes = new List<Dictionary<string, object>>();
            using (NpgsqlCommand cmd = Commande(Contexte, Sql, Parametres))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Column names are matched without regard to case, so lookups such as
                    // donnees[Collection.Cle] work whatever case the caller uses.
                    Dictionary<string, object> ligne = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        ligne[r.GetName(i)] = RepGestionSQL.DataVega.Valeur(r.GetValue(i));
                    }
                    lignes.Add(ligne);
                }
            }
            return lignes;
        }

        /// <summary>
        /// Returns the count of affected rows, which MettreAJour uses to learn whether any row had
        /// the key.
        /// </summary>
        private static int Executer(ContexteMetier Contexte, string Sql, List<object> Parametres)
        {
            using (NpgsqlCommand cmd = Commande(Contexte, Sql, Parametres))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Every read selects all columns under the alias, so conditions and ORDER BY must use
        /// Alias: table bon with alias bonlie gives "SELECT * FROM bon AS bonlie".
        /// </summary>
        private static string Depuis(TClassTable Table)
        {
            return string.Format("SELECT * FROM {0} AS {1}", Table.Table, Table.Alias);
        }
        #endregion

        #region Lecture
        /// <summary>Lit une ligne dans la table (condition écrite avec l'alias) et ses tables filles ; faux sans ligne.</summary>
        public static bool LireLigne(ContexteMetier Contexte, TClassTable Ligne, string Where, params object[] Parametres)
        {
            // LIMIT 1 keeps only the first match when the condition is not unique; with no
            // condition, the first row returned from the table is read.
            string sql = Depuis(Ligne) + (string.IsNullOrEmpty(Where) ? "" : " WHERE " + Where) + " LIMIT 1";
            List<Dictionary<string, object>> lignes = Selection(Contexte, sql, Parametres.ToList());
            if (lignes.Count == 0)
                return false;
            Ligne.Remplir(lignes[0]);
            // Children are loaded after Remplir because ChargerEnfants takes their keys from the
            // values just filled.
            ChargerEnfants(Contexte, Ligne);
            return true;
        }

        /// <summary>Remplace les lignes de la collection par celles qui répondent à la condition.</summary>
        public static void LireCollection(ContexteMetier Contexte, TClassTables Collection, string Where, params object[] Parametres)
        {
            // The query runs before Clear, so a query that throws leaves the old lines in place.
            List<Dictionary<string, object>> lignes = Selection(Contexte, Depuis(Collection) + (string.IsNullOrEmpty(Where) ? "" : " WHERE " + Where) + Ordre(Contexte, Collection), Parametres.ToList());
            Collection._Lignes.Clear();
            foreach (Dictionary<string, object> donnees in lignes)
            {
                // Each fetched row becomes a new line that is filled and then given its own
                // children, so nested collections load depth first.
                TClassTable ligne = Collection.NouvelleLigne();
                ligne.Remplir(donnees);
                ChargerEnfants(Contexte, ligne);
            }
        }

        /// <summary>
        /// Sorts by the key only when the table has a column of that name, and returns an empty
        /// string otherwise; alias bonlie and key no_bon give " ORDER BY bonlie.no_bon".
        /// </summary>
        private static string Ordre(ContexteMetier Contexte, TClassTable Table)
        {
            return Contexte.Colonnes(Table.Table).Contains(Table.Cle) ? string.Format(" ORDER BY {0}.{1}", Table.Alias, Table.Cle) : "";
        }

        /// <summary>Tables mères par la clé de la ligne (sauf WriteOnly), collections par la clé de la ligne dans leurs lignes.</summary>
        private static void ChargerEnfants(ContexteMetier Contexte, TClassTable Ligne)
        {
            foreach (KeyValuePair<string, TClassTable> e in Ligne.Enfants)
            {
                TClassTables collection = e.Value as TClassTables;
                if (collection != null)
                {
                    if (!ModesAcces.Lisible(collection.TypeRW))
                        continue;
                    // The link column comes from the parent's table name: a line on table bon
                    // finds its collection lines through their no_bon column.
                    string lien = "no_" + Ligne.Table;
                    // Without IsPrimaryKey on the line or without the link column, the collection
                    // is emptied, so it keeps no lines from an earlier read.
                    if (Ligne.IsPrimaryKey && Contexte.Colonnes(collection.Table).Contains(lien))
                        LireCollection(Contexte, collection, string.Format("{0}.{1} = @p0", collection.Alias, lien), Ligne.GetValue(Ligne.Cle));
                    else
                        collection._Lignes.Clear();
                }
                else
                {
                    // A single child is read using the value this line holds in the child's key
                    // column; the child is skipped when that value is null, when it is not
                    // readable, or when it sits on the same table as the line.
                    object cle = Ligne.GetValue(e.Value.Cle);
                    if (cle != null && ModesAcces.Lisible(e.Value.TypeRW) && !string.Equals(e.Value.Table, Ligne.Table, StringComparison.OrdinalIgnoreCase))
                        LireLigne(Contexte, e.Value, string.Format("{0}.{1} = @p0", e.Value.Alias, e.Value.Cle), cle);
                }
            }
        }

        /// <summary>
        /// Relit de la base les lignes de l'arbre dans les mêmes objets (les clés hors colonnes restent) ;
        /// une ligne de collection trouvée en base et absente de la mémoire est ajoutée.
        /// </summary>
        public static void Rafraichir(ContexteMetier Contexte, TClassTable Table)
        {
            // A collection with a _Parent is re-read through that parent's link column; a root
            // collection without one can only refresh the lines it already holds.
            TClassTables collection = Table as TClassTables;
            if (collection == null)
                RafraichirLigne(Contexte, Table);
            else if (collection._Parent != null)
                RafraichirCollection(Contexte, collection, collection._Parent);
            else
                foreach (TClassTable l in collection._Lignes.ToList())
                    RafraichirLigne(Contexte, l);
        }

        private static void RafraichirLigne(ContexteMetier Contexte, TClassTable Ligne)
        {
            // The line is re-read only when it is readable, IsPrimaryKey holds and its key is a
            // real column; its children are refreshed in every case.
            if (ModesAcces.Lisible(Ligne.TypeRW) && Ligne.IsPrimaryKey && Contexte.Colonnes(Ligne.Table).Contains(Ligne.Cle))
            {
                List<Dictionary<string, object>> lignes = Selection(Contexte,
                    string.Format("{0} WHERE {1}.{2} = @p0", Depuis(Ligne), Ligne.Alias, Ligne.Cle), new List<object> { Ligne.GetValue(Ligne.Cle) });
                // If the key is no longer found, the in-memory values are kept unchanged.
                if (lignes.Count > 0)
                    Ligne.Remplir(lignes[0]);
            }
            RafraichirEnfants(Contexte, Ligne);
        }

        private static void RafraichirEnfants(ContexteMetier Contexte, TClassTable Ligne)
        {
            foreach (KeyValuePair<string, TClassTable> e in Ligne.Enfants)
            {
                TClassTables collection = e.Value as TClassTables;
                if (collection != null)
                {
                    RafraichirCollection(Contexte, collection, Ligne);
                    continue;
                }
                object cle = Ligne.GetValue(e.Value.Cle);
                if (cle == null || !ModesAcces.Lisible(e.Value.TypeRW) || string.Equals(e.Value.Table, Ligne.Table, StringComparison.OrdinalIgnoreCase))
                    continue;
                // If the child's loaded key still equals this line's link value, the child is
                // refreshed in place; otherwise it is reloaded from the new value. A line holding
                // no_client 7 while its child holds 5 triggers LireLigne for 7.
                if (Valeurs.Egales(e.Value.GetValue(e.Value.Cle), cle))
                    RafraichirLigne(Contexte, e.Value);
                else
                    LireLigne(Contexte, e.Value, string.Format("{0}.{1} = @p0", e.Value.Alias, e.Value.Cle), cle);
            }
        }

        private static void RafraichirCollection(ContexteMetier Contexte, TClassTables Collection, TClassTable Parent)
        {
            if (!ModesAcces.Lisible(Collection.TypeRW))
                return;
            string lien = "no_" + Parent.Table;
            HashSet<string> colonnes = Contexte.Colonnes(Collection.Table);
            // Without a parent key, link column or key column, base rows cannot be matched to
            // memory lines, so each existing line is refreshed on its own instead.
            if (!Parent.IsPrimaryKey || !colonnes.Contains(lien) || !colonnes.Contains(Collection.Cle))
            {
                foreach (TClassTable l in Collection._Lignes.ToList())
                    RafraichirLigne(Contexte, l);
                return;
            }
            List<Dictionary<string, object>> lignes = Selection(Contexte,
                string.Format("{0} WHERE {1}.{2} = @p0{3}", Depuis(Collection), Collection.Alias, lien, Ordre(Contexte, Collection)),
                new List<object> { Parent.GetValue(Parent.Cle) });
            foreach (Dictionary<string, object> donnees in lignes)
            {
                // Lines are matched on key value through Valeurs.Egales. A base row with no
                // matching line becomes a new line loaded in full, and memory lines missing from
                // the result stay in the collection untouched.
                object cle = donnees[Collection.Cle];
                TClassTable ligne = Collection._Lignes.FirstOrDefault(l => Valeurs.Egales(l.GetValue(l.Cle), cle));
                if (ligne != null)
                {
                    ligne.Remplir(donnees);
                    RafraichirEnfants(Contexte, ligne);
                }
                else
                {
                    ligne = Collection.NouvelleLigne();
                    ligne.Remplir(donnees);
                    ChargerEnfants(Contexte, ligne);
                }
            }
        }
        #endregion

        #region Écriture
        /// <summary>Écrit une racine (ligne ou collection) et ses tables filles.</summary>
        public static void Ecrire(ContexteMetier Contexte, TClassTable Racine, JournalDeSauvegarde Journal)
        {
            // Lines of a root collection receive the collection's _Parent as their parent, so
            // their link column takes its key. ToList iterates a snapshot, so lines added during
            // the write are not visited.
            TClassTables collection = Racine as TClassTables;
            if (collection == null)
                EcrireLigne(Contexte, Racine, null, Journal);
            else
                foreach (TClassTable l in collection._Lignes.ToList())
                    EcrireLigne(Contexte, l, collection._Parent, Journal);
        }

        /// <summary>
        /// Une ligne : ses tables mères écrites quand leur TypeInsWrite le demande, leurs clés reprises ; la clé de la
        /// ligne parente (1:N) ; la ligne elle-même selon son TypeRW ; puis ses collections.
        /// </summary>
        private static void EcrireLigne(ContexteMetier Contexte, TClassTable Ligne, TClassTable Parent, JournalDeSauvegarde Journal)
        {
            // A deleted line goes through Supprimer alone, which also deletes the lines of its
            // collections; none of its other values are written.
            if (Ligne._Supprimee)
            {
                Supprimer(Contexte, Ligne, Journal);
                return;
            }
            bool ecrivable = ModesAcces.Ecrivable(Ligne.TypeRW);
            // Values are copied before any key or link is assigned below, so Annuler can put them
            // back; Noter keeps only the first copy of each line.
            Journal.Noter(Ligne);
            List<KeyValuePair<string, TClassTable>> enfants = Ligne.Enfants;
            if (ecrivable)
            {
                foreach (KeyValuePair<string, TClassTable> e in enfants)
                {
                    TClassTable mere = e.Value;
                    if (mere is TClassTables)
                        continue;
                    // A mother table is written first when its TypeInsWrite is not Defaut and it
                    // is writable, filled and not deleted. Its entry name then goes into
                    // _LiensARecopier, so its key is copied even if this line already holds one.
                    if (mere._Ref.TypeInsWrite != TypeInsWrite.Defaut && ModesAcces.Ecrivable(mere.TypeRW) && mere._Renseignee && !mere._Supprimee)
                    {
                        EcrireLigne(Contexte, mere, null, Journal);
                        Ligne._LiensARecopier.Add(e.Key);
                    }
                    // The mother's key column doubles as this line's link column: a mother keyed
                    // no_client sets this line's no_client, but only when that value is empty or
                    // the mother was just written. The line's own key column is never overwritten
                    // this way.
                    string lien = mere.Cle;
                    if (!string.Equals(lien, Ligne.Cle, StringComparison.OrdinalIgnoreCase) && mere.IsPrimaryKey
                        && (Ligne.GetValue(lien) == null || Ligne._LiensARecopier.Contains(e.Key)))
                        Ligne.Affecter(lien, mere.GetValue(lien));
                }
                // This runs after the mothers, so the parent's key wins over a mother link with
                // the same column name.
                if (Parent != null && Parent.IsPrimaryKey)
                    Ligne.Affecter(Parent.Cle, Parent.GetValue(Parent.Cle));
                // A new line is inserted, except under InsUpdateExecute with IsPrimaryKey true:
                // there an UPDATE is tried first, and Inserer runs only if no row has that key.
                if (Ligne._Creation)
                {
                    if (Ligne._Ref.TypeInsWrite == TypeInsWrite.InsUpdateExecute && Ligne.IsPrimaryKey)
                        MettreAJour(Contexte, Ligne, Journal, true);
                    else
                        Inserer(Contexte, Ligne, Journal);
                }
                else
                    MettreAJour(Contexte, Ligne, Journal, false);
            }
            // Collections are written after the line so their link column can take its key,
            // including a key that Inserer just created. This also runs when the line itself is
            // not writable.
            foreach (KeyValuePair<string, TClassTable> e in enfants)
            {
                TClassTables collection = e.Value as TClassTables;
                if (collection != null)
                    foreach (TClassTable l in collection._Lignes.ToList())
                        EcrireLigne(Contexte, l, Ligne, Journal);
            }
        }

        /// <summary>Colonnes à écrire : colonnes de la table qui ont une valeur de base, sauf celles en lecture.</summary>
        private static List<string> ColonnesEcrites(ContexteMetier Contexte, TClassTable Ligne, bool AvecCle)
        {
            List<string> l = new List<string>();
            foreach (string c in Contexte.Colonnes(Ligne.Table))
            {
                // Only columns the table really has are considered, so values held under other
                // names never reach SQL. The key is left out for UPDATE and for the
                // MajOrNotExecute lookup, and kept for INSERT.
                if ((!AvecCle && string.Equals(c, Ligne.Cle, StringComparison.OrdinalIgnoreCase)) || Ligne.Comportement.JamaisEcrite(c))
                    continue;
                object v = Ligne.GetValue(c);
                // A column is kept only if its value is non-null or the column is forced, and only
                // if Valeurs.Scalaire accepts the value; a column left out of an INSERT takes its
                // database default.
                if ((v == null && !Ligne.Comportement.ToujoursEcrite(c)) || !Valeurs.Scalaire(v))
                    continue;
                l.Add(c);
            }
            return l;
        }

        private static void Inserer(ContexteMetier Contexte, TClassTable Ligne, JournalDeSauvegarde Journal)
        {
            string table = Ligne.Table;
            HashSet<string> colonnes = Contexte.Colonnes(table);
            List<object> valeurs = new List<object>();
            if (Ligne._Ref.TypeInsWrite == TypeInsWrite.MajOrNotExecute)
            {
                // Une ligne de mêmes valeurs existe déjà : elle tient lieu de la nouvelle.
                List<string> cols = ColonnesEcrites(Contexte, Ligne, false);
                // Each written non-key column is compared with IS NOT DISTINCT FROM, so nulls
                // match nulls. With no such column the condition is true and any row matches. The
                // query selects the key, or the constant 1 when the table has no key column.
                string sql = string.Format("SELECT {0} FROM {1} WHERE {2} LIMIT 1",
                    colonnes.Contains(Ligne.Cle) ? Ligne.Cle : "1", table,
                    cols.Count == 0 ? "true" : string.Join(" AND ", cols.Select(c => string.Format("{0} IS NOT DISTINCT FROM {1}", c, Parametre(valeurs, Ligne.GetValue(c))))));
                List<Dictionary<string, object>> existante = Selection(Contexte, sql, valeurs);
                if (existante.Count > 0)
                {
                    if (colonnes.Contains(Ligne.Cle))
                        Ligne.Affecter(Ligne.Cle, existante[0].Values.First());
                    Journal.Ecrite(Ligne);
                    return;
                }
                // The lookup's parameters are dropped so that the INSERT numbers its own from @p0.
                valeurs.Clear();
            }
            // AutoCode fields are filled before the key, from Contexte.NouveauCode scoped by the
            // value in ChampPortee, and only when they are empty.
            foreach (AutoCalCul a in Ligne._AutoCalculs)
            {
                AutoCode code = a as AutoCode;
                if (code != null && Ligne.GetValue(a.Champ) == null)
                    Ligne.Affecter(a.Champ, Contexte.NouveauCode(table, a.Champ, code.ChampPortee, Ligne.GetValue(code.ChampPortee)));
            }
            // A new identifier is taken only when the table has the key column and IsPrimaryKey is
            // false. AutoMulti fields then copy that key, so they must come after this step.
            if (colonnes.Contains(Ligne.Cle) && !Ligne.IsPrimaryKey)
                Ligne.Affecter(Ligne.Cle, Contexte.NouvelIdentifiant(table));
            foreach (AutoCalCul a in Ligne._AutoCalculs)
                if (a is AutoMulti && Ligne.GetValue(a.Champ) == null)
                    Ligne.Affecter(a.Champ, Ligne.GetValue(Ligne.Cle));
            List<string> ecrites = ColonnesEcrites(Contexte, Ligne, true);
            // With no column to write, DEFAULT VALUES lets the table's defaults fill the row;
            // otherwise the column list and the @pN markers are built in the same order.
            string insertion = ecrites.Count == 0
                ? string.Format("INSERT INTO {0} DEFAULT VALUES", table)
                : string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", ecrites),
                    string.Join(", ", ecrites.Select(c => Parametre(valeurs, Ligne.GetValue(c)))));
            Executer(Contexte, insertion, valeurs);
            // Recorded so that Valider marks the line as read after the commit.
            Journal.Ecrite(Ligne);
        }

        /// <summary>
        /// Met à jour les colonnes modifiées (et celles toujours écrites) par la clé ; rien sans modification.
        /// InsUpdateExecute : insertion quand la clé n'est pas en base.
        /// </summary>
        private static void MettreAJour(ContexteMetier Contexte, TClassTable Ligne, JournalDeSauvegarde Journal, bool InsererSiAbsente)
        {
            HashSet<string> colonnes = Contexte.Colonnes(Ligne.Table);
            // With no key column or without IsPrimaryKey there is nothing to match on: no query
            // runs and the journal records nothing for this line.
            if (!colonnes.Contains(Ligne.Cle) || !Ligne.IsPrimaryKey)
                return;
            List<string> ecrites = ColonnesEcrites(Contexte, Ligne, false);
            List<string> modifiees = ecrites.Where(c => Ligne.GetIsModifDonnee(c)).ToList();
            // Only changed columns are sent, so an unchanged line returns here without a query
            // unless the insert fallback was requested.
            if (modifiees.Count == 0 && !InsererSiAbsente)
                return;
            // Forced columns are added after the changed ones, so they go out with any UPDATE that
            // runs.
            modifiees.AddRange(ecrites.Where(c => !modifiees.Contains(c) && Ligne.Comportement.ToujoursEcrite(c)));
            // n holds the number of rows with the key: the UPDATE's affected count, or a count(*)
            // when there is nothing to set.
            int n = 0;
            if (modifiees.Count > 0)
            {
                List<object> valeurs = new List<object>();
                string sql = string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", Ligne.Table,
                    string.Join(", ", modifiees.Select(c => c + " = " + Parametre(valeurs, Ligne.GetValue(c)))),
                    Ligne.Cle, Parametre(valeurs, Ligne.GetValue(Ligne.Cle)));
                n = Executer(Contexte, sql, valeurs);
            }
            else
                n = Convert.ToInt32(Selection(Contexte, string.Format("SELECT count(*) FROM {0} WHERE {1} = @p0", Ligne.Table, Ligne.Cle),
                    new List<object> { Ligne.GetValue(Ligne.Cle) })[0].Values.First());
            // When no row has the key, the line is inserted instead, because the caller asked for
            // it or because its TypeInsWrite is InsUpdateExecute. Key 12 missing from the table
            // gives n = 0 and an INSERT that keeps key 12.
            if (n == 0 && (InsererSiAbsente || Ligne._Ref.TypeInsWrite == TypeInsWrite.InsUpdateExecute))
                Inserer(Contexte, Ligne, Journal);
            else
                Journal.Ecrite(Ligne);
        }

        /// <summary>Efface une ligne lue (ses collections d'abord) ; une ligne nouvelle est seulement oubliée.</summary>
        private static void Supprimer(ContexteMetier Contexte, TClassTable Ligne, JournalDeSauvegarde Journal)
        {
            // Only lines that came from the base and are writable issue a DELETE; collection lines
            // go first, so their rows are removed before the row they point to.
            if (!Ligne._Creation && ModesAcces.Ecrivable(Ligne.TypeRW))
            {
                foreach (KeyValuePair<string, TClassTable> e in Ligne.Enfants)
                {
                    TClassTables collection = e.Value as TClassTables;
                    if (collection != null)
                        foreach (TClassTable l in collection._Lignes.ToList())
                            Supprimer(Contexte, l, Journal);
                }
                if (Ligne.IsPrimaryKey && Contexte.Colonnes(Ligne.Table).Contains(Ligne.Cle))
                    Executer(Contexte, string.Format("DELETE FROM {0} WHERE {1} = @p0", Ligne.Table, Ligne.Cle), new List<object> { Ligne.GetValue(Ligne.Cle) });
            }
            // Every line that reaches this point, new or not, is recorded so that Valider removes
            // it from its collection after the commit.
            Journal.Supprimee(Ligne);
        }
        #endregion

        /// <summary>Une ligne de l'arbre est nouvelle, modifiée ou supprimée.</summary>
        public static bool Modifiee(TClassTable Table)
        {
            TClassTables collection = Table as TClassTables;
            if (collection != null)
                return collection._Lignes.Any(l => Modifiee(l));
            // A new line counts only once something has been filled in (_Renseignee), so an
            // untouched empty new line does not mark the tree as changed.
            if (Table._Supprimee || (Table._Creation && Table._Renseignee) || Table.EstModifiee())
                return true;
            // Collections are always searched, but a single child only when its TypeInsWrite is
            // not Defaut, which matches the mothers that EcrireLigne writes.
            foreach (KeyValuePair<string, TClassTable> e in Table.Enfants)
                if ((e.Value is TClassTables || e.Value._Ref.TypeInsWrite != TypeInsWrite.Defaut) && Modifiee(e.Value))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Ce qu'une sauvegarde a changé en mémoire : annulé si elle échoue, validé après la validation de la transaction.
    /// </summary>
    internal class JournalDeSauvegarde
    {
        /// <summary>
        /// Keyed by reference, so two lines with equal content keep separate copies whatever Equals
        /// TClassTable defines.
        /// </summary>
        private readonly Dictionary<TClassTable, Dictionary<string, object>> _Copies = new Dictionary<TClassTable, Dictionary<string, object>>(ReferenceEqualityComparer.Instance);
        private readonly List<TClassTable> _Ecrites = new List<TClassTable>();
        private readonly List<TClassTable> _Supprimees = new List<TClassTable>();

        /// <summary>Garde les valeurs de la ligne avant que la sauvegarde n'y mette clés et liens.</summary>
        public void Noter(TClassTable Ligne)
        {
            if (!_Copies.ContainsKey(Ligne))
                _Copies.Add(Ligne, Ligne.CopieValeurs());
        }

        public void Ecrite(TClassTable Ligne)
        {
            _Ecrites.Add(Ligne);
        }

        public void Supprimee(TClassTable Ligne)
        {
            _Supprimees.Add(Ligne);
        }

        /// <summary>Échec : les lignes reprennent leurs valeurs d'avant (clés, liens, colonnes calculées).</summary>
        public void Annuler()
        {
            // Only lines noted during this save are restored; deleted lines remain in their
            // collections because only Valider removes them.
            foreach (KeyValuePair<TClassTable, Dictionary<string, object>> kv in _Copies)
                kv.Key.RestaurerValeurs(kv.Value);
        }

        /// <summary>Succès : les lignes écrites sont lues, les supprimées quittent leur collection.</summary>
        public void Valider()
        {
            // Written lines are marked as read and pending link copies are cleared; only then do
            // deleted lines leave their collection, and a deleted line without _Collection stays
            // where it is.
            foreach (TClassTable l in _Ecrites)
                l.MarquerLue();
            foreach (TClassTable l in _Copies.Keys)
                l._LiensARecopier.Clear();
            foreach (TClassTable l in _Supprimees)
                if (l._Collection != null)
                    l._Collection._Lignes.Remove(l);
        }
    }
}
