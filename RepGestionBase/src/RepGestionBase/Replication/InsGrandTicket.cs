/*
 * Writes the grandticket row of one ticket inside the caller's transaction. The amounts per tax
 * rate come from the ticket's detvte lines that are not in quarantine. The perpetual total extends
 * the last one stored for this NUR. A signing instruction then runs on the same operation. The
 * no_ligvte magic field must already hold a value or be resolved by an earlier instruction,
 * otherwise Resoudre throws.
 */
using System;
using System.Globalization;
using System.Text;
using Npgsql;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Grand total d'un ticket (NF525) : ses montants par taux de taxe, son total (gt) et le total perpétuel du
    /// NUR (gtp, la somme des valeurs absolues des tickets), puis signé et chaîné au précédent.
    /// Une seconde exécution pour le même ticket ne crée rien.
    /// </summary>
    public class InsGrandTicket : Instruction
    {
        public InsGrandTicket(MagicField No_LigVte)
            : base("grandticket", new Field[] { No_LigVte })
        {
        }

        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            ContexteReplicateur contexte = GetContexteMetier(Operation);
            long noLigVte = Convert.ToInt64(Resoudre(_Fields.ReturnObject("no_ligvte")), CultureInfo.InvariantCulture);

            // This is the replay check. An existing row only adds its key and marks the
            // instruction as a modification, so nothing is inserted or signed twice.
            object existant = _Scalaire(contexte, "SELECT no_grandticket FROM grandticket WHERE no_ligvte = @p", noLigVte);
            if (existant != null)
            {
                _Fields.Add(new Field(ChampCle, existant));
                TypeInstruction = TypeInstruction.Modifier;
                NoReturns.Add(new NoReturn(this, Table));
                return;
            }

            StringBuilder montantParTaux = new StringBuilder();
            decimal gt = 0, gtAbsolu = 0;
            using (NpgsqlCommand cmd = contexte.CreateCommand(
                "SELECT taxe1, COALESCE(sum(pvtttc), 0), COALESCE(sum(abs(pvtttc)), 0) FROM detvte WHERE no_ligvte = @p AND COALESCE(quarantaine, 0) = 0 GROUP BY taxe1 ORDER BY taxe1"))
            {
                cmd.Parameters.AddWithValue("p", noLigVte);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Each tax group appends a rate:amount| segment, in ascending rate order.
                        // The final bar is trimmed at insert time.
                        montantParTaux.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe(r.IsDBNull(0) ? 0 : r.GetDecimal(0)),
                            Signature.FormatNF525DocumentDecimal(r.GetDecimal(1)));
                        gt += r.GetDecimal(1);
                        gtAbsolu += r.GetDecimal(2);
                    }
            }

            object heure = _Scalaire(contexte, "SELECT heure FROM ligvte WHERE no_ligvte = @p", noLigVte);
            // The latest total of this NUR is the row with the highest counter n in no_grandticket
            // = (n << 14) | NUR. Masking with 16383 keeps only the NUR part.
            object precedent = _Scalaire(contexte,
                "SELECT gtp FROM grandticket WHERE no_grandticket & 16383 = @p ORDER BY no_grandticket >> 14 DESC LIMIT 1", (long)contexte.NUR);
            // gtp adds absolute amounts, so a refund of -30 after a stored 100 gives 130, not 70.
            // InsArchive.MaxGTP is then applied to the sum.
            decimal gtp = InsArchive.MaxGTP((precedent == null ? 0 : Convert.ToDecimal(precedent)) + gtAbsolu);

            long cle = contexte.NouvelIdentifiant(Table);
            _Fields.Add(new Field(ChampCle, cle));
            // The list is cleared so the INSERT parameters start at @p0. If the ligvte hour is
            // missing, the current local time is used instead.
            _Valeurs.Clear();
            _ExecuteParametres(string.Format("INSERT INTO grandticket (no_grandticket, no_ligvte, montantpartaux, heurecloture, gt, gtp) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                Parametre(cle), Parametre(noLigVte), Parametre(montantParTaux.ToString().TrimEnd('|')),
                Parametre(heure ?? DateTime.Now), Parametre(gt), Parametre(gtp)));
            TypeInstruction = TypeInstruction.Creation;

            // Signing runs after the insert, in the same operation and NoReturns. It gets a fresh
            // magic field that carries the already known no_ligvte value.
            new InsSignerVente(Table, new MagicField("no_ligvte", noLigVte.ToString(CultureInfo.InvariantCulture), MagicNumber.CreateMagic()))
                ._WriteSql(Operation, Version, NoReturns);
            NoReturns.Add(new NoReturn(this, Table));
        }

        private static object _Scalaire(ContexteMetier Contexte, string Sql, long Valeur)
        {
            using (NpgsqlCommand cmd = Contexte.CreateCommand(Sql))
            {
                cmd.Parameters.AddWithValue("p", Valeur);
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }
    }
}
