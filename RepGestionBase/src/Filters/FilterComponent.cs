using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using RepGestionBase;

namespace Filters
{
    /// <summary>
    /// Filtre enregistré en XML (options des cartes, des bons automatiques) traduit en conditions SQL
    /// sur les tables d'une requête donnée.
    /// <code>
    /// &lt;Filtre&gt;
    ///   &lt;Condition Table="modele" Champ="no_marque" Operateur="IN" Valeur="16385,32769" /&gt;
    /// &lt;/Filtre&gt;
    /// </code>
    /// Chaque condition porte sur la colonne Champ de la table Table ; si la requête ne lit pas cette
    /// table, sur la première de ses tables qui a cette colonne ; sinon elle n'est jamais vraie.
    /// Les conditions s'ajoutent (ET).
    /// </summary>
    public class FilterComponent
    {
        [XmlRoot("Filtre")]
        public class DefinitionFiltre
        {
            [XmlElement("Condition")]
            public List<Condition> Conditions = new List<Condition>();
        }

        public class Condition
        {
            [XmlAttribute]
            public string Table = "";
            [XmlAttribute]
            public string Champ = "";
            [XmlAttribute]
            public string Operateur = "=";
            [XmlAttribute]
            public string Valeur = "";
        }

        private static readonly string[] _Operateurs = { "=", "<>", "<", ">", "<=", ">=", "IN", "NOT IN", "LIKE" };
        private static readonly HashSet<string> _MotsCles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "JOIN", "ON", "USING", "ORDER", "GROUP", "LIMIT", "HAVING", "UNION"
        };
        private static readonly Regex _Tables = new Regex(@"\b(?:FROM|JOIN)\s+(\w+)(?:\s+(?:AS\s+)?(\w+))?", RegexOptions.IgnoreCase);

        private readonly ContexteMetier _Contexte;
        private string _XMLFilter = "";
        private DefinitionFiltre _Definition = new DefinitionFiltre();
        /// <summary>Tables de la requête (table, alias), dans l'ordre où elle les lit.</summary>
        private readonly List<KeyValuePair<string, string>> _TablesRequete = new List<KeyValuePair<string, string>>();

        public FilterComponent(ContexteMetier Contexte)
        {
            _Contexte = Contexte;
        }

        public string XMLFilter
        {
            get { return _XMLFilter; }
            set
            {
                _XMLFilter = value ?? "";
                if (_XMLFilter.Trim() == "")
                    _Definition = new DefinitionFiltre();
                else
                    using (StringReader r = new StringReader(_XMLFilter))
                        _Definition = (DefinitionFiltre)new XmlSerializer(typeof(DefinitionFiltre)).Deserialize(r);
            }
        }

        /// <summary>La requête à laquelle les conditions s'ajouteront : ses tables et leurs alias.</summary>
        public void FilterQuery(string Sql)
        {
            _TablesRequete.Clear();
            foreach (Match m in _Tables.Matches(Sql ?? ""))
            {
                string alias = m.Groups[2].Success && !_MotsCles.Contains(m.Groups[2].Value) ? m.Groups[2].Value : m.Groups[1].Value;
                _TablesRequete.Add(new KeyValuePair<string, string>(m.Groups[1].Value, alias));
            }
        }

        /// <summary>Conditions du filtre sur les tables de la requête, reliées par AND ; "" sans condition.</summary>
        public string SQLFilter
        {
            get
            {
                List<string> conditions = new List<string>();
                foreach (Condition c in _Definition.Conditions)
                    conditions.Add("(" + _Condition(c) + ")");
                return string.Join(" AND ", conditions);
            }
        }

        private string _Condition(Condition c)
        {
            string op = (c.Operateur ?? "=").Trim().ToUpperInvariant();
            if (!_Operateurs.Contains(op))
                throw new ArgumentException("Opérateur de filtre inconnu : " + c.Operateur);
            if (!Regex.IsMatch(c.Champ ?? "", @"^\w+$"))
                throw new ArgumentException("Colonne de filtre invalide : " + c.Champ);

            string alias = _TablesRequete.Where(t => string.Equals(t.Key, c.Table, StringComparison.OrdinalIgnoreCase)).Select(t => t.Value).FirstOrDefault()
                ?? _TablesRequete.Where(t => _Contexte.Colonnes(t.Key).Contains(c.Champ)).Select(t => t.Value).FirstOrDefault();
            if (alias == null)
                return "FALSE";

            string valeur;
            if (op == "IN" || op == "NOT IN")
                valeur = "(" + string.Join(", ", (c.Valeur ?? "").Split(',').Select(v => _Litteral(v.Trim()))) + ")";
            else
                valeur = _Litteral(c.Valeur ?? "");
            return string.Format("{0}.{1} {2} {3}", alias, c.Champ, op, valeur);
        }

        /// <summary>Un nombre tel quel, sinon un texte entre quotes.</summary>
        private static string _Litteral(string Valeur)
        {
            decimal d;
            if (decimal.TryParse(Valeur, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d))
                return d.ToString(CultureInfo.InvariantCulture);
            return "'" + Valeur.Replace("'", "''") + "'";
        }
    }
}
