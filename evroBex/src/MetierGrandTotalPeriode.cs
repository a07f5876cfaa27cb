/*
 * Closes sales month by month into signed grand-total records. ArchivageAuto is the scheduled
 * entry point. It finds the first month to process from the latest finished grandtotalperiode code
 * for this NUR, or from the earliest opened sale day when no month is finished yet. It then walks
 * month by month up to the first day of the current month. Each month goes to
 * GenerationArchive.CalculGrandTotalPeriode, which waits for a delay after month end and closes
 * any sale days still open. It totals sales per tax rate and chains the cumulative gtp from the
 * previous month. Finally it sends upsert, signature, archive and completion instructions to the
 * replicator. The walk stops at the first month that returns a known error code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using RepGestionBase;
using RepMetier;
using RepCommon;
using RepGestionSQL;
using LoadResources;
using RepCommon.Tools;
using ralrifen_Systeme.Utilitaire.CronTache;

namespace evroBex
{
    public class MetierGrandTotalPeriode : CMetier
    {
        /// <summary>
        /// Table handle created in NewClass and bound to grandtotalperiode through
        /// Ref_GrandTotalPeriode.
        /// </summary>
        TClassTable _GrandTotalPeriode;

        /// <summary>
        /// Private, so code outside this class cannot create an instance with new.
        /// </summary>
        private MetierGrandTotalPeriode()
        { }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            this._GrandTotalPeriode = new TClassTables(Parent, new Ref_GrandTotalPeriode(), ContexteCMetier);

            return new TClassTable[] { _GrandTotalPeriode };
        }

        /// <summary>
        /// This business object declares no data checks, so the list is always empty.
        /// </summary>
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>
        /// Builds a new GenerationArchive for each call. Signe true performs the signed, archived
        /// and finished closing; false only writes the totals row.
        /// </summary>
        public static int CalculGrandTotalPeriode(ContexteReplicateur ContexteMetier, DateTime DateTraitement, bool Signe)
        {
            return new GenerationArchive().CalculGrandTotalPeriode(ContexteMetier, DateTraitement, Signe);
        }

        public static bool VerificationGrandTotalPeriode(string NameFile)
        {
            return RepGestionBase.Replication.InsArchive.VerificationGrandTotalPeriode(NameFile);
        }

        public static void ArchivageAuto(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs = null)
        {
            // Defaulted so the loop below can always set IsError without a null check.
            if (OutArgs == null)
            {
                OutArgs = new CronTacheRunOutArgs();
            }
            // Gives the first day of the current month at midnight: on the 17th at 14:30,
            // AddDays(-16) gives the 1st at 14:30, and .Date drops the time. Rebuilding the value
            // from Ticks leaves its Kind unspecified.
            var datelimite = new DateTime(DateTime.Now.AddDays(-DateTime.Now.Day + 1).Date.Ticks);

            // The log scope is disposed on every exit from this block, including the early return
            // below.
            using (ctx.UseLog("grandtotalperiode", true, false, false, false))
            {
                ctx.Logs.Info("Début du traitement");
                // Codes are yyyyMM followed by the NUR, as built in GenerationArchive. The
                // substring from position 7 therefore compares the NUR part, and MAX over these
                // strings picks the latest finished month.
                var dernierCode = (string)ctx.SQLReader(String.Format("SELECT upper(MAX(code_grandtotalperiode)) FROM grandtotalperiode WHERE (terminer is not null and terminer) and substring(upper(code_grandtotalperiode), 7) = '{0}' ", ctx.NUR));
                DateTime? premierMois = null;
                if (dernierCode == null)
                {
                    // With no finished month yet, processing starts from the earliest opened sale
                    // date. That date keeps its day and time, and CalculGrandTotalPeriode moves it
                    // back to the first of its month.
                    premierMois = (DateTime?)ctx.SQLReader(String.Format("SELECT MIN(date_vte) FROM entvte WHERE ouverture is not null and no_entvte & 16383 = {0}", ctx.NUR));
                    if (premierMois == null)
                    {
                        ctx.Logs.Warning(LoadPack.Translate("Il n'y a rien à faire"));
                        return;
                    }
                }
                else
                {
                    // Characters 0–3 are read as the year and 4–5 as the month, and processing
                    // resumes one month later; a code starting with month 03 resumes at the first
                    // of month 04.
                    premierMois = (new DateTime(Convert.ToInt32(dernierCode.Substring(0, 4)), Convert.ToInt32(dernierCode.Substring(4, 2)), 1)).AddMonths(1);
                }

                // This only logs; when premierMois is not before datelimite the loop body simply
                // never runs.
                if (premierMois >= datelimite)
                    ctx.Logs.Info("Aucune donnée à archiver au {0:yyyyMM}", premierMois.Value);

                for (DateTime? date = premierMois; date < datelimite; date = date == null ? date : date.Value.AddMonths(1))
                {
                    ctx.Logs.Info("Traitement du {0:yyyyMM}", date.Value);
                    // 0 means the month was closed. The four listed codes set IsError. Any other
                    // return value is neither logged nor treated as an error, so the loop moves
                    // on.
                    switch (CalculGrandTotalPeriode(ctx, date.Value, true))
                    {
                        case 3:
                            ctx.Logs.Warning(LoadPack.StringFormat("3 : Il n'est pas possible de clôturer le mois de : {0:yyyyMM}", date.Value));
                            OutArgs.IsError = true;
                            break;
                        case 4:
                            ctx.Logs.Warning(LoadPack.StringFormat("4 : Nous attendons le 5 pour clôturer : {0:yyyyMM}", date.Value));
                            OutArgs.IsError = true;
                            break;
                        case 10:
                            ctx.Logs.Warning(LoadPack.Translate("10 : le mois est déjà clôturé"));
                            OutArgs.IsError = true;
                            break;
                        case 11:
                            ctx.Logs.Warning(LoadPack.Translate("11 : le mois précédent n'est pas clôturé"));
                            OutArgs.IsError = true;
                            break;
                    }

                    // Code 11 requires the previous month to be finished, so processing stops at
                    // the first failure rather than trying later months.
                    if (OutArgs.IsError)
                        break;
                }

                ctx.Logs.Info("Fin du traitement");
            }
        }

        class Ref_GrandTotalPeriode : TRefTable
        {
            public Ref_GrandTotalPeriode()
                : base("grandtotalperiode")
            {
                // The construction handler is empty, so the table keeps the base TRefTable setup
                // for grandtotalperiode.
                EvConstruction += delegate(object sender, EventArgsConstruction e) 
                {
                };
            }
        }

        #region GenerationArchive

        class GenerationArchive
        {
            public GenerationArchive()
            { }

            public int CalculGrandTotalPeriode(ContexteReplicateur ContexteMetier, DateTime DateTraitement, bool Signe)
            {
                List<RepGestionBase.Replication.Field> champs = new List<RepGestionBase.Replication.Field>();

                // Moves to the first day of the month while keeping the time of day: the 17th
                // becomes the 1st through AddDays(-16).
                DateTime mois = DateTraitement.AddDays(1 - DateTraitement.Day);

                TimeSpan dif = DateTime.Now - mois.AddMonths(1);
                // The month is refused until more than four whole days have passed since the start
                // of the next month. With mois at midnight, the 5th at 10:00 gives 4 days (returns
                // 4), and the 6th gives 5 (continues).
                if (dif.Days <= 4)
                {
                    return 4;
                }

                // Open sale days dated before next month still block the closing. From 10 days
                // after month end they are closed here; between 5 and 9 days the method returns 3.
                if ((long)ContexteMetier.SQLReader(String.Format("SELECT count(*) FROM entvte WHERE ouverture is not null and (cloture = false or cloture  is null) and no_entvte & 16383 = {0} and date_vte < '{1}'", ContexteMetier.NUR, StringSQL.FormatSQLDate(mois.AddMonths(1)))) != 0)
                {
                    dif = DateTime.Now - mois.AddMonths(1);
                    if (dif.Days >= 10)
                    {
                        // First pass: tries to close, in date order, every unfinished sale day of
                        // this NUR up to the highest unfinished one dated before next month,
                        // ignoring each result.
                        foreach (long no_entvte in ContexteMetier.SqlQueryListInt64(String.Format("SELECT no_entvte FROM entvte WHERE " +
                            " ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {0} and " +
                            " no_entvte <= (SELECT MAX(no_entvte) FROM entvte WHERE ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {0} and date_vte < '{1}') ORDER BY date_vte, no_entvte & 16383 , no_entvte >> 14", ContexteMetier.NUR, StringSQL.FormatSQLDate(mois.AddMonths(1)))))
                            MetierJourneeVente.LoadEntVte(ContexteMetier, no_entvte, true, true).Cloture(ContexteMetier);

                        // Second pass: runs the same selection again, ordered by the masked part
                        // of no_entvte and then by the part above bit 14. It closes each remaining
                        // day and returns 3 on the first result above 1, after logging the day,
                        // till, store and error text.
                        foreach (long no_entvte in ContexteMetier.SqlQueryListInt64(String.Format("SELECT no_entvte FROM entvte WHERE " +
                            " ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {0} and " +
                            " no_entvte <= (SELECT MAX(no_entvte) FROM entvte WHERE ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {0} and date_vte < '{1}') ORDER BY no_entvte & 16383 , no_entvte >> 14", ContexteMetier.NUR, StringSQL.FormatSQLDate(mois.AddMonths(1)))))
                        {
                            MetierJourneeVente journee = MetierJourneeVente.LoadEntVte(ContexteMetier, no_entvte, true, true);
                            int Retour = journee.Cloture(ContexteMetier);
                            if (Retour > 1)
                            {
                                ContexteMetier.Logs.Warning(LoadPack.StringFormat("La journée du : {0:d} magasin {2} caisse {1} : {3}", journee.GetEntVteDateVte(), journee.GetEntVteCaisse(), journee.GetCodeMagasin(), MetierJourneeVente.DescriptionErreurCloture(Retour)));
                                return 3;
                            }
                        }
                    }
                    else
                    {
                        return 3;
                    }
                }

                // Same yyyyMM plus NUR format that ArchivageAuto parses back.
                string Code_grandtotalperiode = string.Format("{0:yyyyMM}{1}", mois, ContexteMetier.NUR);

                bool? Cloture = null;

                // Cloture stays null when no row exists for this month; only a finished row
                // returns 10.
                ContexteMetier.SQLReader(String.Format("SELECT terminer is not null and terminer FROM grandtotalperiode WHERE code_grandtotalperiode = {0}", Code_grandtotalperiode),
                    delegate(SQLReaderResult data)
                    {
                        Cloture = data.DataReader.GetBoolean(0);
                    });
                if (Cloture == true)
                {
                    return 10;
                }

                if (Signe)
                {
                    ContexteMetier.Logs.NF525.Audit50_CloturePeriode(LoadPack.StringFormat("Période mensuel {0} NUR {1}", string.Format("{0:yyyyMM}", mois), ContexteMetier.NUR));
                }

                 // Reset so the lookup of the previous month below starts from null and reveals
                 // whether that row exists.
                 Cloture = null;
                decimal GT = 0;
                decimal GTMax = 0;
                StringBuilder montantpartva = new StringBuilder();
                // Each tax rate row adds "taxe:signed total|" to montantpartaux, with the last
                // pipe trimmed. GT sums the signed totals and GTMax the absolute ones. Rows with
                // signed/absolute sums of 100/140 and 200/260 give GT 300 and GTMax 400.
                ContexteMetier.SQLReader(String.Format("SELECT tv.taxe1, sum(tv.pvtttc), sum(abs(tv.pvtttc))" +
                            " FROM detvte as tv " +
                            " LEFT JOIN ligvte USING(no_ligvte) " +
                            " LEFT JOIN entvte as e USING(no_entvte)" +
                            " WHERE e.date_vte >= '{0}' and e.date_vte < '{1}' and (no_entvte & 16383) = {2} GROUP BY tv.taxe1 ORDER BY tv.taxe1",
                            StringSQL.FormatSQLDate(mois), StringSQL.FormatSQLDate(mois.AddMonths(1)), ContexteMetier.NUR),
                        delegate(SQLReaderResult data)
                        {
                            montantpartva.AppendFormat("{0}:{1}|", RepGestionBase.Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(0)), RepGestionBase.Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(1)));
                            GT += data.DataReader.GetDecimal(1);
                            GTMax += Math.Abs(data.DataReader.GetDecimal(2));
                        });
                champs.Add(new RepGestionBase.Replication.Field("montantpartaux", montantpartva.ToString().TrimEnd('|')));
                champs.Add(new RepGestionBase.Replication.Field("gt", GT));
                champs.Add(new RepGestionBase.Replication.Field("code_grandtotalperiode", Code_grandtotalperiode));
                champs.Add(new RepGestionBase.Replication.Field("gtp", 0m));

                // A missing previous row (Cloture null) or a signed previous row lets the month
                // proceed; an unsigned previous row returns 11. The new gtp is the previous gtp
                // plus GTMax, passed through MaxGTP: a previous gtp of 1000 plus 400 gives 1400
                // before that call.
                if (Signe == true)
                {
                    decimal GTP = 0;
                    ContexteMetier.SQLReader(String.Format("SELECT signature is not null, gtp FROM grandtotalperiode WHERE code_grandtotalperiode = {0}", string.Format("{0:yyyyMM}{1}", mois.AddMonths(-1), ContexteMetier.NUR)),
                       delegate(SQLReaderResult data)
                       {
                           Cloture = data.DataReader.GetBoolean(0);
                           GTP = data.DataReader.GetDecimal(1);
                       });

                    GTP += GTMax;
                    if (Cloture == null || Cloture.Value == true)
                    {
                        champs.Add(new RepGestionBase.Replication.Field("gtp", RepGestionBase.Replication.InsArchive.MaxGTP(GTP)));
                    }
                    else
                    {
                        return 11;
                    }

                    champs.Add(new RepGestionBase.Replication.Field("heurecloture", StringSQL.FormatSQLDateTime(DateTime.Now)));
                }

                RepGestionBase.Replication.Instructions inst = new RepGestionBase.Replication.Instructions();
                inst.Add(new RepGestionBase.Replication.InstInsertToUpdateMagic("grandtotalperiode", champs.ToArray()));

                if (Signe == true)
                {
                    // The upsert and signature go out as their own replicator job. The list is
                    // then cleared and reused for the archive and for setting terminer to true,
                    // which are sent below.
                    inst.Add(new RepGestionBase.Replication.InsSignerVente("grandtotalperiode", new RepGestionBase.Replication.MagicField("code_grandtotalperiode", Code_grandtotalperiode, RepGestionBase.Replication.MagicNumber.CreateMagic())));

                    ContexteMetier.SendToReplicateur(inst, Constantes.RepPriorities.HautDeGamme, Constantes.JobTypes.SQL);
                    inst.Clear();
                    inst.Add(new RepGestionBase.Replication.InsArchive(mois, Code_grandtotalperiode, false));
                    inst.Add(new RepGestionBase.Replication.InsUpdateConditionMagic("grandtotalperiode", new RepGestionBase.Replication.Field[] { new RepGestionBase.Replication.Field("terminer", true) }, String.Format("code_grandtotalperiode = {0}", Code_grandtotalperiode)));
                }

                // Without Signe only the upsert is sent, so terminer is never set and
                // ArchivageAuto does not count this month as finished.
                ContexteMetier.SendToReplicateur(inst, Constantes.RepPriorities.HautDeGamme, Constantes.JobTypes.SQL);

                // A signed closing moves the user date limit to the first day of the next month.
                if (Signe == true)
                {
                    ((ralrifen_Systeme.Parametre.MetierParametre)ContexteMetier.UserParams).SetDateLimite(ContexteMetier, mois.AddMonths(1));
                }
                // 0 tells ArchivageAuto the month is done and it may continue with the next.
                return 0;
            }
            
        }

        #endregion
    }
}
