/*
 * Holds the replication instructions, each writing one table. Simple ones return a single SQL
 * string from _SqlQuery. Others override _WriteSql: they set up the environment, settle the key,
 * empty _Valeurs before each statement they run, then set TypeInstruction.
 * NoReturns.ReturnNo_Interne only matches instructions marked Creation, and NoReturn reads the
 * no_<table> value from the instruction's fields only when it is asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Requête SQL exécutée telle quelle.
    /// </summary>
    public class InstSQL : Instruction
    {
        /// <summary>
        /// Used unchanged as the whole statement; the class adds no parameters to it.
        /// </summary>
        public string Sql;

        public InstSQL(string Sql)
        {
            this.Sql = Sql;
        }

        protected internal override string _SqlQuery()
        {
            return Sql;
        }
    }

    /// <summary>
    /// Insertion ; la clé no_&lt;table&gt; est créée quand elle est absente ou magique vide, et les colonnes calculées remplies.
    /// </summary>
    public class InsInsertMagic : Instruction
    {
        /// <summary>
        /// Applied in list order, after the key step. An AutoCode asks the context for a new code;
        /// any other entry copies the value _Fields holds for ChampCle at that moment.
        /// </summary>
        public List<AutoCalCul> AutoCalculs = new List<AutoCalCul>();

        public InsInsertMagic(string Table, params Field[] Champs)
            : base(Table, Champs)
        {
        }

        public InsInsertMagic(string Table, Field[] Champs, AutoCalCul[] AutoCalculs)
            : base(Table, Champs)
        {
            // A null array is treated as empty.
            this.AutoCalculs.AddRange(AutoCalculs ?? new AutoCalCul[0]);
        }

        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            ContexteReplicateur contexte = GetContexteMetier(Operation);
            Field cle = _Fields.ReturnObject(ChampCle);
            // A key is created in two cases: no key field was given and the table has that column,
            // or the key is a MagicField that is empty. A key given with a value is kept. A table
            // without that column gets no key.
            if ((cle == null && contexte.Colonnes(Table).Contains(ChampCle)) || (cle is MagicField && ((MagicField)cle).EstVide))
                Enregistrer(cle ?? new Field(ChampCle, null), contexte.NouvelIdentifiant(Table).ToString(CultureInfo.InvariantCulture));
            foreach (AutoCalCul a in AutoCalculs)
            {
                if (a is AutoCode code)
                    _Fields.Add(new Field(a.Champ, contexte.NouveauCode(Table, a.Champ, code.ChampPortee, Resoudre(_Fields.ReturnObject(code.ChampPortee)))));
                else
                    _Fields.Add(new Field(a.Champ, _Fields.ValeurChamp(ChampCle)));
            }
            // Each statement is built from an empty _Valeurs.
            _Valeurs.Clear();
            _ExecuteParametres(Insertion(_Fields.Derniers()));
            // Marked Creation so ReturnNo_Interne can return this row's key.
            TypeInstruction = TypeInstruction.Creation;
            // Registered after the insert has run.
            NoReturns.Add(new NoReturn(this, Table));
        }
    }

    /// <summary>
    /// Mise à jour d'une ligne par sa clé : no_&lt;table&gt;, ou la colonne d'une clé magique.
    /// </summary>
    public class InsUpdateMagic : Instruction
    {
        public Field Cle;

        public InsUpdateMagic(string Table, Field[] Champs, object Cle)
            : base(Table, Champs)
        {
            // A MagicField key is kept, and its own column is used in the WHERE clause. Any other
            // value is wrapped as no_<table>; for example, table article with key 42 gives WHERE
            // no_article = the parameter holding 42.
            this.Cle = Cle as MagicField ?? new Field("no_" + Table, Cle);
            TypeInstruction = TypeInstruction.Modifier;
        }

        public InsUpdateMagic(string Table, Field Champ, object Cle)
            : this(Table, new Field[] { Champ }, Cle)
        {
        }

        public InsUpdateMagic(string Table, Field Champ1, Field Champ2, object Cle)
            : this(Table, new Field[] { Champ1, Champ2 }, Cle)
        {
        }

        protected internal override string _SqlQuery()
        {
            // Only the latest field values are set. The key is resolved before it becomes a
            // parameter.
            return string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", Table, Affectations(_Fields.Derniers()), Cle.Champ, Parametre(Resoudre(Cle)));
        }
    }

    /// <summary>
    /// Mise à jour d'une ligne par sa clé no_&lt;table&gt;.
    /// </summary>
    public class InstructionUpdate : InsUpdateMagic
    {
        /// <summary>
        /// Cle is a string, so it is never a MagicField and always becomes a no_&lt;table&gt; key.
        /// </summary>
        public InstructionUpdate(string Table, Field Champ, string Cle)
            : base(Table, Champ, Cle)
        {
        }

        public InstructionUpdate(string Table, Field[] Champs, string Cle)
            : base(Table, Champs, Cle)
        {
        }
    }

    /// <summary>
    /// Mise à jour des lignes qui vérifient une condition SQL.
    /// </summary>
    public class InsUpdateConditionMagic : Instruction
    {
        /// <summary>
        /// Inserted verbatim after WHERE, with no parameters; every matching row is updated.
        /// </summary>
        public string Condition;

        public InsUpdateConditionMagic(string Table, Field[] Champs, string Condition)
            : base(Table, Champs)
        {
            this.Condition = Condition;
            TypeInstruction = TypeInstruction.Modifier;
        }

        protected internal override string _SqlQuery()
        {
            return string.Format("UPDATE {0} SET {1} WHERE {2}", Table, Affectations(_Fields.Derniers()), Condition);
        }
    }

    /// <summary>
    /// Écriture d'une ligne repérée par code_&lt;table&gt; : mise à jour si elle existe, sinon insertion avec une nouvelle clé.
    /// </summary>
    public class InstInsertToUpdateMagic : Instruction
    {
        public InstInsertToUpdateMagic(string Table, Field[] Champs)
            : base(Table, Champs)
        {
        }

        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            // Derived from the table name: table client gives code_client.
            string champCode = "code_" + Table;
            Field code = _Fields.ReturnObject(champCode);
            // The key column is left out of SET (name compared without regard to case), so an
            // existing row's key is never rewritten.
            List<Field> champs = _Fields.Derniers().Where(f => !string.Equals(f.Champ, ChampCle, StringComparison.OrdinalIgnoreCase)).ToList();
            _Valeurs.Clear();
            // A non-null result is taken as the key of the updated row; a null result leads to the
            // insert branch.
            object cle = _ScalarParametres(string.Format("UPDATE {0} SET {1} WHERE {2} = {3} RETURNING {4}", Table,
                Affectations(champs), champCode, Parametre(Resoudre(code)), ChampCle));
            Field champCle = _Fields.ReturnObject(ChampCle);
            if (cle != null)
            {
                TypeInstruction = TypeInstruction.Modifier;
                // The key returned by the database replaces the key field, which is created if it
                // is absent.
                Enregistrer(champCle ?? new Field(ChampCle, null), Convert.ToString(cle, CultureInfo.InvariantCulture));
            }
            else
            {
                // A new identifier is only drawn when no key was given or the key is an empty
                // MagicField. Unlike InsInsertMagic, the table's columns are not checked.
                if (champCle == null || (champCle is MagicField && ((MagicField)champCle).EstVide))
                    Enregistrer(champCle ?? new Field(ChampCle, null), GetContexteMetier(Operation).NouvelIdentifiant(Table).ToString(CultureInfo.InvariantCulture));
                // Emptied again because the UPDATE above already filled it.
                _Valeurs.Clear();
                _ExecuteParametres(Insertion(_Fields.Derniers()));
                TypeInstruction = TypeInstruction.Creation;
            }
            NoReturns.Add(new NoReturn(this, Table));
        }
    }

    /// <summary>
    /// Suppression des lignes qui vérifient une condition ; {0}, {1}… y valent les champs donnés.
    /// </summary>
    public class InstructionDeleteWithCondition : Instruction
    {
        /// <summary>
        /// Placeholders {0}, {1}… are filled by Condition from the fields in their given order.
        /// </summary>
        public string Format;

        public InstructionDeleteWithCondition(string Table, string Format, params Field[] Champs)
            : base(Table, Champs)
        {
            this.Format = Format;
            TypeInstruction = TypeInstruction.Deletion;
        }

        protected internal override string _SqlQuery()
        {
            return string.Format("DELETE FROM {0} WHERE {1}", Table, Condition(Format, _Fields.ToArray()));
        }
    }

    /// <summary>
    /// Mise en quarantaine d'une ligne par sa clé.
    /// </summary>
    public class InstructionQuarantaine : Instruction
    {
        public TypeQuarantaine Quarantaine;
        protected string _Numero;

        /// <summary>
        /// Leaves Table, _Numero and TypeInstruction unset.
        /// </summary>
        public InstructionQuarantaine()
        {
        }

        public InstructionQuarantaine(string Table, string Numero, TypeQuarantaine Quarantaine)
        {
            this.Table = Table;
            _Numero = Numero;
            this.Quarantaine = Quarantaine;
            TypeInstruction = TypeInstruction.Modifier;
        }

        protected internal override string _SqlQuery()
        {
            // The enum is stored as its integer value, and the row is matched on ChampCle.
            return string.Format("UPDATE {0} SET quarantaine = {1} WHERE {2} = {3}", Table, Parametre((int)Quarantaine), ChampCle, Parametre(_Numero));
        }
    }

    /// <summary>
    /// Mise en quarantaine des lignes qui vérifient une condition ; {0}, {1}… y valent les champs donnés.
    /// </summary>
    public class InstQuanrantaineWithCondition : Instruction
    {
        public string Format;
        public TypeQuarantaine Quarantaine;

        public InstQuanrantaineWithCondition(string Table, string Format, TypeQuarantaine Quarantaine, params Field[] Champs)
            : base(Table, Champs)
        {
            this.Format = Format;
            this.Quarantaine = Quarantaine;
            TypeInstruction = TypeInstruction.Modifier;
        }

        protected internal override string _SqlQuery()
        {
            return string.Format("UPDATE {0} SET quarantaine = {1} WHERE {2}", Table, Parametre((int)Quarantaine), Condition(Format, _Fields.ToArray()));
        }
    }

    /// <summary>
    /// Insertion ou mise à jour selon que la ligne de clé no_&lt;table&gt; existe.
    /// </summary>
    public class InstructionIU : Instruction
    {
        public InstructionIU()
        {
            // Stays Inconnu until _WriteSql knows whether it updated or inserted.
            TypeInstruction = TypeInstruction.Inconnu;
        }

        public InstructionIU(string Table, Field[] Champs)
            : base(Table, Champs)
        {
            TypeInstruction = TypeInstruction.Inconnu;
        }

        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            Field cle = _Fields.ReturnObject(ChampCle);
            // The key field is left out by reference, so only the non-key values go into SET.
            List<Field> champs = _Fields.Derniers().Where(f => f != cle).ToList();
            _Valeurs.Clear();
            // The UPDATE is only tried when there are non-key fields. If only the key was given,
            // or no row was affected, the code falls through to an insert with all fields.
            if (champs.Count > 0 && _ExecuteParametres(string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", Table, Affectations(champs), ChampCle, Parametre(Resoudre(cle)))) > 0)
                TypeInstruction = TypeInstruction.Modifier;
            else
            {
                // Cleared so the insert does not reuse the UPDATE's values.
                _Valeurs.Clear();
                _ExecuteParametres(Insertion(_Fields.Derniers()));
                TypeInstruction = TypeInstruction.Creation;
            }
            NoReturns.Add(new NoReturn(this, Table));
        }
    }

    /// <summary>
    /// Insertion d'une ligne de lien (sans clé propre) ; les champs magiques sont résolus avant.
    /// </summary>
    public class InstInsertLienMagic : Instruction
    {
        /// <summary>
        /// When true, a missing key is drawn from the context before inserting.
        /// </summary>
        public bool CreerCle;

        public InstInsertLienMagic()
        {
        }

        public InstInsertLienMagic(string Table, Field[] Champs, bool CreerCle)
            : base(Table, Champs)
        {
            this.CreerCle = CreerCle;
        }

        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            // Only an absent key is filled. An empty MagicField key is not replaced here, and the
            // identifier is added without converting it to a string.
            if (CreerCle && _Fields.ReturnObject(ChampCle) == null)
                _Fields.Add(new Field(ChampCle, GetContexteMetier(Operation).NouvelIdentifiant(Table)));
            _Valeurs.Clear();
            _ExecuteParametres(Insertion(_Fields.Derniers()));
            TypeInstruction = TypeInstruction.Creation;
            NoReturns.Add(new NoReturn(this, Table));
        }
    }
}
