/*
 * Reserves stock from a customer order against a sale line once the base link instruction between
 * a ligvtecdecli sale line and an order header has run. It reads the sale's detvte rows that still
 * have an unreserved quantity, then walks the order's si_detcdecli rows, matching them by critmod
 * and size. It queues paired UPDATEs that move quantity into detvte.qteres and
 * si_detcdecli.qte_exp. After the queued statements run, it sums what is still outstanding on the
 * order, sets the order header's etat to Complet or Partiel, and logs the outcome. The same
 * IDbCommand is reused for every query and statement, so each reader is closed before the command
 * is reused.
 */
using logger;
using RepCommon;
using TemplateObjet.API;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using System.Data;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    public class InstMajCdeCliMagic : InstInsertLienMagic
    {
        public InstMajCdeCliMagic()
            : base()
        {
        }
        /// <summary>
        /// Both overloads build the same two fields; they differ only in whether the sale line
        /// number is given as a plain value or as a MagicField to resolve later.
        /// </summary>
        public InstMajCdeCliMagic(string No_Interne, string No_LigVte)
            : base("ligvtecdecli", new Field[] { new Field("no_si_entcdecli", No_Interne), new Field("no_ligvte", No_LigVte) }, false)
        {
        }

        public InstMajCdeCliMagic(string No_Interne, MagicField NumeroLigVte)
            : base("ligvtecdecli", new Field[] { new Field("no_si_entcdecli", No_Interne), NumeroLigVte }, false)
        {
        }
        #region Instruction
        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            // The base instruction's work runs first; the key change and all the reads below come
            // after it.
            base._WriteSql(Operation, Version, NoReturns);

            _ChangeNumeroKey();
            //Avoir le context métier
            ContexteMetier contextemetier = GetContexteMetier(Operation);
            // Read after the base call and _ChangeNumeroKey, so these are the values as left by
            // them.
            string No_LigVte = Fields.ValeurChamp("no_ligvte");
            string No_EntCdeCli = Fields.ValeurChamp("no_si_entcdecli");
            List<DetVteAReserver> listvente = new List<DetVteAReserver>();

            // qt_vte - qteres is the quantity not yet reserved; ABS(...) > 0 keeps positive sales
            // and negative returns and drops fully reserved rows and rows without an article.
            string commandDetVte = string.Format(
                "SELECT d.qt_vte - d.qteres, d.no_detvte, d.no_critmod, a.no_libtaille " +
                "FROM detvte AS d " +
                "LEFT JOIN article AS a ON(d.no_article = a.no_article) " +
                "WHERE d.no_article IS NOT null AND d.no_ligvte = '{0}' AND ABS(d.qt_vte - d.qteres) > 0",
                (No_LigVte ?? "").Replace("'", "''"));
            IDbCommand cmd = _Operation._SqlConnection.CreateCommand();
            cmd.CommandText = commandDetVte;
            IDataReader read = new DataVega(cmd.ExecuteReader());
            try
            {
                while (read.Read())
                {
                    DetVteAReserver reservation = new DetVteAReserver();
                    reservation.Qte = read.GetInt32(0);
                    reservation.No_Detvte = read.GetString(1);
                    reservation.No_CritMod = read.GetString(2);
                    reservation.No_LibTaille = read.GetString(3);
                    listvente.Add(reservation);
                }
            }
            catch (Exception exp)
            {
                // Any read or conversion failure is rewrapped with the query text; the finally
                // closes the reader either way.
                throw new UEG_Exception(exp, 0x1000044, commandDetVte);
            }
            finally
            {
                read.Close();
            }
            // With nothing left to reserve, no order query runs and only the instruction type is
            // updated.
            if (listvente.Count > 0)
            {
                //Instruction
                List<string> instructions = new List<string>();

                //Commande
                string commandCdeCli = string.Format(
                    "SELECT d.qte_cde-d.qte_exp-d.qte_annul, d.no_si_detcdecli, l.no_critmod, a.no_libtaille, qte_exp  " +
                    "FROM si_detcdecli AS d " +
                    "LEFT JOIN si_ligcdecli AS l ON(d.no_si_ligcdecli = l.no_si_ligcdecli) " +
                    "LEFT JOIN article AS a ON(d.no_article = a.no_article) " +
                    "LEFT JOIN si_entcdecli AS e ON(l.no_si_entcdecli = e.no_si_entcdecli) " +
                    "WHERE l.no_si_entcdecli = '{0}'",
                    (No_EntCdeCli ?? "").Replace("'", "''"));
                cmd.CommandText = commandCdeCli;
                read = new DataVega(cmd.ExecuteReader());
                try
                {
                    while (read.Read())
                    {
                        int QteRestante = read.GetInt32(0);
                        string No_CritMod = read.GetString(2);
                        string No_LibTaille = read.GetString(3);
                        int Qte_Exp = read.GetInt32(4);

                        // Each order row is checked against every sale row; QteRestante and
                        // Qte_Exp are decremented in place, so one order row can feed several sale
                        // rows until it runs out.
                        foreach (DetVteAReserver reservation in listvente)
                        {
                            if (reservation.No_CritMod == No_CritMod
                                && reservation.No_LibTaille == No_LibTaille)
                            {
                                int QteAtransmettre = 0;
                                //Si la qte de la vente est de la même signe
                                if (reservation.Qte > 0 && QteRestante > 0)
                                {
                                    QteAtransmettre = QteRestante;
                                    //Si c'est plus grand je passe qu'à concurence de la vente.
                                    if (QteAtransmettre > reservation.Qte)
                                        QteAtransmettre = reservation.Qte;
                                }
                                else if (reservation.Qte < 0 && Qte_Exp >= -reservation.Qte)
                                {
                                    QteAtransmettre = reservation.Qte;
                                }
                                else
                                {
                                    //On ne passe pas dans la condition de lecture si
                                    //on a pas d'expedition.
                                    continue;
                                }
                                // Statements are queued rather than executed because the reader on
                                // cmd is still open; each sale/order pair produces exactly two of
                                // them.
                                instructions.Add(string.Format(
                                    "UPDATE detvte SET qteres = qteres + ({0}) WHERE no_detvte = '{1}'",
                                        QteAtransmettre, reservation.No_Detvte));

                                instructions.Add(string.Format(
                                    "UPDATE si_detcdecli SET qte_exp = qte_exp + ({0}) WHERE no_si_detcdecli = '{1}'",
                                        QteAtransmettre, read.GetString(1)));

                                reservation.Qte -= QteAtransmettre;
                                QteRestante -= QteAtransmettre;
                                Qte_Exp += QteAtransmettre;
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    throw new UEG_Exception(exp, 0x1000044, commandCdeCli);
                }
                finally
                {
                    read.Close();
                }

                if (instructions.Count > 0)
                {
                    //Excecuter les instructions
                    foreach (string s in instructions)
                    {
                        cmd.CommandText = s;
                        // Every queued statement must touch at least one row, otherwise the whole
                        // instruction fails with that statement in the error.
                        if (cmd.ExecuteNonQuery() < 1)
                            throw new UEG_Exception(0x1000045, s);
                    }

                    //Tester si la qte est complètement expédié
                    string commandReste = string.Format(
                    "SELECT COALESCE(SUM(d.qte_cde-d.qte_exp-d.qte_annul), 0) " +
                    "FROM si_detcdecli AS d " +
                    "LEFT JOIN si_ligcdecli AS l ON(d.no_si_ligcdecli = l.no_si_ligcdecli) " +
                    "WHERE l.no_si_entcdecli = '{0}' AND d.qte_cde-d.qte_exp-d.qte_annul > 0 ",
                        (No_EntCdeCli ?? "").Replace("'", "''"));
                    cmd.CommandText = commandReste;
                    try
                    {
                        string log = "";
                        string commandEtat = "UPDATE si_entcdecli SET etat = {1} WHERE no_si_entcdecli = '{0}'";

                        //Si la somme de qte est égale à 0, alors on est expéditer complètement
                        if (Convert.ToInt64(cmd.ExecuteScalar()) <= 0)
                        {
                            commandEtat = string.Format(commandEtat, (No_EntCdeCli ?? "").Replace("'", "''"), (int)TypeEtat.Complet);
                            log = string.Format("Validation complète de la réservation {0}",
                                ProcedureFormatage.PCode(_Operation._Environment.UserParams,null,No_EntCdeCli));
                        }
                        else
                        {
                            commandEtat = string.Format(commandEtat, (No_EntCdeCli ?? "").Replace("'", "''"), (int)TypeEtat.Partiel);
                            log = string.Format("Validation partiel de la réservation {0}",
                                ProcedureFormatage.PCode(_Operation._Environment.UserParams,null, No_EntCdeCli));
                        }

                        cmd.CommandText = commandEtat;
                        if (cmd.ExecuteNonQuery() < 1)
                            throw new UEG_Exception(0x1000045, commandEtat);

                        contextemetier.Logs.Info(log);
                    }
                    catch (Exception exp)
                    {
                        // Any failure in this block is rewrapped with the remaining-quantity
                        // query, including the exception raised when the etat update matches no
                        // row.
                        throw new UEG_Exception(exp, 0x1000044, commandReste);
                    }
                }
            }

            // Set whether or not anything was reserved.
            TypeInstruction = TypeInstruction.Modifier;
        }

        /// <summary>
        /// One unreserved sale row; Qte shrinks as it is matched against order rows.
        /// </summary>
        class DetVteAReserver
        {
            public int Qte = 0;
            public string No_Detvte = "";
            public string No_CritMod = "";
            public string No_LibTaille = "";
        }
        #endregion
    }
}
