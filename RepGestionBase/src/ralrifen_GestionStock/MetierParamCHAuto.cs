using System;
using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl.TypeParametre;

namespace ralrifen_GestionStock
{
    /// <summary>
    /// Réglage du chèque cadeau émis automatiquement en fin de ticket, pour un magasin à une date
    /// (table paramchauto : le réglage en XML dans optionchauto).
    /// </summary>
    public class MetierParamCHAuto
    {
        public TOptionChAuto OptionChAuto { get; private set; }

        private MetierParamCHAuto(TOptionChAuto OptionChAuto)
        {
            this.OptionChAuto = OptionChAuto;
        }

        /// <summary>
        /// Le réglage en vigueur dans le magasin à la date : celui du magasin plutôt que le réglage commun
        /// (no_magasin vide), le plus récent ; null sans réglage.
        /// </summary>
        public static MetierParamCHAuto LoadFromParamCHAuto(ContexteMetier ContexteMetier, long No_Magasin, DateTime Date)
        {
            using (NpgsqlCommand cmd = ContexteMetier.CreateCommand(
                "SELECT optionchauto FROM paramchauto WHERE quarantaine = 0 AND (no_magasin = @m OR no_magasin IS NULL)" +
                " AND (date_debut IS NULL OR date_debut <= @d) AND (date_fin IS NULL OR date_fin >= @d)" +
                " ORDER BY no_magasin IS NULL, date_debut DESC NULLS LAST, no_paramchauto DESC LIMIT 1"))
            {
                cmd.Parameters.AddWithValue("m", No_Magasin);
                cmd.Parameters.AddWithValue("d", Date.Date);
                object xml = cmd.ExecuteScalar();
                if (xml == null || xml is DBNull)
                    return null;
                TOptionChAuto option = TOptionChAuto.LoadFromXML((string)xml);
                return option == null ? null : new MetierParamCHAuto(option);
            }
        }
    }

    /// <summary>
    /// Comment le montant du chèque automatique est obtenu.
    /// </summary>
    public enum TypeChAuto
    {
        /// <summary>Pas de chèque automatique.</summary>
        Aucun,
        /// <summary>Le montant du palier atteint (répété pour le dernier palier avec Repeat).</summary>
        SeuilType,
        /// <summary>Un bon en pourcentage : le pourcentage du palier atteint.</summary>
        RemiseDuPourcentage,
        /// <summary>Le pourcentage du palier atteint appliqué au montant pris en compte.</summary>
        Pourcentage,
        Spec
    }

    /// <summary>
    /// Quelles lignes comptent pour le seuil et pour le montant.
    /// </summary>
    public enum CalculChAuto
    {
        /// <summary>Toutes les lignes, TTC.</summary>
        CalculChAutoTTC,
        /// <summary>Les lignes hors solde et promotion.</summary>
        HorsPromo,
        /// <summary>Toutes les lignes pour le seuil, celles hors solde et promotion pour le montant.</summary>
        TTC_HT
    }

    /// <summary>
    /// Un palier : à partir du seuil, le montant (ou le pourcentage) du chèque.
    /// </summary>
    public class Palier
    {
        public decimal Seuil;
        public decimal Remise;
    }

    /// <summary>
    /// Options du chèque automatique, enregistrées en XML.
    /// </summary>
    public class TOptionChAuto : SerializableXml<TOptionChAuto>
    {
        public TypeChAuto TypeChAuto = TypeChAuto.Aucun;
        public CalculChAuto CalculChAuto = CalculChAuto.CalculChAutoTTC;
        /// <summary>Pas de chèque sur un ticket qui porte une remise.</summary>
        public bool SansRemise;
        /// <summary>Pas de chèque sur un ticket réglé en partie par la fidélité.</summary>
        public bool SansFidelite;
        /// <summary>Seules les lignes qui passent le filtre (DonneeFiltre, XML de Filters.FilterComponent) comptent.</summary>
        public bool Filtre;
        public string DonneeFiltre = "";
        /// <summary>Avec le filtre, les lignes sans article ni famille comptent quand même.</summary>
        public bool ArtErr;
        /// <summary>Les paliers, par seuil croissant.</summary>
        public List<Palier> Paliers = new List<Palier>();
        /// <summary>Le dernier palier se répète à chaque multiple de son seuil.</summary>
        public bool Repeat;
        public Arrondi Arrondi = new Arrondi();
        /// <summary>Début de validité : la date de vente plus DDNJour jours (DDEnJour), sinon DDDateFixe.</summary>
        public bool DDEnJour = true;
        public int DDNJour;
        public DateTime DDDateFixe;
        /// <summary>Fin de validité : la date de vente plus DFNJour jours (DFEnJour), sinon DFDateFixe.</summary>
        public bool DFEnJour = true;
        public int DFNJour;
        public DateTime DFDateFixe;

        public int NbPalier
        {
            get { return Paliers.Count; }
        }
    }
}
