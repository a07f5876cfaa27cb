using System;
using ralrifen_GestionStock;

namespace evroBex
{
	/// <summary>
	/// Data for an event that adds, returns, replaces or changes a line in a sale.
	/// </summary>
	public class AddVenteEventArgs: EventArgs
	{
		/// <summary>
		/// Code Interne scanné par le client
		/// </summary>
		public string Code = "";
		
		/// <summary>
		/// Action interne à appliquer (ajout / retourner / remplacer / modifier)
		/// </summary>
		public QueVeuxTu.TAction TAction;
		
		/// <summary>
		/// Quantité à ajouter.
		/// </summary>
		public int Qte;
		
		/// <summary>
		/// Pv passé au moment de l'action
		/// </summary>
		public decimal Pv;
		
		public AddVenteEventArgs ()
		{
		}
		
		/// <summary>
		/// Copies the four values as given; no checks are made on quantity or price.
		/// </summary>
		public AddVenteEventArgs(string Code, QueVeuxTu.TAction TAction, int Qte, decimal Pv)
		{
			this.Code = Code;
			this.TAction = TAction;
			this.Qte = Qte;
			this.Pv = Pv;
		}
	}
}
