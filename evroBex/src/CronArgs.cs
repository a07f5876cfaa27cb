/*
 * Defines two scheduled tasks and the XML-serializable argument classes they are typed with. The
 * control task lists sale days that are still open and have a non-empty control field, and it
 * builds an HTML mail body from them. The update task selects sale headers for the configured
 * stores that changed shortly before the last run, and it stores their date span in the shared
 * ParameCaisse. It then calls MAJJourneeNF525.MettreAJour on that span, waits, and reads the same
 * headers again by id to report each day's state. Both tasks clear IsError at the start, set
 * Message at the end, and on an exception set IsError and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ralrifen_Systeme.Utilitaire;
using TemplateObjet;
using RepCommon;
using RepGestionBase;
using LoadResources;
using RepGestionSQL;
using evroBex;
using RepMetier;

namespace evroBex
{
	/// <summary>
	/// Declares no fields of its own, so the control task takes no settings from it.
	/// </summary>
	public class CronArgsCV : TemplateObjet.SerializableXml<CronArgsCV>
	{
		public CronArgsCV ()
		{
		}
	}
	
	/// <summary>
	/// Paramètres de caisse de la mise à jour des journées de ventes.
	/// </summary>
	public class CronArgsMajVente : TemplateObjet.SerializableXml<CronArgsMajVente>
	{
		/// <summary>
		/// Holds the store list, the register bounds and the AllCaisse flag read by the update
		/// task. Each run overwrites its DateDeb and DateFin.
		/// </summary>
		public ParameCaisse ParameCaisse = new ParameCaisse();
		
		public CronArgsMajVente ()
		{
		}
	}
	
	
	//Tache d'envoi
	public class TacheCronControleVentes : CronTacheWithArgs<CronArgsCV>
	{
		protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
		{
			OutArgs.IsError = false;
			
			try
			{
				StringBuilder sql = new StringBuilder();
				sql.Append("SELECT e.date_vte, e.caisse, m.code_magasin, m.nom, m.ville, m.t_nomsociete ");
				sql.Append("FROM entvte AS e ");
				sql.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
				// The LEFT JOIN keeps sale days even when no store matches.
				sql.Append("WHERE e.findejournee = false AND e.controle <> ''");

				StringBuilder msg = new StringBuilder();
				msg.AppendLine("<p class=\"hello\">");
				msg.AppendLine(LoadPack.Translate("Bonjour,"));
				msg.AppendLine("</p>");
				
				msg.AppendLine("<p>");
				msg.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
				msg.AppendLine("</p>");
				
				msg.AppendLine(LoadPack.Translate("Voici la liste des journées de ventes à contrôler:"));
				
				SQLDirectReader reader = new SQLDirectReader(ctx.Pool, sql.ToString());
				reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) 
				{
					while (SqlDataResult.DataReader.Read()) 
					{
						// Any returned row marks the run as an error. With no rows, IsError stays
						// false and the mail has only its header and signature.
						OutArgs.IsError = true;
						
						Reader.CancelCheck();
						// Column indexes follow the SELECT: 0 is the date, 1 is the register, and
						// 2 to 5 are the store fields passed to PMagasin.
						msg.AppendFormat(LoadPack.Translate("{0:d} magasin {1} caisse {2}\n"), 
						                 SqlDataResult.DataReader.GetDateTime(0),
						                 ProcedureFormatage.PMagasin(ctx.UserParams, null, new object[]{SqlDataResult.DataReader.GetInt32(2), SqlDataResult.DataReader.GetString(3), SqlDataResult.DataReader.GetString(4), SqlDataResult.DataReader.GetString(5)}),
						                 SqlDataResult.DataReader.GetInt32(1));
					}
				};
				reader.Execute(ctx.ProgressTraitment);
				
				msg.AppendLine("<p>");
				msg.AppendLine("</p>");
				
				msg.AppendLine("<p class=\"sign\">");
				msg.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
				msg.AppendLine("</p>");
				
				OutArgs.Message = msg.ToString();
			}
			catch
			{
				OutArgs.IsError = true;
				
				// IsError is set before rethrowing so the outcome is recorded even though the
				// exception propagates.
				throw;
			}
		}
	}
	
	
	
	//Tache d'envoi
	public class TacheCronMajVentes : CronTacheWithArgs<CronArgsMajVente>
	{
		protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
		{
			OutArgs.IsError = false;
			
			StringBuilder sql = new StringBuilder();
			sql.Append("SELECT distinct date_vte, m.code_magasin, m.nom, m.ville, m.t_nomsociete, ");
			// Column 6 is n_detail minus n_maj and is read by the second query, where zero means
			// the day is up to date. Column 7 is the header id.
			sql.Append("e.caisse, e.n_detail - e.n_maj, e.no_entvte ");
			sql.Append("FROM entvte AS e ");
			sql.Append("LEFT JOIN magasin AS m USING(no_magasin) ");
			// If LastExecution is 10:00, t_lastmodif must be at or after 09:52, so edits just
			// before the previous run are scanned again. date_vte must be both within 30 days and
			// within 10 days, so the 10-day bound is the one that limits the rows.
			sql.AppendFormat("WHERE e.no_magasin IN({0}) and (e.t_lastmodif >= '{1}' and e.date_vte >= '{2}') and e.date_vte >= '{3}'",
			                 StringSQL.GenerationIN(_Configuration.ParameCaisse.ListMagasin),
			                 StringSQL.FormatSQLDate(LastExecution.AddMinutes(-8)),
			                 StringSQL.FormatSQLDate(DateTime.Now.AddDays(-30)),
			                 StringSQL.FormatSQLDate(DateTime.Now.AddDays(-10)));
			
			if (!_Configuration.ParameCaisse.AllCaisse)
			{
				// Both bounds are inclusive, for example CaisseDeb 1 and CaisseFin 3 keep
				// registers 1, 2 and 3.
				sql.AppendFormat(" AND caisse >= {0} AND caisse <= {1}", _Configuration.ParameCaisse.CaisseDeb, _Configuration.ParameCaisse.CaisseFin);
			}
			
			try
			{
				// Collects the header ids so the status query rereads exactly the rows found here.
				List<long> noEntVtes = new List<long>();
				
				StringBuilder msg = new StringBuilder();
				msg.AppendLine("<p class=\"hello\">");
				msg.AppendLine(LoadPack.Translate("Bonjour,"));
				msg.AppendLine("</p>");
				
				msg.AppendLine("<p>");
				msg.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
				msg.AppendLine("</p>");
				msg.AppendLine(LoadPack.Translate("Voici la liste des journées de ventes mises à jour :"));
				
				// These sentinels let the first row set both bounds. If there are no rows, DateFin
				// stays MinValue, which the check below relies on.
				_Configuration.ParameCaisse.DateDeb = DateTime.MaxValue;
				_Configuration.ParameCaisse.DateFin = DateTime.MinValue;
				
				ctx.SQLReader(sql.ToString(), delegate (SQLReaderResult data) {
				              	DateTime dtvte = data.DataReader.GetDateTime(0);
				              	if (_Configuration.ParameCaisse.DateDeb > dtvte)
				              	{
				              		_Configuration.ParameCaisse.DateDeb = dtvte;
				              	}
				              	
				              	if (_Configuration.ParameCaisse.DateFin < dtvte)
				              	{
				              		_Configuration.ParameCaisse.DateFin = dtvte;
				              	}
				              	
				              	noEntVtes.Add(data.DataReader.GetInt64(7));
				              });
				
				API.ULogInfo uloginfo = null;
				// No row was read, so the update is skipped and uloginfo stays null.
				if (_Configuration.ParameCaisse.DateFin == DateTime.MinValue)
				{
					msg.Append(LoadPack.Translate("Toutes les journées sont à jour"));
				}
				else
				{
					MAJJourneeNF525 maj = new MAJJourneeNF525(_Configuration.ParameCaisse);
					// The update runs over the DateDeb to DateFin span computed above, and its log
					// info is used later to add a link under each reported day.
					uloginfo = maj.MettreAJour(ctx);
				}
				
				// Blocks this task thread for 10 seconds before the status is reread.
				System.Threading.Thread.Sleep(10000);
				
				sql = new StringBuilder();
				sql.Append("SELECT distinct date_vte, m.code_magasin, m.nom, m.ville, m.t_nomsociete, ");
				sql.Append("e.caisse, e.n_detail - e.n_maj, e.no_entvte ");
				sql.Append("FROM entvte AS e ");
				sql.Append("LEFT JOIN magasin AS m USING(no_magasin) ");
				sql.AppendFormat("WHERE no_entvte IN({0})", StringSQL.GenerationIN(noEntVtes));
				
				ctx.SQLReader(sql.ToString(), delegate (SQLReaderResult data) {
				              	DateTime dtvte = data.DataReader.GetDateTime(0);
				              	
				              	String etat = LoadPack.Translate("Journée toujours en erreur");
				              	// Zero pending details means the day is up to date, and any other
				              	// value keeps the error label.
				              	if (data.DataReader.GetInt32(6) == 0)
				              	{
				              		etat = LoadPack.Translate("Journée à jour");
				              	}
				              	
				              	msg.AppendFormat(LoadPack.Translate("{0:d} magasin {1} caisse {2} ({3})\n"),
				                 dtvte,
				                 ProcedureFormatage.PMagasin(ctx.UserParams, null, new object[]{data.DataReader.GetInt32(1), data.DataReader.GetString(2), data.DataReader.GetString(3), data.DataReader.GetString(4)}),
				                 data.DataReader.GetInt32(5),
				                 etat);
				              	
				              	if (uloginfo != null)
				              	{
				              		// The same log link is appended after every reported day, and
				              		// only when the update ran.
				              		msg.Append(uloginfo.GetLien());
				              	}
				              });
				
				
				msg.AppendLine("<p>");
				msg.AppendLine("</p>");
				
				msg.AppendLine("<p class=\"sign\">");
				msg.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
				msg.AppendLine("</p>");
				
				OutArgs.Message = msg.ToString();
			}
			catch
			{
				OutArgs.IsError = true;
				
				throw;
			}
		}
	}
}
