using System;

namespace RepCommon
{
    /// <summary>
    /// Mise en forme des dates.
    /// </summary>
    public static class FormatDate
    {
        /// <summary>
        /// Jours de la semaine, un bit chacun (magasin.jourouverture) : chaque bit levé se lit sous son nom.
        /// </summary>
        [Flags]
        public enum JourBase
        {
            Lundi = 1,
            Mardi = 2,
            Mercredi = 4,
            Jeudi = 8,
            Vendredi = 16,
            Samedi = 32,
            Dimanche = 64
        }
    }
}
