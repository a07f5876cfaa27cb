using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Une ligne de l'arbre métier et ses tables filles : tables mères (N:1, clé no_&lt;table&gt; dans cette ligne)
    /// et collections (1:N, TClassTables, clé no_&lt;table de cette ligne&gt; dans leurs lignes).
    /// Toute clé est acceptée par l'indexeur ; seules les colonnes de la table sont écrites.
    /// </summary>
    public class TClassTable : IEnumerable<TClassTable>
    {
        #region Variables
        internal readonly TRefTable _Ref;
        /// <summary>Ligne qui porte cette table mère ou cette collection ; pour une ligne de collection, la ligne de la collection.</summary>
        internal TClassTable _Parent;
        /// <summary>Collection qui contient cette ligne.</summary>
        internal TClassTables _Collection;
        internal CMetier.ContexteCMetier _ContexteCMetier;

        private readonly Dictionary<string, object> _Valeurs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _Defauts = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Valeurs lues ou sauvegardées ; null pour une ligne jamais lue.</summary>
        private Dictionary<string, object> _Anciennes;

        private readonly List<string> _OrdreEnfants = new List<string>();
        private readonly Dictionary<string, TClassTable> _Enfants = new Dictionary<string, TClassTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tables mères lues ou liées depuis la dernière sauvegarde : leur clé remplace celle de la ligne.</summary>
        internal readonly HashSet<string> _LiensARecopier = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<AutoCalCul> _AutoCalculs = new List<AutoCalCul>();

        internal bool _Creation = true;
        internal bool _Supprimee;
        /// <summary>La ligne a reçu une valeur (affectée ou lue) : une ligne nouvelle sans valeur n'est pas écrite.</summary>
        internal bool _Renseignee;
        #endregion

        #region Constructeurs
        /// <summary>
        /// Table mère (N:1) de la ligne Parent, sous l'alias de la référence.
        /// </summary>
        public TClassTable(TClassTable Parent, TRefTable RefTable)
            : this(RefTable, Parent, null)
        {
            if (Parent != null)
                Parent.AjouterEnfant(this);
            RefTable.Construction(this);
        }

        /// <summary>
        /// Table racine d'un métier (rattachée à Parent quand il est donné).
        /// </summary>
        public TClassTable(TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
            : this(RefTable, Parent, ContexteCMetier)
        {
            if (Parent != null)
                Parent.AjouterEnfant(this);
            RefTable.Construction(this);
        }

        /// <summary>Sans construction : collections et lignes de collection.</summary>
        internal TClassTable(TRefTable RefTable, TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Ref = RefTable;
            _Parent = Parent;
            _ContexteCMetier = ContexteCMetier ?? (Parent == null ? null : Parent._ContexteCMetier);
            TypeRW = RefTable.TypeRW;
            MagicNumber = new MagicNumber();
        }
        #endregion

        #region Description
        public string Table { get { return _Ref.Table; } }
        public string Alias { get { return _Ref.Alias; } }

        /// <summary>Clé primaire : no_&lt;table&gt;.</summary>
        internal string Cle { get { return "no_" + Table; } }

        public TypeRW TypeRW { get; set; }
        public Comportement Comportement { get; } = new Comportement();
        public MagicNumber MagicNumber { get; private set; }
        #endregion

        #region Valeurs
        /// <summary>Valeur courante ; sans valeur, la valeur par défaut de SetLecture ; sinon null.</summary>
        public object this[string Colonne]
        {
            get { return GetValue(Colonne); }
            set
            {
                _Valeurs[Colonne] = value;
                _Renseignee = true;
            }
        }

        public object GetValue(string Colonne)
        {
            object v;
            if (_Valeurs.TryGetValue(Colonne, out v) && v != null)
                return v;
            if (_Defauts.TryGetValue(Colonne, out v))
                return v;
            return null;
        }

        /// <summary>Valeur lue ou sauvegardée en dernier ; null pour une ligne jamais lue.</summary>
        public object GetOldValue(string Colonne)
        {
            object v;
            if (_Anciennes != null && _Anciennes.TryGetValue(Colonne, out v))
                return v;
            return null;
        }

        public bool GetIsModifDonnee(string Colonne)
        {
            return !Valeurs.Egales(GetValue(Colonne), GetOldValue(Colonne));
        }

        /// <summary>Valeur par défaut : celle d'une colonne lue NULL et la valeur initiale d'une ligne nouvelle.</summary>
        public void SetLecture(string Colonne, object Defaut)
        {
            _Defauts[Colonne] = Defaut;
        }

        /// <summary>Tient la ligne pour lue : ses valeurs deviennent les anciennes et elle n'est plus une création.</summary>
        public void SetLectureAll()
        {
            MarquerLue();
        }

        public void AddAutoCalcul(AutoCalCul AutoCalCul)
        {
            _AutoCalculs.Add(AutoCalCul);
        }

        public MagicField GetMagicField(string Colonne)
        {
            return new MagicField(Colonne, Field.Texte(GetValue(Colonne)) ?? "", MagicNumber.Magic);
        }

        /// <summary>Clés qui ont une valeur ou une valeur par défaut.</summary>
        internal IEnumerable<string> Cles
        {
            get { return _Valeurs.Keys.Union(_Defauts.Keys, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>Affectation par le cadre (clés, lecture) : ne compte pas comme une saisie.</summary>
        internal void Affecter(string Colonne, object Valeur)
        {
            _Valeurs[Colonne] = Valeur;
        }

        internal Dictionary<string, object> CopieValeurs()
        {
            return new Dictionary<string, object>(_Valeurs, StringComparer.OrdinalIgnoreCase);
        }

        internal void RestaurerValeurs(Dictionary<string, object> Copie)
        {
            _Valeurs.Clear();
            foreach (KeyValuePair<string, object> kv in Copie)
                _Valeurs[kv.Key] = kv.Value;
        }

        /// <summary>Retire des valeurs (CloneNew).</summary>
        internal void Effacer(string Colonne)
        {
            _Valeurs.Remove(Colonne);
        }

        /// <summary>Valeurs lues de la base : les colonnes remplacent les leurs, les autres clés restent.</summary>
        internal void Remplir(Dictionary<string, object> Ligne)
        {
            foreach (KeyValuePair<string, object> kv in Ligne)
            {
                object v = kv.Value;
                object d;
                if (v != null && _Defauts.TryGetValue(kv.Key, out d) && d != null)
                    v = Valeurs.Convertir(v, d.GetType());
                _Valeurs[kv.Key] = v;
            }
            _Supprimee = false;
            MarquerLue();
        }

        /// <summary>Les valeurs courantes deviennent les anciennes ; la ligne n'est plus une création.</summary>
        internal void MarquerLue()
        {
            _Anciennes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string c in Cles)
                _Anciennes[c] = GetValue(c);
            _Creation = false;
            _Renseignee = true;
        }

        /// <summary>Une valeur de colonne diffère de l'ancienne.</summary>
        internal bool EstModifiee()
        {
            foreach (string c in Cles)
                if (Valeurs.Scalaire(GetValue(c)) && GetIsModifDonnee(c))
                    return true;
            return false;
        }
        #endregion

        #region État
        /// <summary>La clé no_&lt;table&gt; a une valeur.</summary>
        public virtual bool IsPrimaryKey
        {
            get { return GetValue(Cle) != null; }
        }

        /// <summary>Ligne nouvelle : ni lue, ni sauvegardée (ou clonée).</summary>
        public virtual bool IsCreation
        {
            get { return _Creation; }
        }

        /// <summary>Marque la ligne supprimée : effacée de la base à la sauvegarde si elle y est, sinon oubliée.</summary>
        public void Delete()
        {
            _Supprimee = true;
            if (_Creation && _Collection != null)
                _Collection._Lignes.Remove(this);
        }
        #endregion

        #region Tables filles
        internal void AjouterEnfant(TClassTable Enfant)
        {
            RemplacerEnfant(Enfant.Alias, Enfant);
        }

        internal void RemplacerEnfant(string Alias, TClassTable Enfant)
        {
            if (!_Enfants.ContainsKey(Alias))
                _OrdreEnfants.Add(Alias);
            _Enfants[Alias] = Enfant;
        }

        /// <summary>Tables filles, dans l'ordre de leur déclaration (alias, table).</summary>
        internal List<KeyValuePair<string, TClassTable>> Enfants
        {
            get { return _OrdreEnfants.Select(a => new KeyValuePair<string, TClassTable>(a, _Enfants[a])).ToList(); }
        }

        /// <summary>Alias sous lequel cette ligne porte la table donnée, null si elle ne la porte pas.</summary>
        internal string AliasDe(TClassTable Enfant)
        {
            foreach (string a in _OrdreEnfants)
                if (ReferenceEquals(_Enfants[a], Enfant))
                    return a;
            return null;
        }

        /// <summary>Table mère ou collection de cet alias (null pour un alias inconnu).</summary>
        public TClassTable GetTable(string Alias)
        {
            TClassTable t;
            return _Enfants.TryGetValue(Alias, out t) ? t : null;
        }

        public TClassTables GetTables(string Alias)
        {
            return GetTable(Alias) as TClassTables;
        }
        #endregion

        #region Lecture
        /// <summary>
        /// Lit dans cette table la ligne qui répond à la condition, puis ses tables mères et ses collections.
        /// Sans ligne trouvée, la table reste telle quelle.
        /// </summary>
        public virtual void Read(ContexteMetier ContexteMetier, ChampWhere ChampWhere)
        {
            if (Persistance.LireLigne(ContexteMetier, this, ChampWhere.Where) && _Parent != null)
            {
                string alias = _Parent.AliasDe(this);
                if (alias != null)
                    _Parent._LiensARecopier.Add(alias);
            }
        }
        #endregion

        #region Liens
        /// <summary>
        /// À la sauvegarde de Metier, la colonne Colonne de sa table principale prend la clé de cette ligne.
        /// </summary>
        public void LienTClassTable(string Colonne, CMetier Metier)
        {
            Metier.AjouterLien(this, Colonne);
        }

        /// <summary>
        /// Remplace cette table mère, dans la ligne qui la porte, par la table Index du métier donné, au mode donné.
        /// Cet arbre n'écrit pas cette table (son métier la sauvegarde) : il en reprend la clé.
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, CMetier Metier, int Index, TypeRW TypeRW)
        {
            TClassTable table = Metier.Racines[Index];
            Lier(ContexteDeLecture, table);
            table.TypeRW = TypeRW;
        }

        /// <summary>
        /// Remplace cette table mère, dans la ligne qui la porte, par une table déjà lue (partagée).
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, TClassTable TClassTable)
        {
            Lier(ContexteDeLecture, TClassTable);
        }

        private void Lier(ContexteDeLecture ContexteDeLecture, TClassTable Table)
        {
            TClassTable hote = ContexteDeLecture.Hote(this);
            if (hote == null)
                throw new InvalidOperationException("Table " + Alias + " introuvable dans le contexte de lecture");
            string alias = hote.AliasDe(this);
            hote.RemplacerEnfant(alias, Table);
            hote._LiensARecopier.Add(alias);
        }
        #endregion

        #region Clonage
        /// <summary>
        /// Fait de la ligne (et de ses collections) une copie nouvelle : clé, colonnes calculées et clé de la ligne
        /// parente effacées, plus d'anciennes valeurs. Les tables mères restent des références, sauf celles en mode Copie.
        /// </summary>
        public virtual void CloneNew()
        {
            foreach (AutoCalCul a in _AutoCalculs)
                Effacer(a.Champ);
            Effacer(Cle);
            if (_Collection != null && _Parent != null)
                Effacer(_Parent.Cle);
            _Anciennes = null;
            _Creation = true;
            _Supprimee = false;
            _Renseignee = true;
            MagicNumber = new MagicNumber();
            foreach (KeyValuePair<string, TClassTable> e in Enfants)
            {
                if (e.Value is TClassTables || e.Value.TypeRW == TypeRW.Copie)
                    e.Value.CloneNew();
            }
        }
        #endregion

        #region Énumération
        /// <summary>Lignes non supprimées (copie : on peut supprimer en parcourant).</summary>
        public virtual IEnumerable<TClassTable> A_Afficher
        {
            get { return _Supprimee ? new TClassTable[0] : new TClassTable[] { this }; }
        }

        public virtual int Count
        {
            get { return _Supprimee ? 0 : 1; }
        }

        public IEnumerator<TClassTable> GetEnumerator()
        {
            return A_Afficher.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
