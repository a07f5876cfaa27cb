using System;
using System.Collections.Generic;

namespace RepMetier
{
    /// <summary>
    /// Règles sur les valeurs des lignes : comparaison, valeurs que la base peut recevoir, conversion à la lecture.
    /// </summary>
    internal static class Valeurs
    {
        private static readonly HashSet<Type> _Numeriques = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        public static bool EstNumerique(object Valeur)
        {
            return Valeur != null && _Numeriques.Contains(Valeur.GetType());
        }

        /// <summary>Égalité ; deux nombres sont égaux quand leurs valeurs le sont, quel que soit leur type.</summary>
        public static bool Egales(object A, object B)
        {
            if (A == null || B == null)
                return A == null && B == null;
            if (EstNumerique(A) && EstNumerique(B) && !(A is float || A is double || B is float || B is double))
                return Convert.ToDecimal(A) == Convert.ToDecimal(B);
            if (EstNumerique(A) && EstNumerique(B))
                return Convert.ToDouble(A) == Convert.ToDouble(B);
            return A.Equals(B);
        }

        /// <summary>Valeur qu'une colonne peut recevoir (les objets posés dans la ligne ne le sont pas).</summary>
        public static bool Scalaire(object Valeur)
        {
            if (Valeur == null)
                return true;
            if (Valeur is string || Valeur is bool || Valeur is char || Valeur is DateTime || Valeur is DateTimeOffset
                || Valeur is TimeSpan || Valeur is Guid || Valeur is byte[] || Valeur is Enum || EstNumerique(Valeur))
                return true;
            Array tableau = Valeur as Array;
            if (tableau != null)
            {
                foreach (object o in tableau)
                    if (o != null && !Scalaire(o))
                        return false;
                return true;
            }
            return false;
        }

        /// <summary>Valeur envoyée à la base : une énumération par son nombre.</summary>
        public static object PourLaBase(object Valeur)
        {
            if (Valeur == null)
                return DBNull.Value;
            if (Valeur is Enum)
                return Convert.ToInt64(Valeur);
            return Valeur;
        }

        /// <summary>
        /// Nombre lu dans le type de la valeur par défaut de sa colonne (ex. smallint lu en int quand le défaut est 0),
        /// si la conversion ne perd rien ; toute autre valeur reste telle quelle.
        /// </summary>
        public static object Convertir(object Valeur, Type Type)
        {
            if (Valeur.GetType() == Type || !EstNumerique(Valeur) || !_Numeriques.Contains(Type))
                return Valeur;
            try
            {
                object converti = Convert.ChangeType(Valeur, Type, System.Globalization.CultureInfo.InvariantCulture);
                return Egales(converti, Valeur) ? converti : Valeur;
            }
            catch (OverflowException)
            {
                return Valeur;
            }
        }
    }
}
