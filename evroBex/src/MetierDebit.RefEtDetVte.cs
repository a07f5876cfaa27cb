/*
 * Builds, inside the MetierDebit partial class, a tree of TRefTable references rooted at "ligvte",
 * whose EvConstruction handlers attach child tables, forced columns and typed field values. It
 * also defines a DetVte data class whose properties read and write fields of the row held in
 * _DetVte. DetVte prices derive from PV, QT_Vte and PVT: discount ratios, a discounted price PVS
 * computed by GetCalculSolde, and sale statuses picked by SetSolde. SetSolde, Remove and
 * SetFacteur end by calling _MetierDebit.ValidePromo(false), so promotions are re-evaluated after
 * each change. Prepaid cards are built from the day's critmod parameters and linked to a new "rpp"
 * ModReg line.
 */
using System;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using RepCommon;

namespace evroBex
{
  public partial class MetierDebit : CMetier
  {

    #region Ref

    ///<summary> Référence sur la table LigVte </summary>
    private class Ref_LigVte : TRefTable
    {
      #region Constructions
      /// <summary>
      /// Root reference for the sale line table; the other references in this class hang below it,
      /// directly or through child handlers.
      /// </summary>
      public Ref_LigVte() : base("ligvte")
      {
        // Runs when the reference is built: it registers an auto-code linking "n_debit" to
        // "no_entvte", attaches child references, then sets forced columns and field values.
        this.EvConstruction += (sender, e) =>
        {
          // Ajout des autocalculs
          e.Parent.AddAutoCalcul(new AutoCode("n_debit", "no_entvte", "", ""));
          // Table mère
          new TClassTables(e.Parent, new Ref_DetVte());
          // detvte and modreg are attached as TClassTables collections; DetVte.Remove later
          // removes rows from _LigVte.GetTables("detvte") and GetTables("modreg").
          new TClassTables(e.Parent, new Ref_ModReg());
          // The card reference comes from MetierCarteClient.GetRefCarte rather than a local class,
          // opened in write mode.
          new TClassTable(e.Parent, ralrifen_Clients.MetierCarteClient.GetRefCarte(TypeRW.Write));
          new TClassTable(e.Parent, new Ref_Rev_Entite(TypeRW.Write));
          // rev_user is aliased "rev_caissier" here and "rev_vendeur" under detvte, so the same
          // table appears twice under distinct names.
          new TClassTable(e.Parent, new Ref_Rev_User(TypeRW.Write, "rev_caissier"));
          new TClassTables(e.Parent, new Ref_TvaVte());
          new TClassTables(e.Parent, new Ref_Si_LienVte());

          // Force : pour l'intégrité de la qtés faite dans la livraison , champs pas dans la vente
          e.Parent.Comportement.Force(TypeRW.Write, "n_detail", "maj", "n_maj");
          // Champs obligatoire
          e.Parent.SetLecture("libelle", "");

          // Literal types follow each field: 0 for integer fields, 0m for amounts, true for the
          // boolean "exterieur".
          e.Parent.SetLecture("flag", 0);
          e.Parent.SetLecture("maj", 0);
          e.Parent.SetLecture("n_article", 0);
          e.Parent.SetLecture("n_passage", 0);
          e.Parent.SetLecture("n_point", 0);
          e.Parent.SetLecture("montantcadeaux", 0m);
          e.Parent.SetLecture("vente", 0m);
          e.Parent.SetLecture("ticket", 0);
          // "ticket" gets a value of 0 and is also forced in write mode, like n_detail, maj and
          // n_maj above.
          e.Parent.Comportement.Force(TypeRW.Write, "ticket");
          e.Parent.SetLecture("exterieur", true);
          e.Parent.SetLecture("typevente", 0);
          // The tmp fields mirror n_article, n_passage, n_point, montantcadeaux and vente with the
          // same zero values and types.
          e.Parent.SetLecture("tmpn_article", 0);
          e.Parent.SetLecture("tmpn_passage", 0);
          e.Parent.SetLecture("tmpn_point", 0);
          e.Parent.SetLecture("tmpmontantcadeaux", 0m);
          e.Parent.SetLecture("tmpvente", 0m);
        };
      }

      #endregion

    }

    ///<summary> Référence sur la table Si_LienVte </summary>
    private class Ref_Si_LienVte : TRefTable
    {
      #region Constructions
      /// <summary>
      /// Opened ReadWrite, unlike most references here, which take a single mode.
      /// </summary>
      public Ref_Si_LienVte() : base("si_lienvte", TypeRW.ReadWrite)
      {
        TypeInsWrite = RepMetier.TypeInsWrite.MajOrNotExecute;

        this.EvConstruction += (sender, e) =>
        {
          // Single parent reference to the customer order header.
          new TClassTable(e.Parent, new Ref_Si_EntCdeCli());
        };
      }

      #endregion
    }

    ///<summary> Référence sur la table Si_EntCdeCli </summary>
    private class Ref_Si_EntCdeCli : TRefTable
    {
      #region Constructions
      public Ref_Si_EntCdeCli() : base("si_entcdecli")
      {
        // The reference is declared Write, but the handler below narrows which columns are
        // written.
        TypeRW = TypeRW.Write;

        this.EvConstruction += (sender, e) =>
         {
           // Every column is forced to read first, then only no_si_entcdecli is forced back to
           // write; ForceAll comes first so that it does not cover the key column again.
           e.Parent.Comportement.ForceAll(TypeRW.Read);
           e.Parent.Comportement.Force(TypeRW.Write, "no_si_entcdecli");
         };
      }
      #endregion
    }

    ///<summary> Référence sur la table DetVte </summary>
    private class Ref_DetVte : TRefTable
    {
      #region Constructions
      public Ref_DetVte() : base("detvte")
        {
          // Detail line children: article, critmod, sous_famille under the alias "vterfs", and the
          // seller under "rev_vendeur".
          this.EvConstruction += (sender, e) =>
          {
            new TClassTable(e.Parent, new Ref_Article(TypeRW.Write));
            new TClassTable(e.Parent, new Ref_CritMod(TypeRW.Write));
            new TClassTable(e.Parent, new Ref_Sous_Famille("vterfs", TypeRW.Write));
            new TClassTable(e.Parent, new Ref_Rev_User(TypeRW.Write, "rev_vendeur"));
            new TClassTable(e.Parent, new Ref_LibelleProduit());
            e.Parent.Comportement.Force(TypeRW.Write, "maj");
            // Amounts start at 0m while "qt_vte" starts at 1, so a fresh detail row counts as one
            // unit at zero price.
            e.Parent.SetLecture("pv", 0m);
            e.Parent.SetLecture("pvt", 0m);
            e.Parent.SetLecture("qt_vte", 1);
            e.Parent.SetLecture("pamp", 0m);
            e.Parent.SetLecture("remise", 0m);
            e.Parent.SetLecture("remiseht", 0m);
            e.Parent.SetLecture("ecotaxeht", 0m);
            e.Parent.SetLecture("ecotaxettc", 0m);
            e.Parent.SetLecture("pvtttc", 0m);
            e.Parent.SetLecture("pvtht", 0m);
            e.Parent.SetLecture("maj", 0);
            e.Parent.SetLecture("quarantaine", 0);
            e.Parent.SetLecture("pointcadeaux", 0);
            e.Parent.SetLecture("qteres", 0);
            e.Parent.SetLecture("statutvte", 0);
            // DetVte.Defectueux and the SetSolde(int, TAction) Defectueux branch work on this
            // boolean.
            e.Parent.SetLecture("defectueux", false);
            e.Parent.SetLecture("flag", 0);
          };
        }

      #endregion

    }

    ///<summary> Référence sur la table LibelleProduit </summary>
    private class Ref_LibelleProduit : TRefTable
    {
      #region Constructions
      public Ref_LibelleProduit() : base("libelleproduit")
      {
        // The row text, unit and size written here are filled by DetVte._AffecteLibelleProduit,
        // which also looks up an existing no_libelleproduit.
        TypeInsWrite = RepMetier.TypeInsWrite.InsUpdateExecute;

        this.EvConstruction += (sender, e) =>
          {
          };
      }

      #endregion

    }

    ///<summary> Référence sur la table TvaVte </summary>
    private class Ref_TvaVte : TRefTable
    {
      #region Constructions
      public Ref_TvaVte() : base("tvavte")
        {
          this.EvConstruction += (sender, e) =>
          {
            // Every VAT line amount is a decimal zero, matching the decimal casts used on amounts
            // elsewhere.
            e.Parent.SetLecture("remisettc", 0m);
            e.Parent.SetLecture("remiseht", 0m);
            e.Parent.SetLecture("tva", 0m);
            e.Parent.SetLecture("taxe1", 0m);
            e.Parent.SetLecture("pvtttc", 0m);
            e.Parent.SetLecture("pvtht", 0m);
            e.Parent.SetLecture("remiseartttc", 0m);
            e.Parent.SetLecture("remiseartht", 0m);
            e.Parent.SetLecture("ecotaxeht", 0m);
            e.Parent.SetLecture("ecotaxettc", 0m);
          };
        }

      #endregion

    }

    ///<summary> Référence sur la table ModReg </summary>
    private class Ref_ModReg : TRefTable
    {
      public Ref_ModReg()
        : base("modreg")
      {

        // Payment line children: rev_reglement, a voucher reference added by MetierBon.AddRefBon
        // under the alias "bonlie", and the prepaid card.
        this.EvConstruction += (sender, e) =>
          {
            // Table Mère
            new TClassTable(e.Parent, new Ref_Rev_Reglement());
            ralrifen_GestionStock.Metier.Vente.MetierBon.AddRefBon(e.Parent, "bonlie", TypeRW.Write);
            new TClassTable(e.Parent, new MetierCPCarte.Ref_CP_Carte(TypeRW.Write));
            e.Parent.SetLecture("quarantaine", 0);
            // "rg" starts at 0m; CPCarteInitModReg later sets it to the negated card value.
            e.Parent.SetLecture("rg", 0m);
          };
      }
    }

    ///<summary> Référence sur la table LigVteCdeCli </summary>
    private class Ref_LigVteCdeCli : TRefTable
    {
      #region Constructions
      public Ref_LigVteCdeCli() : base("ligvtecdecli")
        {
          // Write-only reference with no children or field values.
          TypeRW = TypeRW.Write;

          this.EvConstruction += (sender, e) =>
          {
          };
        }
      #endregion
    }

    internal class Ref_Reglement : TRefTable
    {
      #region Constructions
      /// <summary>
      /// The parameter shares its type's name; this.TypeRW = TypeRW copies the caller's mode onto
      /// the reference.
      /// </summary>
      public Ref_Reglement(TypeRW TypeRW) : base("reglement")
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) => { new TClassTable(e.Parent, new Ref_Rev_Reglement()); };
      }

      #endregion
    }

    private class Ref_Article : TRefTable
    {
      /// <summary>
      /// The caller's mode applies to article, while its libtaille child is always opened in Write.
      /// </summary>
      public Ref_Article(TypeRW TypeRW)
        : base("article")
      {
        this.TypeRW = TypeRW;
        // Inside the handler, TypeRW.Write still names the enum member even though a parameter is
        // called TypeRW, because C# resolves a name that matches both a variable and its own type
        // to the type's member.
        this.EvConstruction += (sender, e) =>
          {
            // Table dépendante
            new TClassTable(e.Parent, new Ref_LibTaille(TypeRW.Write));
          };
      }
    }

    private class Ref_CritMod : TRefTable
    {
      public Ref_CritMod(TypeRW TypeRW)
        : base("critmod")
      {
        this.TypeRW = TypeRW;
        // critmod carries its modele and four niveau levels, each as its own table reference.
        this.EvConstruction += (sender, e) =>
          {
            // Table dépendante
            new TClassTable(e.Parent, new Ref_Modele(TypeRW.Write));
            // Ref_Niveau(1, ...) targets table "niveau1"; levels 1 to 4 give niveau1 to niveau4.
            new TClassTable(e.Parent, new Ref_Niveau(1, TypeRW.Write));
            new TClassTable(e.Parent, new Ref_Niveau(2, TypeRW.Write));
            new TClassTable(e.Parent, new Ref_Niveau(3, TypeRW.Write));
            new TClassTable(e.Parent, new Ref_Niveau(4, TypeRW.Write));
          };
      }
    }

    private class Ref_Sous_Famille : TRefTable
    {
      /// <summary>
      /// Alias lets sous_famille be attached twice, as "vterfs" under detvte and "modrfs" under
      /// modele.
      /// </summary>
      public Ref_Sous_Famille(string Alias, TypeRW TypeRW)
        : base("sous_famille", Alias)
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }
    }

    private class Ref_Monnaies : TRefTable
    {
      /// <summary>
      /// Currency table reference under a caller-given alias.
      /// </summary>
      public Ref_Monnaies(string Alias, TypeRW TypeRW)
        : base("monnaies", Alias)
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
        {
        };
      }
    }

    private class Ref_LibTaille : TRefTable
    {
      public Ref_LibTaille(TypeRW TypeRW)
        : base("libtaille")
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }
    }

    private class Ref_Modele : TRefTable
    {
      public Ref_Modele(TypeRW TypeRW)
        : base("modele")
      {
        this.TypeRW = TypeRW;
        // modele carries its own sous_famille alias, a marque aliased "modmarque", and categorie1
        // to categorie4.
        this.EvConstruction += (sender, e) =>
        {
          // Table dépendante
          new TClassTable(e.Parent, new Ref_Sous_Famille("modrfs", TypeRW.Write));
          new TClassTable(e.Parent, new Ref_Marque("modmarque", TypeRW.Write));
          new TClassTable(e.Parent, new Ref_Categorie(1, TypeRW.Write));
          new TClassTable(e.Parent, new Ref_Categorie(2, TypeRW.Write));
          new TClassTable(e.Parent, new Ref_Categorie(3, TypeRW.Write));
          new TClassTable(e.Parent, new Ref_Categorie(4, TypeRW.Write));
        };
      }
    }

    private class Ref_Marque : TRefTable
    {
      public Ref_Marque(string @alias, TypeRW TypeRW)
        : base("marque", alias)
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }
    }

    private class Ref_Niveau : TRefTable
    {
      /// <summary>
      /// Table name is "niveau" followed by the byte as text, so Niveau 3 yields "niveau3".
      /// </summary>
      public Ref_Niveau(byte Niveau, TypeRW TypeRW)
        : base("niveau" + Niveau.ToString())
      {
        this.Niveau = Niveau;
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }

      /// <summary>
      /// Level given to the constructor; it is set once there.
      /// </summary>
      private byte Niveau;
    }

    private class Ref_Categorie : TRefTable
    {
      /// <summary>
      /// Same naming scheme as Ref_Niveau: Niveau 2 yields "categorie2".
      /// </summary>
      public Ref_Categorie(byte Niveau, TypeRW TypeRW)
        : base("categorie" + Niveau.ToString())
      {
        this.Niveau = Niveau;
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }

      private byte Niveau;
    }

    internal class Ref_Rev_Entite : TRefTable
    {
      /// <summary>
      /// Internal, unlike most references here, and takes its mode from the caller.
      /// </summary>
      public Ref_Rev_Entite(TypeRW TypeRW)
        : base("rev_entite")
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }
    }

    private class Ref_Rev_User : TRefTable
    {
      /// <summary>
      /// The alias names this occurrence of rev_user, for example "rev_caissier" or "rev_vendeur".
      /// </summary>
      public Ref_Rev_User(TypeRW TypeRW, string @alias)
        : base("rev_user", alias)
      {
        this.TypeRW = TypeRW;
        this.EvConstruction += (sender, e) =>
          {
          };
      }
    }

    #endregion


    #region Classes

    public partial class DetVte
		: MetierData
    {
      #region Propriétés

      /// <summary>
      /// 1 minus the ratio of the charged total to the undiscounted total, compared in absolute
      /// value. PV 20, quantity 2 and PVT 30 give 1 - 30/40 = 0.25. The result is 0 when PV times
      /// quantity rounds to zero.
      /// </summary>
      public decimal PourcentageDeRemiseArticle { get { return _RoundTruncate(PV * QT_Vte) != 0 ? 1 - _RoundTruncate(Math.Abs(PVT)) / Math.Abs(_RoundTruncate(PV * QT_Vte)) : 0; } }

      /// <summary>
      /// Converts PVT from MonnaiesMagasin into MonnaiesSDMagasin with TailleDecimal places; when
      /// MonnaiesSDMagasin is null the result stays 0.
      /// </summary>
      public decimal PVSD
      {
        get
        {
          decimal pvsd = 0;
          if (_MetierDebit._MetierJourneeVente.MonnaiesSDMagasin != null) pvsd = _MetierDebit._MetierJourneeVente.MonnaiesSDMagasin.ToConvert(PVT, _MetierDebit._MetierJourneeVente.MonnaiesMagasin, _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
          return pvsd;
        }
      }

      /// <summary>
      /// Discount ratio on the unrounded PVT, with the absolute value taken on the whole quotient:
      /// PV 20, QT_Vte -2 and PVT -30 give 1 - |-30/-40| = 0.25. A rounded total of zero returns 0
      /// and avoids a division by zero.
      /// </summary>
      public decimal P100Solde
      {
        get
        {
          if (_RoundTruncate(PV * QT_Vte) != 0)
          {
            return 1 - Math.Abs(PVT / _RoundTruncate(PV * QT_Vte));
          }

          return 0;
        }
      }

      /// <summary>
      /// True when the rounded undiscounted total exceeds the stored "pvt" in absolute value: PV
      /// 20, QT 2, pvt 30 gives 40 &gt; 30, so true; equal totals give false.
      /// </summary>
      public bool IsSoldeOrPromo
      {
        get
        {
          return Math.Abs(_RoundTruncate(PV * QT_Vte)) > Math.Abs((decimal)_DetVte["pvt"]);
        }
      }

      /// <summary>
      /// Undiscounted line total, QT_Vte times PV through _RoundTruncate.
      /// </summary>
      public decimal PVHS { get { return _RoundTruncate(QT_Vte * PV); } }
      public decimal PVS
      {
        get
        {
          // Falls back to "pv" while no discounted price has been stored in "pvs".
          return _DetVte["pvs"] != null ? (decimal)_DetVte["pvs"] : (decimal)_DetVte["pv"];
        }
        set
        {
          // The check runs before Math.Abs, so a negative value of the same size still stores the
          // positive price and recalculates.
          if (PVS != value)
          {
            _DetVte["pvs"] = Math.Abs(value);
            // PVT is rebuilt from the new PVS: PV 20, QT 2 and PVS 15 give pvt 30.
            _DetVte["pvt"] = _RoundTruncate(PVS * QT_Vte);
            // A discounted price equal to the list price clears the status back to Sans.
            if (PV == PVS) Statut = StatutVte.Sans;

            CalCulSurModification(true);
          }
        }
      }

      /// <summary>
      /// Applies a discount ratio to Pv. The ratio is taken in absolute value and capped at 1, so
      /// 1.5 becomes 1 and gives 0.
      /// </summary>
      public decimal GetCalculSolde(decimal Pv, decimal P100)
      {
        P100 = Math.Abs(P100);
        if (P100 > 1)
          P100 = 1;

        if (P100 != 0)
        {
          // Formatting with "n" and TailleDecimal then parsing back detects whether Pv has more
          // decimals than allowed. With TailleDecimal 2, Pv 10.125 and P100 0.5, the values differ
          // and the result is Math.Round(5.0625, 4) = 5.0625. A Pv with allowed precision goes
          // through GetArrondiSolde's rounding.
          if (Convert.ToDecimal(Pv.ToString("n" + _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal)) != Pv)
            return Math.Round(Pv * (1 - P100), 4);
          else
            return _MetierDebit._MetierJourneeVente.GetArrondiSolde().Round(Pv * (1 - P100), _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
        }
        else
          return Pv;
      }

      /// <summary>
      /// Sets PVS from PV and the ratio, then picks a status. With the default Sans, a nonzero
      /// ratio takes GetAutoStatut. An explicit status is kept only when the ratio is nonzero; a
      /// zero ratio always ends as Sans.
      /// </summary>
      public void SetSolde(decimal P100, StatutVte StatutVte = StatutVte.Sans)
      {
        PVS = GetCalculSolde(PV, P100);
        if (StatutVte == StatutVte.Sans)
        {
          if (P100 != 0)
            Statut = GetAutoStatut();
          else
            Statut = StatutVte.Sans;
        }
        else
        {
          if (P100 != 0)
            Statut = StatutVte;
          else
            Statut = StatutVte.Sans;
        }

        // Promotions are re-evaluated after every price and status change made here.
        _MetierDebit.ValidePromo(false);
      }

      public bool VenteEnPoint
      {
        // Bit value 2 of "flag" marks a sale paid in points.
        get { return ((int)_DetVte["flag"] & 2) == 2; }
        set
        {
          if (VenteEnPoint != value)
          {
            // Clears bit 2 and adds it back when true, keeping other bits: flag 5 set to true
            // gives (5 & ~2) + 2 = 7. Turning the bit off changes only the flag.
            _DetVte["flag"] = ((int)_DetVte["flag"] & ~2) + (value ? 2 : 0);
            if (VenteEnPoint)
            {
              // Points are PV rounded up to a whole number times the quantity: PV 12.30 and QT 2
              // give 13 * 2 = 26; the charged total becomes 0.
              PointCadeaux = _CalculPoint(PV) * QT_Vte;
              PVT = 0;
              Statut = StatutVte.EnPoint;
              InfoCadeaux = new ralrifen_Clients.MetierCarteClient.InfoCadeaux();
              InfoCadeaux.Point = PointCadeaux;
              InfoCadeaux.code_barre = Code;
            }
          }
        }
      }

      public ralrifen_Clients.MetierCarteClient.InfoCadeaux InfoCadeaux
      {
        get { return (ralrifen_Clients.MetierCarteClient.InfoCadeaux)_DetVte["infocadeaux"]; }
        internal set { _DetVte["infocadeaux"] = value; }
      }

      public int PointCadeaux
      {
        get { return (int)_DetVte["pointcadeaux"]; }
        set { _DetVte["pointcadeaux"] = value; }
      }

      /// <summary>
      /// Rounds up any fractional part: 12.30 gives 13 and 12 stays 12. For negatives the result
      /// moves toward zero: -12.3 gives -12 + 1 = -11.
      /// </summary>
      private int _CalculPoint(decimal Pv)
      {
        if (Math.Truncate(Pv) == Pv)
          return (int)Pv;
        else
          return (int)Math.Truncate(Pv) + 1;
      }

      /// <summary>
      /// facteur is a percentage, divided as decimal so 30 gives 0.30 rather than integer division
      /// to 0. A zero factor restores PVS to PV, except for Defectueux. Actions not listed leave
      /// the line unchanged.
      /// </summary>
      public void SetSolde(int facteur, ralrifen_GestionStock.QueVeuxTu.TAction Action)
      {
        switch (Action)
        {
          // Solde passes Sans, so the status comes from GetAutoStatut.
          case ralrifen_GestionStock.QueVeuxTu.TAction.Solde:

            if (facteur == 0)
              PVS = PV;
            else
              SetSolde(facteur / (decimal)100, StatutVte.Sans);
            break;

          case ralrifen_GestionStock.QueVeuxTu.TAction.Promo:

            if (facteur == 0)
              PVS = PV;
            else
              SetSolde(facteur / (decimal)100, StatutVte.Promo);
            break;

          case ralrifen_GestionStock.QueVeuxTu.TAction.Defectueux:

            // With a zero factor Defectueux only toggles the flag and leaves the price alone.
            if (facteur == 0)
              Defectueux = !Defectueux;
            else
            {
              // A nonzero factor discounts as Promo and always sets Defectueux to true.
              SetSolde(facteur / (decimal)100, StatutVte.Promo);
              Defectueux = true;
            }
            break;

          case ralrifen_GestionStock.QueVeuxTu.TAction.Vol:

            // Vol maps to the Solde status, while DestockageRapide maps to Promo.
            if (facteur == 0)
              PVS = PV;
            else
              SetSolde(facteur / (decimal)100, StatutVte.Solde);
            break;

          case ralrifen_GestionStock.QueVeuxTu.TAction.PercePoint:

            // Both PercePoint actions discount with the EnPoint status.
            if (facteur == 0)
              PVS = PV;
            else
              SetSolde(facteur / (decimal)100, StatutVte.EnPoint);
            break;

          case ralrifen_GestionStock.QueVeuxTu.TAction.DestockageRapide:
            if (facteur == 0)
              PVS = PV;
            else
              SetSolde(facteur / (decimal)100, StatutVte.Promo);
            break;

          case ralrifen_GestionStock.QueVeuxTu.TAction.PercePointDestockageRapide:
            if (facteur == 0)
              PVS = PV;
            else
              SetSolde(facteur / (decimal)100, StatutVte.EnPoint);
            break;

        }
      }

      /// <summary>
      /// A previous status other than Sans wins. Otherwise a line with no status gets Solde when
      /// the sale date falls within ParamDateSoleDebut to ParamDateSoleFin, both days included, and
      /// Promo outside it. A line that already has a status keeps it.
      /// </summary>
      private StatutVte GetAutoStatut()
      {
        if (_OldStatutVte != StatutVte.Sans)
          return _OldStatutVte;

        if (Statut == StatutVte.Sans)
        {
          if (_MetierDebit._ParamsValues.GetDateTime("ParamDateSoleDebut").Date <= _MetierDebit._MetierJourneeVente.GetEntVteDateVte() &&
            _MetierDebit._ParamsValues.GetDateTime("ParamDateSoleFin").Date >= _MetierDebit._MetierJourneeVente.GetEntVteDateVte())
            return StatutVte.Solde;
          else
            return StatutVte.Promo;
        }
        else
          return Statut;
      }

      public bool IsDonneeCarteInterne
      {
        get
        {
          // True once a prepaid card has been attached by CPCarteInitModReg.
          return DonneeCartePrePayer != null;
        }
      }

      public DonneeCartePrePayer DonneeCartePrePayer
      {
        get
        {
          return (DonneeCartePrePayer)_DetVte["donneecarteprepayer"];
        }
        internal set
        {
          _DetVte["donneecarteprepayer"] = value;
        }
      }

      /// <summary>
      /// With a card number, the card is loaded and linked only when its critmod parameters apply
      /// to the sale's store, otherwise null. Unlike GetCPCarte, the lookup is not preceded by a
      /// ContainsKey check, and GetNoCritMod().Value needs a critmod number. Without a card number,
      /// this defers to GetCPCarte.
      /// </summary>
      public MetierCPCarte CreateOrLoadCPCarte(ContexteMetier ContexteMetier, long? No_Cp_Carte)
      {
        if (No_Cp_Carte != null)
        {
          MetierCPCarte metiercpcarte = MetierCPCarte.LoadFromCPCarte(ContexteMetier, No_Cp_Carte.Value);
          long no_critmod = GetNoCritMod().Value;
          if (_MetierDebit.MetierJourneeVente._DicCritModParam[no_critmod].IsMagasin(_MetierDebit.MetierJourneeVente.GetEntVteNoMagasin()))
            return CPCarteInitModReg(metiercpcarte);
          else
            return null;
        }
        else
        {
          return GetCPCarte();
        }
      }

      public MetierCPCarte GetCPCarte()
      {
        // Locks on the line so that checking for an existing card and creating one happen
        // together.
        lock (this)
        {
          // A second call returns the card already attached rather than creating another.
          if (DonneeCartePrePayer != null)
            return DonneeCartePrePayer.MetierCPCarte;

          // Only article lines with positive quantity whose critmod has parameters for the current
          // store create a card; any other line returns null.
          if (QT_Vte > 0 && IsArticle())
          {
            long no_critmod = GetNoCritMod().Value;
            if (_MetierDebit.MetierJourneeVente._DicCritModParam.ContainsKey(no_critmod))
              if (_MetierDebit.MetierJourneeVente._DicCritModParam[no_critmod].IsMagasin(_MetierDebit.MetierJourneeVente.GetEntVteNoMagasin()))
              {
                MetierCPCarte metiercpcarte = new MetierCPCarte();
                metiercpcarte.SetMetierCPParam(_MetierDebit.MetierJourneeVente._DicCritModParam[no_critmod]);
                // The card value is read from PV here, before CPCarteInitModReg zeroes PV;
                // reversing these steps would give a zero-value card.
                metiercpcarte.SetCPCarteValeur(this.PV);
                metiercpcarte.SetCPCarteDateEmit(_MetierDebit.MetierJourneeVente.GetEntVteDateVte());
                // Member number is copied only when the sale has a member client.
                if (_MetierDebit.IsMembre())
                  metiercpcarte.SetCPCarteNoMembre(_MetierDebit.MetierCarteClient.GetCarteClientNoMembre());

                return CPCarteInitModReg(metiercpcarte);
              }
          }
        }
        return null;
      }

      /// <summary>
      /// Zeroes this line's PV and PVT, adds an "rpp" payment line, and links card, payment line
      /// and sale line to each other. A card worth 50 yields Rg = -50.
      /// </summary>
      private MetierCPCarte CPCarteInitModReg(MetierCPCarte metiercpcarte)
      {
        //CPCarte
        metiercpcarte.SetCPCarteDateDepart(_MetierDebit.MetierJourneeVente.GetEntVteDateVte());
        //Ligvte
        PV = 0;
        PVT = 0;

        //ModReg
        ModReg modreg = _MetierDebit.AddModReg("rpp");
        modreg.MetierCPCarte = metiercpcarte;
        DonneeCartePrePayer = new DonneeCartePrePayer(metiercpcarte, modreg);
        modreg.Rg = -metiercpcarte.GetCPCarteValeur();
        modreg._ModReg["detvte"] = this;
        metiercpcarte._CPCarte["modreg"] = modreg;

        return metiercpcarte;
      }

      /// <summary>
      /// Three-way result: 1 when the critmod parameters apply to the store, 0 when parameters
      /// exist but not for this store, -1 for non-articles, quantity 0 or less, or no parameters.
      /// </summary>
      public int IsCPCarte()
      {
        lock (this)
        {
          if (QT_Vte > 0 && IsArticle())
          {
            long no_critmod = GetNoCritMod().Value;
            if (_MetierDebit.MetierJourneeVente._DicCritModParam.ContainsKey(no_critmod))
            {
              if (_MetierDebit.MetierJourneeVente._DicCritModParam[no_critmod].IsMagasin(_MetierDebit.MetierJourneeVente.GetEntVteNoMagasin()))
                return 1;
              else
                return 0;
            }
          }
          return -1;
        }
      }

      /// <summary>
      /// A missing "issoldeauto" value counts as false.
      /// </summary>
      public bool IsSoldeAuto { get { return _DetVte["issoldeauto"] != null && (bool)_DetVte["issoldeauto"]; } }
      /// <summary>
      /// Unboxes "pvsauto" directly, so a decimal must be stored there.
      /// </summary>
      public decimal PvSoldeAuto { get { return (decimal)_DetVte["pvsauto"]; } }

      /// <summary>
      /// The linked prepaid payment row goes first, then the detail row itself. Promotions and
      /// loyalty are then recomputed over the remaining lines.
      /// </summary>
      public void Remove()
      {
        if (DonneeCartePrePayer != null && DonneeCartePrePayer.ModReg != null)
          _MetierDebit._LigVte.GetTables("modreg").Remove(DonneeCartePrePayer.ModReg._ModReg);

        _MetierDebit._LigVte.GetTables("detvte").Remove(_DetVte);

        _MetierDebit.ValidePromo(false);
        _MetierDebit.AddFidelite();
      }

      /// <summary>
      /// Changing the quantity re-evaluates promotions over the sale.
      /// </summary>
      public void SetFacteur(int Qte)
      {
        QT_Vte = Qte;
        _MetierDebit.ValidePromo(false);
      }

      public bool IsService()
      {
        // True only for critmod lines with positive quantity when a ticket service manager is
        // configured.
        if (IsCritMod && QT_Vte > 0 && _MetierDebit._MetierJourneeVente._MetierTicketServiceGestionVente != null)
          return _MetierDebit._MetierJourneeVente._MetierTicketServiceGestionVente.IsService(GetNoCritMod().Value);
        else
          return false;
      }

      /// <summary>
      /// Same lookup key as IsService, without its checks on quantity or on a configured manager.
      /// </summary>
      public ralrifen_GestionStock.Metier.Vente.MetierTicketService GetMetierTicketService()
      {
        return _MetierDebit._MetierJourneeVente._MetierTicketServiceGestionVente.GetMetierTicketService(GetNoCritMod().Value);
      }


      internal void CalculInfoVte()
      {
        // Serializes InfoCadeaux wrapped in an InfoVte as XML; without it, "infovte" is set to
        // null so no earlier value remains.
        if(InfoCadeaux != null)
        {
          var infovte = new InfoVte();
          infovte.InfoCadeaux = InfoCadeaux;
          _DetVte["infovte"] = infovte.ToXml();
        }
        else
          _DetVte["infovte"] = null;
      }

      public OptionCarteComportement OptionCarteComportement
      {
        get
        {
          // A missing value reads as Non; the value is stored as int and cast back to the enum on
          // read.
          if (_DetVte["optioncartecomportement"] == null)
            return OptionCarteComportement.Non;

          return (OptionCarteComportement)_DetVte["optioncartecomportement"];
        }
        internal set
        {
          _DetVte["optioncartecomportement"] = (int)value;
        }
      }

      /// <summary>
      /// Fills the product label row and then looks up an existing row with the same libelle, unite
      /// and tailleenvente.
      /// </summary>
      internal void _AffecteLibelleProduit(ContexteMetier contexteMetier)
      {
        TClassTable tableLibelleProduit = _DetVte.GetTable("libelleproduit");
        tableLibelleProduit["libelle"] = _FormatDescriptif(true);
        if (IsArticle())
        {
          // Articles carry their own unit and sale size; other lines use SystemeMetrique.Aucun and
          // size 1.
          tableLibelleProduit["unite"] = (int)_SystemeMetrique;
          tableLibelleProduit["tailleenvente"] = _TailleEnVente;
        }
        else
        {
          tableLibelleProduit["unite"] = (int)SystemeMetrique.Aucun;
          tableLibelleProduit["tailleenvente"] = 1;
        }
        // Single quotes in the label are doubled for the SQL literal, and LIMIT 1 keeps the first
        // match. The cast to long? lets a null result through and leaves no_libelleproduit empty.
        tableLibelleProduit["no_libelleproduit"] = (long?)contexteMetier.SQLReader(
          string.Format("SELECT no_libelleproduit FROM libelleproduit WHERE libelle = '{0}' and unite = {1} and tailleenvente = {2} LIMIT 1",
            ((string)tableLibelleProduit["libelle"]).Replace("'", "''"),
            tableLibelleProduit["unite"],
            tableLibelleProduit["tailleenvente"]));
      }
      
      #endregion
    }

    /// <summary>
    /// Pairs a prepaid card with the payment line that carries it; DetVte stores it under
    /// "donneecarteprepayer".
    /// </summary>
    public class DonneeCartePrePayer
    {
      #region Variables
      /// <summary>
      /// Payment line created by CPCarteInitModReg; Remove deletes its row together with the sale
      /// line.
      /// </summary>
      public ModReg ModReg;
      public MetierCPCarte MetierCPCarte;
      #endregion

      #region Constructeurs

      public DonneeCartePrePayer() { }

      /// <summary>
      /// ModReg is optional and stays null when omitted.
      /// </summary>
      public DonneeCartePrePayer(MetierCPCarte MetierCPCarte, ModReg ModReg = null)
        : this()
      {
        this.MetierCPCarte = MetierCPCarte;
        this.ModReg = ModReg;
      }
      #endregion
    }
    #endregion
  }
}
