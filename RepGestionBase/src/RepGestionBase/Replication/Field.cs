using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Colonne et valeur d'une instruction ; la valeur est gardée en texte invariant ("%nil%" vaut NULL).
    /// </summary>
    public class Field
    {
        public const string Nil = "%nil%";

        public string Champ;
        public string Value;

        public Field(string Champ, object Valeur)
        {
            this.Champ = Champ;
            Value = Texte(Valeur);
        }

        public static string Texte(object Valeur)
        {
            if (Valeur == null || Valeur is DBNull)
                return null;
            if (Valeur is string s)
                return s;
            if (Valeur is bool b)
                return b ? "true" : "false";
            if (Valeur is DateTime d)
                return RepCommon.StringSQL.FormatSQLDateTime(d);
            if (Valeur is Enum)
                return Convert.ToInt64(Valeur).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(Valeur, CultureInfo.InvariantCulture);
        }

        /// <summary>Valeur à écrire : null pour NULL.</summary>
        public string ValeurSql
        {
            get { return Value == Nil ? null : Value; }
        }
    }

    /// <summary>
    /// Champ dont la valeur peut venir d'une instruction précédente du même envoi, par son numéro magique.
    /// </summary>
    public class MagicField : Field
    {
        public uint MagicID;

        public MagicField(string Champ)
            : this(Champ, "", MagicNumber.CreateMagic())
        {
        }

        public MagicField(string Champ, string Valeur, uint Magic)
            : base(Champ, Valeur ?? "")
        {
            MagicID = Magic;
        }

        public bool EstVide
        {
            get { return string.IsNullOrEmpty(Value) || Value == Nil; }
        }
    }

    /// <summary>
    /// Mise à jour relative : champ = COALESCE(champ, défaut) opérateur valeur.
    /// </summary>
    public class UField : Field
    {
        public string Operateur;
        public string Defaut;

        public UField(string Champ, object Valeur, string Operateur, string Defaut = "")
            : base(Champ, Valeur)
        {
            this.Operateur = Operateur;
            this.Defaut = Defaut;
        }
    }

    /// <summary>
    /// Liste des champs ; pour un nom donné, le dernier ajouté l'emporte.
    /// </summary>
    public class Fields : List<Field>
    {
        public Fields()
        {
        }

        public Fields(IEnumerable<Field> Champs)
            : base(Champs ?? new Field[0])
        {
        }

        public Field ReturnObject(string Champ)
        {
            return FindLast(f => string.Equals(f.Champ, Champ, StringComparison.OrdinalIgnoreCase));
        }

        public string ValeurChamp(string Champ)
        {
            Field f = ReturnObject(Champ);
            return f == null ? null : f.Value;
        }

        /// <summary>Les champs à écrire, un par nom (le dernier), dans l'ordre de leur première apparition.</summary>
        public List<Field> Derniers()
        {
            List<Field> l = new List<Field>();
            foreach (Field f in this)
            {
                int i = l.FindIndex(x => string.Equals(x.Champ, f.Champ, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                    l[i] = f;
                else
                    l.Add(f);
            }
            return l;
        }
    }

    /// <summary>
    /// Numéro magique unique dans le processus : relie un champ à la valeur que le réplicateur lui donnera.
    /// </summary>
    public class MagicNumber
    {
        private static int _Dernier;

        public uint Magic { get; set; }

        public MagicNumber()
        {
            Magic = (uint)Interlocked.Increment(ref _Dernier);
        }

        public static MagicNumber CreateMagic()
        {
            return new MagicNumber();
        }

        public static implicit operator uint(MagicNumber Nombre)
        {
            return Nombre.Magic;
        }
    }

    /// <summary>
    /// Colonne calculée à l'insertion.
    /// </summary>
    public abstract class AutoCalCul
    {
        public string Champ;
    }

    /// <summary>
    /// Compteur par portée : le suivant des lignes de ce NUR qui ont la même valeur de ChampPortee,
    /// au format (n &lt;&lt; 14) | NUR.
    /// </summary>
    public class AutoCode : AutoCalCul
    {
        public string ChampPortee;

        public AutoCode(string Champ, string ChampPortee, string Prefixe = "", string Suffixe = "")
        {
            this.Champ = Champ;
            this.ChampPortee = ChampPortee;
        }
    }

    /// <summary>
    /// Identifiant de groupe : la clé de la ligne insérée.
    /// </summary>
    public class AutoMulti : AutoCalCul
    {
        public AutoMulti(string Champ)
        {
            this.Champ = Champ;
        }
    }
}
