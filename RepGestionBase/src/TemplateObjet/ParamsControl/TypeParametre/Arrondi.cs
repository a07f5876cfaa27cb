using System;

namespace TemplateObjet.ParamsControl.TypeParametre
{
    /// <summary>
    /// Règle d'arrondi d'un montant (paramètres de la boutique, options des cartes et des bons).
    /// Enregistrée en XML : le mode et le pas (0 : l'unité de la dernière décimale demandée).
    /// </summary>
    public class Arrondi : SerializableXml<Arrondi>
    {
        public enum TypeArrondi
        {
            /// <summary>Le montant est gardé tel quel.</summary>
            Aucun,
            /// <summary>Au pas le plus proche (le milieu s'éloigne de zéro).</summary>
            Normal,
            /// <summary>Au pas supérieur, en valeur absolue.</summary>
            Superieur,
            /// <summary>Au pas inférieur, en valeur absolue.</summary>
            Inferieur
        }

        public TypeArrondi Mode = TypeArrondi.Normal;
        public decimal Pas;

        /// <summary>Aucun arrondi : les montants restent exactement ceux donnés.</summary>
        public static Arrondi Empty()
        {
            return new Arrondi { Mode = TypeArrondi.Aucun };
        }

        /// <summary>Arrondi de Valeur selon la règle, puis à Decimales décimales.</summary>
        public decimal Round(decimal Valeur, int Decimales)
        {
            if (Mode == TypeArrondi.Aucun)
                return Valeur;
            decimal pas = Pas > 0 ? Pas : (decimal)Math.Pow(10, -Decimales);
            decimal nombre = Math.Abs(Valeur) / pas;
            switch (Mode)
            {
                case TypeArrondi.Superieur:
                    nombre = Math.Ceiling(nombre);
                    break;
                case TypeArrondi.Inferieur:
                    nombre = Math.Floor(nombre);
                    break;
                default:
                    nombre = Math.Round(nombre, MidpointRounding.AwayFromZero);
                    break;
            }
            return Math.Round(Math.Sign(Valeur) * nombre * pas, Decimales, MidpointRounding.AwayFromZero);
        }

        /// <summary>Règle lue dans le texte d'un paramètre ; sans texte, l'arrondi normal.</summary>
        public static Arrondi Lire(string Texte)
        {
            if (string.IsNullOrWhiteSpace(Texte))
                return new Arrondi();
            return LoadFromXML(Texte);
        }
    }
}
