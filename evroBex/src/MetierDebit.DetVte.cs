using System;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using RepCommon;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        /// <summary>
        /// Une ligne de vente (table detvte). Toutes les valeurs vivent dans la ligne elle-même, car
        /// GetDetVtes construit un nouvel objet à chaque appel.
        /// </summary>
        public partial class DetVte
            : MetierData
        {
            #region Variables
            internal readonly TClassTable _DetVte;
            private readonly MetierDebit _MetierDebit;
            #endregion

            #region Constructeurs
            internal DetVte(MetierDebit MetierDebit, TClassTable DetVte)
                : base(DetVte)
            {
                _DetVte = DetVte;
                _MetierDebit = MetierDebit;
            }
            #endregion

            #region Prix et quantité

            /// <summary>
            /// Prix unitaire de la grille. Le changer recalcule le total de la ligne au prix de
            /// vente (PVS, qui vaut PV sans solde).
            /// </summary>
            public decimal PV
            {
                get { return (decimal)_DetVte["pv"]; }
                set
                {
                    _DetVte["pv"] = value;
                    CalCulSurModification(true);
                }
            }

            /// <summary>
            /// Quantité, négative pour un retour. La changer recalcule le total de la ligne.
            /// </summary>
            public int QT_Vte
            {
                get { return (int)_DetVte["qt_vte"]; }
                set
                {
                    _DetVte["qt_vte"] = value;
                    CalCulSurModification(true);
                }
            }

            /// <summary>
            /// Total TTC de la ligne avant la remise sur le ticket. Un total posé directement est
            /// gardé tel quel ; seuls les montants qui en découlent sont recalculés.
            /// </summary>
            public decimal PVT
            {
                get { return (decimal)_DetVte["pvt"]; }
                set
                {
                    _DetVte["pvt"] = value;
                    CalCulSurModification(false);
                }
            }

            /// <summary>
            /// Taux de taxe en facteur : 1,20 pour 20 %.
            /// </summary>
            public decimal Taxe1
            {
                get { return Convert.ToDecimal(_DetVte["taxe1"]); }
                set
                {
                    _DetVte["taxe1"] = value;
                    CalCulSurModification(false);
                }
            }

            public int CodeTva { get { return Convert.ToInt32(_DetVte["code_tva"]); } }

            /// <summary>
            /// Part de la remise du ticket portée par la ligne (colonne remise).
            /// </summary>
            public decimal RemiseTTC
            {
                get { return (decimal)_DetVte["remise"]; }
                set
                {
                    _DetVte["remise"] = value;
                    CalCulSurModification(false);
                }
            }

            public decimal RemiseHT { get { return (decimal)_DetVte["remiseht"]; } }

            /// <summary>
            /// Remise de l'article : prix de la grille fois la quantité, moins le total de la ligne.
            /// </summary>
            public decimal RemiseArtTTC { get { return Convert.ToDecimal(_DetVte["remiseartttc"]); } }
            public decimal RemiseArtHT { get { return Convert.ToDecimal(_DetVte["remiseartht"]); } }

            /// <summary>
            /// Remise automatique sur l'article (bon de remise), retirée du total à la sauvegarde.
            /// Gardée en mémoire seulement.
            /// </summary>
            public decimal RemiseAutoArticle
            {
                get { return _DetVte["remiseautoarticle"] == null ? 0m : (decimal)_DetVte["remiseautoarticle"]; }
                set { _DetVte["remiseautoarticle"] = value; }
            }

            /// <summary>
            /// Remise automatique du ticket déjà posée sur la ligne. Gardée en mémoire seulement.
            /// </summary>
            public decimal RemiseAutoRu
            {
                get { return _DetVte["remiseautoru"] == null ? 0m : (decimal)_DetVte["remiseautoru"]; }
                set { _DetVte["remiseautoru"] = value; }
            }

            /// <summary>
            /// Total TTC réellement encaissé : total de la ligne moins sa part de remise du ticket.
            /// </summary>
            public decimal PVTTTC_Reel { get { return (decimal)_DetVte["pvtttc"]; } }
            public decimal PVTHT_Reel { get { return (decimal)_DetVte["pvtht"]; } }
            public decimal TVA { get { return Convert.ToDecimal(_DetVte["tva"]); } }
            public decimal EcoTaxeHT { get { return (decimal)_DetVte["ecotaxeht"]; } }
            public decimal EcoTaxeTTC { get { return (decimal)_DetVte["ecotaxettc"]; } }

            /// <summary>
            /// Vrai quand le prix unitaire n'est plus celui de l'article.
            /// </summary>
            public bool IsPVUModifier
            {
                get { return IsArticle() && PV != Convert.ToDecimal(_DetVte.GetTable("article")["pva"]); }
            }

            internal decimal _RoundTruncate(decimal Valeur)
            {
                return Math.Round(Valeur, _MetierDebit._ParamsValues.LocalComportement.TailleDecimal, MidpointRounding.AwayFromZero);
            }

            /// <summary>
            /// Recalcule les montants qui découlent du prix, de la quantité, du total, du taux et de
            /// la remise du ticket. Avec RecalculPVT, le total repart du prix de vente fois la
            /// quantité ; sans, le total posé (ou abaissé à la sauvegarde) est gardé.
            /// Exemple : PV 20, quantité 2, total 30, remise 3, taux 1,20 donnent une remise
            /// article de 10, un TTC réel de 27, un HT de 22,50 et une TVA de 4,50.
            /// </summary>
            internal void CalCulSurModification(bool RecalculPVT)
            {
                if (RecalculPVT)
                    _DetVte["pvt"] = _RoundTruncate(PVS * QT_Vte);

                decimal taxe = Taxe1 != 0 ? Taxe1 : 1;
                _DetVte["remiseartttc"] = _RoundTruncate(PV * QT_Vte) - PVT;
                _DetVte["remiseartht"] = _RoundTruncate(RemiseArtTTC / taxe);
                _DetVte["remiseht"] = _RoundTruncate(RemiseTTC / taxe);
                _DetVte["pvtttc"] = PVT - RemiseTTC;
                _DetVte["pvtht"] = _RoundTruncate(PVTTTC_Reel / taxe);
                _DetVte["tva"] = PVTTTC_Reel - PVTHT_Reel;
                _DetVte["pvuht"] = _RoundTruncate(PV / taxe);
            }

            #endregion

            #region Etat de la ligne

            public StatutVte Statut
            {
                get { return (StatutVte)Convert.ToInt32(_DetVte["statutvte"]); }
                set { _DetVte["statutvte"] = (int)value; }
            }

            /// <summary>
            /// Statut de la ligne d'origine quand la ligne vient d'un ticket cloné, sinon Sans.
            /// </summary>
            internal StatutVte _OldStatutVte
            {
                get { return _DetVte["oldstatutvte"] == null ? StatutVte.Sans : (StatutVte)(int)_DetVte["oldstatutvte"]; }
            }

            public bool Defectueux
            {
                get { return _DetVte["defectueux"] != null && (bool)_DetVte["defectueux"]; }
                set { _DetVte["defectueux"] = value; }
            }

            public byte GroupeEdit
            {
                get { return Convert.ToByte(_DetVte["groupeedit"] ?? 0); }
                set { _DetVte["groupeedit"] = value; }
            }

            public DateTime Heure { get { return (DateTime)_DetVte["heure"]; } }

            /// <summary>
            /// Appelé sur chaque ligne après le clonage du ticket : la copie garde le statut de la
            /// ligne d'origine, que GetAutoStatut reprend.
            /// </summary>
            public void Clone()
            {
                _DetVte["oldstatutvte"] = (int)Statut;
            }

            /// <summary>
            /// Le vendeur de la ligne (detvte.no_rev_user, la version de l'utilisateur).
            /// </summary>
            public void SetVendeur(MetierDebit.Vendeur Vendeur)
            {
                _DetVte["no_rev_user"] = Vendeur.No_Rev_User;
            }

            #endregion

            #region Produit

            /// <summary>
            /// Code saisi ; vide pour une vente sur une sous-famille.
            /// </summary>
            public string Code { get { return (string)_DetVte["code"] ?? ""; } }

            public string Code_RFS { get { return Convert.ToString(_DetVte.GetTable("vterfs")["code_sous_famille"]); } }

            public long? GetNoCritMod()
            {
                return (long?)_DetVte.GetTable("critmod")["no_critmod"] ?? (long?)_DetVte["no_critmod"];
            }

            public long? GetNoSousFamille()
            {
                return (long?)_DetVte.GetTable("vterfs")["no_sous_famille"] ?? (long?)_DetVte["no_sous_famille"];
            }

            /// <summary>
            /// Ligne d'un modèle (critère de modèle connu).
            /// </summary>
            public bool IsCritMod { get { return GetNoCritMod() != null; } }

            /// <summary>
            /// Ligne vendue sur une sous-famille, sans modèle.
            /// </summary>
            public bool IsVteRFS { get { return !IsCritMod && GetNoSousFamille() != null; } }

            /// <summary>
            /// Le code ne désigne ni un modèle ni une sous-famille.
            /// </summary>
            public bool IsCodeInexistant()
            {
                return !IsCritMod && GetNoSousFamille() == null;
            }

            /// <summary>
            /// La ligne porte un article du magasin.
            /// </summary>
            public bool IsArticle()
            {
                return _DetVte.GetTable("article").IsPrimaryKey;
            }

            public TypeQuarantaine GetQuarantaine()
            {
                return (TypeQuarantaine)Convert.ToInt32(_DetVte.GetTable("article")["quarantaine"]);
            }

            /// <summary>
            /// Stock de l'article moins la quantité de cet article dans le ticket (_DicVte, refait
            /// par GetDetVtes).
            /// </summary>
            public int GetStock()
            {
                TClassTable article = _DetVte.GetTable("article");
                if (!article.IsPrimaryKey)
                    return 0;

                int vendu;
                _MetierDebit._DicVte.TryGetValue((long)article["no_article"], out vendu);
                return Convert.ToInt32(article["stock"]) - vendu;
            }

            /// <summary>
            /// Unité de vente du modèle (modele.unite) ; à l'unité quand le modèle n'en donne pas.
            /// </summary>
            internal SystemeMetrique _SystemeMetrique
            {
                get
                {
                    object unite = _DetVte.GetTable("critmod").GetTable("modele")["unite"];
                    return unite == null ? SystemeMetrique.Unite : (SystemeMetrique)Convert.ToInt32(unite);
                }
            }

            public SystemeMetrique SystemeMetrique { get { return _SystemeMetrique; } }

            /// <summary>
            /// Taille de vente du modèle (modele.tailleenvente), 1 sans valeur.
            /// </summary>
            internal int _TailleEnVente
            {
                get { return Convert.ToInt32(_DetVte.GetTable("critmod").GetTable("modele")["tailleenvente"] ?? 1); }
            }

            public string FormatDescriptif()
            {
                return _FormatDescriptif(false);
            }

            /// <summary>
            /// Libellé du modèle, suivi de la taille avec AvecTaille ; libellé de la sous-famille
            /// pour une vente sans modèle ; le code sinon.
            /// </summary>
            internal string _FormatDescriptif(bool AvecTaille)
            {
                if (IsCritMod)
                {
                    string libelle = ((string)_DetVte.GetTable("critmod").GetTable("modele")["libelle"] ?? "").Trim();
                    string taille = ((string)_DetVte.GetTable("article").GetTable("libtaille")["libelle"] ?? "").Trim();
                    // Une taille « . » ou vide veut dire sans taille.
                    if (AvecTaille && taille != "" && taille != ".")
                        libelle += " " + taille;
                    return libelle;
                }
                if (IsVteRFS)
                    return ((string)_DetVte.GetTable("vterfs")["libelle"] ?? "").Trim();
                return Code;
            }

            #endregion
        }
    }
}
