namespace RepMetier
{
    /// <summary>
    /// Mode d'accès d'une table (TRefTable, TClassTable) ou d'une colonne (Comportement.Force).
    /// Table : Lecture, LectureAcces, Read et ReadOnly ne sont jamais écrites ; WriteOnly n'est pas lue au chargement ;
    /// Copie est recopiée par CloneNew. Colonne : les modes de lecture ne l'écrivent jamais, Write, WriteOnly et
    /// ReadWrite l'écrivent toujours.
    /// </summary>
    public enum TypeRW
    {
        ReadWrite,
        Lecture,
        LectureAcces,
        Read,
        ReadOnly,
        Write,
        WriteOnly,
        Copie,
        Modification,
        Nouveau
    }

    /// <summary>
    /// Façon d'écrire une ligne. Defaut : insertion d'une ligne nouvelle, mise à jour d'une ligne lue ; une table mère
    /// (N:1) n'est alors pas écrite, seule sa clé passe dans la ligne fille.
    /// InsUpdateExecute : écrite aussi en table mère ; mise à jour par sa clé, insertion si la clé est vide ou absente de la base.
    /// MajOrNotExecute : une ligne nouvelle n'est insérée que si aucune ligne de mêmes valeurs n'existe.
    /// </summary>
    public enum TypeInsWrite
    {
        Defaut,
        InsUpdateExecute,
        MajOrNotExecute
    }

    internal static class ModesAcces
    {
        /// <summary>Une table de ce mode peut être écrite.</summary>
        public static bool Ecrivable(TypeRW Mode)
        {
            return !EstLecture(Mode);
        }

        /// <summary>Une table de ce mode est lue au chargement.</summary>
        public static bool Lisible(TypeRW Mode)
        {
            return Mode != TypeRW.WriteOnly;
        }

        public static bool EstLecture(TypeRW Mode)
        {
            return Mode == TypeRW.Lecture || Mode == TypeRW.LectureAcces || Mode == TypeRW.Read || Mode == TypeRW.ReadOnly;
        }

        /// <summary>Mode de colonne qui l'écrit toujours.</summary>
        public static bool EstEcritureForcee(TypeRW Mode)
        {
            return Mode == TypeRW.Write || Mode == TypeRW.WriteOnly || Mode == TypeRW.ReadWrite;
        }
    }
}
