using System;

namespace IOLicence
{
    /// <summary>
    /// Droit demandé par un ticket : une paire de droits (faire, faire après confirmation), ou un
    /// pourcentage de solde ou de remise qui dépasse la limite du magasin (-1 : sans objet).
    /// Deux QDroit de même valeur sont égaux.
    /// </summary>
    public sealed class QDroit : IEquatable<QDroit>
    {
        public CSTRights Droit { get; private set; }
        public CSTRights Question { get; private set; }
        public decimal P100Solde { get; private set; }
        public decimal P100Remise { get; private set; }

        public QDroit(CSTRights Droit, CSTRights Question)
        {
            this.Droit = Droit;
            this.Question = Question;
            P100Solde = -1;
            P100Remise = -1;
        }

        public QDroit(decimal P100Solde, decimal P100Remise)
        {
            Droit = CSTRights.Droit_inconnu;
            Question = CSTRights.Droit_inconnu;
            this.P100Solde = P100Solde;
            this.P100Remise = P100Remise;
        }

        public bool Equals(QDroit Autre)
        {
            return Autre != null && Droit == Autre.Droit && Question == Autre.Question
                && P100Solde == Autre.P100Solde && P100Remise == Autre.P100Remise;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QDroit);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Droit, Question, P100Solde, P100Remise);
        }
    }
}
