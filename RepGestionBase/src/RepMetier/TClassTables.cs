using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;

namespace RepMetier
{
    /// <summary>
    /// Collection de lignes d'une même référence : table fille (1:N) d'une ligne, ou racine d'un métier.
    /// Le parcours, Count et A_Afficher ne voient que les lignes non supprimées.
    /// </summary>
    public class TClassTables : TClassTable
    {
        /// <summary>Lignes, supprimées comprises jusqu'à la sauvegarde.</summary>
        internal List<TClassTable> _Lignes = new List<TClassTable>();

        #region Constructeurs
        /// <summary>Collection fille (1:N) de la ligne Parent.</summary>
        public TClassTables(TClassTable Parent, TRefTable RefTable)
            : base(RefTable, Parent, null)
        {
            if (Parent != null)
                Parent.AjouterEnfant(this);
        }

        /// <summary>Collection racine d'un métier.</summary>
        public TClassTables(TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
            : base(RefTable, Parent, ContexteCMetier)
        {
            if (Parent != null)
                Parent.AjouterEnfant(this);
        }

        /// <summary>Collection seule.</summary>
        public TClassTables(TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
            : base(RefTable, null, ContexteCMetier)
        {
        }
        #endregion

        #region Lignes
        /// <summary>Nouvelle ligne, construite par la référence (tables filles, valeurs par défaut).</summary>
        public TClassTable AddNewClassTable()
        {
            return NouvelleLigne();
        }

        internal TClassTable NouvelleLigne()
        {
            TClassTable ligne = new TClassTable(_Ref, _Parent, _ContexteCMetier);
            ligne._Collection = this;
            ligne.TypeRW = TypeRW;
            _Lignes.Add(ligne);
            _Ref.Construction(ligne);
            return ligne;
        }

        /// <summary>Retire la ligne : une ligne nouvelle est oubliée, une ligne de la base effacée à la sauvegarde.</summary>
        public void Remove(TClassTable Ligne)
        {
            if (_Lignes.Contains(Ligne))
                Ligne.Delete();
        }

        /// <summary>Trie les lignes (les supprimées restent à la fin).</summary>
        public void Sort(Comparison<TClassTable> Comparaison)
        {
            List<TClassTable> vivantes = _Lignes.Where(l => !l._Supprimee).ToList();
            List<TClassTable> triees = vivantes.OrderBy(l => l, Comparer<TClassTable>.Create(Comparaison)).ToList();
            triees.AddRange(_Lignes.Where(l => l._Supprimee));
            _Lignes = triees;
        }

        public override IEnumerable<TClassTable> A_Afficher
        {
            get { return _Lignes.Where(l => !l._Supprimee).ToList(); }
        }

        public override int Count
        {
            get { return _Lignes.Count(l => !l._Supprimee); }
        }

        public static explicit operator TClassTable[](TClassTables Tables)
        {
            return Tables.A_Afficher.ToArray();
        }

        /// <summary>Aucune ligne de la collection ne vient de la base.</summary>
        public override bool IsCreation
        {
            get { return _Lignes.All(l => l._Creation); }
        }
        #endregion

        #region Lecture
        /// <summary>Remplace le contenu par toutes les lignes de la table.</summary>
        public void Read(ContexteMetier ContexteMetier)
        {
            Persistance.LireCollection(ContexteMetier, this, null);
        }

        /// <summary>Remplace le contenu par les lignes qui répondent à la condition.</summary>
        public override void Read(ContexteMetier ContexteMetier, ChampWhere ChampWhere)
        {
            Persistance.LireCollection(ContexteMetier, this, ChampWhere == null ? null : ChampWhere.Where);
        }
        #endregion

        /// <summary>Chaque ligne devient une copie nouvelle ; les supprimées sont oubliées.</summary>
        public override void CloneNew()
        {
            _Lignes.RemoveAll(l => l._Supprimee);
            foreach (TClassTable l in _Lignes)
                l.CloneNew();
        }
    }
}
