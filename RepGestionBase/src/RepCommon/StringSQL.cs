/*
 * Turns dates, decimals and value lists into invariant-culture text for SQL statements, and reads
 * SQL date-time text back. FromSQLDateTime tries the same ISO-style layouts that the writers
 * produce before it falls back to a general parse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RepCommon
{
    /// <summary>
    /// Mise en forme des valeurs pour le texte SQL.
    /// </summary>
    public static class StringSQL
    {
        /// <summary>
        /// FromSQLDateTime tries these in order. They accept a space or T separator, optional
        /// fractional seconds and an optional offset.
        /// </summary>
        private static readonly string[] FormatsLecture =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", "yyyy-MM-dd HH:mm:sszzz", "yyyy-MM-ddTHH:mm:sszzz"
        };

        public static string FormatSQLDate(DateTime Date)
        {
            return Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDateTime(DateTime Date)
        {
            return Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static DateTime FromSQLDateTime(string Texte)
        {
            DateTime d;
            if (DateTime.TryParseExact((Texte ?? "").Trim(), FormatsLecture, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            // This is reached when no exact layout matches. A null Texte also gets here, and
            // DateTime.Parse throws on it.
            return DateTime.Parse(Texte, CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDecimal(decimal Valeur)
        {
            return Valeur.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Liste pour un IN (...) : les chaînes entre quotes, "NULL" pour une liste vide.
        /// </summary>
        public static string GenerationIN<T>(IEnumerable<T> Valeurs)
        {
            List<string> l = new List<string>();
            foreach (T v in Valeurs)
            {
                if (v is string s)
                    l.Add("'" + s.Replace("'", "''") + "'");
                else
                    l.Add(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            // An empty list gives NULL, so IN (NULL) is still valid SQL and matches no row. For
            // example, {a, o'b} gives 'a', 'o''b'.
            return l.Count == 0 ? "NULL" : string.Join(", ", l);
        }
    }
}
