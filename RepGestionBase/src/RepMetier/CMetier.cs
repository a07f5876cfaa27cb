using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Objet métier : un arbre de tables construit par NewClass (la racine 0 est la table principale), lu par Load
    /// et écrit par Sauvegarde, avec ses contrôles (ListCheckData) et ses évènements.
    /// </summary>
    public abstract class CMetier
    {
        /// <summary>
        /// Jeton d'un arbre : donné aux racines et hérité par leurs tables filles.
        /// </summary>
        public class ContexteCMetier
        {
        }

        #region Variables
        private readonly TClassTable[] _Racines;
        /// <summary>Liens posés par LienTClassTable(colonne, métier) : la colonne de la racine 0 prend la clé de la ligne.</summary>
        private readonly List<KeyValuePair<TClassTable, string>> _Liens = new List<KeyValuePair<TClassTable, string>>();
        #endregion

        #region Évènements
        /// <summary>Avant les contrôles : reporter dans les lignes ce que le métier tient en mémoire.</summary>
        public event EventHandler<ContexteMetierEventArgs> EvMiseAjourVariable;
        /// <summary>Après les contrôles, avant la transaction.</summary>
        public event EventHandler<ContexteMetierEventArgs> EvAvantSauvegarde;
        /// <summary>Dans la transaction, avant l'écriture de l'arbre.</summary>
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvAvantSauvegardeBlock;
        /// <summary>Arbre écrit (clés connues), avant la validation.</summary>
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvApresSauvegardeAvantCommit;
        /// <summary>Après la validation (et la relecture demandée).</summary>
        public event EventHandler<ContexteMetierNoReturnsEventArgs> EvApresSauvegarde;
        /// <summary>Après un chargement qui a trouvé la ligne principale.</summary>
        public event EventHandler<ContexteMetierForLoadEventArgs> EvApresLoad;
        #endregion

        #region Constructeurs
        /// <summary>Construit l'arbre par NewClass.</summary>
        protected CMetier()
        {
            _Racines = NewClass(null, new ContexteCMetier()) ?? new TClassTable[0];
        }

        /// <summary>Métier posé sur une table existante (celle d'un autre arbre) : elle devient sa racine 0, NewClass n'est pas appelé.</summary>
        protected CMetier(TClassTable Racine)
        {
            _Racines = new TClassTable[] { Racine };
        }

        protected abstract TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier);
        #endregion

        #region Propriétés
        internal TClassTable[] Racines
        {
            get { return _Racines; }
        }

        /// <summary>Sauvegarde dans une transaction du client (elle l'est toujours ici).</summary>
        protected bool TransactionClient { get; set; }

        /// <summary>Réplication vers le seul magasin de la ligne (une seule base ici : gardé seulement).</summary>
        protected bool SegmentationMagasin { get; set; }

        /// <summary>Priorité des envois du métier au réplicateur.</summary>
        protected RepCommon.Constantes.RepPriorities RepPriorities { get; set; }
        #endregion

        #region Contrôles
        /// <summary>Codes des erreurs qui empêchent la sauvegarde ; vide quand elle peut se faire.</summary>
        public abstract List<int> ListCheckData(ContexteMetier ContexteMetier);

        /// <summary>Texte du code, lu dans l'[ErreurAttribut] de la méthode ListCheckData du type réel.</summary>
        protected string DescriptionError(int Code)
        {
            MethodInfo methode = GetType().GetMethod("ListCheckData", new Type[] { typeof(ContexteMetier) });
            if (methode == null)
                return null;
            foreach (ErreurAttribut a in methode.GetCustomAttributes(typeof(ErreurAttribut), true))
            {
                string texte = a.Texte(Code);
                if (texte != null)
                    return texte;
            }
            return null;
        }
        #endregion

        #region État
        /// <summary>La table principale est nouvelle.</summary>
        public bool IsCreation()
        {
            return _Racines[0].IsCreation;
        }

        /// <summary>Une ligne de l'arbre est nouvelle, modifiée ou supprimée.</summary>
        public bool IsChanged()
        {
            return _Racines.Any(r => Persistance.Modifiee(r));
        }

        public MagicField GetPrincipalMagicField(string Colonne)
        {
            return _Racines[0].GetMagicField(Colonne);
        }

        internal void AjouterLien(TClassTable Ligne, string Colonne)
        {
            _Liens.Add(new KeyValuePair<TClassTable, string>(Ligne, Colonne));
        }
        #endregion

        #region Lecture
        /// <summary>
        /// Lit chaque racine par la condition qui porte son alias (la première condition pour la racine 0) ;
        /// EvApresLoad n'est levé que si la ligne principale est trouvée.
        /// </summary>
        public void Load(ContexteMetier ContexteMetier, params ChampWhere[] Where)
        {
            bool trouvee = false;
            for (int i = 0; i < _Racines.Length; i++)
            {
                TClassTable racine = _Racines[i];
                ChampWhere w = Where.FirstOrDefault(c => string.Equals(c.Table, racine.Alias, StringComparison.OrdinalIgnoreCase));
                if (w == null && i == 0 && Where.Length > 0)
                    w = Where[0];
                if (w == null)
                    continue;
                TClassTables collection = racine as TClassTables;
                if (collection != null)
                    Persistance.LireCollection(ContexteMetier, collection, w.Where);
                else if (Persistance.LireLigne(ContexteMetier, racine, w.Where) && i == 0)
                    trouvee = true;
                if (i == 0 && collection != null)
                    trouvee = collection.Count > 0;
            }
            if (trouvee)
                EvApresLoad?.Invoke(this, new ContexteMetierForLoadEventArgs(ContexteMetier));
        }
        #endregion

        #region Sauvegarde
        /// <summary>
        /// EvMiseAjourVariable, ListCheckData (une liste non vide arrête la sauvegarde), EvAvantSauvegarde, puis dans la
        /// transaction EvAvantSauvegardeBlock, l'arbre écrit, EvApresSauvegardeAvantCommit ; validation ; relecture
        /// des lignes dans les mêmes objets si Reload ; EvApresSauvegarde. Un échec annule la transaction et rend aux
        /// lignes leurs valeurs d'avant.
        /// </summary>
        public virtual void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            JournalDeSauvegarde journal = new JournalDeSauvegarde();
            NoReturns noReturns;
            try
            {
                foreach (KeyValuePair<TClassTable, string> lien in _Liens)
                    if (lien.Key.IsPrimaryKey)
                        _Racines[0][lien.Value] = lien.Key.GetValue(lien.Key.Cle);

                EvMiseAjourVariable?.Invoke(this, new ContexteMetierEventArgs(ContexteMetier));
                List<int> erreurs = ListCheckData(ContexteMetier);
                if (erreurs != null && erreurs.Count > 0)
                    throw new UEG_Exception((uint)CodeError.CONTROLE_DONNEES,
                        string.Join(Environment.NewLine, erreurs.Select(c => c + " : " + (DescriptionError(c) ?? ""))));
                EvAvantSauvegarde?.Invoke(this, new ContexteMetierEventArgs(ContexteMetier));

                ContexteMetier.ContexteTransaction transaction = ContexteMetier.Transaction(true);
                noReturns = transaction.NoReturns;
                ContexteMetierNoReturnsEnTransactionEventArgs args = new ContexteMetierNoReturnsEnTransactionEventArgs(ContexteMetier, new ContexteDeSauvegarde(), noReturns);
                EvAvantSauvegardeBlock?.Invoke(this, args);
                foreach (TClassTable racine in _Racines)
                    Persistance.Ecrire(ContexteMetier, racine, journal);
                EvApresSauvegardeAvantCommit?.Invoke(this, args);
                ContexteMetier.Commit();
            }
            catch
            {
                ContexteMetier.RollBack();
                journal.Annuler();
                throw;
            }
            journal.Valider();
            if (Reload)
                foreach (TClassTable racine in _Racines)
                    Persistance.Rafraichir(ContexteMetier, racine);
            EvApresSauvegarde?.Invoke(this, new ContexteMetierNoReturnsEventArgs(ContexteMetier, noReturns));
        }
        #endregion

        #region Clonage
        /// <summary>L'arbre devient une copie nouvelle (voir TClassTable.CloneNew).</summary>
        public virtual void CloneNew()
        {
            foreach (TClassTable racine in _Racines)
                racine.CloneNew();
        }
        #endregion
    }
}
