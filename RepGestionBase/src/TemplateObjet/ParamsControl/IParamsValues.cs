using System;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Paramètres de l'utilisateur et du poste.
    /// </summary>
    public interface IParamsValues
    {
        string No_Profil { get; }
        /// <summary>Date avant laquelle plus rien ne peut être saisi (période clôturée).</summary>
        DateTime LimitDate { get; }
        LocalComportement LocalComportement { get; }
        object GetValue(string Nom);
        bool GetBool(string Nom);
        string GetString(string Nom);
        DateTime GetDateTime(string Nom);
    }

    /// <summary>
    /// Comportement local du poste, lu dans le fichier de réglages.
    /// </summary>
    public class LocalComportement
    {
        public int TailleDecimal = 2;
        public string TaxeDefault = "";
        public string CollectionDefaut = "";
        public bool OptionsCoefAll;
        public TOptionVente OptionVente = new TOptionVente();

        public class TOptionVente
        {
            public bool GestionFondCaisse;
            public bool IdentFondCaisse;
            public bool DetaxeFlottant;
            public bool DetaxeSup;
            public bool DeviseSup;
            public bool BP100Solde;
            public bool BP100Remise;
            public decimal P100Solde;
            public decimal P100Remise;
            public int ErreurAveugle;
            public decimal SeuilRb;
        }
    }
}
