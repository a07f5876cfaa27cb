/*
 * Computes the loyalty-card effect of the current sale and models the sale's payment and VAT rows.
 * StandardIFid.AddFidelite first calls CalculTotalCarte to get the eligible amount and quantity.
 * It then picks a threshold for the card's trigger and handles the card type (Fidelite, Point or
 * Remise). It writes the card counter fields and Tmp counters on the MetierDebit and applies the
 * advantage through GestionRemiseRF or a gift voucher. ModReg wraps a payment row whose Rg setter
 * calls the debit's AddFidelite when the amount changes, and whose Rg getter first runs the EvRg
 * handlers stored in that same row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ralrifen_Clients;
using ralrifen_GestionStock;
using ralrifen_Systeme;
using ralrifen_Systeme.Utilitaire;
using ralrifen_Systeme.Utilitaire.FidelisaApi;
using RepCommon;
using RepGestionBase;
using RepMetier;
using TemplateObjet;

namespace evroBex
{
	public partial class MetierDebit : CMetier
	{
		/// <summary>
		/// Keeps no state of its own apart from EvAddVente; everything is read from and written to
		/// the MetierDebit passed to each method.
		/// </summary>
		internal class StandardIFid : IFid
		{
			/// <summary>
			/// Raised in the Point branch to ask the listener to add a Fidelisa reward code as a
			/// sale line of quantity 1 at price 0.
			/// </summary>
			public event EventHandler<AddVenteEventArgs> EvAddVente;

			/// <summary>
			/// Article remises are recalculated first so each PVT is current. Then the eligible
			/// lines are summed and the existing "rf" remise is taken off the amount.
			/// </summary>
			public void CalculTotalCarte(MetierDebit MetierDebit, ref decimal MontantDeb, ref int QteDeb, TOptionCarte OptionCarte)
			{
				MetierDebit.Calcule_Remise_Article();
				// When the card excludes discounted sales and RechercherRemiseCaisse finds a till
				// remise, the sale earns nothing: both totals end at zero.
				if (OptionCarte.SansRemise && MetierDebit.RechercherRemiseCaisse(OptionCarte.SansRB))
				{
					MontantDeb = 0m;
					QteDeb = 0;
					return;
				}
				MontantDeb = 0m;
				QteDeb = 0;
				foreach (DetVte detVte in MetierDebit.GetDetVtes())
				{
					// Gift lines (InfoCadeaux set) never count toward the card.
					if (detVte.InfoCadeaux != null)
					{
						continue;
					}
					// With Filtre on, lines marked Non are skipped, and so are lines with an
					// unknown code unless ArtErr allows them.
					if (OptionCarte.Filtre && (detVte.OptionCarteComportement == OptionCarteComportement.Non || !OptionCarte.ArtErr && detVte.IsCodeInexistant()))
					{
						continue;
					}
					// SansSolde leaves sale or promo lines out of both totals.
					if (OptionCarte.SansSolde)
					{
						if (!detVte.IsSoldeOrPromo)
						{
							MontantDeb += detVte.PVT;
							QteDeb += detVte.QT_Vte;
						}
					}
					else
					{
						MontantDeb += detVte.PVT;
						QteDeb += detVte.QT_Vte;
					}
				}
				// The remise is subtracted but the total never crosses zero. For example, a total
				// of 30 less a remise of 45 gives -15, which becomes 0; a negative total is
				// clamped the same way from the other side.
				if (MontantDeb >= 0m)
				{
					MontantDeb -= MetierDebit.RechercherRemise(MetierDebit.RechercherReg("rf"));
					if (MontantDeb < 0m)
					{
						MontantDeb = 0m;
					}
				}
				else
				{
					MontantDeb -= MetierDebit.RechercherRemise(MetierDebit.RechercherReg("rf"));
					if (MontantDeb > 0m)
					{
						MontantDeb = 0m;
					}
				}
			}

			/// <summary>
			/// Walks the line one unit at a time. Each unit moves qtepalier by +1 or -1 (the sign
			/// of the quantity) and adds the unit's net price (PVT - RemiseTTC) / |QT_Vte|. It
			/// returns true as soon as qtepalier exceeds qtepalierMax, without valuing that unit.
			/// Example: QT 3, PVT 30, RemiseTTC 6, counter 8, max 10. Units one and two reach 10
			/// and add 8 each (16); unit three makes 11, so it returns true.
			/// </summary>
			private bool CalculArticle(MetierDebit MetierDebit, ref decimal MontantDebArticle, DetVte detvte, int qtepalierMax, ref int qtepalier)
			{
				int nbUnites = Math.Abs(detvte.QT_Vte);
				for (int i = 0; i < nbUnites; i++)
				{
					if (detvte.QT_Vte == 0)
					{
						continue;
					}
					qtepalier += detvte.QT_Vte / Math.Abs(detvte.QT_Vte);
					if (qtepalier > qtepalierMax)
					{
						return true;
					}
					MontantDebArticle += (detvte.PVT - detvte.RemiseTTC) / Math.Abs(detvte.QT_Vte);
				}
				return false;
			}

			/// <summary>
			/// Without a card, or when MiseAJourDate on the card fails, all card bonuses are
			/// cancelled. When a threshold is reached, N_Article, Vente, N_Passage and
			/// MontantCadeaux mostly receive the negated stored card counters plus any leftover.
			/// When none is reached, they receive this sale's own totals.
			/// </summary>
			public void AddFidelite(MetierDebit MetierDebit)
			{
				if (!MetierDebit.IsCarte() || !MetierDebit.MetierCarteClient.MiseAJourDate(MetierDebit._MetierJourneeVente.GetEntVteNoMagasin(), MetierDebit._MetierJourneeVente.GetEntVteDateVte()))
				{
					MetierDebit.AnnuleBonusCarte();
					return;
				}
				MetierCarteClient metierCarteClient = MetierDebit.MetierCarteClient;
				int carteClientNArticle = metierCarteClient.GetCarteClientNArticle();
				decimal carteClientVente = metierCarteClient.GetCarteClientVente();
				int carteClientNPassage = metierCarteClient.GetCarteClientNPassage();
				decimal carteClientMontantCadeaux = metierCarteClient.GetCarteClientMontantCadeaux();
				MetierTypeCarteClient metierTypeCarteClient = metierCarteClient.MetierTypeCarteClient;
				TOptionCarte optionCarte = metierTypeCarteClient.GetOptionCarte();
				decimal montantDeb = 0m;
				int qteDeb = 0;
				// The temp copies become the running values used for the threshold lookup;
				// montantDeb and qteDeb keep this sale's figures only.
				CalculTotalCarte(MetierDebit, ref montantDeb, ref qteDeb, optionCarte);
				decimal temptotalmontantDeb = montantDeb;
				int temptotalqteDeb = qteDeb;
				// The ticket message is cleared so that only the Message advantage leaves one set.
				MetierDebit.SetLigVteMessage(null);
				switch (optionCarte.ActionCarte)
				{
				case TypeCarte.Fidelite:
				{
					TFidelite optionFidelite = metierTypeCarteClient.GetOptionFidelite();
					// NoDebitEncours keeps this sale out of the threshold value, leaving only the
					// stored counters for the triggers that add them.
					if (optionFidelite.NoDebitEncours)
					{
						temptotalmontantDeb = 0m;
						temptotalqteDeb = 0;
					}
					decimal montantCadeaux = 0m;
					decimal tmpnouveauMontant = 0m;
					int idxpallier = -1;
					// Article and Vente add the stored card counter to this sale, Ninja and
					// VenteCompteurReset use this sale alone, and Passage counts visits.
					// tmpnouveauMontant keeps the value for the repeat multiple below.
					switch (optionFidelite.Declancheur)
					{
					case Declancheur.Article:
						temptotalqteDeb += carteClientNArticle;
						idxpallier = optionFidelite.ReturnPalier(temptotalqteDeb);
						tmpnouveauMontant = temptotalqteDeb;
						break;
					case Declancheur.Ninja:
						idxpallier = optionFidelite.ReturnPalier(temptotalqteDeb);
						tmpnouveauMontant = temptotalqteDeb;
						break;
					case Declancheur.Vente:
						temptotalmontantDeb += carteClientVente;
						idxpallier = optionFidelite.ReturnPalier(temptotalmontantDeb);
						tmpnouveauMontant = temptotalmontantDeb;
						break;
					case Declancheur.VenteCompteurReset:
						idxpallier = optionFidelite.ReturnPalier(temptotalmontantDeb);
						tmpnouveauMontant = temptotalmontantDeb;
						break;
					case Declancheur.Passage:
					{
						int nbPassages = carteClientNPassage;
						// This visit counts only when both quantity and amount are positive and
						// NoDebitEncours is off. For example, 4 stored visits plus a sale of 2
						// items for 25 looks up 5.
						if (qteDeb > 0 && montantDeb > 0m && !optionFidelite.NoDebitEncours)
						{
							nbPassages++;
						}
						idxpallier = optionFidelite.ReturnPalier(nbPassages);
						tmpnouveauMontant = nbPassages;
						break;
					}
					// Bonuses are cancelled and idxpallier stays -1, so the no-threshold branch
					// below also runs.
					default:
						MetierDebit.AnnuleBonusCarte();
						break;
					}
					decimal montant = 0m;
					Nullable<decimal> pour = null;
					decimal nouvSoldMontCad = 0m;
					// -1 means no threshold was reached.
					if (idxpallier != -1)
					{
						int idxMultiple = 1;
						// On the last threshold with Repeat, the multiple is how many times the
						// threshold fits. A threshold of 10 and a value of 27 give 2.
						if (idxpallier == optionFidelite.NbPalier - 1 && optionFidelite.Repeat && optionFidelite.Paliers[idxpallier] > 0m)
						{
							idxMultiple = Convert.ToInt32(Math.Truncate(tmpnouveauMontant / optionFidelite.Paliers[idxpallier]));
						}
						switch (optionFidelite.Avantage)
						{
						case Avantage.Cadeaux:
						{
							montant = optionFidelite.ListMontant[idxpallier] * idxMultiple;
							break;
						}
						case Avantage.Remise:
						{
							// In strict item counting, only the units still needed to complete the
							// threshold are valued. The percentage then applies to stored sales
							// plus that partial amount.
							if (optionFidelite.CompteurStrict && optionFidelite.Declancheur == Declancheur.Article)
							{
								switch (optionFidelite.Declancheur)
								{
								case Declancheur.Article:
								{
									// qtePalierMax is the number of items the threshold uses up. qtePalier
									// starts from the card's item count, so only the units still
									// missing to reach the threshold are valued.
									int qtePalierMax = idxMultiple * Convert.ToInt32(Math.Truncate(optionFidelite.Paliers[idxpallier]));
									int qtePalier = carteClientNArticle;
									foreach (DetVte detVte in MetierDebit.GetDetVtes())
									{
										// Unlike CalculTotalCarte, gift lines are skipped here
										// only when Filtre is on.
										if (detVte.InfoCadeaux != null && optionCarte.Filtre)
										{
											continue;
										}
										// Sale or promo lines are skipped under SansSolde, and the
										// scan stops once CalculArticle reports the threshold
										// exceeded.
										if (optionCarte.SansSolde)
										{
											if (detVte.IsSoldeOrPromo || !CalculArticle(MetierDebit, ref nouvSoldMontCad, detVte, qtePalierMax, ref qtePalier))
											{
												continue;
											}
											break;
										}
										if (CalculArticle(MetierDebit, ref nouvSoldMontCad, detVte, qtePalierMax, ref qtePalier))
										{
											break;
										}
									}
									// Rounded to TailleDecimal by the card's Arrondi. For example,
									// stored 80 plus 20 valued at 10% gives 10.
									if (nouvSoldMontCad > 0m)
									{
										montant = optionFidelite.Arrondi.Round((carteClientVente + nouvSoldMontCad) * optionFidelite.ListPourcentage[idxpallier] / 100.0m, MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
									}
									else
									{
										montant = 0m;
									}
									break;
								}
								}
							}
							else if (montantDeb > 0m)
							{
								// Percentage of stored sales plus this sale's eligible amount; a
								// sale of zero or less earns nothing.
								montant = optionFidelite.Arrondi.Round((carteClientVente + montantDeb) * optionFidelite.ListPourcentage[idxpallier] / 100.0m, MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
							}
							else
							{
								montant = 0m;
							}
							break;
						}
						case Avantage.Bon:
						{
							// Bon keeps only the rate as a fraction (15 becomes 0.15), later
							// passed as the second argument of AddCadeauBonEnFin.
							montant = optionFidelite.ListPourcentage[idxpallier] / 100.0m;
							break;
						}
						case Avantage.BonIp:
						{
							// BonIp records the rate in pour and values it on this sale only, not
							// on stored sales.
							pour = optionFidelite.ListPourcentage[idxpallier] / 100.0m;
							montant = optionFidelite.Arrondi.Round(montantDeb * optionFidelite.ListPourcentage[idxpallier] / 100.0m, MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
							break;
						}
						case Avantage.Message:
						{
							// Message sets no amount, so montant stays 0 and the zero-amount path
							// below applies.
							MetierDebit.SetLigVteMessage(optionFidelite.MessageTicket);
							break;
						}
						}
						if (optionFidelite.Cadeau)
						{
							// Gift points per threshold times the multiple go to _Totalpoint.
							MetierDebit._Totalpoint = Convert.ToInt32(optionFidelite.PointCadeaux[idxpallier] * idxMultiple);
						}
						// Without Reset, the counters keep what exceeds the threshold. With 8
						// stored items and 5 sold against a threshold of 10, N_Article = 5 - 10 =
						// -5, leaving 3 on the stored 8.
						if (!optionFidelite.Reset)
						{
							switch (optionFidelite.Declancheur)
							{
							case Declancheur.Article:
								MetierDebit.N_Article = Convert.ToInt32(Math.Truncate(qteDeb - optionFidelite.Paliers[idxpallier] * idxMultiple));
								if (optionFidelite.CompteurStrict)
								{
									// In strict counting, the part of this sale used to reach the
									// threshold is taken out of Vente.
									MetierDebit.Vente = 0m - carteClientVente + montantDeb - nouvSoldMontCad;
								}
								else
								{
									MetierDebit.Vente = 0m - carteClientVente;
								}
								break;
							case Declancheur.Vente:
								MetierDebit.N_Article = -carteClientNArticle;
								// For example, 70 stored plus 50 sold against 100 gives Vente = 50
								// - 100 = -50, leaving 20.
								MetierDebit.Vente = montantDeb - optionFidelite.Paliers[idxpallier] * idxMultiple;
								break;
							case Declancheur.Passage:
							{
								MetierDebit.N_Article = -carteClientNArticle;
								int passageEnCours = 0;
								if (qteDeb > 0 && montantDeb > 0m)
								{
									passageEnCours++;
								}
								// In strict counting, when visits including this one pass the
								// threshold, this sale's amount stays in Vente.
								if (optionFidelite.CompteurStrict && carteClientNPassage + passageEnCours > optionFidelite.Paliers[idxpallier] * idxMultiple)
								{
									MetierDebit.Vente = 0m - carteClientVente + montantDeb;
								}
								else
								{
									MetierDebit.Vente = 0m - carteClientVente;
								}
								break;
							}
							default:
								MetierDebit.N_Article = -carteClientNArticle;
								MetierDebit.Vente = 0m - carteClientVente;
								break;
							}
							if (optionFidelite.CompteurStrict && optionFidelite.Declancheur == Declancheur.Passage)
							{
								// A threshold of 5 gives N_Passage = 1 - 5 = -4.
								MetierDebit.N_Passage = Convert.ToInt32(Math.Truncate(1m - optionFidelite.Paliers[idxpallier] * idxMultiple));
							}
							else
							{
								MetierDebit.N_Passage = -carteClientNPassage;
							}
							MetierDebit.MontantCadeaux = -carteClientMontantCadeaux;
						}
						else
						{
							// Reset negates all four stored counters, clearing the card once a
							// threshold is reached.
							MetierDebit.N_Article = -metierCarteClient.GetCarteClientNArticle();
							MetierDebit.N_Passage = -metierCarteClient.GetCarteClientNPassage();
							MetierDebit.MontantCadeaux = -metierCarteClient.GetCarteClientMontantCadeaux();
							MetierDebit.Vente = -metierCarteClient.GetCarteClientVente();
						}
						// Existing gift vouchers are removed before the advantage is applied
						// again.
						MetierDebit.RemoveCadeauBon();
						if (montant != 0m)
						{
							// Without Cheque, and for advantages other than Bon, the amount
							// becomes the "rf" remise after ControlRemise checks it against
							// montantDeb. Otherwise it is added as a gift voucher at the end of
							// the sale.
							if (!optionFidelite.Cheque && optionFidelite.Avantage != Avantage.Bon)
							{
								MetierDebit.GestionRemiseRF(MetierDebit.ControlRemise(montant, montantDeb), pour);
							}
							else
							{
								switch (optionFidelite.Avantage)
								{
								case Avantage.Bon:
									MetierDebit.AddCadeauBonEnFin(null, montant);
									break;
								default:
									MetierDebit.AddCadeauBonEnFin(montant);
									break;
								}
							}
						}
						else if (!optionFidelite.Cheque && optionFidelite.Avantage != Avantage.Bon)
						{
							// A zero advantage resets the "rf" remise to 0.
							MetierDebit.GestionRemiseRF(0m);
						}
						// Triggers that do not accumulate leave the Tmp counters at zero. The
						// others record this sale, and a visit counts only for a positive quantity
						// and amount.
						switch (optionFidelite.Declancheur)
						{
						case Declancheur.Aucun:
						case Declancheur.Ninja:
						case Declancheur.VenteCompteurReset:
						case Declancheur.Bon:
							MetierDebit.TmpN_Article = 0;
							MetierDebit.TmpVente = 0m;
							MetierDebit.TmpMontantCadeaux = 0m;
							MetierDebit.TmpN_Passage = 0;
							break;
						default:
							MetierDebit.TmpN_Article = qteDeb;
							MetierDebit.TmpVente = montantDeb;
							MetierDebit.TmpMontantCadeaux = montantCadeaux;
							if (qteDeb > 0 && montantDeb > 0m)
							{
								MetierDebit.TmpN_Passage = 1;
							}
							else
							{
								MetierDebit.TmpN_Passage = 0;
							}
							break;
						}
					}
					else
					{
						// With no threshold reached, accumulating triggers write this sale's
						// figures into the counters after cancelling bonuses.
						switch (optionFidelite.Declancheur)
						{
						case Declancheur.Aucun:
						case Declancheur.Ninja:
						case Declancheur.VenteCompteurReset:
						case Declancheur.Bon:
							MetierDebit.AnnuleBonusCarte();
							break;
						default:
							MetierDebit.AnnuleBonusCarte();
							MetierDebit.N_Article = qteDeb;
							MetierDebit.Vente = montantDeb;
							MetierDebit.MontantCadeaux = montantCadeaux;
							if (qteDeb > 0 && montantDeb > 0m)
							{
								MetierDebit.N_Passage = 1;
							}
							else
							{
								MetierDebit.N_Passage = 0;
							}
							break;
						}
					}
					// Fidelity cards carry no points.
					MetierDebit.SetNPoint(0);
					break;
				}
				case TypeCarte.Point:
				{
					metierCarteClient.GetPointFlottantRestant(MetierDebit._MetierJourneeVente.GetEntVteDateVte());
					decimal pointspos = 0m;
					int idxpallier2 = -1;
					TPoint optionPoint = metierTypeCarteClient.GetOptionPoint();
					// APoint is added to the amount before the threshold lookup.
					temptotalmontantDeb += optionPoint.APoint;
					switch (optionPoint.Declancheur)
					{
					case Declancheur.Article:
						temptotalqteDeb += carteClientNArticle;
						// Absolute values are used for the lookup so returns reach thresholds too;
						// the sign comes back through idxMultiple2.
						idxpallier2 = optionPoint.ReturnPalier(Math.Abs(temptotalqteDeb));
						pointspos = temptotalqteDeb;
						break;
					case Declancheur.Ninja:
						idxpallier2 = optionPoint.ReturnPalier(Math.Abs(temptotalqteDeb));
						pointspos = temptotalqteDeb;
						break;
					case Declancheur.Vente:
						temptotalmontantDeb += carteClientVente;
						idxpallier2 = optionPoint.ReturnPalier(Math.Abs(temptotalmontantDeb));
						pointspos = temptotalmontantDeb;
						break;
					case Declancheur.VenteCompteurReset:
						idxpallier2 = optionPoint.ReturnPalier(Math.Abs(temptotalmontantDeb));
						pointspos = temptotalmontantDeb;
						break;
					case Declancheur.Passage:
					{
						int nbPassages = carteClientNPassage;
						if (temptotalqteDeb > 0 && temptotalmontantDeb > 0m)
						{
							nbPassages++;
						}
						idxpallier2 = optionPoint.ReturnPalier(nbPassages);
						pointspos = nbPassages;
						break;
					}
					default:
						MetierDebit.AnnuleBonusCarte();
						break;
					}
					if (idxpallier2 != -1)
					{
						int idxMultiple2 = 1;
						// A negative value gives a multiple of -1. With Repeat, truncation keeps
						// the sign: -25 against 10 gives -2.
						if (pointspos < 0m)
						{
							idxMultiple2 = -1;
						}
						if (idxpallier2 == optionPoint.NbPalier - 1 && optionPoint.Repeat && optionPoint.Paliers[idxpallier2][0] > 0m)
						{
							idxMultiple2 = Convert.ToInt32(Math.Truncate(pointspos / optionPoint.Paliers[idxpallier2][0]));
						}
						// Paliers[i][0] is the threshold and [1] the points it gives. Threshold 10
						// worth 5 points, with a value of 27 and Repeat, gives 2 × 5 = 10.
						int pointsPalier = Convert.ToInt32(optionPoint.Paliers[idxpallier2][1] * idxMultiple2);
						// Under NoDebitEncours no points are credited for the sale, though the
						// counters below are still updated.
						if (optionPoint.NoDebitEncours)
						{
							MetierDebit._Totalpoint = 0;
						}
						else
						{
							MetierDebit._Totalpoint = pointsPalier;
						}
						if (!optionPoint.Reset)
						{
							switch (optionPoint.Declancheur)
							{
							case Declancheur.Article:
								MetierDebit.N_Article = Convert.ToInt32(Math.Truncate(qteDeb - optionPoint.Paliers[idxpallier2][0] * idxMultiple2));
								MetierDebit.Vente = 0m - carteClientVente;
								break;
							case Declancheur.Vente:
								MetierDebit.N_Article = -carteClientNArticle;
								MetierDebit.Vente = montantDeb - optionPoint.Paliers[idxpallier2][0] * idxMultiple2;
								break;
							default:
								MetierDebit.N_Article = -carteClientNArticle;
								MetierDebit.Vente = 0m - carteClientVente;
								break;
							}
							MetierDebit.N_Passage = -carteClientNPassage;
							MetierDebit.MontantCadeaux = -carteClientMontantCadeaux;
						}
						else
						{
							MetierDebit.N_Article = -metierCarteClient.GetCarteClientNArticle();
							MetierDebit.N_Passage = -metierCarteClient.GetCarteClientNPassage();
							MetierDebit.MontantCadeaux = -metierCarteClient.GetCarteClientMontantCadeaux();
							MetierDebit.Vente = -metierCarteClient.GetCarteClientVente();
						}
						// SetNPoint runs only when the point value differs from N_PointFull.
						if (MetierDebit.N_PointFull != pointsPalier)
						{
							MetierDebit.SetNPoint(pointsPalier);
						}
					}
					else
					{
						switch (optionPoint.Declancheur)
						{
						case Declancheur.Aucun:
						case Declancheur.Ninja:
						case Declancheur.VenteCompteurReset:
						case Declancheur.Bon:
							MetierDebit.AnnuleBonusCarte();
							break;
						default:
							MetierDebit.N_Article = qteDeb;
							MetierDebit.Vente = montantDeb;
							MetierDebit.SetNPoint(0);
							if (qteDeb > 0 && montantDeb > 0m)
							{
								MetierDebit.N_Passage = 1;
							}
							else
							{
								MetierDebit.N_Passage = 0;
							}
							break;
						}
					}
					// Only the first Fidelisa gain is used, and not when GetLigVteExterieur is
					// set. A missing discount or price defaults to "0", and both are parsed with
					// the invariant culture.
					if (metierCarteClient.Gains != null && metierCarteClient.Gains.Gain.Count > 0 && !MetierDebit.GetLigVteExterieur())
					{
						ralrifen_Systeme.Utilitaire.FidelisaApi.Gain gain = metierCarteClient.Gains.Gain[0];
						if (gain.discount == null)
						{
							gain.discount = "0";
						}
						if (gain.price == null)
						{
							gain.price = "0";
						}
						decimal montantFidelisa = 0m;
						Nullable<decimal> pourFidelisa = null;
						if (gain.uuid != null)
						{
							// A zero price means a percentage of this sale: a discount of 10 on 50
							// gives 5. Otherwise the price is a fixed amount, and pourFidelisa
							// stays null.
							montantFidelisa = optionPoint.Arrondi.Round((Convert.ToDecimal(gain.price, CultureInfo.InvariantCulture) == 0m) ? (montantDeb * Convert.ToDecimal(gain.discount, CultureInfo.InvariantCulture) / 100.0m) : Convert.ToDecimal(gain.price, CultureInfo.InvariantCulture), MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
							pourFidelisa = ((Convert.ToDecimal(gain.price, CultureInfo.InvariantCulture) == 0m) ? new Nullable<decimal>(Convert.ToDecimal(gain.discount, CultureInfo.InvariantCulture) / 100.0m) : null);
						}
						if (montantFidelisa == 0m)
						{
							// A zero amount makes the gain an item code, compared without leading
							// zeros. It is added only when no matching line at price 0 and
							// quantity 1 exists, and the code is then cleared.
							if (gain.code != null)
							{
								gain.code = gain.code.TrimStart('0');
								bool ajouterArticleFidelisa = true;
								foreach (DetVte detVte in MetierDebit.GetDetVtes())
								{
									if (detVte.Code.TrimStart('0') == gain.code && detVte.PVT == 0m && detVte.QT_Vte == 1)
									{
										ajouterArticleFidelisa = false;
										break;
									}
								}
								if (ajouterArticleFidelisa)
								{
									EvAddVente?.Invoke(MetierDebit, new AddVenteEventArgs(gain.code, QueVeuxTu.TAction.Fidelisa, 1, 0m));
									gain.code = null;
								}
							}
						}
						else if (montantFidelisa <= montantDeb)
						{
							// The amount is applied only when it does not exceed the sale, and the
							// resulting payment row carries the gain; a larger amount is dropped.
							ModReg remiseFidelisa = MetierDebit.GestionRemiseRF(montantFidelisa, pourFidelisa);
							if (remiseFidelisa != null)
							{
								remiseFidelisa.Gain = gain;
							}
						}
						else
						{
							montantFidelisa = 0m;
						}
						if (montantFidelisa == 0m)
						{
							// With no usable amount, the "rf" remise is reset to 0.
							MetierDebit.GestionRemiseRF(0m);
						}
					}
					else if (optionPoint.AffectationAuto)
					{
						// AffectationAuto picks the gift with the highest point cost not above the
						// total, among gifts with an amount or percentage. With 100 points and
						// gifts at 50, 80 and 120, it picks 80.
						MetierCarteClient.InfoCadeaux infoCadeaux = new MetierCarteClient.InfoCadeaux
						{
							Point = 0
						};
						int totalPoint = MetierDebit.GetTotalPoint();
						foreach (MetierCarteClient.InfoCadeaux cadeau in metierCarteClient.GetCadeaux())
						{
							if (cadeau.Montant.HasValue || cadeau.Pourcentage.HasValue)
							{
								int pointsCadeau = cadeau.Point;
								if (pointsCadeau <= totalPoint && infoCadeaux.Point < pointsCadeau)
								{
									infoCadeaux = cadeau;
								}
							}
						}
						ModReg mr = MetierDebit.RechercherRemise(ComportementReglement.InfoCadeaux);
						// The gift is assigned only when its point value changes, since the
						// InfoCadeaux setter reads Rg and so runs the EvRg handlers.
						if (mr.InfoCadeaux == null || mr.InfoCadeaux.Point != infoCadeaux.Point)
						{
							mr.InfoCadeaux = infoCadeaux;
						}
					}
					switch (optionPoint.Declancheur)
					{
					case Declancheur.Aucun:
					case Declancheur.Ninja:
					case Declancheur.VenteCompteurReset:
					case Declancheur.Bon:
						MetierDebit.TmpN_Article = 0;
						MetierDebit.TmpVente = 0m;
						MetierDebit.TmpMontantCadeaux = 0m;
						MetierDebit.TmpN_Passage = 0;
						break;
					default:
						// As for fidelity cards, except TmpMontantCadeaux is always 0 here.
						MetierDebit.TmpN_Article = qteDeb;
						MetierDebit.TmpVente = montantDeb;
						MetierDebit.TmpMontantCadeaux = 0m;
						if (qteDeb > 0 && montantDeb > 0m)
						{
							MetierDebit.TmpN_Passage = 1;
						}
						else
						{
							MetierDebit.TmpN_Passage = 0;
						}
						break;
					}
					break;
				}
				case TypeCarte.Remise:
				{
					TRemise optionRemise = metierTypeCarteClient.GetOptionRemise();
					// The card's percentage applies to the absolute total and the sign is
					// restored: -40 at 10% gives -4. The rate is passed as a fraction, then
					// CompteurAZero runs. A zero total cancels bonuses.
					if (temptotalmontantDeb != 0m)
					{
						MetierDebit.GestionRemiseRF(optionRemise.Arrondi.Round(Math.Abs(temptotalmontantDeb) * metierCarteClient.GetCarteClientPRemise() / 100.0m, MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal) * ((temptotalmontantDeb >= 0m) ? 1 : (-1)), metierCarteClient.GetCarteClientPRemise() / 100.0m);
						MetierDebit.CompteurAZero();
						break;
					}
					MetierDebit.AnnuleBonusCarte();
					break;
				}
				}
			}
		}

		[Serializable]
		public partial class ModReg : MetierData
		{
			/// <summary>
			/// The payment row behind every property. Besides data columns, it holds objects under
			/// keys such as gain, infocadeaux, metiercpcarte, evrg and locking.
			/// </summary>
			internal readonly TClassTable _ModReg;

			private readonly MetierDebit _MetierDebit;

			public MetierDebit MetierDebit => _MetierDebit;

			public long? No_ModReg => (long?)_ModReg["no_modreg"];

			public long No_Reglement => (long)_ModReg["no_reglement"];

			public long? No_CP_Carte => (long?)_ModReg["no_cp_carte"];

			/// <summary>
			/// Read from the linked rev_reglement row.
			/// </summary>
			public long? No_Monnaies => (long?)_ModReg.GetTable("rev_reglement")["no_monnaies"];

			public ComportementReglement ComportementReglement => (ComportementReglement)_ModReg.GetTable("rev_reglement")["flag"];

			/// <summary>
			/// Only the Bon, CarteCadeaux and InfoCadeaux bits are kept.
			/// </summary>
			public ComportementReglement TypeReglement => ComportementReglement & (ComportementReglement.Bon | ComportementReglement.CarteCadeaux | ComportementReglement.InfoCadeaux);

			/// <summary>
			/// Manual and automatic remises are told apart by the ReglerAuto bit.
			/// </summary>
			public bool IsRemiseManuel
			{
				get
				{
					if ((ComportementReglement & ComportementReglement.Remise) == ComportementReglement.Remise)
					{
						return (ComportementReglement & ComportementReglement.ReglerAuto) != ComportementReglement.ReglerAuto;
					}
					return false;
				}
			}

			public bool IsRemiseAuto
			{
				get
				{
					if ((ComportementReglement & ComportementReglement.Remise) == ComportementReglement.Remise)
					{
						return (ComportementReglement & ComportementReglement.ReglerAuto) == ComportementReglement.ReglerAuto;
					}
					return false;
				}
			}

			public bool IsRemise => (ComportementReglement & ComportementReglement.Remise) == ComportementReglement.Remise;

			public Gain Gain
			{
				get
				{
					return (Gain)_ModReg["gain"];
				}
				set
				{
					_ModReg["gain"] = value;
				}
			}

			public MetierCarteClient.InfoCadeaux InfoCadeaux
			{
				get
				{
					return (MetierCarteClient.InfoCadeaux)_ModReg["infocadeaux"];
				}
				internal set
				{
					_ModReg["infocadeaux"] = value;
					// Reading Rg runs the EvRg handlers after the gift changes.
					decimal temp = Rg;
				}
			}

			public bool IsVerrouTPE
			{
				get
				{
					// An absent value reads as false.
					if (_ModReg["verroutpe"] != null)
					{
						return (bool)_ModReg["verroutpe"];
					}
					return false;
				}
			}

			public bool IsBonRetour => GetMetierRetourBon() != null;

			/// <summary>
			/// True when no card is linked, or when the linked card has no number yet.
			/// </summary>
			public bool IsCreationCPCarte
			{
				get
				{
					if (MetierCPCarte != null)
					{
						return !MetierCPCarte.GetCPCarteNoCPCarte().HasValue;
					}
					return true;
				}
			}

			public MetierCPCarte MetierCPCarte
			{
				get
				{
					// Built lazily from the cp_carte table when it exists and is not being
					// created, then cached in the row.
					if (_ModReg["metiercpcarte"] == null)
					{
						TClassTable cpCarteTable = _ModReg.GetTable("cp_carte");
						if (cpCarteTable != null && !cpCarteTable.IsCreation)
						{
							_ModReg["metiercpcarte"] = MetierCPCarte.CreateCPCarte(cpCarteTable);
						}
					}
					return (MetierCPCarte)_ModReg["metiercpcarte"];
				}
				internal set
				{
					ContexteDeLecture contexteDeLecture = ContexteDeLecture.ReBuildContexteDeLecture(new TClassTable[1] { MetierDebit._LigVte });
					// The card table is linked to a read context over _LigVte: read-only when the
					// card already has a number, write-only otherwise.
					_ModReg.GetTable("cp_carte").LienTClassTable(contexteDeLecture, value, 0, value.GetCPCarteNoCPCarte().HasValue ? TypeRW.ReadOnly : TypeRW.WriteOnly);
					_ModReg["metiercpcarte"] = value;
				}
			}

			public bool IsReg(ComportementReglement CReglement)
			{
				return (ComportementReglement & (ComportementReglement.Bon | ComportementReglement.CarteCadeaux | ComportementReglement.InfoCadeaux)) == CReglement;
			}

			private event EventHandler evrg;

			public event EventHandler EvRg
			{
				add
				{
					// evrg reloads the list from the row before use.
					evrg += value;
					// The handler list is stored in the row so that it goes with the data. Remove
					// reloads it from the row first and stores the shortened list back.
					_ModReg["evrg"] = this.evrg;
				}
				remove
				{
					this.evrg = (EventHandler)_ModReg["evrg"];
					this.evrg -= value;
					_ModReg["evrg"] = this.evrg;
				}
			}

			public decimal Rg
			{
				get
				{
					// Handlers are reloaded from the row and run under a lock, with the locking
					// flag set, so a handler that reads Rg again does not run them a second time.
					this.evrg = (EventHandler)_ModReg["evrg"];
					if (this.evrg != null)
					{
						lock (this)
						{
							if (_ModReg["locking"] == null || (int)_ModReg["locking"] == 0)
							{
								_ModReg["locking"] = 1;
								this.evrg(this, EventArgs.Empty);
								_ModReg["locking"] = 0;
							}
						}
					}
					return (decimal)_ModReg["rg"];
				}
				set
				{
					decimal? ancienRg = (decimal?)_ModReg["rg"];
					// The value is written only when it changes or was unset, and only then does
					// AddFidelite recompute the card.
					if (!(ancienRg.GetValueOrDefault() == value) || !ancienRg.HasValue)
					{
						_ModReg["rg"] = value;
						_MetierDebit.AddFidelite();
					}
				}
			}

			public DateTime? Date_Dif
			{
				get
				{
					return (DateTime?)_ModReg["date_dif"];
				}
				set
				{
					_ModReg["date_dif"] = value;
				}
			}

			internal ModReg(MetierDebit MetierDebit, TClassTable ModReg)
				: base(ModReg)
			{
				_ModReg = ModReg;
				_MetierDebit = MetierDebit;
			}
		}

		/// <summary>
		/// Read-only view of one VAT-rate row, with HT and TTC amounts and remises; the MetierDebit
		/// argument of its constructor is not stored.
		/// </summary>
		[Serializable]
		public class TVAVte : MetierData
		{
			public int Code_Ligne => (int)ParentClassTable["code_ligne"];

			public int CodeTVA => (int)ParentClassTable["code_tva"];

			public decimal Taxe => (decimal)ParentClassTable["taxe1"];

			public decimal PvtHT => (decimal)ParentClassTable["pvtht"];

			public decimal PvtTTC => (decimal)ParentClassTable["pvtttc"];

			public decimal TVA => (decimal)ParentClassTable["tva"];

			public decimal RemiseTTC => (decimal)ParentClassTable["remisettc"];

			public decimal RemiseHT => (decimal)ParentClassTable["remiseht"];

			public decimal RemiseArtTTC => (decimal)ParentClassTable["remiseartttc"];

			public decimal RemiseArtHT => (decimal)ParentClassTable["remiseartht"];

			public decimal EcotaxeHT => (decimal)ParentClassTable["ecotaxeht"];

			internal TVAVte(MetierDebit MetierDebit, TClassTable TVAVte)
				: base(TVAVte)
			{
			}
		}

		/// <summary>
		/// XML-serializable holder for a gift's InfoCadeaux.
		/// </summary>
		[Serializable]
		public class InfoVte : SerializableXml<InfoVte>
		{
			public MetierCarteClient.InfoCadeaux InfoCadeaux;
		}

		/// <summary>
		/// Read-only reference to rev_reglement. Each row built gets a nested read-only
		/// Ref_Monnaies named regmonnaies and has no_reglement forced to write-only.
		/// </summary>
		private class Ref_Rev_Reglement : TRefTable
		{
			public Ref_Rev_Reglement()
				: base("rev_reglement")
			{
				TypeRW = TypeRW.ReadOnly;
				base.EvConstruction += delegate(object sender, EventArgsConstruction e)
				{
					new TClassTable(e.Parent, new Ref_Monnaies("regmonnaies", TypeRW.ReadOnly));
					e.Parent.Comportement.Force(TypeRW.WriteOnly, new string[1] { "no_reglement" });
				};
			}
		}

		/// <summary>
		/// Adds nothing to MetierCarteClient beyond passing the constructor arguments through.
		/// </summary>
		internal class MetierCarteClientInterne : MetierCarteClient
		{
			public MetierCarteClientInterne(ContexteMetier ContexteMetier, TClassTable CarteClient)
				: base(ContexteMetier, CarteClient)
			{
			}
		}
	}
}
