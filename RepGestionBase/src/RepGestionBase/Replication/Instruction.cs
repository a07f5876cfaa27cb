using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using RepCommon;

namespace RepGestionBase
{
    /// <summary>
    /// État de quarantaine d'une ligne (0 : aucune).
    /// </summary>
    public enum TypeQuarantaine
    {
        Aucune = 0,
        Entree = 0,
        Defaut = 0,
        Actif = 1,
        Active = 1,
        Conserve = 2
    }
}

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Instruction de réplication : exécutée par SendToReplicateur sur la connexion et dans la transaction de l'appelant.
    /// </summary>
    public abstract class Instruction
    {
        public string Table { get; set; }
        protected internal Fields _Fields = new Fields();
        public TypeInstruction TypeInstruction { get; set; } = TypeInstruction.Creation;
        public Instructions Instructions { get; set; } = new Instructions();
        public bool DNRAM { get; set; }
        public Guid IdReplicateur { get; set; } = Guid.NewGuid();

        protected internal Operation _Operation;

        /// <summary>Valeurs des paramètres @p0, @p1… de la requête que _SqlQuery vient de construire.</summary>
        protected internal List<object> _Valeurs = new List<object>();

        protected Instruction()
        {
        }

        protected Instruction(string Table, IEnumerable<Field> Champs)
        {
            this.Table = Table;
            _Fields = new Fields(Champs);
        }

        public Fields Fields
        {
            get { return _Fields; }
            set { _Fields = value; }
        }

        public Instruction NewIdReplicateur()
        {
            IdReplicateur = Guid.NewGuid();
            return this;
        }

        protected internal void _InitEnvironement(Operation Operation)
        {
            _Operation = Operation;
        }

        protected internal ContexteReplicateur GetContexteMetier(Operation Operation)
        {
            return Operation._Environment;
        }

        /// <summary>Clé de la table : no_&lt;table&gt;.</summary>
        protected string ChampCle
        {
            get { return "no_" + Table; }
        }

        /// <summary>
        /// Exécution par défaut : valeurs magiques résolues, requête de _SqlQuery exécutée avec ses paramètres.
        /// </summary>
        protected internal virtual void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            _Valeurs.Clear();
            _ExecuteParametres(_SqlQuery());
            NoReturns.Add(new NoReturn(this, Table));
        }

        protected internal virtual string _SqlQuery()
        {
            throw new NotSupportedException(GetType().Name);
        }

        protected internal int _Execute(string Sql)
        {
            using (IDbCommand cmd = _Operation._SqlConnection.CreateCommand())
            {
                cmd.CommandText = Sql;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Ajoute une valeur comme paramètre et renvoie son nom.</summary>
        protected string Parametre(object Valeur)
        {
            _Valeurs.Add(Valeur);
            return "@p" + (_Valeurs.Count - 1);
        }

        protected NpgsqlCommand _Commande(string Sql)
        {
            NpgsqlCommand cmd = (NpgsqlCommand)_Operation._SqlConnection.CreateCommand();
            cmd.CommandText = Sql;
            for (int i = 0; i < _Valeurs.Count; i++)
            {
                object v = _Valeurs[i];
                // Texte de type inconnu : PostgreSQL le convertit dans le type de la colonne.
                if (v == null || v is string)
                    cmd.Parameters.Add(new NpgsqlParameter("p" + i, NpgsqlDbType.Unknown) { Value = (object)v ?? DBNull.Value });
                else
                    cmd.Parameters.AddWithValue("p" + i, v);
            }
            return cmd;
        }

        protected int _ExecuteParametres(string Sql)
        {
            using (NpgsqlCommand cmd = _Commande(Sql))
                return cmd.ExecuteNonQuery();
        }

        protected object _ScalarParametres(string Sql)
        {
            using (NpgsqlCommand cmd = _Commande(Sql))
            {
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        /// <summary>
        /// Champs magiques : une valeur connue est enregistrée dans l'opération, un champ vide prend la valeur enregistrée.
        /// </summary>
        protected internal void _ChangeNumeroKey()
        {
            Dictionary<uint, NoReturns.IDRetour> dic = _Operation._EspaceOperation._DicMagic;
            foreach (MagicField f in _Fields.OfType<MagicField>().ToList())
            {
                Field courant = _Fields.ReturnObject(f.Champ);
                if (!f.EstVide)
                {
                    if (!dic.ContainsKey(f.MagicID))
                        dic.Add(f.MagicID, new NoReturns.IDRetour(f.MagicID, f.Value, true));
                }
                else if (dic.ContainsKey(f.MagicID) && (courant == f || string.IsNullOrEmpty(courant.Value)))
                    _Fields.Add(new Field(f.Champ, dic[f.MagicID].Valeur));
            }
        }

        /// <summary>Valeur d'un champ ou d'une clé magique, résolue, sinon erreur.</summary>
        protected string Resoudre(Field Champ)
        {
            MagicField m = Champ as MagicField;
            if (m == null || !m.EstVide)
                return Champ.ValeurSql;
            NoReturns.IDRetour r;
            if (_Operation._EspaceOperation._DicMagic.TryGetValue(m.MagicID, out r))
                return r.Valeur;
            throw new UEG_Exception(0x100009D, Table, m.MagicID);
        }

        /// <summary>Enregistre la valeur donnée à un champ magique.</summary>
        protected void Enregistrer(Field Champ, string Valeur)
        {
            MagicField m = Champ as MagicField;
            if (m != null)
                _Operation._EspaceOperation._DicMagic[m.MagicID] = new NoReturns.IDRetour(m.MagicID, Valeur, true);
            _Fields.Add(new Field(Champ.Champ, Valeur));
        }

        /// <summary>Partie SET d'un UPDATE : affectation ou mise à jour relative (UField).</summary>
        protected string Affectations(IEnumerable<Field> Champs)
        {
            List<string> l = new List<string>();
            foreach (Field f in Champs)
            {
                UField u = f as UField;
                if (u == null)
                    l.Add(string.Format("{0} = {1}", f.Champ, Parametre(Resoudre(f))));
                else
                {
                    if (u.Operateur != "+" && u.Operateur != "-" && u.Operateur != "*" && u.Operateur != "/")
                        throw new ArgumentException(u.Operateur);
                    string courant = string.IsNullOrEmpty(u.Defaut) ? u.Champ : string.Format("COALESCE({0}, {1})", u.Champ, Parametre(u.Defaut));
                    l.Add(string.Format("{0} = {1} {2} {3}", u.Champ, courant, u.Operateur, Parametre(Resoudre(u))));
                }
            }
            return string.Join(", ", l);
        }

        /// <summary>Requête INSERT des champs donnés (un par nom, le dernier).</summary>
        protected string Insertion(IEnumerable<Field> Champs)
        {
            List<Field> l = Champs.ToList();
            return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Table,
                string.Join(", ", l.Select(f => f.Champ)), string.Join(", ", l.Select(f => Parametre(Resoudre(f)))));
        }

        /// <summary>Remplace {0}, {1}… d'une condition par les paramètres des champs.</summary>
        protected string Condition(string Format, Field[] Champs)
        {
            return string.Format(Format, Champs.Select(f => (object)Parametre(Resoudre(f))).ToArray());
        }
    }

    /// <summary>
    /// Suite d'instructions envoyées ensemble.
    /// </summary>
    public class Instructions : List<Instruction>
    {
    }
}
