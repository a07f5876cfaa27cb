using System.Runtime.CompilerServices;

namespace RepMetier
{
    /// <summary>
    /// Objet métier posé sur une ligne (ou une collection) de l'arbre ; deux objets sur la même ligne sont égaux.
    /// </summary>
    public abstract class MetierData
    {
        public TClassTable ParentClassTable { get; private set; }

        protected MetierData(TClassTable ParentClassTable)
        {
            this.ParentClassTable = ParentClassTable;
        }

        public override bool Equals(object obj)
        {
            MetierData autre = obj as MetierData;
            return autre != null && autre.GetType() == GetType() && ReferenceEquals(autre.ParentClassTable, ParentClassTable);
        }

        public override int GetHashCode()
        {
            return ParentClassTable == null ? 0 : RuntimeHelpers.GetHashCode(ParentClassTable);
        }
    }

    /// <summary>
    /// Marque des données métier qui ne sont pas posées sur une ligne.
    /// </summary>
    public interface IMetierData
    {
    }
}
