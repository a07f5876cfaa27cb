using System;

namespace RepMetier
{
    /// <summary>
    /// Description d'une table de l'arbre métier : son nom, son alias (clé de GetTable et alias SQL), ses modes.
    /// EvConstruction est levé pour chaque ligne construite sur cette référence : racine, ligne ajoutée ou lue,
    /// table mère ; le gestionnaire y déclare les tables filles, les valeurs par défaut et les comportements.
    /// </summary>
    public class TRefTable
    {
        public string Table { get; private set; }
        public string Alias { get; private set; }
        public TypeRW TypeRW { get; set; } = TypeRW.ReadWrite;
        public TypeInsWrite TypeInsWrite { get; set; } = TypeInsWrite.Defaut;

        public event EventHandler<EventArgsConstruction> EvConstruction;

        public TRefTable(string Table)
            : this(Table, Table)
        {
        }

        public TRefTable(string Table, string Alias)
        {
            this.Table = Table;
            this.Alias = string.IsNullOrEmpty(Alias) ? Table : Alias;
        }

        public TRefTable(string Table, TypeRW TypeRW)
            : this(Table, Table)
        {
            this.TypeRW = TypeRW;
        }

        internal void Construction(TClassTable Ligne)
        {
            EvConstruction?.Invoke(this, new EventArgsConstruction(Ligne));
        }
    }

    /// <summary>
    /// Ligne en cours de construction.
    /// </summary>
    public class EventArgsConstruction : EventArgs
    {
        public TClassTable Parent { get; private set; }

        public EventArgsConstruction(TClassTable Parent)
        {
            this.Parent = Parent;
        }
    }
}
