/*
 * Handles one sale payment line (ModReg) and the helper types around it: seller records, voucher
 * lists and account summaries. A ModReg wraps a row (_ModReg) and works through the parent
 * MetierDebit. It turns entered amounts into the stored settlement Rg, converts between the shop
 * currency and foreign currencies, and keeps linked voucher, card and free-article lines
 * consistent as Rg changes. ListeBons loads a member's usable vouchers, newest expiry first.
 * EnComptes keeps running counts and totals as account entries are added.
 */
using ralrifen_GestionStock.Metier.Vente;
using ralrifen_GestionStock.QueVeuxTu;
using ralrifen_GestionStock.VenteController;
using ralrifen_GestionStock.VenteModele;
using ralrifen_GestionStock.VenteController.Debit;
using ralrifen_GestionStock.VenteView;
using ralrifen_Systeme;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Linq;
using RepMetier.MetierGraphForm;
using RepMetier.MetierTable;
using RepMetier.VMetier;
using TemplateObjet;
using TemplateObjet.API;
using ralrifen_Clients;
using LoadResources;
using Parametre;

namespace evroBex
{
	public partial class MetierDebit : CMetier
	{
		public partial class ModReg : MetierData
		{
			public decimal? ValeurDevise { get { return (decimal?)_ModReg["valeurdevise"]; } internal set { _ModReg["valeurdevise"] = value; } }
			public string TransacId { get { return (string)_ModReg["transacid"]; } set { _ModReg["transacid"] = value; } }
			public decimal? Taux { get { return (decimal?)_ModReg["taux"]; } internal set { _ModReg["taux"] = value; } }
			/// <summary>
			/// The payment type code is upper-cased so the labels below always carry it in
			/// capitals.
			/// </summary>
			public string Type_Reg { get { return ((string)_ModReg.GetTable("rev_reglement")["type_reg"]).ToUpper(); } }
			/// <summary>
			/// The stored short label goes through Style() and then string.Format, with the
			/// secondary currency name as argument {0}.
			/// </summary>
			private string _LibelleCourtReg { get { return string.Format(((string)_ModReg.GetTable("rev_reglement")["libellecourt"]).Style(), _MetierDebit._MetierJourneeVente.GetSecondeNomMonnaie()); } }
			private string _LibelleLongReg { get { return string.Format(((string)_ModReg.GetTable("rev_reglement")["libelle"]).Style(), _MetierDebit._MetierJourneeVente.GetSecondeNomMonnaie()); } }
			/// <summary>
			/// When the row has no libelledevise, the secondary currency name is used instead.
			/// </summary>
			public string LibelleDevise { get { return string.Format((string)_ModReg.GetTable("rev_reglement")["libelledevise"] == null ? _MetierDebit._MetierJourneeVente.GetSecondeNomMonnaie() : (string)_ModReg.GetTable("rev_reglement")["libelledevise"]); } }
			public string LibelleCourtReg { get { return Type_Reg + "-" + _LibelleCourtReg; } }
			public string LibelleLongReg { get { return Type_Reg + "-" + _LibelleLongReg; } }
			/// <summary>
			/// Returns a pair of [detail, ComportementReglement], and the first matching test wins:
			/// foreign value, deferred cheque date, sale-line label, voucher code, card code,
			/// automatic discount rate, or an empty string.
			/// </summary>
			public object[] DataReg
			{
				get
				{
					if ((ComportementReglement & ComportementReglement.Devise) != 0)
						return new object[] { ValeurDevise, ComportementReglement };
					else if ((ComportementReglement & ComportementReglement.ChequeDif) != 0)
						return new object[] { Date_Dif, ComportementReglement };
					else if (IsReg(ComportementReglement.CPFidelite))
						return new object[] { _MetierDebit.GetLigVteLibelle(), ComportementReglement };
					else if (IsReg(ComportementReglement.Acompte) ||
							IsReg(ComportementReglement.Avoir) ||
							IsReg(ComportementReglement.Arrhes) ||
							IsReg(ComportementReglement.Comptoir) ||
							IsReg(ComportementReglement.BonCadeau))
					{
						// Vouchers taken in use the return lookup and vouchers handed out use the
						// emission lookup; if neither finds a voucher, the detail is an empty
						// string.
						if (IsBonRetour)
						{
							MetierBon metierBon = GetMetierRetourBon();
							if (metierBon != null)
								return new object[] { metierBon.GetBonCode(), ComportementReglement };
							else
								return new object[] { "", ComportementReglement };
						}
						else
						{
							MetierBon metierBon = GetMetierEmissionBon();
							if (metierBon != null)
								return new object[] { metierBon.GetBonCode(), ComportementReglement };
							else
								return new object[] { "", ComportementReglement };
						}
					}
					else if (IsReg(ComportementReglement.PriseCPCartePlus) ||
							IsReg(ComportementReglement.PriseCPCarteMoins))
					{
						// A card still being created has no code yet.
						if (IsCreationCPCarte)
							return new object[] { "", ComportementReglement };
						else
							return new object[] { MetierCPCarte.GetCodeCode(), ComportementReglement };
					}
					else if ((ComportementReglement & ComportementReglement.Remise) == ComportementReglement.Remise &&
							(ComportementReglement & ComportementReglement.RemiseManuel) != ComportementReglement.RemiseManuel)
						return new object[] { GetP100Remise(), ComportementReglement };

					return new object[] { "", ComportementReglement };
				}
			}
			/// <summary>
			/// Deactivation always wins; otherwise a missing tagvalide value counts as valid.
			/// </summary>
			public bool TagValide
			{
				get
				{
					if (Desactivation)
						return false;
					return _TagValide;
				}
				internal set { _ModReg["tagvalide"] = value; }
			}
			internal bool _TagValide
			{
				get
				{
					if (Desactivation)
						return false;
					return (_ModReg["tagvalide"] == null || (bool)_ModReg["tagvalide"] == true);
				}
			}
			public bool Desactivation { get { return (_ModReg["desactivation"] != null && (bool)_ModReg["desactivation"] == true); } internal set { _ModReg["desactivation"] = value; } }

			/// <summary>
			/// Sets the verroutpe flag on the row; nothing shown here clears it.
			/// </summary>
			public void ActiveVerrouTPE()
			{
				_ModReg["verroutpe"] = true;
			}

			/// <summary>
			/// Terminal refund lines are only flagged as deactivated and stay in the list, and
			/// automatic discounts are left untouched. Other lines are removed along with any
			/// linked detail line, the promotion is revalidated as false when two or fewer payment
			/// lines remain, and loyalty is recalculated.
			/// </summary>
			public void Remove()
			{
				if (TypeReglement == ComportementReglement.RemboursementTPE)
				{
					Desactivation = true;
					return;
				}

				if (IsRemiseAuto)
					return;

				// Liaison Remise
				if (_ModReg["detvte"] != null)
				{
					_MetierDebit._LigVte.GetTables("detvte").Remove(((DetVte)_ModReg["detvte"])._DetVte);
				}
				_MetierDebit._LigVte.GetTables("modreg").Remove(_ModReg);
				if (_MetierDebit._LigVte.GetTables("modreg").Count <= 2)
					_MetierDebit.ValidePromo(false);

				_MetierDebit.AddFidelite();
			}

			/// <summary>
			/// Article discounts are recalculated first so the remaining figure is the detail total
			/// after discounts minus GetTotalReg(this).
			/// </summary>
			private decimal GetTotalRestant()
			{
				_MetierDebit.Calcule_Remise_Article();
				return _MetierDebit.GetTotalDetail() - _MetierDebit.GetTotalReg(this);
			}
			/// <summary>
			/// A null amount means "whatever is still due".
			/// </summary>
			private decimal GetMontant(decimal? Montant)
			{
				if (Montant == null)
					return GetTotalRestant();
				else
					return (decimal)Montant;
			}

			/// <summary>
			/// Converts a foreign amount into the shop currency. DeviseRien is matched on any of
			/// its bits and tested first; DeviseMemorise needs all its bits and uses the parity for
			/// No_Monnaies from DicParite. Results are rounded to TailleDecimal, and other types
			/// return the amount unchanged.
			/// </summary>
			private decimal DeviseVerMonMag(decimal Montant)
			{
				if ((ComportementReglement & ComportementReglement.DeviseRien) != 0)
				{
					if (_MetierDebit._MetierJourneeVente.MonnaiesSDMagasin != null)
						return _MetierDebit._MetierJourneeVente.MonnaiesMagasin.ToConvert(Montant, _MetierDebit._MetierJourneeVente.MonnaiesSDMagasin, _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
					else
						return Montant;
				}
				else if ((ComportementReglement & ComportementReglement.DeviseMemorise) == ComportementReglement.DeviseMemorise)
					return _MetierDebit._MetierJourneeVente.MonnaiesMagasin.ToConvert(GetMontant(Montant), _MetierDebit._MetierJourneeVente.DicParite[(long)No_Monnaies], _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
				else
					return Montant;
			}

			/// <summary>
			/// Same branches as DeviseVerMonMag, with the two currencies swapped in the ToConvert
			/// call.
			/// </summary>
			private decimal MonMagVerDevise(decimal Montant)
			{
				if ((ComportementReglement & ComportementReglement.DeviseRien) != 0)
				{
					if (_MetierDebit._MetierJourneeVente.MonnaiesSDMagasin != null)
						return _MetierDebit._MetierJourneeVente.MonnaiesSDMagasin.ToConvert(Montant, _MetierDebit._MetierJourneeVente.MonnaiesMagasin, _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
					else
						return Montant;
				}
				else if ((ComportementReglement & ComportementReglement.DeviseMemorise) == ComportementReglement.DeviseMemorise)
					return _MetierDebit._MetierJourneeVente.DicParite[(long)No_Monnaies].ToConvert(GetMontant(Montant), _MetierDebit._MetierJourneeVente.MonnaiesMagasin, _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
				else
					return Montant;
			}

			/// <summary>
			/// Takes an amount in the foreign currency (null means 0) and sets ValeurDevise, Rg and
			/// Taux. Taux is the shop-currency value of one foreign unit.
			/// </summary>
			public void SetDevise(decimal? Montant = null)
			{
				if (Montant == null)
					Montant = 0;

				if ((ComportementReglement & ComportementReglement.DeviseRien) != 0)
				{
					ValeurDevise = Montant;
					Rg = this.DeviseVerMonMag((decimal)Montant);
					Taux = this.DeviseVerMonMag(1);
				}
				else if ((ComportementReglement & ComportementReglement.DeviseMemorise) == ComportementReglement.DeviseMemorise)
				{
					// The remaining total is read before Rg changes. When the entered foreign
					// amount maps back onto what is due, Rg takes the exact remainder instead of a
					// rounded conversion.
					decimal total = GetTotalRestant();
					ValeurDevise = (decimal)Montant;
					Rg = this.DeviseVerMonMag((decimal)Montant);
					Taux = this.DeviseVerMonMag(1);
					TemplateObjet.ParamsControl.LocalComportement LocalComportement = _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement;
					// With DeviseSup the foreign value is rounded up to a whole unit (see
					// _MontantSup) before it is compared with the rounded-up conversion.
					if (LocalComportement.OptionVente.DeviseSup)
					{
						ValeurDevise = this._MontantSup(ValeurDevise);
						if (Math.Round((decimal)Montant, Parametre.CurrentUser.Params.Comportement.TailleDecimal) != Math.Round(_MetierDebit._DeviseSup(this.DeviseVerMonMag((decimal)Montant)), LocalComportement.TailleDecimal))
							Rg = this.DeviseVerMonMag((decimal)Montant);
						else
							Rg = total;
					}
					else
						if (Math.Round((decimal)Montant, LocalComportement.TailleDecimal) != this.DeviseVerMonMag((decimal)Montant))
							Rg = this.DeviseVerMonMag((decimal)Montant);
						else
							Rg = total;
				}
			}

			/// <summary>
			/// Reverse of SetDevise: the shop-currency amount becomes Rg and the foreign value is
			/// derived from it, rounded up to a whole unit when DeviseSup is set.
			/// </summary>
			private void SetMonMag(decimal? Montant = null)
			{
				if (Montant == null)
					Montant = 0;

				if ((ComportementReglement & ComportementReglement.DeviseRien) != 0)
				{
					ValeurDevise = this.MonMagVerDevise((decimal)Montant);
					Rg = (decimal)Montant;
				}
				else if ((ComportementReglement & ComportementReglement.DeviseMemorise) == ComportementReglement.DeviseMemorise)
				{
					ValeurDevise = this.MonMagVerDevise((decimal)Montant);
					Rg = (decimal)Montant;
					if (_MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.DeviseSup)
						ValeurDevise = this._MontantSup(ValeurDevise);
				}
			}

			/// <summary>
			/// Sets Rg from an entered amount, or from the remaining total when the amount is null,
			/// with rules per payment type. Types are checked in order, so the exact-type cases
			/// come before the Positive, Negative and currency flag tests.
			/// </summary>
			public void SetMontant(decimal? Montant = null)
			{
				if (this.TypeReglement == ComportementReglement.PriseCPCartePlus)
				{
					// Without a loaded card nothing happens. The amount is capped at the card
					// balance, so asking for 80 on a card holding 50 gives Rg = 50.
					if (MetierCPCarte != null)
					{
						if (Montant == null)
							Montant = this.GetMontant(Montant);
						if (Montant > MetierCPCarte.GetCPCarteValeur())
							Montant = MetierCPCarte.GetCPCarteValeur();

						this.Rg = (decimal)Montant;
					}
				}
				else if (this.TypeReglement == ComportementReglement.PriseCPCarteMoins)
				{
					// Money put on a card is always stored as a negative Rg, whatever sign is
					// entered.
					if (Montant == null)
						Montant = 0;
					if (!this.IsCreationCPCarte)
					{
						MetierCPCarte CPCarte = this.MetierCPCarte;
						OptionCP OptionCP = CPCarte.MetierCPParam.OptionCP;
						// The amount is capped so the card never goes above MaxValue. With a
						// maximum of 100 and a card holding 80, an entry of 30 becomes 20 and Rg
						// becomes -20. A card already above the maximum takes nothing.
						if (OptionCP.ValeurMax && (Math.Abs((decimal)Montant) + CPCarte.GetCPCarteValeur()) > OptionCP.MaxValue)
							Montant = Math.Max(0, OptionCP.MaxValue - CPCarte.GetCPCarteValeur());
					}
					this.Rg = -Math.Abs((decimal)Montant);
				}
				else if (this.TypeReglement == ComportementReglement.CPFidelite)
				{
					// Paying by loyalty or free article can overpay the sale. With a detail total
					// of 50 and 60 of payments, a negative free-article line of -10 is added. If
					// such a line already exists, it is updated to its own remaining figure, or
					// removed when nothing is left over.
					ModReg modReg = this._MetierDebit.RechercherReg(ComportementReglement.ArticleGratuit, "-");
					if (modReg == null)
					{
						this.Rg = this.GetMontant(Montant);
						decimal TotalArtGrat = this._MetierDebit.GetTotalDetail() - this._MetierDebit.GetTotalReg();
						if (TotalArtGrat < 0)
							this._MetierDebit.AddModReg(ComportementReglement.ArticleGratuit, TotalArtGrat, null);
					}
					else
					{
						// When the found line is this one, only its own Rg is set, so it does not
						// reprocess itself.
						if (!modReg.Equals(this))
						{
							this.Rg = this.GetMontant(Montant);
							decimal TotalArtGrat = modReg.GetTotalRestant();
							if (TotalArtGrat < 0)
								modReg.Rg = TotalArtGrat;
							else
								modReg.Remove();
						}
						else
							this.Rg = this.GetMontant(Montant);
					}
				}
				else if (this.TypeReglement == ComportementReglement.ArticleGratuit)
				{
					// Same balancing as for CPFidelite.
					ModReg modReg = this._MetierDebit.RechercherReg(ComportementReglement.ArticleGratuit, "-");
					if (modReg == null)
					{
						this.Rg = this.GetMontant(Montant);
						decimal TotalArtGrat = this._MetierDebit.GetTotalDetail() - this._MetierDebit.GetTotalReg();
						if (TotalArtGrat < 0)
							this._MetierDebit.AddModReg(ComportementReglement.ArticleGratuit, TotalArtGrat, null);
					}
					else
					{
						if (!modReg.Equals(this))
						{
							this.Rg = this.GetMontant(Montant);
							decimal TotalArtGrat = modReg.GetTotalRestant();
							if (TotalArtGrat < 0)
								modReg.Rg = TotalArtGrat;
							else
								modReg.Remove();
						}
						else
							this.Rg = this.GetMontant(Montant);
					}
				}
				else if ((this.ComportementReglement & ComportementReglement.Positive) != 0)
				{
					// A null amount takes what is due but never goes below 0. An entered amount is
					// stored as its absolute value.
					if (Montant == null)
					{
						decimal montant = this.GetTotalRestant();
						if (montant >= 0)
							this.Rg = montant;
						else
							this.Rg = 0;
					}
					else
						this.Rg = Math.Abs((decimal)Montant);
				}
				else if ((this.ComportementReglement & ComportementReglement.Negative) != 0)
				{
					// Mirror of the Positive case: a null amount takes what is due but never goes
					// above 0, and an entered amount is forced negative.
					if (Montant == null)
					{
						decimal montant = this.GetTotalRestant();
						if (montant <= 0)
							this.Rg = montant;
						else
							this.Rg = 0;
					}
					else
						this.Rg = -Math.Abs((decimal)Montant);
				}
				else if ((this.ComportementReglement & ComportementReglement.DeviseRien) != 0)
				{
					this.SetMonMag(this.GetMontant(Montant));
				}
				else if ((this.ComportementReglement & ComportementReglement.DeviseMemorise) != 0)
				{
					// A stored-currency payment with no currency chosen settles nothing.
					if (this.No_Monnaies != null)
					{
						this.SetMonMag(this.GetMontant(Montant));
					}
					else
						this.Rg = 0;
				}
				else
					this.Rg = this.GetMontant(Montant);
			}

			/// <summary>
			/// Rounds up to the next whole unit: 12.30 gives 13, 12 stays 12, -2.5 gives -2, and
			/// null gives 0.
			/// </summary>
			private decimal _MontantSup(decimal? montant)
			{
				if (montant == null)
					return 0;
				decimal res = Math.Truncate((decimal)montant);
				if (res < montant)
					res++;
				return res;
			}

			/// <summary>
			/// Discount share of the detail total, as a positive fraction: Rg -15 on a total of 150
			/// gives 0.1. A zero total gives 0.
			/// </summary>
			public decimal GetP100Remise()
			{
				decimal Montant = _MetierDebit.GetTotalDetail();
				if (Montant != 0)
					return Math.Abs(this.Rg / Montant);
				else
					return 0;
			}

			/// <summary>
			/// Accepts only rates above 0 and up to 1; anything else clears Rg. The rate is
			/// compared with the current one as strings at TailleDecimal, so an unchanged rate
			/// keeps the existing Rg. Otherwise Rg becomes total × rate under the discount rounding
			/// rule, for example 150 × 0.1 = 15.
			/// </summary>
			public void SetP100Remise(decimal P100)
			{
				if (P100 > 0 && P100 <= 1)
				{
					string P100String = P100.ToString("n" + _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
					string Remise = this.GetP100Remise().ToString("n" + _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
					if (P100String != Remise)
					{
						this.Rg = _MetierDebit._MetierJourneeVente.GetArrondiRemise().Round(_MetierDebit.GetTotalDetail() * P100, _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
					}
				}
				else
					this.Rg = 0;
			}

			#region Gestion du bon

			/// <summary>
			/// The loaded voucher is cached in the metierbon field. It is dropped, and null
			/// returned, when the linked table has no primary key or the voucher belongs to another
			/// payment line.
			/// </summary>
			public MetierBon GetMetierRetourBon()
			{
				bool? typebon = MetierBon.GetTypeBonRetour(this.ComportementReglement);
				if (typebon != null)
				{
					MetierBon MetierBon = _ModReg["metierbon"] as MetierBon;
					if (MetierBon == null)
						MetierBon = MetierBon.CreateBon(_ModReg.GetTable("bonlie"));
					if (!_ModReg.GetTable("bonlie").IsPrimaryKey || (MetierBon.GetBonNoModReg() != null && MetierBon.GetBonNoModReg() != this.No_ModReg))
					{
						_ModReg["metierbon"] = null;
						return null;
					}
					else
					{
						_ModReg["metierbon"] = MetierBon;
						return MetierBon;
					}
				}
				return null;
			}

			/// <summary>
			/// Unlike the return lookup, this builds a new MetierBon from the linked table on every
			/// call and caches nothing.
			/// </summary>
			public MetierBon GetMetierEmissionBon()
			{
				bool? typebon = MetierBon.GetTypeBonEmission(this.ComportementReglement);
				if (typebon != null)
				{
					return MetierBon.CreateBon(_ModReg.GetTable("bonlie"));
				}
				return null;
			}

			/// <summary>
			/// The linked table is switched to Copie only for CloneNew and then set back to
			/// Modification, so later writes go on as updates.
			/// </summary>
			internal void CloneBon()
			{
				MetierBon MetierBon = this.GetMetierEmissionBon();
				if (MetierBon != null)
				{
					TClassTable t = _ModReg.GetTable("bonlie");
					t.TypeRW = TypeRW.Copie;
					t.CloneNew();
					t.TypeRW = TypeRW.Modification;
				}
			}

			/// <summary>
			/// Only a voucher that is new or already tied to this payment line is considered, and
			/// only when Rg is negative; in every other case the result is null.
			/// </summary>
			public MetierBon GetMetierCreateBon(ContexteMetier ContexteMetier)
			{
				bool? typebon = MetierBon.GetTypeBonEmission(this.ComportementReglement);
				if (typebon != null)
				{
					TClassTable table = _ModReg.GetTable("bonlie");
					MetierBon MetierBon = MetierBon.CreateBon(table);
					if (MetierBon.IsCreation() || (MetierBon.GetBonNoModReg() != null && MetierBon.GetBonNoModReg() == this.No_ModReg))
					{
						if (this.Rg < 0)
						{
							// A new voucher is built only when the linked one is still being
							// created and its table is in Modification mode. It takes the sale
							// date, the shop currency and the amount -Rg (Rg -25 gives a 25
							// voucher), then is linked as Nouveau.
							if (MetierBon.IsCreation() && table.TypeRW == TypeRW.Modification)
							{
								MetierBon = new MetierBon();
								MetierBon.SetBonDateEmis(ContexteMetier, _MetierDebit._MetierJourneeVente.GetEntVteDateVte());
								MetierBon.SetBonNoMonnaies(_MetierDebit._MetierJourneeVente.MonnaiesMagasin.GetPariteNoMonnaies());
								MetierBon.SetBonMontant(-this.Rg);
								//Bon Avoir
								MetierBon.SetBonTypeBon(ContexteMetier, this.TypeReglement);
								MetierBon.SetBonLibelle(LoadPack.StringFormat("Création Automatique : {0:d}", MetierBon.GetBonDateEmis()));
								MetierBon.SetBonNoSiEntCdeCli((long?)table["no_si_entcdecli"]);

								this.SetBon(MetierBon, TypeRW.Nouveau);
							}
							return MetierBon;
						}
					}
				}
				return null;
			}

			/// <summary>
			/// The reading context is rebuilt from the sale line so the voucher links under it at
			/// index 0 with the given mode.
			/// </summary>
			internal void SetBon(MetierBon Bon, TypeRW TypeRW = TypeRW.Modification)
			{
				ContexteDeLecture ContexteDeLecture = ContexteDeLecture.ReBuildContexteDeLecture(new TClassTable[] { _MetierDebit._LigVte });
				this._ModReg.GetTable("bonlie").LienTClassTable(ContexteDeLecture, Bon, 0, TypeRW);
			}

			/// <summary>
			/// The order number is always stored on the line. For vouchers handed out it is also
			/// copied to the voucher, which GetMetierCreateBon may create at that moment.
			/// </summary>
			public void SetSiEntCdeCli(ContexteMetier ContexteMetier, long? No_SiEntCdeCli)
			{
				_ModReg["no_sientcdecli"] = No_SiEntCdeCli;
				if (!this.IsBonRetour)
				{
					MetierBon metierBon = GetMetierCreateBon(ContexteMetier);
					if (metierBon != null)
						metierBon.SetBonNoSiEntCdeCli(No_SiEntCdeCli);
				}
			}


			/// <summary>
			/// Gift and credit vouchers used for less than their value report what remains: a 50
			/// voucher with Rg 30 leaves 20, and the "will be lost" suffix is only added when Rg is
			/// above 0. An invalid line under a positive sales threshold reports the threshold, or
			/// an empty string when no return voucher is found.
			/// </summary>
			public string TextErreurReglement()
			{
				MetierBon MetierBon_Retour = this.GetMetierRetourBon();
				if (MetierBon_Retour != null && MetierBon_Retour.GetBonTypeBon() == TType_Bon.Cadeau && MetierBon_Retour.GetBonMontant() > this.Rg && this.Rg >= 0)
					return LoadPack.StringFormat(_MetierDebit._MetierJourneeVente.GetNumberFormatInfo(), "Le bon [{2}] est de {0:c}. Il reste encore {1:c} à utiliser",
							MetierBon_Retour.GetBonMontant(),
							MetierBon_Retour.GetBonMontant() - this.Rg,
							MetierBon_Retour.GetBonCode())
							+ (Rg > 0 ? ", sinon ils seront perdus.".Translate() : ".");
				else if (!this.TagValide && _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.SeuilRb > 0)
				{
					if (MetierBon_Retour != null)
						return LoadPack.StringFormat(this._MetierDebit._MetierJourneeVente.GetNumberFormatInfo(), "La vente doit être d'au-moins de {0:c} pour profiter de l'avantage  de {1} du bon [{2}]",
							_MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.SeuilRb,
							MetierBon_Retour.IsPourcentage() ? string.Format("{0:n0} %", MetierBon_Retour.GetBonP100()) : string.Format(this._MetierDebit._MetierJourneeVente.GetNumberFormatInfo(), "{0:c}", MetierBon_Retour.GetBonMontant()),
							MetierBon_Retour.GetBonCode());
				}

				else if (MetierBon_Retour != null && MetierBon_Retour.GetBonTypeBon() == TType_Bon.Avoir && MetierBon_Retour.GetBonMontant() > this.Rg && this.Rg >= 0)
					return LoadPack.StringFormat(_MetierDebit._MetierJourneeVente.GetNumberFormatInfo(), "Le bon [{2}] est de {0:c}. Il reste encore {1:c} à utiliser",
																											MetierBon_Retour.GetBonMontant(),
																											MetierBon_Retour.GetBonMontant() - this.Rg,
																											MetierBon_Retour.GetBonCode())
																											+ (Rg > 0 ? ", sinon ils seront perdus.".Translate() : ".");

				return "";
			}
			#endregion

			/// <summary>
			/// Only acts for PriseCPCarteMoins lines. An entered amount is copied straight into Rg,
			/// without the cap and sign rules of SetMontant.
			/// </summary>
			public void RechercheCPCarte(ContexteMetier ContexteMetier, string Code, decimal? Montant = null)
			{
				if (TypeReglement == ComportementReglement.PriseCPCarteMoins)
				{
					this.MetierCPCarte = MetierCPCarte.LoadFromCPCarte(ContexteMetier, Code);
					if (Montant != null)
						Rg = (decimal)Montant;
				}
			}

			/// <summary>
			/// Same as the code-based lookup, but finds the card by its number.
			/// </summary>
			public void RechercheCPCarte(ContexteMetier ContexteMetier, long No_CP_Carte, decimal? Montant = null)
			{
				if (TypeReglement == ComportementReglement.PriseCPCarteMoins)
				{
					this.MetierCPCarte = MetierCPCarte.LoadFromCPCarte(ContexteMetier, No_CP_Carte);
					if (Montant != null)
						Rg = (decimal)Montant;
				}
			}

			/// <summary>
			/// Gift information is stored as XML in infovte; when there is none, the field is
			/// cleared.
			/// </summary>
			internal void CalculInfoVte()
			{
				if (this.InfoCadeaux != null)
				{
					InfoVte infovte = new InfoVte();
					infovte.InfoCadeaux = this.InfoCadeaux;
					_ModReg["infovte"] = infovte.ToXml();
				}
				else
					_ModReg["infovte"] = null;
			}
		}


		/// <summary>
		/// Seller record kept as an object array ordered code, last name, first name, number. The
		/// user number is kept apart from it.
		/// </summary>
		public class Vendeur
		{
			private long _No_Rev_User;
			private object[] _Vendeur;
			/// <summary>
			/// Returns the array itself, so changes made by the caller show up in the properties
			/// below.
			/// </summary>
			public object[] GetAffichage()
			{
				return _Vendeur;
			}
			public Vendeur(object[] vendeur, long No_Rev_User)
			{
				_Vendeur = vendeur;
				_No_Rev_User = No_Rev_User;
			}
			public Vendeur(int Code_Vendeur, string Nom, string Prenom, long No_Vendeur, long No_Rev_User)
				: this(new object[] { Code_Vendeur, Nom, Prenom, No_Vendeur }, No_Rev_User)
			{
			}
			public int Code_Vendeur { get { return (int)_Vendeur[0]; } }
			public string Nom { get { return (string)_Vendeur[1]; } }
			public string Prenom { get { return (string)_Vendeur[2]; } }
			public long No_Vendeur { get { return (long)_Vendeur[3]; } }
			public long No_Rev_User { get { return _No_Rev_User; } }
		}

		/// <summary>
		/// Because these members hide List&lt;OBon&gt; with new rather than override it, they only
		/// apply when called through a ListeBons reference. Every removal method throws.
		/// </summary>
		public class ListeBons : List<OBon>
		{
			public ListeBons(DateTime DateVte)
				: base()
			{
				this._DateVte = DateVte;
			}
			public new void Add(OBon OBon)
			{
				base.Add(OBon);
			}
			public new void AddRange(IEnumerable<OBon> IOBons)
			{
				foreach (OBon OBon in IOBons)
					Add(OBon);
			}
			public new void Clear()
			{
				base.Clear();
			}
			public new void RemoveRange(int index, int count)
			{
				throw new Exception("Fonction OComptes non supportée");
			}
			public new void RemoveAt(int index)
			{
				throw new Exception("Fonction OComptes non supportée");
			}
			public new void RemoveAll(Predicate<OBon> OBon)
			{
				throw new Exception("Fonction OComptes non supportée");
			}
			public new void Remove(OBon OBon)
			{
				throw new Exception("Fonction OComptes non supportée");
			}
			/// <summary>
			/// Sorting always uses Comp, never the default comparer.
			/// </summary>
			public new void Sort()
			{
				base.Sort(new Comp());
			}

			private DateTime _DateVte;

			/// <summary>
			/// Orders by validity date in descending order. Vouchers with no expiry keep
			/// DateTime.MaxValue and so come first.
			/// </summary>
			private class Comp : IComparer<OBon>
			{
				public int Compare(OBon x, OBon y)
				{
					return -x.Date_Validite.CompareTo(y.Date_Validite);
				}
			}

			#region Static Methode

			/// <summary>
			/// Loads the member's active, unreturned vouchers issued on or before the sale date in
			/// the given currency, then sorts them. Validity is checked against one month before
			/// the sale, so a voucher that expired two weeks earlier is still listed.
			/// </summary>
			public static ListeBons LoadFromMembre(ContexteMetier ContexteMetier, long No_Membre, DateTime DateVte, long No_Monnaies)
			{
				ListeBons listeBons = new ListeBons(DateVte);

				ContexteMetier.SQLReader(
					String.Format("SELECT c.code, b.montant, b.type_bon, b.date_validite, b.date_emis, b.pourcentage " +
								"FROM bon AS b " +
								"LEFT JOIN code AS c ON(c.no_code = b.no_code) " +
								"WHERE b.no_membre = '{0}' AND b.quarantaine <> '{1}' AND (b.date_validite IS NULL OR b.date_validite >= '{4}') AND b.date_emis <= '{2}' AND b.n_retour = 0 AND b.no_monnaies = {3}"
								, No_Membre, (int)TypeQuarantaine.Actif, StringSQL.FormatSQLDate(DateVte), No_Monnaies, StringSQL.FormatSQLDate(DateVte.AddMonths(-1))),
					delegate (SQLReaderResult data)
					{
						OBon oBon = new OBon();
						oBon.Code = data.DataReader.GetString(0).Trim();
						oBon.Montant = data.DataReader.GetDecimal(1);
						oBon.TypeBon = (TType_Bon)data.DataReader.GetInt32(2);
						// Null validity and percentage columns keep the OBon defaults.
						if (!data.DataReader.IsDBNull(3))
							oBon.Date_Validite = data.DataReader.GetDateTime(3);
						oBon.Date_Emis = data.DataReader.GetDateTime(4);
						if (!data.DataReader.IsDBNull(5))
							oBon.P100 = data.DataReader.GetDecimal(5);
						listeBons.Add(oBon);
					});
				listeBons.Sort();
				return listeBons;
			}

			#endregion
		}

		public class OBon
		{
			public DateTime Date_Emis;
			/// <summary>
			/// MaxValue stands for "no expiry" and puts these vouchers first in the Comp sort.
			/// </summary>
			public DateTime Date_Validite = DateTime.MaxValue;
			public decimal Montant;
			public decimal? P100;
			public string Code;
			public TType_Bon TypeBon;
		}

		public partial class EnComptes : List<EnCompte>
		{
			public int NBAcompte { get { return _NBAcompte; } }
			public int NBArrhes { get { return _NBArrhes; } }
			public decimal TotalAcompte { get { return _TotalAcompte; } }
			public decimal TotalArrhes { get { return _TotalArrhes; } }
			public decimal TotalCredit { get { return _TotalCredit; } }
			public decimal TotalAvoir { get { return _TotalAvoir; } }
			public decimal TotalCheDifRestant { get { return _TotalCheDifRestant; } }
			public int NBAvoir { get { return _NBAvoir; } }
			public int NBCredit { get { return _NBCredit; } }
			public int NBChequeDif { get { return _NBChequeDif; } }

			public EnComptes(DateTime DateVte)
				: base()
			{
				this._DateVte = DateVte;
			}

			/// <summary>
			/// The payment type is masked with RegEnCompte so only the account bits decide the
			/// bucket. Each match bumps one count and adds Rg to its total.
			/// </summary>
			public new void Add(EnCompte OCompte)
			{
				base.Add(OCompte);
				switch ((ComportementReglement)((uint)OCompte.ComportementReglement & (uint)ComportementReglement.RegEnCompte))
				{
					case ComportementReglement.Avoir:
						_NBAvoir++;
						_TotalAvoir += OCompte.Rg;
						break;
					case ComportementReglement.Credit:
						_NBCredit++;
						_TotalCredit += OCompte.Rg;
						break;
					case ComportementReglement.Acompte:
						_NBAcompte++;
						_TotalAcompte += OCompte.Rg;
						break;
					case ComportementReglement.Arrhes:
						_NBArrhes++;
						_TotalArrhes += OCompte.Rg;
						break;
					default:
						// Every deferred cheque is counted, but only those dated after the sale
						// date add to the amount still outstanding.
						if ((OCompte.ComportementReglement & ComportementReglement.ChequeDif) == ComportementReglement.ChequeDif)
						{
							_NBChequeDif++;
							if (OCompte.Date_dif > _DateVte)
								_TotalCheDifRestant += OCompte.Rg;
						}
						break;
				}
			}

			#region Variable

			/// <summary>
			/// Counts and totals only grow through Add. Clearing or removing through the base List
			/// leaves them unchanged.
			/// </summary>
			private DateTime _DateVte;
			private decimal _TotalCredit;
			private decimal _TotalAvoir;
			private decimal _TotalAcompte;
			private decimal _TotalArrhes;
			private decimal _TotalCheDifRestant;
			private int _NBAvoir;
			private int _NBCredit;
			private int _NBChequeDif;
			private int _NBAcompte;
			private int _NBArrhes;

			#endregion
		}
	}
}
