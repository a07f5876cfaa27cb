/*
 * Holds the roots of a tree already in memory and finds the row that carries a given table, for
 * LienTClassTable. Hote tries the table's own parent first, then searches each root depth first,
 * in declaration order, and returns the first row whose AliasDe matches. One visited set is shared
 * by the whole search.
 */
using System.Collections.Generic;

namespace RepMetier
{
    /// <summary>
    /// Les racines d'un arbre déjà en mémoire : LienTClassTable y retrouve la ligne qui porte une table mère.
    /// </summary>
    public class ContexteDeLecture
    {
        private readonly TClassTable[] _Racines;

        private ContexteDeLecture(TClassTable[] Racines)
        {
            // A null array becomes empty, so Hote then finds nothing and returns null.
            _Racines = Racines ?? new TClassTable[0];
        }

        public static ContexteDeLecture ReBuildContexteDeLecture(TClassTable[] Racines)
        {
            return new ContexteDeLecture(Racines);
        }

        /// <summary>Ligne qui porte la table donnée : sa ligne parente si elle la porte, sinon la première trouvée dans l'arbre.</summary>
        internal TClassTable Hote(TClassTable Table)
        {
            // The parent is checked by reference, so once its table has been replaced, the old
            // table no longer matches.
            if (Table._Parent != null && Table._Parent.AliasDe(Table) != null)
                return Table._Parent;
            HashSet<TClassTable> vues = new HashSet<TClassTable>();
            foreach (TClassTable r in _Racines)
            {
                TClassTable h = Chercher(r, Table, vues);
                if (h != null)
                    return h;
            }
            return null;
        }

        private static TClassTable Chercher(TClassTable Noeud, TClassTable Table, HashSet<TClassTable> Vues)
        {
            // HashSet.Add returns false for a node already seen, which stops cycles and repeat
            // visits to shared tables.
            if (Noeud == null || !Vues.Add(Noeud))
                return null;
            TClassTables collection = Noeud as TClassTables;
            // A collection never carries a table itself, so only its rows are searched, including
            // rows marked deleted.
            if (collection != null)
            {
                foreach (TClassTable l in collection._Lignes)
                {
                    TClassTable h = Chercher(l, Table, Vues);
                    if (h != null)
                        return h;
                }
                return null;
            }
            if (Noeud.AliasDe(Table) != null)
                return Noeud;
            foreach (KeyValuePair<string, TClassTable> e in Noeud.Enfants)
            {
                TClassTable h = Chercher(e.Value, Table, Vues);
                if (h != null)
                    return h;
            }
            return null;
        }
    }
}
