namespace RepMetier
{
    /// <summary>
    /// Condition de lecture d'une table de l'arbre : Table est l'alias de la table, Where la condition SQL
    /// écrite avec cet alias (« bonlie.no_bon = 5 » lit « bon AS bonlie »).
    /// </summary>
    public class ChampWhere
    {
        public string Table { get; private set; }
        public string Where { get; private set; }

        /// <summary>Troisième et quatrième textes de l'appelant (toujours vides) : gardés, sans effet.</summary>
        public string Complement1 { get; private set; }
        public string Complement2 { get; private set; }

        public ChampWhere(string Table, string Where)
            : this(Table, Where, "", "")
        {
        }

        public ChampWhere(string Table, string Where, string Complement1, string Complement2)
        {
            this.Table = Table;
            this.Where = Where;
            this.Complement1 = Complement1;
            this.Complement2 = Complement2;
        }
    }
}
