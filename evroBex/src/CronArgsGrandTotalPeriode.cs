using System;
using TemplateObjet;

namespace evroBex
{
	/// <summary>
	/// Settings of a period total task, kept as XML.
	/// </summary>
	public class CronArgsGrandTotalPeriode : TemplateObjet.SerializableXml<CronArgsGrandTotalPeriode>
	{
		/// <summary>
		/// Date référence pour calculer les périodes.
		/// </summary>
		public DateTime DateRef = DateTime.Now;

		public CronArgsGrandTotalPeriode ()
		{
		}
	}
}
