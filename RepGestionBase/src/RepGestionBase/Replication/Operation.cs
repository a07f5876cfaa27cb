using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;

namespace RepGestionBase.Replication
{
    public enum TypeInstruction
    {
        Inconnu,
        Creation,
        Modifier,
        Deletion
    }

    /// <summary>
    /// Un envoi au réplicateur : la connexion et la transaction de l'appelant, son contexte, les valeurs magiques.
    /// </summary>
    public class Operation
    {
        protected internal IDbConnection _SqlConnection;
        protected internal ContexteReplicateur _Environment;
        protected internal EspaceOperation _EspaceOperation = new EspaceOperation();

        public Operation(ContexteReplicateur Environment, IDbConnection Connexion)
        {
            _Environment = Environment;
            _SqlConnection = Connexion;
        }
    }

    public class EspaceOperation
    {
        protected internal Dictionary<uint, NoReturns.IDRetour> _DicMagic = new Dictionary<uint, NoReturns.IDRetour>();
    }

    /// <summary>
    /// Ce que les instructions d'une transaction ont fait.
    /// </summary>
    public class NoReturns : List<NoReturn>
    {
        public class IDRetour
        {
            public uint Magic;
            public string Valeur;
            public bool Interne;

            public IDRetour(uint Magic, string Valeur, bool Interne)
            {
                this.Magic = Magic;
                this.Valeur = Valeur;
                this.Interne = Interne;
            }
        }

        /// <summary>Clé de la dernière ligne créée dans la table, "" sans création.</summary>
        public string ReturnNo_Interne(string Table)
        {
            NoReturn n = FindLast(r => string.Equals(r.Table, Table, StringComparison.OrdinalIgnoreCase) && r.Instruction.TypeInstruction == TypeInstruction.Creation);
            return n == null ? "" : n.No_Interne ?? "";
        }
    }

    public class NoReturn
    {
        public Instruction Instruction { get; private set; }
        public string Table { get; private set; }

        public NoReturn(Instruction Instruction, string Table)
        {
            this.Instruction = Instruction;
            this.Table = Table;
        }

        /// <summary>Clé no_&lt;table&gt; de l'instruction, lue quand on la demande.</summary>
        public string No_Interne
        {
            get { return Instruction.Fields.ValeurChamp("no_" + Table); }
        }
    }
}
