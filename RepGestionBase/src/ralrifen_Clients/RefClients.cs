using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Clients
{
    /// <summary>
    /// Code (table code) d'une carte, d'une carte prépayée ou d'un bon : table mère écrite avec sa ligne.
    /// </summary>
    internal class Ref_Code : TRefTable
    {
        public Ref_Code(TypeRW TypeRW)
            : base("code", TypeRW)
        {
            TypeInsWrite = TypeInsWrite.InsUpdateExecute;
        }

        /// <summary>
        /// Donne un code à la ligne qui n'en a pas : un nouveau no_code, dont le texte est le numéro (jamais de zéro en tête).
        /// Appelé dans la transaction de la sauvegarde.
        /// </summary>
        public static void Attribuer(ContexteMetier ContexteMetier, TClassTable Ligne)
        {
            TClassTable code = Ligne.GetTable("code");
            if (Ligne["no_code"] != null || code["code"] != null)
                return;
            long no_code = ContexteMetier.NouvelIdentifiant("code");
            code["no_code"] = no_code;
            code["code"] = no_code.ToString();
        }
    }

    /// <summary>
    /// Membre, sa famille (familleclient) et son adresse (adresses) avec son pays : familleclient et adresses sont écrites
    /// avec le membre quand le mode le permet.
    /// </summary>
    internal class Ref_Membre : TRefTable
    {
        public Ref_Membre(TypeRW TypeRW)
            : base("membre", TypeRW)
        {
            EvConstruction += (sender, e) =>
            {
                new TClassTable(e.Parent, new Ref_Ecrite("familleclient", TypeRW, f => f.SetLecture("quarantaine", 0)));
                new TClassTable(e.Parent, new Ref_Ecrite("adresses", TypeRW, a => new TClassTable(a, new TRefTable("pays", TypeRW.Lecture))));
                e.Parent.SetLecture("flag", 0);
                e.Parent.SetLecture("quarantaine", 0);
            };
        }

        private class Ref_Ecrite : TRefTable
        {
            public Ref_Ecrite(string Table, TypeRW TypeRW, System.Action<TClassTable> Construction)
                : base(Table, TypeRW)
            {
                TypeInsWrite = TypeInsWrite.InsUpdateExecute;
                EvConstruction += (sender, e) => Construction(e.Parent);
            }
        }
    }

    internal static class Requetes
    {
        /// <summary>Première colonne (bigint) des lignes de la requête.</summary>
        public static List<long> Identifiants(ContexteMetier ContexteMetier, string Sql, params NpgsqlParameter[] Parametres)
        {
            List<long> l = new List<long>();
            using (NpgsqlCommand cmd = ContexteMetier.CreateCommand(Sql))
            {
                cmd.Parameters.AddRange(Parametres);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        l.Add(r.GetInt64(0));
            }
            return l;
        }
    }
}
