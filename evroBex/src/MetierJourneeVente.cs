/*
 * Manages one sales day (an entvte row) for a shop and till: finding or creating it, deciding
 * whether sales may be entered, computing each currency's opening float and bank deposit, closing
 * the day with NF525 totals and signatures, and parking sales in progress. The constructor caches
 * shops, currencies, payment types and card types. A static factory then loads or creates the
 * header, and the load and save events run ComplementDeLecture once to fetch rates, promotions,
 * taxes and card parameters. Float rows are indexed by currency and wrapped by GestionCaisse.
 * Parked debits live in static dictionaries keyed by no_entvte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using RepCommon;
using RepCommon.Constantes;
using RepMetier;
using RepMetier.MsgLog;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using TemplateObjet.ParamsControl.TypeParametre;
using ralrifen_Clients;
using ralrifen_GestionStock;
using ralrifen_GestionStock.Metier.BaseSetup;
using ralrifen_GestionStock.QueVeuxTu;
using LoadResources;
using logger;

namespace evroBex
{
    
    /// <summary>
    /// One instance wraps one entvte row and the reference data needed to sell on it. Most getters
    /// read _EntVte columns with direct casts, and the shop getters also need the header's shop in
    /// _DicMagasin. An instance is therefore usable only after a factory has set or loaded the
    /// shop, till and date. Debits built through it with new MetierDebit(this) are attached to its
    /// PromoNF525 through InitDebit.
    /// </summary>
    public class MetierJourneeVente : CMetier
    {
        /// <summary>
        /// Static and shared by every instance in the process. Each constructor clears and refills
        /// it while holding a lock on the list object itself, so other code that walks it can take
        /// the same lock to see a complete list.
        /// </summary>
        public static List<MetierTypeCarteClient> MetierTypeCarteClients = new List<MetierTypeCarteClient>();
        /// <summary>
        /// Cache filled on the first call to ReturnParamPlug and returned unchanged afterwards.
        /// Null means it is not built yet.
        /// </summary>
        internal List<ParamPlugRecherche> _ListParam;
        /// <summary>
        /// Card parameter sets keyed by no_critmod, holding only the first set loaded for each
        /// criterion. LoadCarteCPParams clears and refills it, and ReturnParamPlug builds the
        /// search plugins from it.
        /// </summary>
        internal Dictionary<long, MetierCPParam> _DicCritModParam = new Dictionary<long, MetierCPParam>();
        /// <summary>
        /// Every loaded card parameter set, keyed by no_cp_param and filled by LoadCarteCPParams
        /// alongside _DicCritModParam. It therefore also holds the sets skipped there because their
        /// criterion was already taken.
        /// </summary>
        internal Dictionary<long, MetierCPParam> _DicParam = new Dictionary<long, MetierCPParam>();//table général

        /// <summary>
        /// Created as a MetierDebit.StandardIFid by the first call to AddFiledeAddDetVte. Each
        /// further call adds another handler to the same object's EvAddVente event.
        /// </summary>
        internal IFid _IFid;
        /// <summary>
        /// The entvte row itself, created in NewClass with its gestioncaisse rows and rev_entite as
        /// child tables. GetOldValue on it gives the value read at load time, which the save
        /// handler and IsFinDeJournee compare with the current value.
        /// </summary>
        private TClassTable _EntVte;
        /// <summary>
        /// The user's parameter values from the context. They are kept for the lazily read rounding
        /// rules and for the currency decimal digits used by GetNumberFormatInfo.
        /// </summary>
        internal readonly IParamsValues _ParamsValues;
        /// <summary>
        /// Index of the gestioncaisse child rows by currency number. AddGestionCaisse adds a row to
        /// the child table and to this index together, and EvApresLoad indexes the rows that came
        /// from the database, so lookups by currency and walks of the child table see the same
        /// rows.
        /// </summary>
        private Dictionary<long, TClassTable> _DicGestionCaisse = new Dictionary<long, TClassTable>();
        private Dictionary<long, string> _Monnaies = new Dictionary<long, string>();
        /// <summary>
        /// Static counter behind MetierDebit.NumeroTmp. CreateDebit pre-increments it, so the first
        /// debit created in the process gets 1 and the next gets 2. It is never reset while the
        /// process runs.
        /// </summary>
        private static long CptTmp = 0;
        /// <summary>
        /// Operation log named "Vte", created by the constructor with Propagate set. The message
        /// classes below and the header-creation line in the save handler write to it.
        /// </summary>
        private ULog _ULog;
        private string _Utilisateur = "";
        /// <summary>
        /// Value passed to the constructor. VteExterieur falls back to it only when the shop, date
        /// and import checks all leave the sale inside.
        /// </summary>
        private bool _VteExterieur = true;
        /// <summary>
        /// Parked debits are static and keyed by no_entvte, so they are shared by every instance on
        /// the same day header. They are kept both by debit magic number and by cashier.
        /// </summary>
        private static Dictionary<long, Dictionary<uint, MetierDebit>> _DicIDDebitPause = new Dictionary<long, Dictionary<uint, MetierDebit>>();
        /// <summary>
        /// Second view of the same parked debits: per no_entvte, then per cashier number, the set
        /// of that cashier's debits. DebitPause adds to both dictionaries and RepriseDebit removes
        /// from both, so the two describe the same debits.
        /// </summary>
        private static Dictionary<long, Dictionary<long, HashSet<MetierDebit>>> _DicVendeurDebitPause = new Dictionary<long, Dictionary<long, HashSet<MetierDebit>>>();
        internal Dictionary<long, MetierDebit.Vendeur> _DicVendeur = new Dictionary<long, MetierDebit.Vendeur>();
        /// <summary>
        /// Automatic settings for the shop and sale date, loaded once in ComplementDeLecture.
        /// </summary>
        internal MetierParamCHAuto _MetierParamCHAuto;
        /// <summary>
        /// Ticket service helper, built and loaded by the constructor so it is ready before any
        /// header is loaded.
        /// </summary>
        internal ralrifen_GestionStock.Metier.Vente.MetierTicketService.GestionVente _MetierTicketServiceGestionVente;
        /// <summary>
        /// Set from the constructor. An import makes VteExterieur true, uses a PromoNF525 that is
        /// not loaded, and replaces both rounding rules with Arrondi.Empty() in
        /// ComplementDeLecture.
        /// </summary>
        private bool _Importation;
        /// <summary>
        /// Becomes true at the end of the first ComplementDeLecture run and is never reset. This
        /// keeps rates, taxes and card parameters from being added twice to dictionaries that throw
        /// on duplicate keys.
        /// </summary>
        private bool _Lecture = false;

        /// <summary>
        /// Shops with quarantaine = 0, keyed by no_magasin and rebuilt by every constructor. A
        /// header whose shop is quarantined is absent here. This is why the public shop getters
        /// check ContainsKey first and return null, "?" or a translated fallback instead.
        /// </summary>
        private Dictionary<long, MetierJourneeVente.InfoMagasin> _DicMagasin = new Dictionary<long, MetierJourneeVente.InfoMagasin>();
        /// <summary>
        /// Currencies with quarantaine = 0, keyed by no_monnaies. GestionCaisse,
        /// GetNumberFormatInfo and GetMessageImpression index it directly, so a row in a currency
        /// missing here makes them throw KeyNotFoundException.
        /// </summary>
        private Dictionary<long, MetierJourneeVente.InfoMonnaies> _DicMonnaies = new Dictionary<long, MetierJourneeVente.InfoMonnaies>();
        /// <summary>
        /// Exchange rates per currency at the sale date, filled once by LoadParite. MonnaiesMagasin
        /// and MonnaiesSDMagasin point into it.
        /// </summary>
        internal Dictionary<long, MetierMonnaiesParites> DicParite = new Dictionary<long, MetierMonnaiesParites>();

        /// <summary>
        /// Rates of the shop's own currency. A non-null value also marks that LoadParite has
        /// already run.
        /// </summary>
        internal MetierMonnaiesParites MonnaiesMagasin;
        /// <summary>
        /// Rates of the shop's second currency. It stays null when the shop has no
        /// no_double_monnaie.
        /// </summary>
        internal MetierMonnaiesParites MonnaiesSDMagasin;

        /// <summary>
        /// Rounding rule for the balance. GetArrondiSolde reads it lazily from the
        /// ParamsArrondiSolde setting, unless an import has already set it to Arrondi.Empty().
        /// </summary>
        private TemplateObjet.ParamsControl.TypeParametre.Arrondi _ArrondiSolde;
        /// <summary>
        /// Same scheme as _ArrondiSolde, read from ParamsArrondiRemise by GetArrondiRemise.
        /// </summary>
        private TemplateObjet.ParamsControl.TypeParametre.Arrondi _ArrondiRemise;

        /// <summary>
        /// Payment types by no_reglement. This dictionary is also the lock object for all three
        /// payment indexes, both in LoadReglement and in each TGetReglement overload.
        /// </summary>
        internal Dictionary<long, TClassTable> DicNoReglement = new Dictionary<long, TClassTable>();
        /// <summary>
        /// Payment types by behaviour flag bits. LoadReglement fills it under two masks, and
        /// TGetReglement(ComportementReglement) searches it starting from the most specific mask.
        /// </summary>
        internal Dictionary<ComportementReglement, TClassTable> DicCReglement = new Dictionary<ComportementReglement, TClassTable>();
        /// <summary>
        /// Payment types by their type_reg code. LoadReglement fills it with Add, so type_reg must
        /// be unique.
        /// </summary>
        internal Dictionary<string, TClassTable> DicTypeReglement = new Dictionary<string, TClassTable>();

        /// <summary>
        /// Promotion engine for the debits of this day. ComplementDeLecture sets it after a load or
        /// the first save, and InitDebit calls it, so CreateDebit, LoadDebit and the pause methods
        /// need a header that has been loaded or saved.
        /// </summary>
        internal PromoNF525 _Promo;

        /// <summary>
        /// Tax groups keyed by no_groupe_taxe, resolved by LoadTaxes for the shop's country and the
        /// sale date. GetTaxe1, GetTaxe2 and GetCodeTva throw UEG_Exception 16777391 for a group
        /// that is not here.
        /// </summary>
        private Dictionary<long, MetierGroupeTaxe> _DicTaxes = new Dictionary<long, MetierGroupeTaxe>();

        /// <summary>
        /// Log message for a day header. After the base text it appends the date as yyyy:MM:dd, the
        /// shop code, the till and the translated word for modification or creation, each preceded
        /// by one space. A null date, shop or till leaves its slot empty, so two spaces then follow
        /// each other.
        /// </summary>
        public class UMsgLogEntVte : UMsgLogCSTRights
        {
            /// <summary>
            /// True for a header that already exists; GetUMsgLogEntVte passes !IsCreation.
            /// </summary>
            public bool Modification;
            public DateTime? Date;
            public int? CodeMagasin;
            public int? Caisse;

            public UMsgLogEntVte(ULog Logs) : base(Logs) { }
            public UMsgLogEntVte(ULog Logs, DateTime? Date, int? CodeMagasin, int? Caisse, bool Modification)
                : base(Logs)
            {
                this.Date = Date;
                this.CodeMagasin = CodeMagasin;
                this.Caisse = Caisse;
                this.Modification = Modification;
            }
            protected override void GenerationString()
            {
                base.GenerationString();

                _Log.Append(" ");

                if (Date != null) _Log.Append(((DateTime)Date).ToString("yyyy:MM:dd"));

                _Log.Append(" ");

                if (CodeMagasin != null) _Log.Append(CodeMagasin);

                _Log.Append(" ");

                if (Caisse != null) _Log.Append(Caisse);

                _Log.Append(" ");

                _Log.Append(Modification ? LoadResources.LoadPack.Translate("Modification") : LoadResources.LoadPack.Translate("Création"));
            }
        }

        /// <summary>
        /// Adds no text of its own. It narrows the constructor to a non-null date, shop code and
        /// till, and is the common base of the end-of-day messages below.
        /// </summary>
        public class UMsgFinJournee : UMsgLogEntVte
        {
            public UMsgFinJournee(ULog Logs) : base(Logs) { }
            public UMsgFinJournee(ULog Logs, DateTime Date, int CodeMagasin, int Caisse, bool Modification) : base(Logs, Date, CodeMagasin, Caisse, Modification) { }

        }
        /// <summary>
        /// Logs a change of the bank deposit for one currency, with both amounts formatted using
        /// that currency's symbol.
        /// </summary>
        public class UMsgLogRemiseBanque : UMsgFinJournee
        {
            public decimal NewRemiseBanque;
            public decimal OldRemiseBanque;
            public String SymboleMonnaie;

            public UMsgLogRemiseBanque(ULog Logs) : base(Logs) { }
            public UMsgLogRemiseBanque(ULog Logs, DateTime Date, int CodeMagasin, int Caisse, bool Modification, decimal NewRemiseBanque, decimal OldRemiseBanque, String SymboleMonnaie)
                : base(Logs, Date, CodeMagasin, Caisse, Modification)
            {
                this.NewRemiseBanque = NewRemiseBanque;
                this.OldRemiseBanque = OldRemiseBanque;
                this.SymboleMonnaie = SymboleMonnaie;
            }
            protected override void GenerationString()
            {
                base.GenerationString();

                // The culture's number format is cloned before changing it, so the shared culture
                // is left untouched. The currency symbol is shown in upper case, with no thousands
                // separator.
                System.Globalization.NumberFormatInfo numberFormatInfo = (System.Globalization.NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
                // SymboleMonnaie must not be null, since ToUpper is called on it. The symbol is
                // shown in upper case whatever case it is stored in.
                numberFormatInfo.CurrencySymbol = String.Format("{0}", SymboleMonnaie.ToUpper());
                numberFormatInfo.CurrencyGroupSeparator = "";

                _Log.Append(" ");

                // A previous value of 0 is treated as a first entry, and only the new amount is
                // logged.
                if (OldRemiseBanque != 0)
                {
                    _Log.Append(LoadResources.LoadPack.StringFormat(numberFormatInfo, "Changement de la remise en banque de {0:c} vers {1:c}", OldRemiseBanque, NewRemiseBanque));
                }
                else
                {
                    // The format has no {0}, so the old value is passed but does not appear. Only
                    // the new amount is shown as currency.
                    _Log.Append(LoadResources.LoadPack.StringFormat(numberFormatInfo, "Remise en banque définie à : {1:c}", OldRemiseBanque, NewRemiseBanque));
                }
            }
        }
        /// <summary>
        /// Logs a change of the cash float for one currency. GetMessageImpression creates one of
        /// these per currency whose float changed, and inserts it.
        /// </summary>
        public class UMsgLogFondCaisse : UMsgFinJournee
        {
            public decimal NewFondCaisse;
            public decimal OldFondCaisse;
            public String SymboleMonnaie;

            public UMsgLogFondCaisse(ULog Logs) : base(Logs) { }
            public UMsgLogFondCaisse(ULog Logs, DateTime Date, int CodeMagasin, int Caisse, bool Modification, decimal NewFondCaisse, decimal OldFondCaisse, String SymboleMonnaie)
                : base(Logs, Date, CodeMagasin, Caisse, Modification)
            {
                this.NewFondCaisse = NewFondCaisse;
                this.OldFondCaisse = OldFondCaisse;
                this.SymboleMonnaie = SymboleMonnaie;
            }
            protected override void GenerationString()
            {
                base.GenerationString();

                System.Globalization.NumberFormatInfo numberFormatInfo = (System.Globalization.NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
                numberFormatInfo.CurrencySymbol = String.Format("{0}", SymboleMonnaie.ToUpper());
                numberFormatInfo.CurrencyGroupSeparator = "";

                _Log.Append(" ");

                if (OldFondCaisse != 0)
                {
                    // Each amount is first turned into text with the cloned format, so
                    // StringFormat only substitutes ready strings. The message ends with an HTML
                    // line break, unlike the deposit messages.
                    _Log.Append(LoadResources.LoadPack.StringFormat("Changement du fond de caisse de {0} vers {1}<br/>", String.Format(numberFormatInfo, "{0:c}", OldFondCaisse), String.Format(numberFormatInfo, "{0:c}", NewFondCaisse)));
                }
                else
                {
                    // As in the deposit message, {0} is absent, so a first float shows only the
                    // new amount.
                    _Log.Append(LoadResources.LoadPack.StringFormat("fond de caisse défini à : {1}<br/>", OldFondCaisse, String.Format(numberFormatInfo, "{0:c}", NewFondCaisse)));
                }
            }
        }

        /// <summary>
        /// Logs a deposit set for one payment type. It adds the type's name, passed through
        /// FormatString.Style, as {2} to the deposit wording.
        /// </summary>
        public class UMsgLogEnAveugle : UMsgFinJournee
        {
            public decimal NewRemiseBanque;
            public decimal OldRemiseBanque;
            public String SymboleMonnaie;
            public String Reglement;

            public UMsgLogEnAveugle(ULog Logs) : base(Logs) { }
            public UMsgLogEnAveugle(ULog Logs, DateTime Date, int CodeMagasin, int Caisse, bool Modification, decimal NewRemiseBanque, decimal OldRemiseBanque, String SymboleMonnaie, string Reglement)
                : base(Logs, Date, CodeMagasin, Caisse, Modification)
            {
                this.NewRemiseBanque = NewRemiseBanque;
                this.OldRemiseBanque = OldRemiseBanque;
                this.SymboleMonnaie = SymboleMonnaie;
                this.Reglement = Reglement;
            }
            protected override void GenerationString()
            {
                base.GenerationString();

                System.Globalization.NumberFormatInfo numberFormatInfo = (System.Globalization.NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
                numberFormatInfo.CurrencySymbol = String.Format("{0}", SymboleMonnaie.ToUpper());
                numberFormatInfo.CurrencyGroupSeparator = "";

                _Log.Append(" ");

                if (OldRemiseBanque != 0)
                {
                    _Log.Append(LoadResources.LoadPack.StringFormat(numberFormatInfo, "Changement de la remise en banque du règlement {2} de {0:c} vers {1:c}", OldRemiseBanque, NewRemiseBanque, TemplateObjet.API.FormatString.Style(Reglement)));
                }
                else
                {
                    _Log.Append(LoadResources.LoadPack.StringFormat(numberFormatInfo, "Remise en banque du règlement {2} définie à : {1:c}", OldRemiseBanque, NewRemiseBanque, TemplateObjet.API.FormatString.Style(Reglement)));
                }
            }
        }
        /// <summary>
        /// Logs how many times the deposit entry was wrong, writing Cpt as given.
        /// </summary>
        public class UMsgLogErreurEnAveugle : UMsgFinJournee
        {
            /// <summary>
            /// Number of wrong entries, shown as {0} in the message.
            /// </summary>
            public int Cpt;

            public UMsgLogErreurEnAveugle(ULog Log) : base(Log) { }
            public UMsgLogErreurEnAveugle(ULog Log, DateTime Date, int CodeMagasin, int Caisse, bool Modification, int Cpt)
                : base(Log, Date, CodeMagasin, Caisse, Modification)
            {
                this.Cpt = Cpt;
            }

            protected override void GenerationString()
            {
                base.GenerationString();

                _Log.Append(" ");

                _Log.Append(LoadResources.LoadPack.StringFormat("Nombre d'erreur de saisie de remise en banque : {0}", Cpt));
            }
        }

        /// <summary>
        /// The numeric order matters, not just the names: every refusal is below Warning, and Ok is
        /// the only value above it. _AutoCreateVente and LoadCloneDebit test result &lt; Warning,
        /// so any new refusal value must stay negative.
        /// </summary>
        public enum EtatVente
        {
            InterditCloture = -3,
            InterditFinDeJournee = -2,
            InterditNUR = -1,
            Warning = 0,
            Ok = 1,
        }
        /// <summary>
        /// Checks run from the strongest refusal to the weakest: closed, end of day, wrong NUR,
        /// then warning. Negative results forbid input, so callers compare the result with &lt;
        /// Warning.
        /// </summary>
        public MetierJourneeVente.EtatVente IsAutoriseSaisie(ContexteMetier ContexteMetier, DateTime DateVte, Int64 No_Magasin, int CodeCaisse)
        {
            // A header not yet saved is neither closed nor at end of day, so only the NUR and
            // warning checks can apply to a new day. The NUR check is skipped while no_entvte is
            // still null.
            if (IsCloture)
            {
                return EtatVente.InterditCloture;
            }

            if (IsFinDeJournee)
            {
                return MetierJourneeVente.EtatVente.InterditFinDeJournee;
            }

            // The low 14 bits of no_entvte (mask 16383) hold the till's NUR, so a day header
            // belongs to this till only when they match. For example, no_entvte = 3 * 16384 + 7
            // gives 7 after the mask, and with NUR 7 the check passes.
            if (GetEntVteNoEntVte() != null && ContexteMetier.NUR != (GetEntVteNoEntVte() & (Constantes.NumeroUniqueRepliemt - 1)))
            {
                return MetierJourneeVente.EtatVente.InterditNUR;
            }

            // date_vte is checked for null first because GetEntVteDateVte casts it directly. With
            // no date, the method returns Ok.
            if (_EntVte["date_vte"] != null)
            {
                // A day from another date, another till number (compared modulo 100) or another
                // shop still allows input, but only with a warning. The till number is compared
                // modulo 100 because the extra days opened by _AutoCreateVente use caisse + 100, +
                // 200 and so on.
                if (GetEntVteDateVte() != DateTime.Today.Date || ((GetEntVteCaisse() % 100 != CodeCaisse % 100) || (No_Magasin != GetEntVteNoMagasin())))
                {
                    return MetierJourneeVente.EtatVente.Warning;
                }
            }
            return MetierJourneeVente.EtatVente.Ok;
        }

        /// <summary>
        /// Uses the context's till and shop, read from RepCaisse and RepNoMagasin, together with
        /// today's date.
        /// </summary>
        public MetierJourneeVente.EtatVente IsAutoriseSaisie(ContexteMetier ContexteMetier)
        {
            int CodeCaisse = ContexteMetier.RepCaisse;
            long No_Magasin = Convert.ToInt64(ContexteMetier.RepNoMagasin);
            return IsAutoriseSaisie(ContexteMetier, DateTime.Today.Date, No_Magasin, CodeCaisse);
        }

        /// <summary>
        /// Null until the first save, when the save handler stamps the opening time.
        /// </summary>
        public DateTime? GetEntVteOuverture()
        {
            return (DateTime?)_EntVte["ouverture"];
        }
        /// <summary>
        /// Null until Cloture writes fermeture. A later run keeps the first value.
        /// </summary>
        public DateTime? GetEntVteFermeture()
        {
            return (DateTime?)_EntVte["fermeture"];
        }

        /// <summary>
        /// Code 1 is shown with the text "10".
        /// </summary>
        public static String DescriptionErreurCloture(int erreur)
        {
            // Codes not listed, such as the 0 that Cloture returns on success, give an empty
            // string.
            switch (erreur)
            {
                case 1:
                    return LoadResources.LoadPack.Translate("10 : La journée est déjà clôturé");
                case 11:
                    return LoadResources.LoadPack.Translate("11 : La journée précédente sur le poste n'est pas clôturée");
                case 12:
                    return LoadResources.LoadPack.Translate("12 : La fin de journée ne peut être réalisée que sur la caisse de la vente. Faite une clôture sinon");
                default:
                    return "";
            }
        }
        /// <summary>
        /// Closes this day on this till and returns 0, or a refusal code: 1 when already closed, 12
        /// for another till's header, 11 when an earlier day is still open. A header never opened
        /// is only flagged. Otherwise this header gets its control text and end-of-day flag. When
        /// it is the last open header for its date, the date's tax totals, grand total, signature
        /// check and archive are written too.
        /// </summary>
        public int Cloture(ContexteMetier ContexteMetier)
        {
            // The value read is cast straight to bool, so the header must already be saved in the
            // database before it can be closed here.
            var isCloture = ContexteMetier.SQLReader(String.Format("SELECT cloture FROM entvte WHERE no_entvte = {0}", GetEntVteNoEntVte()));

            // Returns 1 when the day is already closed. Any other non-zero return also means the
            // closing was refused; see DescriptionErreurCloture.
            if ((bool)isCloture)
            {
                return 1;
            }
            // Read from the database, not from _EntVte, like the cloture flag above.
            var valueOuvertureNull = ContexteMetier.SQLReader(String.Format("SELECT ouverture is null FROM entvte WHERE no_entvte = {0}", GetEntVteNoEntVte()));

            // A header that was never opened holds no sales, so it is simply flagged as closed and
            // as end of day, with no controls or totals.
            if ((bool)valueOuvertureNull)
            {
                ContexteMetier.SendToReplicateur(
                    new InsUpdateConditionMagic("entvte",
                        new Field[] { new Field("cloture", true), new Field("findejournee", true) },
                        String.Format("no_entvte = {0}", GetEntVteNoEntVte())),
                    RepPriorities.Critical,
                    JobTypes.Magic,
                    new string[] { GetEntVteNoMagasin().ToString() }
                );
                return 0;
            }
            // Only the till that owns the header (same NUR) may run end of day on it. Any other
            // till gets code 12.
            if ((GetEntVteNoEntVte() & (Constantes.NumeroUniqueRepliemt - 1)) != ContexteMetier.NUR)
            {
                return 12; // Il faut faire une clôture du magasin avant cloture
            }
            // Verrifie qui aucun journée (sans compte le date de cette journée) est en attente de clotûre
            var datePremiereJourneeNonCloturee = (DateTime?)ContexteMetier.SQLReader(String.Format("SELECT min(date_vte) FROM entvte WHERE ouverture is not null and not COALESCE(cloture, false) and no_entvte & 16383 = {0}", ContexteMetier.NUR, StringSQL.FormatSQLDate(GetEntVteDateVte())));

            // The oldest opened and not yet closed day on this till must be closed first. If this
            // header's date is later than that day, closing is refused with code 11.
            if (datePremiereJourneeNonCloturee != null)
            {
                if ((DateTime)_EntVte["date_vte"] > datePremiereJourneeNonCloturee)
                {

                    return 11; // Il faut faire une clôture de la journée précedente
                }
            }
            // Parked sales are dropped before closing, so none can be resumed into a day that is
            // being closed.
            ClearPauseDebit();

            // The controle column receives the text that the database function controlevente
            // returns for this header.
            var controle = String.Format("SELECT controlevente({0})", (Int64)GetEntVteNoEntVte());

            ContexteMetier.ProgressTraitment.Logs.Info(LoadPack.StringFormat("Clôture de la journée du {0:d} du magasin {1} de la caisse {2}", GetEntVteDateVte(), GetCodeMagasin(), GetEntVteCaisse()));

            var controleString = (string)ContexteMetier.SQLReader(controle);
            // One timestamp serves fermeture and both heurecloture values, on entvte and on
            // grandtotal, so they all match.
            var fermeture = DateTime.Now;
            var lstField = new List<Field>();
            var valueFermetureNull = ContexteMetier.SQLReader(String.Format("SELECT fermeture is null FROM entvte WHERE no_entvte = {0}", GetEntVteNoEntVte()));

            // The first closing time already stored is kept. heurecloture, on the other hand, is
            // overwritten on each run.
            if ((bool)valueFermetureNull)
            {
                lstField.Add(new Field("fermeture", StringSQL.FormatSQLDateTime(fermeture)));
            }

            lstField.Add(new Field("controle", controleString));
            lstField.Add(new Field("findejournee", true));
            lstField.Add(new Field("heurecloture", StringSQL.FormatSQLDateTime(fermeture)));

            // Holds -1 only until the count below fills it, since count(*) returns a single row.
            long cpt = -1;

            ContexteMetier.SQLReader(String.Format("SELECT count(*) FROM entvte WHERE date_vte = '{0}' and no_entvte & 16383 = {1} and findejournee = false and ouverture is not null", StringSQL.FormatSQLDate(GetEntVteDateVte()), ContexteMetier.NUR), (SQLReaderResult data) =>
            {
                cpt = data.DataReader.GetInt64(0);
            });

            // cpt counts this till's open days for the same date that do not yet have
            // findejournee. When it is 0 or 1, this is the last open header, so the whole date is
            // closed, totalled and signed. When it is more, only this header is marked as end of
            // day.
            if (cpt <= 1)
            {
                var instEntVte = new Instructions();

                // When cpt is 0, this header already has findejournee set, so only the daily grand
                // total and archive are built and the header is not written again.
                if (cpt == 1)
                {
                    instEntVte.Add(new InsUpdateMagic("entvte", lstField.ToArray(), (long)GetEntVteNoEntVte()));
                }

                // A new list is started for the grandtotal row. ToArray has already copied the
                // entvte fields into the instruction above, so they are not affected.
                lstField = new List<Field>();
                // Créer la période journalière de NF
                ContexteMetier.Logs.NF525.Audit50_CloturePeriode(LoadPack.StringFormat("Période journalière {0} NUR {1}", String.Format("{0:yyyyMMdd}", GetEntVteDateVte()), ContexteMetier.NUR));

                decimal gt = 0;
                decimal gtmax = 0;
                StringBuilder montantpartva = new StringBuilder();

                // Tax amounts are grouped by rate over every header of this date and NUR. gt is
                // the signed sum of pvtttc. gtmax adds absolute values so that refunds raise the
                // perpetual total instead of lowering it. For example, lines of +10 and -4 give gt
                // = 6 and gtmax = 14.
                ContexteMetier.SQLReader(String.Format(
                    "SELECT tv.taxe1, sum(tv.pvtttc), sum(abs(tv.pvtttc)) " +
                    "FROM detvte as tv " +
                    "LEFT JOIN ligvte USING(no_ligvte) " +
                    "LEFT JOIN entvte USING(no_entvte) " +
                    "WHERE entvte.date_vte = '{0}' and (entvte.no_entvte & 16383) = {1}  and ouverture is not null " +
                    "GROUP BY tv.taxe1 ORDER BY tv.taxe1",
                    StringSQL.FormatSQLDate(GetEntVteDateVte()), ContexteMetier.NUR
                ), (SQLReaderResult data) =>
                {
                    // Each tax group is written as "rate:amount|", and the trailing pipe is
                    // trimmed below. For example, two groups give "a:x|b:y".
                    montantpartva.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(0)),
                        Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(1)));
                    gt += data.DataReader.GetDecimal(1);
                    gtmax += Math.Abs(data.DataReader.GetDecimal(2));
                });

                // When the date has no detail lines, montantpartaux is an empty string and gt
                // stays 0.
                lstField.Add(new Field("montantpartaux", montantpartva.ToString().TrimEnd(new char[] { '|' })));
                lstField.Add(new Field("gt", gt));
                lstField.Add(new Field("heurecloture", StringSQL.FormatSQLDateTime(fermeture)));

                //Verifier tous les tickets
                List<KeyValuePair<long, String>> signatures = new List<KeyValuePair<long, string>>();
                // Tickets are read in order of their low 14 bits first and then their upper part
                // (>> 14), which matches how no_ligvte is built from NUR and a counter.
                ContexteMetier.SQLReader(String.Format("SELECT no_ligvte, signature FROM ligvte LEFT JOIN entvte USING(no_entvte) WHERE date_vte = '{0}' and (entvte.no_entvte & 16383) = {1}  and ouverture is not null ORDER BY no_ligvte & 16383, no_ligvte >> 14", StringSQL.FormatSQLDate(GetEntVteDateVte()), ContexteMetier.NUR), (SQLReaderResult data) =>
                {
                    // A ticket with no signature is replaced by three tab-separated placeholders.
                    // This keeps Split('\t')[2] in bounds, so the ticket fails verification and is
                    // logged instead of throwing.
                    String Signature = "#\t#\t#";
                    if (!data.DataReader.IsDBNull(1))
                        Signature = data.DataReader.GetString(1);
                    if (Signature == "")
                        Signature = "#\t#\t#";
                    signatures.Add(new KeyValuePair<long, String>(data.DataReader.GetInt64(0), Signature));
                });
                foreach (KeyValuePair<long, String> ticket in signatures)
                {
                    // Every ticket's signature is checked again against the chain rebuilt from its
                    // data. A failed check is only audited and does not stop the closing.
                    if (!Crypte.Verifier(Signature.GetChaineVenteASigner(ContexteMetier, ticket.Key), ticket.Value.Split(new char[] { '\t' })[2]))
                    {
                        ContexteMetier.Logs.NF525.Audit90_DefautIntegrite(String.Format("Sur le ticket {0}", Signature.FormatNF525DocumentNoInterne(ticket.Key)));
                    }
                }
                //Calculer le nouveau grandtotal 
                String codeGT = String.Format("{0:yyyyMMdd}{1}", GetEntVteDateVte(), ContexteMetier.NUR);

                decimal gtp = 0;
                bool? terminer = null;

                // This reads the perpetual total (gtp) of the latest grand-total row for this NUR
                // that is not today's code. The new perpetual total is that value plus today's
                // gtmax.
                ContexteMetier.SQLReader(String.Format("SELECT gtp, terminer FROM grandtotal WHERE no_grandtotal IN(SELECT max(no_grandtotal) FROM grandtotal WHERE code_grandtotal <> '{0:yyyyMMdd}{1}' and (no_grandtotal & 16383) = {1}) and (no_grandtotal & 16383) = {1}", GetEntVteDateVte(), ContexteMetier.NUR), (SQLReaderResult data) =>
                {
                    terminer = data.DataReader.GetBoolean(1);
                    gtp = data.DataReader.GetDecimal(0);
                });

                gtp = gtp + gtmax;

                // If no earlier grand total exists (terminer stays null), the chain starts from 0
                // + gtmax. If the earlier one was never marked terminer, a previous day is still
                // not closed and closing stops with code 11.
                if (terminer == null || (bool)terminer)
                {
                    lstField.Add(new Field("gtp", InsArchive.MaxGTP(gtp)));
                }
                else
                {
                    // Nothing from this branch has been sent at this point, so the header keeps
                    // findejournee unset. Only the period audit and the cleared parked debits have
                    // taken effect.
                    return 11; // Il faut faire une clôture de la journée précedente
                }

                lstField.Add(new Field("code_grandtotal", codeGT));
                // The row is identified by code_grandtotal, the same value the signing instruction
                // below uses.
                instEntVte.Add(new InstInsertToUpdateMagic("grandtotal", lstField.ToArray()));
                // The grand-total row is signed in the same batch that inserts it, so the row and
                // its signature are replicated together.
                instEntVte.Add(new InsSignerVente("grandtotal", new MagicField("code_grandtotal", codeGT, MagicNumber.CreateMagic())));
                ContexteMetier.SendToReplicateur(instEntVte, RepPriorities.Critical, JobTypes.Magic, new string[] { GetEntVteNoMagasin().ToString() });

                // Archiving, setting terminer on the grand total and setting cloture on every
                // header of the date go in a second batch. They are sent only after the grand
                // total itself has been queued.
                var instArchiv = new Instructions();
                // Archives the date under codeGT with the Jour flag set.
                instArchiv.Add(new InsArchive(GetEntVteDateVte(), codeGT, Jour: true));

                instArchiv.Add(new InsUpdateConditionMagic("grandtotal",
                    new Field[] { new Field("terminer", true) },
                    String.Format("code_grandtotal = {0}", codeGT)
                ));
                // This sets cloture on every opened header of the date for this NUR, including
                // those on the extra till slots, not only on this header.
                instArchiv.Add(new InsUpdateConditionMagic("entvte",
                    new Field[] { new Field("cloture", true) },
                    String.Format("date_vte = '{0}' and no_entvte & 16383 = {1}  and ouverture is not null", StringSQL.FormatSQLDate(GetEntVteDateVte()), ContexteMetier.NUR)
                ));
                ContexteMetier.SendToReplicateur(instArchiv, RepPriorities.Critical, JobTypes.Magic, new string[] { GetEntVteNoMagasin().ToString() });
            }
            else
            {
                var instEntVte = new Instructions();
                // Only fermeture (when still null), controle, findejournee and heurecloture are
                // written. cloture stays false until the last header of the date is closed.
                instEntVte.Add(new InsUpdateMagic("entvte", lstField.ToArray(), (long)GetEntVteNoEntVte()));
                ContexteMetier.SendToReplicateur(instEntVte, RepPriorities.Critical, JobTypes.Magic, new string[] { GetEntVteNoMagasin().ToString() });
            }

            return 0;
        }

        /// <summary>
        /// Fills _DicCritModParam and _DicParam from every card parameter set outside quarantine,
        /// with one LoadFromCPParam call per id. ComplementDeLecture calls it once per instance.
        /// </summary>
        private void LoadCarteCPParams(ContexteMetier ContexteMetier)
        {
            lock (this)
            {
                _DicCritModParam.Clear();

                var sql = new StringBuilder();
                // DISTINCT folds the repeated ids that the LEFT JOIN to cp_magasin yields for a
                // set linked to several shops. No shop filter is applied, so every set outside
                // quarantine is loaded.
                sql.Append("SELECT distinct p.no_cp_param ");
                sql.Append("FROM cp_param AS p ");
                sql.Append("LEFT JOIN cp_magasin AS m ON(p.no_cp_param = m.no_cp_param) ");
                sql.AppendFormat("WHERE p.quarantaine = 0");

                var noCPParams = new List<long>();

                ContexteMetier.SQLReader(sql.ToString(), data =>
                {
                    noCPParams.Add(data.DataReader.GetInt64(0));
                });
                foreach (var noCPParam in noCPParams)
                {
                    MetierCPParam metierCPParam = MetierCPParam.LoadFromCPParam(ContexteMetier, noCPParam);

                    // Only the first parameter set per criterion is kept for the search plugins.
                    if (!_DicCritModParam.ContainsKey(metierCPParam.GetCPParamNoCritMod()))
                    {
                        _DicCritModParam.Add(metierCPParam.GetCPParamNoCritMod(), metierCPParam);
                    }
                    // _DicParam is never cleared, so a repeated load of an id already present
                    // would throw on Add.
                    _DicParam.Add(metierCPParam.GetCPParamNoCPParam(), metierCPParam);
                }
            }
        }

        public List<ParamPlugRecherche> ReturnParamPlug()
        {
            // The plugin list is built once and cached, so later changes to _DicCritModParam are
            // not reflected.
            if (_ListParam != null)
                return _ListParam;

            List<ParamPlugRecherche> listParam = new List<ParamPlugRecherche>();

            foreach (MetierCPParam c in _DicCritModParam.Values)
            {
                OptionCP OptionCP = c.OptionCP;
                // Only sets with CodePre produce an entry. Each entry carries the recognition
                // code, the criterion and the parameter-set id for the PluginCodeCarteInterne
                // search plugin.
                if (OptionCP.CodePre)
                {
                    RechercheCode rechercheCode = new RechercheCode();
                    rechercheCode.RCode = OptionCP.CodeDeReconnaissance;
                    rechercheCode.No_CritMod = c.GetCPParamNoCritMod();
                    rechercheCode.No_CP_Param = c.GetCPParamNoCPParam();

                    ParamPlugRecherche PluginRecherche = new ParamPlugRecherche();
                    PluginRecherche.TypeName = "PluginCodeCarteInterne";
                    PluginRecherche.Params = rechercheCode;
                    listParam.Add(PluginRecherche);
                }
            }
            _ListParam = listParam;
            return listParam;
        }


        /// <summary>
        /// Builds a header message from the current date, shop code and till. Modification is true
        /// once the header exists in the database.
        /// </summary>
        public MetierJourneeVente.UMsgLogEntVte GetUMsgLogEntVte()
        {
            return new UMsgLogEntVte(_ULog, GetEntVteDateVte(), GetCodeMagasin(), GetEntVteCaisse(), !_EntVte.IsCreation);
        }


        /// <summary>
        /// Records one cash-drawer opening for this machine. The tiroir counter of its caisses_log
        /// row is incremented locally and datetiroir is set to today; the counter is then read back
        /// and written to the audit log. UEG_Exception 16777392 is thrown when macHash is empty or
        /// when no row matches it.
        /// </summary>
        public static void CptOpenTiroir(ContexteMetier ContexteMetier)
        {
            if (ContexteMetier.macHash == "")
                throw new UEG_Exception(16777392);

            // Single quotes are doubled for the SQL literal.
            String macHashSQL = (ContexteMetier.macHash ?? "").Replace("'", "''");

            Instructions Instructions = new Instructions();

            // The drawer counter is incremented locally first, then read back for the audit line.
            Instructions.Add(new InsUpdateConditionMagic("caisses_log",
                new Field[] { new UField("tiroir", 1, "+", ""), new Field("datetiroir", StringSQL.FormatSQLDate(DateTime.Now.Date)) },
                String.Format("caisses_log.macHash = '{0}'", macHashSQL)));

            // Queued as a JobTypes.Local job, whereas the day-header and closing instructions use
            // JobTypes.Magic with the shop number.
            ContexteMetier.SendToReplicateur(Instructions, RepPriorities.Critical, JobTypes.Local);

            int? cpt = null;
            ContexteMetier.SQLReader(String.Format("SELECT tiroir FROM caisses_log where macHash = '{0}'", macHashSQL), (SQLReaderResult data) =>
            {
                cpt = data.DataReader.GetInt32(0);
            });

            if (cpt == null)
                throw new UEG_Exception(16777392);

            // The counter is not reset here, so the audit reports the total stored in caisses_log,
            // together with today's date.
            ContexteMetier.Logs.Audit(String.Format("{0} ouverture(s) du tiroir le {1:d}", cpt, DateTime.Now));
        }

        internal bool VteExterieur
        {
            get
            {
                // A sale counts as outside when the shop is marked exterieur, when the day is not
                // today, or when it is an import. Only otherwise does the constructor flag decide.
                if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()) && _DicMagasin[GetEntVteNoMagasin()].Exterieur)
                    return true;

                if (_EntVte["date_vte"] != null)
                {
                    if (GetEntVteDateVte().Date != DateTime.Now.Date)
                        return true;
                }

                if (_Importation)
                    return true;

                return _VteExterieur;
            }
        }

        /// <summary>
        /// Loads, on every construction, the reference data each instance needs: the profile's user
        /// name, the active card types, shops, currencies and payment types, and the ticket
        /// service. It then hooks four events: checks and the opening stamp before save, the
        /// one-off extra loading after load or save, indexing of float rows after load, and the
        /// float-row sync.
        /// </summary>
        internal MetierJourneeVente(ContexteMetier ContexteMetier, bool VteExterieur, bool Importation)
        {
            _ULog = ContexteMetier.Logs.CreateLogOperation("Vte");
            _ULog.Propagate = true;

            string noProfil = ContexteMetier.UserParams.No_Profil;
            // With an empty profile, 16384 is used to look up the user.
            if (noProfil == "")
                noProfil = "16384";

            ContexteMetier.SQLReader(String.Format("SELECT utilisateur FROM profil WHERE no_profil = {0}", noProfil), (SQLReaderResult data) =>
            {
                _Utilisateur = data.DataReader.GetString(0);
            });

            List<long> cartes = new List<long>();
            ContexteMetier.SQLReader("SELECT no_typecarte FROM typecarte WHERE quarantaine = 0 ", (SQLReaderResult data) =>
            {
                cartes.Add(data.DataReader.GetInt64(0));
            });

            // The card-type list is static and shared by all instances. It is rebuilt on every
            // construction under a lock.
            lock (MetierTypeCarteClients)
            {
                MetierTypeCarteClients.Clear();
                foreach (long no_typecarte in cartes)
                {
                    MetierTypeCarteClients.Add(MetierTypeCarteClient.LoadFromTypeCarteClient(ContexteMetier, no_typecarte));
                }
            }

            // Saves of this object are queued with Critical priority, the same priority Cloture
            // uses for its instructions.
            TransactionClient = true;
            RepPriorities = RepPriorities.Critical;
            SegmentationMagasin = false;

            // Shops and currencies are read fresh for each instance and not shared, unlike the
            // static card-type list.
            _DicMagasin = GetNomMagasin(ContexteMetier);
            _DicMonnaies = GetNomMonnaies(ContexteMetier);
            // Runs once per instance on empty dictionaries. Since they are filled with Add, a
            // second call would throw on the first duplicate key.
            LoadReglement(ContexteMetier);

            _ParamsValues = ContexteMetier.UserParams;
            _VteExterieur = VteExterieur;
            _Importation = Importation;

            _MetierTicketServiceGestionVente = new ralrifen_GestionStock.Metier.Vente.MetierTicketService.GestionVente();
            _MetierTicketServiceGestionVente.Load(ContexteMetier);

            // Once saved, a day keeps its till, date and shop. Any change to them throws before
            // writing.
            EvAvantSauvegarde += (sender, e) =>
            {
                if (!IsCreation())
                {
                    // GetOldValue gives the value from load time. The casts assume a loaded
                    // header, which the !IsCreation test guarantees.
                    if (GetEntVteCaisse() != (short)_EntVte.GetOldValue("caisse"))
                        throw new UEG_Exception(16777378, LoadPack.Translate("Il n'est pas possible de change la caisse d'une journée de vente"));

                    if (GetEntVteDateVte() != (DateTime)_EntVte.GetOldValue("date_vte"))
                        throw new UEG_Exception(16777378, LoadPack.Translate("Il n'est pas possible de change la date d'une journée de vente"));

                    if (GetEntVteNoMagasin() != (long)_EntVte.GetOldValue("no_magasin"))
                        throw new UEG_Exception(16777378, LoadPack.Translate("Il n'est pas possible de change le magasin d'une journée de vente"));
                }
                else
                {
                    // The first save logs the header, copies the shop's rev_entite and stamps the
                    // opening time. The opening time must be set here because several checks treat
                    // a null ouverture as a day that was never opened.
                    _ULog.Info(LoadPack.StringFormat("Création de l'entête de vente du {0:d} {1} {2} {3} {4} {5} ",
                        GetEntVteDateVte(),
                        _DicMagasin[GetEntVteNoMagasin()].Nom[0],
                        _DicMagasin[GetEntVteNoMagasin()].Nom[1],
                        _DicMagasin[GetEntVteNoMagasin()].Nom[2],
                        _DicMagasin[GetEntVteNoMagasin()].Nom[3],
                        GetEntVteCaisse()));

                    // The log line above indexes _DicMagasin directly, so the header's shop must
                    // be active when the header is first saved. The shop's no_rev_entite is then
                    // copied onto the header.
                    e.ContexteMetier.SQLReader(String.Format("SELECT no_rev_entite FROM magasin WHERE no_magasin = {0}", GetEntVteNoMagasin()), (SQLReaderResult data) =>
                    {
                        _EntVte["no_rev_entite"] = data.DataReader.GetInt64(0);
                    });

                    // DateTime.Now is used, not the sale date, so a day created for an earlier
                    // date still records when it was actually opened.
                    _EntVte["ouverture"] = DateTime.Now;
                }

                // Each currency's cash-float change is audited before every save.
                foreach (GestionCaisse gestionCaisse in GetGestionCaisses())
                {
                    gestionCaisse.ControlLog(e.ContexteMetier, this);
                }
            };

            // Runs after every save, but after the first one ComplementDeLecture returns at once
            // because _Lecture is set.
            EvApresSauvegarde += (sender, e) =>
            {
                ComplementDeLecture(e.ContexteMetier);
            };

            EvApresLoad += (sender, e) =>
            {
                // Only the first gestioncaisse row per currency is indexed. A duplicate row for
                // the same currency is ignored here.
                foreach (TClassTable data in _EntVte.GetTables("gestioncaisse"))
                {
                    long no_monnaies = (long)data["no_monnaies"];
                    if (!_DicGestionCaisse.ContainsKey(no_monnaies))
                        _DicGestionCaisse.Add(no_monnaies, data);
                }
                ComplementDeLecture(e.ContexteMetier);
            };

            // Each float row is synced through GestionCaisse.Sauve. The cached coin details are
            // written back as XML, and a total is recomputed from the coins when it is missing or
            // when the coin detail changed.
            EvMiseAjourVariable += (sender, e) =>
            {
                foreach (GestionCaisse gestionCaisse in GetGestionCaisses())
                {
                    gestionCaisse.Sauve();
                }
            };
        }

        internal bool Importation { get { return _Importation; } }

        /// <summary>
        /// Needs the header's shop in _DicMagasin and a sale date, since LoadParite, LoadTaxes and
        /// the automatic settings all read them. _Lecture is set before the rounding override, so
        /// the override also happens only once.
        /// </summary>
        private void ComplementDeLecture(ContexteMetier ContexteMetier)
        {
            // The extra data (rates, promos, card parameters, taxes, auto settings) is loaded only
            // once per object, even though both load and save trigger this method.
            if (_Lecture)
                return;

            LoadParite(ContexteMetier);

            // Imports get a PromoNF525 that is created but not loaded. Other days load it through
            // LoadPromo, which does nothing if one already exists.
            if (_Importation)
                _Promo = new PromoNF525(this);
            else
                LoadPromo(ContexteMetier);

            LoadCarteCPParams(ContexteMetier);
            // Taxes are resolved for the shop's country at the sale date, so a later change of
            // rate does not affect this day.
            LoadTaxes(ContexteMetier, _DicMagasin[GetEntVteNoMagasin()].No_Pays, GetEntVteDateVte());
            _MetierParamCHAuto = MetierParamCHAuto.LoadFromParamCHAuto(ContexteMetier, GetEntVteNoMagasin(), GetEntVteDateVte());
            _Lecture = true;

            // Imports use empty rounding rules, so imported amounts are kept exactly as given.
            if (_Importation)
            {
                _ArrondiRemise = TemplateObjet.ParamsControl.TypeParametre.Arrondi.Empty();
                _ArrondiSolde = TemplateObjet.ParamsControl.TypeParametre.Arrondi.Empty();
            }
        }

        /// <summary>
        /// Builds a new, unsaved header for today on the context's till, in the shop of the given
        /// profile, then fills the opening float. The profile's no_magasin is cast to long, so a
        /// profile without a shop makes the cast fail.
        /// </summary>
        public static MetierJourneeVente CreateMetierJourneeVente(ContexteMetier ContexteMetier, long no_profil, bool VteExterieur = true, bool Importation = true)
        {
            long no_magasin = (long)ContexteMetier.SQLReader(String.Format("SELECT no_magasin FROM profil WHERE no_profil = {0}", no_profil));

            MetierJourneeVente MetierJourneeVente = new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            MetierJourneeVente.SetEntVteCaisse((short)ContexteMetier.RepCaisse);
            MetierJourneeVente.SetEntVteDateVte(DateTime.Now);
            MetierJourneeVente.SetEntVteNoMagasin(no_magasin);
            MetierJourneeVente.CalCulFondDeCaisse(ContexteMetier);
            return MetierJourneeVente;
        }
        /// <summary>
        /// Same as the profile overload, but takes the shop from the context's RepNoMagasin.
        /// </summary>
        public static MetierJourneeVente CreateMetierJourneeVente(ContexteMetier ContexteMetier, bool VteExterieur = true, bool Importation = true)
        {
            MetierJourneeVente MetierJourneeVente = new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            MetierJourneeVente.SetEntVteCaisse((short)ContexteMetier.RepCaisse);
            MetierJourneeVente.SetEntVteDateVte(DateTime.Now);
            MetierJourneeVente.SetEntVteNoMagasin(Convert.ToInt64(ContexteMetier.RepNoMagasin));
            MetierJourneeVente.CalCulFondDeCaisse(ContexteMetier);
            return MetierJourneeVente;
        }
        /// <summary>
        /// Builds a header for any date, shop and till. The float is computed only when
        /// AutoCalculFondCaisse is true, which _AutoCreateVente requests.
        /// </summary>
        public static MetierJourneeVente CreateMetierJourneeVente(ContexteMetier ContexteMetier, DateTime dateVte, long no_magasin, short caisse, bool VteExterieur = true, bool Importation = true, bool AutoCalculFondCaisse = false)
        {
            MetierJourneeVente MetierJourneeVente = new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            MetierJourneeVente.SetEntVteCaisse(caisse);
            MetierJourneeVente.SetEntVteDateVte(dateVte);
            MetierJourneeVente.SetEntVteNoMagasin(no_magasin);
            if (AutoCalculFondCaisse)
                MetierJourneeVente.CalCulFondDeCaisse(ContexteMetier);
            return MetierJourneeVente;
        }

        /// <summary>
        /// Returns every failing code, not just the first, and an empty list when the header may be
        /// saved. The checks are independent, so a blank header gives 1, 2 and 3 together.
        /// </summary>
        [ErreurAttribut("1 : le magasin n'est pas définie\r\n                         2 : La caisse n'est pas définie\r\n                         3 : La date de vente n'est pas définie\r\n                         4 : La date est verrouillée\r\n                         5 : Date supérieure à la date du jour non autorisée\r\n                         6 : La fin de journée est réalisé\r\n                         7 : Vous devez clôturer la journée précédente")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> erreurs = new List<int>();

            if (_EntVte["no_magasin"] == null)
                erreurs.Add(1);

            if (_EntVte["caisse"] == null)
                erreurs.Add(2);

            if (_EntVte["date_vte"] == null)
            {
                erreurs.Add(3);
            }
            else
            {
                // Error 4 has three causes: a date before LimitDate; for a new in-shop day, a date
                // before today; for a new outside day, a date before the last closed day on this
                // till.
                if ((DateTime)_EntVte["date_vte"] < ContexteMetier.UserParams.LimitDate)
                {
                    erreurs.Add(4);
                }
                else if (!VteExterieur && !_EntVte.IsPrimaryKey)
                {
                    // date_vte holds a midnight value, so comparing it with today's date allows
                    // today itself and refuses only earlier days.
                    if ((DateTime)_EntVte["date_vte"] < DateTime.Now.Date)
                        erreurs.Add(4);
                }
                else if (VteExterieur && !_EntVte.IsPrimaryKey)
                {
                    // Last closed date for this NUR. A new outside day may fall on that date but
                    // not before it. When no day has been closed yet, only LimitDate limits the
                    // date.
                    DateTime? derniereCloture = (DateTime?)ContexteMetier.SQLReader(String.Format("SELECT Max(date_vte) FROM entvte WHERE ouverture is not null and  COALESCE(cloture, false) and no_entvte & 16383 = {0}", ContexteMetier.NUR, StringSQL.FormatSQLDate(GetEntVteDateVte())));
                    if (derniereCloture != null && (DateTime)_EntVte["date_vte"] < derniereCloture)
                        erreurs.Add(4);
                }

                // Future dates are always refused, whatever the sale type.
                if ((DateTime)_EntVte["date_vte"] > DateTime.Now.Date)
                    erreurs.Add(5);
            }

            if (_EntVte.IsPrimaryKey)
            {
                // The database flag is checked as well as the memory, because another till may
                // have ended the day after this object was loaded.
                if (IsFinDeJournee)
                    erreurs.Add(6);
                else if ((bool)ContexteMetier.SQLReader(String.Format("SELECT COALESCE(findejournee, false) FROM entvte WHERE no_entvte = {0}", GetEntVteNoEntVte())))
                    erreurs.Add(6);
            }

            // A new in-shop day cannot be opened while an earlier opened day on this till is still
            // not closed.
            if (!VteExterieur && !_EntVte.IsPrimaryKey
                && ContexteMetier.SqlQueryListInt64(String.Format("SELECT no_entvte FROM entvte WHERE ouverture is not null and NOT COALESCE(cloture, false) and no_entvte & 16383 = {0} and date_vte < '{1}'", ContexteMetier.NUR, StringSQL.FormatSQLDate(GetEntVteDateVte()))).Count > 0)
                erreurs.Add(7);

            return erreurs;
        }

        /// <summary>
        /// Called by the framework to create the table objects. Keeping the row in _EntVte is what
        /// lets every getter and setter here reach it.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _EntVte = new TClassTable(Parent, new Ref_EntVte(), ContexteCMetier);
            return new TClassTable[] { _EntVte };
        }

        /// <summary>
        /// Finds the header by date, till and shop code. A subquery on magasin turns the shop code
        /// into no_magasin.
        /// </summary>
        public static MetierJourneeVente LoadEntVte(ContexteMetier ContexteMetier, DateTime date_vte, int Code_Magasin, int Caisse, bool VteExterieur = true, bool Importation = true)
        {
            MetierJourneeVente MetierJourneeVente = new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            MetierJourneeVente.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("entvte", String.Format("entvte.date_vte = '{0}' and entvte.caisse = {1} AND entvte.no_magasin = (SELECT no_magasin FROM magasin WHERE code_magasin = {2})", StringSQL.FormatSQLDate(date_vte), Caisse, Code_Magasin), "", "") });
            return MetierJourneeVente;
        }
        /// <summary>
        /// Each LoadEntVte and LoadLigVte builds a fresh instance, so the constructor's reference
        /// loading runs each time.
        /// </summary>
        public static MetierJourneeVente LoadEntVte(ContexteMetier ContexteMetier, long No_EntVte, bool VteExterieur = true, bool Importation = true)
        {
            MetierJourneeVente MetierJourneeVente = new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            MetierJourneeVente.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("entvte", String.Format("entvte.no_entvte = {0}", No_EntVte), "", "") });
            return MetierJourneeVente;
        }
        /// <summary>
        /// Convert.ToInt64 gives 0 for a null string and throws FormatException for text that is
        /// not a number.
        /// </summary>
        public static MetierJourneeVente LoadEntVte(ContexteMetier ContexteMetier, string No_EntVte, bool VteExterieur = true, bool Importation = true)
        {
            return LoadEntVte(ContexteMetier, Convert.ToInt64(No_EntVte), VteExterieur, Importation);
        }
        /// <summary>
        /// Loads the day that holds the given ticket, found through a subquery on ligvte.
        /// </summary>
        public static MetierJourneeVente LoadLigVte(ContexteMetier ContexteMetier, long No_LigVte, bool VteExterieur = true, bool Importation = true)
        {
            MetierJourneeVente MetierJourneeVente = new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            MetierJourneeVente.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("entvte", String.Format("entvte.no_entvte IN(SELECT no_entvte FROM ligvte WHERE no_ligvte = {0})", No_LigVte), "", "") });
            return MetierJourneeVente;
        }
        public static MetierJourneeVente LoadLigVte(ContexteMetier ContexteMetier, string No_LigVte, bool VteExterieur = true, bool Importation = true)
        {
            return LoadLigVte(ContexteMetier, Convert.ToInt64(No_LigVte), VteExterieur, Importation);
        }
        /// <summary>
        /// Loads the ticket's day and its debit, asks the debit for its cancellation with the given
        /// label, and saves what Annulation returns. A null return saves nothing.
        /// </summary>
        public static void AnnuleLigVte(ContexteMetier ContexteMetier, long No_LigVte, bool VteExterieur, bool Importation, string libelle)
        {
            MetierDebit MetierDebit = LoadLigVte(ContexteMetier, No_LigVte, VteExterieur, Importation).LoadDebit(ContexteMetier, No_LigVte);
            MetierDebit = MetierDebit.Annulation(ContexteMetier, libelle);
            if (MetierDebit != null)
                MetierDebit.Sauvegarde(ContexteMetier, false);
        }

        /// <summary>
        /// Reads the profile's shop and goes through the public AutoCreateVente, so an import has
        /// its date moved out of locked periods before the search.
        /// </summary>
        public static MetierJourneeVente AutoCreateVente(ContexteMetier ContexteMetier, long no_profil, bool VteExterieur = true, bool Importation = true)
        {
            long no_magasin = (long)ContexteMetier.SQLReader(String.Format("SELECT no_magasin FROM profil WHERE no_profil = {0}", no_profil));
            new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            return AutoCreateVente(ContexteMetier, DateTime.Now, no_magasin, (short)ContexteMetier.RepCaisse, VteExterieur, Importation);
        }
        /// <summary>
        /// Takes the profile from the user's parameters and calls _AutoCreateVente directly, so
        /// this first try skips the import date adjustment of AutoCreateVente. Later slot tries do
        /// go through AutoCreateVente.
        /// </summary>
        public static MetierJourneeVente AutoCreateVente(ContexteMetier ContexteMetier, bool VteExterieur = true, bool Importation = true)
        {
            long no_magasin = (long)ContexteMetier.SQLReader(String.Format("SELECT no_magasin FROM profil WHERE no_profil = {0}", ContexteMetier.UserParams.No_Profil));
            new MetierJourneeVente(ContexteMetier, VteExterieur, Importation);
            return _AutoCreateVente(ContexteMetier, DateTime.Now, no_magasin, (short)ContexteMetier.RepCaisse, VteExterieur, Importation);
        }
        /// <summary>
        /// Returns the header for this date, till and shop: it is loaded when it exists, and
        /// otherwise built with its float. Nothing is saved here. For example, if till 5 is
        /// refused, the search continues on 105 and then 205 for the same date and shop.
        /// </summary>
        public static MetierJourneeVente _AutoCreateVente(ContexteMetier ContexteMetier, DateTime dateVte, long no_magasin, short caisse, bool VteExterieur = true, bool Importation = true)
        {
            long no_entvte = 0;
            // When several rows match, the last one read wins. The join to magasin adds no filter.
            ContexteMetier.SQLReader(String.Format("SELECT e.no_entvte FROM entvte AS e LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE e.date_vte = '{0}' AND e.caisse ='{1}' AND e.no_magasin = '{2}'", StringSQL.FormatSQLDate(dateVte), caisse, no_magasin), (SQLReaderResult data) =>
            {
                no_entvte = data.DataReader.GetInt64(0);
            });

            MetierJourneeVente MetierJourneeVente = null;
            // no_entvte stays 0 when nothing matched, which selects the creation branch.
            if (no_entvte != 0)
                MetierJourneeVente = LoadEntVte(ContexteMetier, no_entvte.ToString(), VteExterieur, Importation);
            else
                MetierJourneeVente = CreateMetierJourneeVente(ContexteMetier, dateVte, no_magasin, caisse, VteExterieur, Importation, true);

            // If this day refuses input, the next till slot (caisse + 100) is tried for the same
            // date and shop. This repeats until caisse reaches 30000, so the short range is never
            // overflowed. After that, an exception is thrown.
            if (MetierJourneeVente.IsAutoriseSaisie(ContexteMetier, dateVte, no_magasin, caisse) < EtatVente.Warning)
            {
                if (caisse < 30000)
                    return AutoCreateVente(ContexteMetier, dateVte, no_magasin, (short)(caisse + 100), VteExterieur, Importation);

                throw new UEG_Exception(16777394);
            }
            return MetierJourneeVente;
        }
        public static MetierJourneeVente AutoCreateVente(ContexteMetier ContexteMetier, DateTime dateVte, long no_magasin, short caisse, bool VteExterieur = true, bool Importation = true)
        {
            if (Importation)
            {
                // For imports, the sale date is moved forward to the last closed day and then to
                // LimitDate, so an import never lands in a locked period.
                DateTime? derniereCloture = (DateTime?)ContexteMetier.SQLReader(String.Format("SELECT max(e.date_vte) FROM entvte AS e LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE e.no_entvte & 16383 = {0} AND ouverture is not null AND COALESCE(cloture, false)", ContexteMetier.NUR));
                if (derniereCloture != null && dateVte < derniereCloture)
                    dateVte = derniereCloture.Value;

                if (dateVte < ContexteMetier.UserParams.LimitDate)
                    dateVte = ContexteMetier.UserParams.LimitDate;
            }
            return _AutoCreateVente(ContexteMetier, dateVte, no_magasin, caisse, VteExterieur, Importation);
        }

        /// <summary>
        /// The getters below cast _EntVte columns directly and throw while a column is null.
        /// Callers that may face an incomplete header test _EntVte[...] first, as VteExterieur and
        /// the shop getters do.
        /// </summary>
        public DateTime GetEntVteDateVte()
        {
            return (DateTime)_EntVte["date_vte"];
        }
        public long GetEntVteNoMagasin()
        {
            return (long)_EntVte["no_magasin"];
        }
        /// <summary>
        /// Nullable because a header not yet saved has no number. CreateDebit and CreateCloneDebit
        /// use .Value and the pause methods cast it, so all of them need a saved header.
        /// </summary>
        public long? GetEntVteNoEntVte()
        {
            return (long?)_EntVte["no_entvte"];
        }
        public short GetEntVteCaisse()
        {
            return (short)_EntVte["caisse"];
        }
        public string GetEntVteLibelle()
        {
            return (string)_EntVte["libelle"];
        }

        public void SetEntVteDateVte(DateTime DateVte)
        {
            // The date, shop and till can be set only before the first save. The date is cut to
            // midnight.
            if (IsCreation())
                _EntVte["date_vte"] = DateVte.Date;
        }
        public void SetEntVteNoMagasin(long No_Magasin)
        {
            if (IsCreation())
                _EntVte["no_magasin"] = No_Magasin;
        }
        public void SetEntVteCaisse(short Caisse)
        {
            if (IsCreation())
                _EntVte["caisse"] = Caisse;
        }
        /// <summary>
        /// Unlike the date, shop and till, the label may change after the first save. Libelle must
        /// not be null, since Trim is called on it.
        /// </summary>
        public void SetEntVteLibelle(string Libelle)
        {
            // Labels are stored trimmed and in lower case.
            _EntVte["libelle"] = Libelle.Trim().ToLower();
        }

        /// <summary>
        /// Reads the cloture value held in memory; Cloture itself reads the database flag instead.
        /// </summary>
        public bool IsCloture
        {
            get
            {
                // A header not yet saved is never closed or at end of day.
                if (IsCreation())
                    return false;
                return (bool)_EntVte["cloture"];
            }
        }
        public bool IsFinDeJournee
        {
            get
            {
                if (!IsCreation())
                {
                    // End of day counts as set if it was set at load time or is set now.
                    if ((bool?)_EntVte.GetOldValue("findejournee") == true || (bool?)_EntVte["findejournee"] == true)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the shop code as text, then the name, town and company name, in the order that
        /// NomMagasin receives them in GetTitre.
        /// </summary>
        private string[] _GetMagasin()
        {
            object[] nom = _DicMagasin[GetEntVteNoMagasin()].Nom;
            return new string[] { Convert.ToString(nom[0]), (string)nom[1], (string)nom[2], (string)nom[3] };
        }
        /// <summary>
        /// Title built from the sale date, the till number and the shop name, formatted by
        /// ProcedureFormatage.NomMagasin with the user's parameters.
        /// </summary>
        public string GetTitre()
        {
            return LoadPack.StringFormat("Journée de vente du {0:d} dans caisse {1} du magasin {2}", GetEntVteDateVte(), GetEntVteCaisse(), ProcedureFormatage.NomMagasin(_ParamsValues, null, _GetMagasin()));
        }

        /// <summary>
        /// Creates a MetierDebit.StandardIFid the first time. Later calls add further handlers to
        /// the same _IFid.
        /// </summary>
        public void AddFiledeAddDetVte(EventHandler<AddVenteEventArgs> AddVente)
        {
            if (_IFid == null)
                _IFid = new MetierDebit.StandardIFid();
            _IFid.EvAddVente += AddVente;
        }

        /// <summary>
        /// The filter also requires the ticket to belong to this day, so a ticket from another day
        /// is not loaded into it. The debit is then attached to the promotion engine.
        /// </summary>
        public MetierDebit LoadDebit(ContexteMetier ContexteMetier, long No_Ligvte)
        {
            MetierDebit MetierDebit = new MetierDebit(this);
            MetierDebit.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("ligvte", String.Format("ligvte.no_ligvte = {0} and ligvte.no_entvte = {1}", No_Ligvte, GetEntVteNoEntVte()), "", "") });
            InitDebit(MetierDebit);
            return MetierDebit;
        }
        /// <summary>
        /// SetAnnulation is called before Load, and InitDebit is not called, so the promotion
        /// engine is not attached to this debit.
        /// </summary>
        internal MetierDebit LoadAnnulationDebit(ContexteMetier ContexteMetier, long No_Ligvte)
        {
            MetierDebit MetierDebit = new MetierDebit(this);
            MetierDebit.SetAnnulation(true);
            MetierDebit.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("ligvte", String.Format("ligvte.no_ligvte = {0} and ligvte.no_entvte = {1}", No_Ligvte, GetEntVteNoEntVte()), "", "") });
            return MetierDebit;
        }
        /// <summary>
        /// Without Clone, the debit is returned exactly as LoadDebit loaded it. With Clone, it is
        /// copied with the given label, either in place or onto another day when its own day no
        /// longer accepts input.
        /// </summary>
        public MetierDebit LoadCloneDebit(ContexteMetier ContexteMetier, long No_Ligvte, bool Clone, string libelle)
        {
            MetierDebit MetierDebit = LoadDebit(ContexteMetier, No_Ligvte);
            MetierJourneeVente journee = MetierDebit.MetierJourneeVente;

            // When the debit's own day no longer accepts input, the clone is created in another
            // day. Otherwise it is cloned in place.
            if (journee.IsAutoriseSaisie(ContexteMetier) < EtatVente.Warning && Clone)
            {
                DateTime? dateVte = (DateTime?)ContexteMetier.SQLReader(String.Format("SELECT Max(date_vte) FROM entvte WHERE ouverture is not null and  COALESCE(cloture, false) and no_entvte & 16383 = {0}", ContexteMetier.NUR, StringSQL.FormatSQLDate(journee.GetEntVteDateVte())));
                bool vteExterieur = journee.VteExterieur;

                // The target date is chosen in this order: the original day if nothing is closed
                // yet or if it is not before the last closed day; otherwise today. It is then
                // raised to LimitDate if needed.
                if (dateVte == null)
                    dateVte = journee.GetEntVteDateVte();
                else if (journee.GetEntVteDateVte() >= dateVte)
                    dateVte = journee.GetEntVteDateVte();
                else
                    dateVte = DateTime.Now.Date;

                if (dateVte < ContexteMetier.UserParams.LimitDate)
                    dateVte = ContexteMetier.UserParams.LimitDate;

                // Whenever the target date is not today, or the original day was not today, the
                // clone is flagged as an outside sale.
                if (dateVte != journee.GetEntVteDateVte() || journee.GetEntVteDateVte() != DateTime.Now.Date)
                    vteExterieur = true;

                // The clone goes to a day on slot caisse % 100 + 100, which keeps the till's last
                // two digits. For example, till 203 gives slot 103.
                MetierJourneeVente nouvelleJournee = AutoCreateVente(ContexteMetier, dateVte.Value, journee.GetEntVteNoMagasin(), (short)(journee.GetEntVteCaisse() % 100 + 100), vteExterieur, false);
                // The new day is saved first because CreateCloneDebit reads its no_entvte with
                // .Value, which needs a saved header.
                nouvelleJournee.Sauvegarde(ContexteMetier, true);
                MetierDebit = nouvelleJournee.CreateCloneDebit(ContexteMetier, MetierDebit, libelle);
            }
            else if (Clone)
            {
                MetierDebit.CloneNew(ContexteMetier, libelle);
            }
            return MetierDebit;
        }
        /// <summary>
        /// Looks the debit up by its debit number within this day and, unlike LoadDebit, returns
        /// null when none is found.
        /// </summary>
        public MetierDebit LoadNDebit(ContexteMetier ContexteMetier, long NDebit)
        {
            MetierDebit MetierDebit = new MetierDebit(this);
            MetierDebit.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("ligvte", String.Format("ligvte.n_debit = {0} and ligvte.no_entvte = {1}", NDebit, GetEntVteNoEntVte()), "", "") });
            if (!MetierDebit.IsPrimaryKey)
                return null;
            InitDebit(MetierDebit);
            return MetierDebit;
        }
        /// <summary>
        /// Moves a cloned debit onto this day: its day object, its outside flag and its no_entvte
        /// all switch to this header. With no label, CloneNew is called without one.
        /// </summary>
        internal MetierDebit CreateCloneDebit(ContexteMetier ContexteMetier, MetierDebit MetierDebit, string Libelle = null)
        {
            if (Libelle != null)
                MetierDebit.CloneNew(ContexteMetier, Libelle);
            else
                MetierDebit.CloneNew();

            MetierDebit.MetierJourneeVente = this;
            MetierDebit.SetLigVteExterieur(VteExterieur);
            MetierDebit.SetLigVteNoEntVte(GetEntVteNoEntVte().Value);
            return MetierDebit;
        }
        /// <summary>
        /// Needs a saved header, since its no_entvte is read with .Value. The debit is attached to
        /// the promotion engine before its cashier is set and its two fixed payment lines are
        /// added.
        /// </summary>
        public MetierDebit CreateDebit(ContexteMetier ContexteMetier, long No_Caissier)
        {
            MetierDebit MetierDebit = new MetierDebit(this);
            lock (this)
            {
                // CptTmp is static, but the lock is taken on this instance, so it only orders
                // numbering within one day object.
                MetierDebit.NumeroTmp = ++CptTmp;
            }
            MetierDebit.SetLigVteNoEntVte(GetEntVteNoEntVte().Value);
            InitDebit(MetierDebit);
            MetierDebit.SetCaissier(ContexteMetier, No_Caissier);

            // Every new debit starts with a change line (which triggers recalculation) and a
            // difference line. Both are marked not valid.
            MetierDebit.ModReg rendu = MetierDebit.AddModReg(ComportementReglement.TypeRendu);
            rendu.TagValide = false;
            rendu.EvRg += new EventHandler(MetierDebit.RfCalcul);

            MetierDebit.AddModReg(ComportementReglement.TypeEcart).TagValide = false;
            MetierDebit.SetLigVteExterieur(VteExterieur);
            return MetierDebit;
        }
        /// <summary>
        /// Returns the next debit number for this day and this till. Only this header's debits are
        /// scanned, so numbering starts again from 16384 + NUR on each new day.
        /// </summary>
        public long CalculMaxDebit(ContexteMetier ContexteMetier)
        {
            // Debit numbers keep the NUR in their low 14 bits and count upward in steps of 16384
            // above it. With NUR 7 and no debit yet, the first number is 16384 + 7 = 16391. If the
            // highest existing number has upper bits 49152 (3 * 16384), the next is 49152 + 16391
            // = 65543, whose low bits are still 7.
            long max = Constantes.NumeroUniqueRepliemt + ContexteMetier.NUR;
            // Only debits whose low 14 bits equal this till's NUR are counted. When none exist,
            // max(...) is null, the CASE yields 16384 + NUR, and that matches the starting value
            // set above.
            ContexteMetier.SQLReader(String.Format("SELECT CASE WHEN max(l.n_debit & ~{0}) + {2} is null THEN {1} ELSE max(l.n_debit & ~{0})+ {1} END FROM ligvte AS l WHERE (l.n_debit & {0} = {2}) AND l.no_entvte = {3}",
                Constantes.NumeroUniqueRepliemt - 1, Constantes.NumeroUniqueRepliemt + ContexteMetier.NUR, ContexteMetier.NUR, GetEntVteNoEntVte()), (SQLReaderResult data) =>
            {
                max = data.DataReader.GetInt64(0);
            });
            return max;
        }
        /// <summary>
        /// Passes the debit to the promotion engine. DebitPause passes null so that no debit stays
        /// attached.
        /// </summary>
        internal void InitDebit(MetierDebit MetierDebit)
        {
            _Promo.SetDebit(MetierDebit);
        }

        /// <summary>
        /// Builds and loads the engine only when none exists, so later calls keep the first one.
        /// </summary>
        private void LoadPromo(ContexteMetier ContexteMetier)
        {
            if (_Promo == null)
            {
                _Promo = new PromoNF525(this);// Gestion les promo ayant des règles antérieur
                _Promo.Load(ContexteMetier);
            }
        }
        /// <summary>
        /// Reads every payment type and fills the number, flag and type indexes under the lock on
        /// DicNoReglement, the same lock every TGetReglement overload takes.
        /// </summary>
        private void LoadReglement(ContexteMetier ContexteMetier)
        {
            lock (DicNoReglement)
            {
                TClassTables ClassTablesReglement = new TClassTables(new MetierDebit.Ref_Reglement(TypeRW.Lecture), new ContexteCMetier());
                ClassTablesReglement.Read(ContexteMetier);
                foreach (TClassTable data in ClassTablesReglement)
                {
                    // Duplicate no_reglement or type_reg values throw here, so both must be unique
                    // in the table.
                    DicNoReglement.Add((long)data["no_reglement"], data);
                    try
                    {
                        // Each payment type is indexed twice, by its type bits and by its type
                        // bits plus the two extra flag bits (+3). The first row found wins, and a
                        // bad flag value is skipped.
                        ComportementReglement key = (ComportementReglement)data["flag"] & ComportementReglement.MaskTypeComportementReglement;

                        if (!DicCReglement.ContainsKey(key))
                            DicCReglement.Add(key, data);

                        key = (ComportementReglement)data["flag"] & ComportementReglement.MaskPreRémiseBanque;

                        if (!DicCReglement.ContainsKey(key))
                            DicCReglement.Add(key, data);
                    }
                    catch { }
                    DicTypeReglement.Add((string)data["type_reg"], data);
                }
            }
        }
        /// <summary>
        /// Returns null for an unknown number instead of throwing.
        /// </summary>
        internal TClassTable TGetReglement(long No_Reglement)
        {
            lock (DicNoReglement)
            {
                if (DicNoReglement.ContainsKey(No_Reglement))
                {
                    return DicNoReglement[No_Reglement];
                }
                else return null;
            }
        }
        internal TClassTable TGetReglement(ComportementReglement ComportementReglement)
        {
            lock (DicNoReglement)
            {
                // The most specific key is tried first: the deposit mask, then the named
                // meal-ticket mask, then the bare type.
                if (DicCReglement.ContainsKey(ComportementReglement & ComportementReglement.MaskPreRémiseBanque))
                {
                    return DicCReglement[ComportementReglement & ComportementReglement.MaskPreRémiseBanque];
                }
                else if (DicCReglement.ContainsKey(ComportementReglement & ComportementReglement.MaskPreTicketRestaurantNominatif))
                {
                    return DicCReglement[ComportementReglement & ComportementReglement.MaskPreTicketRestaurantNominatif];
                }
                else if (DicCReglement.ContainsKey(ComportementReglement & ComportementReglement.MaskTypeComportementReglement))
                {
                    return DicCReglement[ComportementReglement & ComportementReglement.MaskTypeComportementReglement];
                }
                else return null;
            }
        }
        internal TClassTable TGetReglement(string Type_Reg)
        {
            lock (DicNoReglement)
            {
                if (DicTypeReglement.ContainsKey(Type_Reg))
                {
                    return DicTypeReglement[Type_Reg];
                }
                else return null;
            }
        }
        /// <summary>
        /// Wraps the row in a Reglement, or returns null when TGetReglement finds none. The two
        /// overloads below work the same way.
        /// </summary>
        public MetierJourneeVente.Reglement GetReglement(long No_Reglement)
        {
            TClassTable Reglement = TGetReglement(No_Reglement);
            return Reglement != null ? new MetierJourneeVente.Reglement(Reglement) : null;
        }
        public MetierJourneeVente.Reglement GetReglement(ComportementReglement ComportementReglement)
        {
            TClassTable Reglement = TGetReglement(ComportementReglement);
            return Reglement != null ? new MetierJourneeVente.Reglement(Reglement) : null;
        }
        public MetierJourneeVente.Reglement GetReglement(string Type_Reg)
        {
            TClassTable Reglement = TGetReglement(Type_Reg);
            return Reglement != null ? new MetierJourneeVente.Reglement(Reglement) : null;
        }
        /// <summary>
        /// Read-only view of one reglement row, exposing its number, type code and behaviour flag.
        /// </summary>
        public class Reglement : MetierData
        {
            internal readonly TClassTable _Reglement;

            public Reglement(TClassTable reglement)
                : base(reglement)
            {
                _Reglement = reglement;
            }
            public long No_Reglement { get { return (long)_Reglement["no_reglement"]; } }
            public string Type_Reg { get { return (string)_Reglement["type_reg"]; } }
            public ComportementReglement ComportementReglement { get { return (ComportementReglement)_Reglement["flag"]; } }
            /// <summary>
            /// Keeps only the type bits of flag, using the same mask LoadReglement uses for its
            /// first index.
            /// </summary>
            public ComportementReglement TypeReglement { get { return (this.ComportementReglement & ComportementReglement.MaskTypeComportementReglement); } }
            /// <summary>
            /// True when the type bits of this payment's flag are the given type.
            /// </summary>
            public bool IsComportementReglement(ComportementReglement ComportementReglement) { return (this.ComportementReglement & ComportementReglement.MaskTypeComportementReglement) == ComportementReglement; }
        }
        /// <summary>
        /// Makes one LoadFromGroupeTaxe call per group, for the given country and date. _DicTaxes
        /// is filled with Add and never cleared, so this runs only once per instance, through
        /// ComplementDeLecture.
        /// </summary>
        private void LoadTaxes(ContexteMetier ContexteMetier, long no_pays, DateTime date_vte)
        {
            List<long> listetaxe = new List<long>();
            ContexteMetier.SQLReader("SELECT no_groupe_taxe FROM groupe_taxe", data =>
            {
                listetaxe.Add(data.DataReader.GetInt64(0));
            });

            foreach (long taxes in listetaxe)
            {
                MetierGroupeTaxe MetierGroupeTaxe = MetierGroupeTaxe.LoadFromGroupeTaxe(ContexteMetier, taxes, no_pays, date_vte);
                _DicTaxes.Add(taxes, MetierGroupeTaxe);
            }
        }
        /// <summary>
        /// Uses the shop's country and the sale date, as LoadTaxes did, so the result matches this
        /// day's taxes.
        /// </summary>
        internal Decimal GetTaxe1(long No_GroupTaxe)
        {
            if (_DicTaxes.ContainsKey(No_GroupTaxe))
            {
                return _DicTaxes[No_GroupTaxe].CalculTTC(_DicMagasin[GetEntVteNoMagasin()].No_Pays, GetEntVteDateVte(), 1, 4);
            }
            else
            {
                throw new UEG_Exception(16777391);
            }
        }
        /// <summary>
        /// Returns the group's VAT code, with the same exception for an unknown group.
        /// </summary>
        internal Int32 GetCodeTva(long No_GroupTaxe)
        {
            if (_DicTaxes.ContainsKey(No_GroupTaxe))
            {
                return _DicTaxes[No_GroupTaxe].GetGroupeTaxeCodeTVA();
            }
            else
            {
                throw new UEG_Exception(16777391);
            }
        }
        /// <summary>
        /// Same pattern as GetTaxe1, but with CalculFederale.
        /// </summary>
        internal Decimal GetTaxe2(long No_GroupTaxe)
        {
            if (_DicTaxes.ContainsKey(No_GroupTaxe))
            {
                return _DicTaxes[No_GroupTaxe].CalculFederale(_DicMagasin[GetEntVteNoMagasin()].No_Pays, GetEntVteDateVte(), 1, 2);
            }
            else
            {
                throw new UEG_Exception(16777391);
            }
        }

        /// <summary>
        /// Defaults to the shop's currency and returns 0 for a currency with no row. When no
        /// currency is given, the header's shop must be in _DicMagasin, because a null from
        /// GetNoMonnaies is then cast to long.
        /// </summary>
        public decimal GetEntVteFondCaisse(long? no_monnaies = null)
        {
            if (no_monnaies == null)
                no_monnaies = GetNoMonnaies();

            if (_DicGestionCaisse.ContainsKey((long)no_monnaies))
            {
                return (decimal)_DicGestionCaisse[(long)no_monnaies]["fondcaisse"];
            }
            return 0;
        }
        /// <summary>
        /// Same rules as GetEntVteFondCaisse, applied to the remiseespece column.
        /// </summary>
        public decimal GetEntVteRemiseEspece(long? no_monnaies = null)
        {
            if (no_monnaies == null)
                no_monnaies = GetNoMonnaies();

            if (_DicGestionCaisse.ContainsKey((long)no_monnaies))
            {
                return (decimal)_DicGestionCaisse[(long)no_monnaies]["remiseespece"];
            }
            return 0;
        }

        /// <summary>
        /// Stores the coin detail's total as fondcaisse and the detail itself as XML. On an
        /// existing row, the detail object also replaces the cached one.
        /// </summary>
        public void SetEntVteFondCaisse(DetailMonnaies FondCaisse, long? no_monnaies = null)
        {
            if (no_monnaies == null)
                no_monnaies = GetNoMonnaies();
            AddGestionCaisse((long)no_monnaies, FondCaisse.Total(), null, FondCaisse);
        }
        /// <summary>
        /// Sets only the amount and leaves the stored coin detail as it was.
        /// </summary>
        public void SetEntVteFondCaisse(decimal FondCaisse, long? no_monnaies = null)
        {
            if (no_monnaies == null)
                no_monnaies = GetNoMonnaies();
            AddGestionCaisse((long)no_monnaies, FondCaisse, null);
        }

        /// <summary>
        /// Deposit counterparts of the float setters: the DetailMonnaies form stores the total and
        /// the XML, while the decimal form stores only the amount.
        /// </summary>
        public void SetEntVteRemiseEspece(DetailMonnaies RemiseEspece, long? no_monnaies = null)
        {
            if (no_monnaies == null)
                no_monnaies = GetNoMonnaies();
            AddGestionCaisse((long)no_monnaies, null, RemiseEspece.Total(), null, RemiseEspece);
        }

        public void SetEntVteRemiseEspece(decimal RemiseEspece, long? no_monnaies = null)
        {
            if (no_monnaies == null)
                no_monnaies = GetNoMonnaies();
            AddGestionCaisse((long)no_monnaies, null, RemiseEspece);
        }

        /// <summary>
        /// Sets one currency's float row and returns its MagicNumber. For example,
        /// AddGestionCaisse(c, 0) on a currency with no row adds a row with fondcaisse 0. A later
        /// AddGestionCaisse(c, null, 50) only sets remiseespece to 50 and leaves the float at 0.
        /// </summary>
        public MagicNumber AddGestionCaisse(long No_Monnaies, decimal? FondCaisse = null, decimal? RemiseEspece = null, DetailMonnaies DetailFondCaisse = null, DetailMonnaies DetailRemiseEspece = null, decimal? TotalCalcul = null)
        {
            TClassTables data = _EntVte.GetTables("gestioncaisse");
            // The row for a currency is updated in place, or created if missing. A null argument
            // leaves that column unchanged.
            if (_DicGestionCaisse.ContainsKey(No_Monnaies))
            {
                if (FondCaisse != null)
                {
                    _DicGestionCaisse[No_Monnaies]["fondcaisse"] = FondCaisse;
                }
                if (DetailFondCaisse != null)
                {
                    _DicGestionCaisse[No_Monnaies]["detailfc"] = DetailFondCaisse.ToXml();
                    // The coin detail cached by GestionCaisse is replaced too: GestionCaisse.Sauve
                    // writes the cached detail back over detailfc.
                    _DicGestionCaisse[No_Monnaies]["tempsdetailfc"] = DetailFondCaisse;
                }
                if (RemiseEspece != null)
                {
                    _DicGestionCaisse[No_Monnaies]["remiseespece"] = RemiseEspece;
                }
                if (DetailRemiseEspece != null)
                {
                    _DicGestionCaisse[No_Monnaies]["detailre"] = DetailRemiseEspece.ToXml();
                    _DicGestionCaisse[No_Monnaies]["tempsdetailre"] = DetailRemiseEspece;
                }
                if (TotalCalcul != null)
                {
                    _DicGestionCaisse[No_Monnaies]["totalculcul"] = TotalCalcul;
                }
                return _DicGestionCaisse[No_Monnaies].MagicNumber;
            }
            else
            {
                // A new row does not get tempsdetailfc or tempsdetailre. A GestionCaisse built on
                // it later parses them from the XML written here.
                TClassTable gestionCaisse = data.AddNewClassTable();

                gestionCaisse["no_monnaies"] = No_Monnaies;
                _DicGestionCaisse.Add(No_Monnaies, gestionCaisse);

                if (FondCaisse != null)
                {
                    _DicGestionCaisse[No_Monnaies]["fondcaisse"] = FondCaisse;
                }
                if (DetailFondCaisse != null)
                {
                    _DicGestionCaisse[No_Monnaies]["detailfc"] = DetailFondCaisse.ToXml();
                }
                if (RemiseEspece != null)
                {
                    _DicGestionCaisse[No_Monnaies]["remiseespece"] = RemiseEspece;
                }
                if (DetailRemiseEspece != null)
                {
                    _DicGestionCaisse[No_Monnaies]["detailre"] = DetailRemiseEspece.ToXml();
                }
                if (TotalCalcul != null)
                {
                    _DicGestionCaisse[No_Monnaies]["totalculcul"] = TotalCalcul;
                }
                return gestionCaisse.MagicNumber;
            }
        }

        /// <summary>
        /// Table definition for entvte. It forces quarantaine to TypeRW.LectureAcces, attaches the
        /// gestioncaisse rows and a read-only rev_entite, and sets read defaults.
        /// </summary>
        private class Ref_EntVte : TRefTable
        {
            public Ref_EntVte()
                : base("entvte")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LectureAcces, new string[] { "quarantaine" });
                    new TClassTables(e.Parent, new Ref_GestionCaisse());
                    new TClassTable(e.Parent, new MetierDebit.Ref_Rev_Entite(TypeRW.Lecture));

                    // Defaults used when a column is read as empty: an empty label, and the closed
                    // and end-of-day flags false.
                    e.Parent.SetLecture("libelle", "");

                    e.Parent.SetLecture("cloture", false);
                    e.Parent.SetLecture("findejournee", false);
                };
            }
        }
        /// <summary>
        /// Table definition for gestioncaisse rows.
        /// </summary>
        internal class Ref_GestionCaisse : TRefTable
        {
            public Ref_GestionCaisse()
                : base("gestioncaisse")
            {
                EvConstruction += (sender, e) =>
                {
                    // Float and deposit read as 0 when empty.
                    e.Parent.SetLecture("fondcaisse", (decimal)0);
                    e.Parent.SetLecture("remiseespece", (decimal)0);
                };
            }
        }

        #region  Calcul Fond de caisse   

        #region DetailMonnaies
        /// <summary>
        /// Counts of each note and coin for one currency, stored as XML in detailfc or detailre.
        /// Modification starts false and turns true on the first count changed through a property.
        /// GestionCaisse.Sauve uses it to decide whether the coin total replaces a typed total, and
        /// the GestionCaisse amount setters clear it.
        /// </summary>
        public class DetailMonnaies : TemplateObjet.SerializableXml<DetailMonnaies>
        {
            public bool Modification = false;

            private event EventHandler EvModifDetailMonnaies;

            /// <summary>
            /// Modification is reset after the handler is attached, so a new detail starts
            /// unmodified.
            /// </summary>
            public DetailMonnaies()
            {
                EvModifDetailMonnaies += new EventHandler((sender, e) => { Modification = true; });
                Modification = false;
            }

            /// <summary>
            /// Negative counts are raised to 0. The change event fires only when the value actually
            /// changes, and it sets Modification.
            /// </summary>
            public int B500 { get { return b500; } set { if (b500 != value) { if (value < 0) value = 0;b500 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            /// <summary>
            /// B200 through PC01 follow the same rule as B500.
            /// </summary>
            public int B200 { get { return b200; } set { if (b200 != value) { if (value < 0) value = 0;b200 = value;  EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int B100 { get { return b100; } set { if (b100 != value) { if (value < 0) value = 0;b100 = value;EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int B050 { get { return b050; } set { if (b050 != value) { if (value < 0) value = 0;b050 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int B020 { get { return b020; } set { if (b020 != value) { if (value < 0) value = 0;b020 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int B010 { get { return b010; } set { if (b010 != value) { if (value < 0) value = 0;b010 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int B005 { get { return b005; } set { if (b005 != value) { if (value < 0) value = 0;b005 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int P025 { get { return p025; } set { if (p025 != value) { if (value < 0) value = 0;p025 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int P010 { get { return p010; } set { if (p010 != value) { if (value < 0) value = 0;p010 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int P005 { get { return p005; } set { if (p005 != value) { if (value < 0) value = 0;p005 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int P002 { get { return p002; } set { if (p002 != value) { if (value < 0) value = 0;p002 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int P001 { get { return p001; } set { if (p001 != value) { if (value < 0) value = 0;p001 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int PC50 { get { return pC50; } set { if (pC50 != value) { if (value < 0) value = 0;pC50 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int PC20 { get { return pC20; } set { if (pC20 != value) { if (value < 0) value = 0;pC20 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int PC10 { get { return pC10; } set { if (pC10 != value) { if (value < 0) value = 0;pC10 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int PC05 { get { return pC05; } set { if (pC05 != value) { if (value < 0) value = 0;pC05 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int PC02 { get { return pC02; } set { if (pC02 != value) { if (value < 0) value = 0;pC02 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }
            public int PC01 { get { return pC01; } set { if (pC01 != value) { if (value < 0) value = 0;pC01 = value; EvModifDetailMonnaies?.Invoke(this, EventArgs.Empty); } } }

            int b500;
            int b200;
            int b100;
            int b050;
            int b020;
            int b010;
            int b005;
            int p025;
            int p010;
            int p005;
            int p002;
            int p001;
            int pC50;
            int pC20;
            int pC10;
            int pC05;
            int pC02;
            int pC01;

            /// <summary>
            /// Counts are multiplied by face values, with the PC values in hundredths. For example,
            /// 2 × B010, 3 × P001 and 5 × PC10 give 20 + 3 + 0.50 = 23.50.
            /// </summary>
            public Decimal Total()
            {
                // Each count is multiplied as a decimal, so the total keeps exact hundredths.
                return
                             PC01 * new Decimal(1, 0, 0, false, 2)
                          + PC02 * new Decimal(2, 0, 0, false, 2)
                          + PC05 * new Decimal(5, 0, 0, false, 2)
                          + PC10 * new Decimal(10, 0, 0, false, 2)
                          + PC20 * new Decimal(20, 0, 0, false, 2)
                          + PC50 * new Decimal(50, 0, 0, false, 2)
                          + P001
                        + (Decimal)P002 * 2
                        + (Decimal)P005 * 5
                        + (Decimal)P010 * 10
                        + (Decimal)P025 * 25
                         + (Decimal)B005 * 5
                         + (Decimal)B010 * 10
                         + (Decimal)B020 * 20
                         + (Decimal)B050 * 50
                         + (Decimal)B100 * 100
                         + (Decimal)B200 * 200
                         + (Decimal)B500 * 500;
            }
        }
        #endregion

        #region GestionCaisse
        /// <summary>
        /// Wraps one gestioncaisse row together with its currency's name and symbol. The amount
        /// getters fall back to coin totals, the amount setters clear the coin detail's
        /// Modification, and Sauve writes the coins back to the row.
        /// </summary>
        public class GestionCaisse : MetierData
        {
            TClassTable _GestionCaisse;
            string _Monnaies;
            string _Symbole;

            public decimal FondCaisse
            {
                get
                {
                    // When no amount is stored, the total of the coin detail is shown instead.
                    return
                        _GestionCaisse["fondcaisse"] == null
                        ? MonnaiesFondCaisse.Total()
                        : (decimal)_GestionCaisse["fondcaisse"]
                    ;
                }

                set
                {
                    // A negative amount is raised to 0. Modification is cleared so that Sauve
                    // keeps this typed amount and does not replace it with the coin total.
                    if (value < 0) value = 0;
                    _GestionCaisse["fondcaisse"] = value;
                    MonnaiesFondCaisse.Modification = false;
                    _GestionCaisse["detailfc"] = MonnaiesFondCaisse.ToXml();
                }
            }

            /// <summary>
            /// Returns the amount and the currency symbol, ready for a formatter. The direct cast
            /// needs fondcaisse to hold a value.
            /// </summary>
            public object[] GetFondCaisse()
            {
                return new object[] { (decimal)_GestionCaisse["fondcaisse"], _Symbole };
            }

            public decimal RemiseBanque
            {
                get
                {
                    return _GestionCaisse["remiseespece"] == null
                        ? MonnaiesRemiseBanque.Total()
                        : (decimal)_GestionCaisse["remiseespece"]
                        ;
                }

                set
                {
                    if (value < 0) value = 0;

                    _GestionCaisse["remiseespece"] = value;
                    MonnaiesRemiseBanque.Modification = false;
                    _GestionCaisse["detailre"] = MonnaiesRemiseBanque.ToXml();
                }
            }

            /// <summary>
            /// Float computed by CalCulFondDeCaisse and stored in totalculcul. It is null when no
            /// computation ran for this row.
            /// </summary>
            public decimal? TotalCalCulFondCaisse
            {
                get
                {
                    return (decimal?)_GestionCaisse["totalculcul"];
                }
            }
            /// <summary>
            /// Deposit total computed by CalCulRemiseEnBanque. Its setter is internal, so only this
            /// assembly sets it.
            /// </summary>
            public decimal? TotalCalCulRemiseBanque
            {
                get
                {
                    return (decimal?)_GestionCaisse["remisebanquetotalculcul"];
                }
                internal set
                {
                    _GestionCaisse["remisebanquetotalculcul"] = value;
                }
            }

            public object[] GetRemiseBanque()
            {
                return new object[] { (decimal)_GestionCaisse["remiseespece"], _Symbole };
            }

            /// <summary>
            /// Parsed coin details cached in the row. The constructor fills them when they are
            /// missing, and AddGestionCaisse replaces them when it is given a detail for an
            /// existing row.
            /// </summary>
            public DetailMonnaies MonnaiesFondCaisse { get { return (DetailMonnaies)_GestionCaisse["tempsdetailfc"]; } }
            public DetailMonnaies MonnaiesRemiseBanque { get { return (DetailMonnaies)_GestionCaisse["tempsdetailre"]; } }
            public String Monnaies { get { return _Monnaies; } }
            public long No_Monnaies { get { return (long)_GestionCaisse["no_monnaies"]; } }

            public MagicNumber MagicNumber { get { return _GestionCaisse.MagicNumber; } }

            /// <summary>
            /// The currency lookups throw KeyNotFoundException when the row's currency is not among
            /// the active currencies.
            /// </summary>
            public GestionCaisse(TClassTable gestioncaisse, MetierJourneeVente _MetierJourneeVente) : base(gestioncaisse)
            {
                _GestionCaisse = gestioncaisse;
                _Monnaies = _MetierJourneeVente._DicMonnaies[No_Monnaies].Nom;
                _Symbole = _MetierJourneeVente._DicMonnaies[No_Monnaies].Symbole;


                // The parsed coin detail is cached in the row under a temporary column, so every
                // GestionCaisse built on the same row shares one object.
                if (gestioncaisse["tempsdetailfc"] == null)
                {
                    gestioncaisse["tempsdetailfc"] = LoadDetailMonnaies("detailfc");
                }
                if (gestioncaisse["tempsdetailre"] == null)
                {
                    gestioncaisse["tempsdetailre"] = LoadDetailMonnaies("detailre");
                }
            }
            /// <summary>
            /// Null or empty XML gives a new detail with every count at 0.
            /// </summary>
            private DetailMonnaies LoadDetailMonnaies(string Nom)
            {
                string XmlString = (string)_GestionCaisse[Nom];
                if (XmlString != null && XmlString != "")
                {
                    return DetailMonnaies.LoadFromXML(XmlString);
                }
                else return new DetailMonnaies();
            }
            /// <summary>
            /// Coin details are always written back as XML first, whatever Modification says.
            /// </summary>
            internal void Sauve()
            {
                _GestionCaisse["detailfc"] = MonnaiesFondCaisse.ToXml();
                _GestionCaisse["detailre"] = MonnaiesRemiseBanque.ToXml();

                // A typed total is kept unless the coin detail was edited or no total exists. In
                // those two cases, the total is recomputed from the coins.
                if (_GestionCaisse["remiseespece"] == null || MonnaiesRemiseBanque.Modification)
                {
                    _GestionCaisse["remiseespece"] = MonnaiesRemiseBanque.Total();
                }
                if (_GestionCaisse["fondcaisse"] == null || MonnaiesFondCaisse.Modification)
                {
                    _GestionCaisse["fondcaisse"] = MonnaiesFondCaisse.Total();
                }
            }

            /// <summary>
            /// Writes one Audit170 line for each of fondcaisse and remiseespece that changed in
            /// this row, with amounts in the row's currency. A first value, with no old value, gets
            /// the short message; otherwise both old and new values are shown.
            /// </summary>
            internal void ControlLog(ContexteMetier ContexteMetier, MetierJourneeVente MetierJourneeVente)
            {
                if (_GestionCaisse.GetIsModifDonnee("fondcaisse"))
                {
                    decimal? OldFondCaisse = (decimal?)_GestionCaisse.GetOldValue("fondcaisse");
                    if (OldFondCaisse == null)
                    {
                        ContexteMetier.Logs.NF525.Audit170_TraitementFondDeCaisse(LoadPack.StringFormat(
                            MetierJourneeVente.GetNumberFormatInfo(No_Monnaies), "Fonds de caisse est de {0:c}",
                            (decimal?)_GestionCaisse.GetValue("fondcaisse")));
                    }
                    else
                    {
                        ContexteMetier.Logs.NF525.Audit170_TraitementFondDeCaisse(LoadPack.StringFormat(
                            MetierJourneeVente.GetNumberFormatInfo(No_Monnaies),
                            "Fonds de caisse est de {0:c}, ancien fond de caisse était de {1:c}",
                            (decimal?)_GestionCaisse.GetValue("fondcaisse"),
                            OldFondCaisse));
                    }
                }
                if (_GestionCaisse.GetIsModifDonnee("remiseespece"))
                {
                    decimal? OldRemiseEspece = (decimal?)_GestionCaisse.GetOldValue("remiseespece");

                    if (OldRemiseEspece == null)
                    {
                        ContexteMetier.Logs.NF525.Audit170_TraitementFondDeCaisse(LoadPack.StringFormat(
                            MetierJourneeVente.GetNumberFormatInfo(No_Monnaies), "La remise espèces est de {0:c}",
                            (decimal?)_GestionCaisse.GetValue("remiseespece")));
                    }
                    else
                    {
                        ContexteMetier.Logs.NF525.Audit170_TraitementFondDeCaisse(LoadPack.StringFormat(
                            MetierJourneeVente.GetNumberFormatInfo(No_Monnaies),
                            "La remise espèces est de {0:c}, ancienne remise espèces était de {1:c}",
                            (decimal?)_GestionCaisse.GetValue("remiseespece"),
                            OldRemiseEspece));
                    }
                }
            }

        }

        /// <summary>
        /// Snapshot of one currency's float, cash takings and till expenses, returned by
        /// CalCulRemiseEnBanque.
        /// </summary>
        public class DonneesRemiseBanque
        {
            public readonly long No_Monnaies;
            public readonly decimal FondDeCaisse;

            public readonly decimal TotalEspece;

            public readonly decimal TotalFraisDeCaisse;

            public decimal EspeceEnCaisse { get { return FondDeCaisse + TotalEspece - TotalFraisDeCaisse; } }

            internal DonneesRemiseBanque(long No_Monnaies, decimal FondDeCaisse, decimal TotalEspece, decimal TotalFraisDeCaisse)
            {
                this.No_Monnaies = No_Monnaies;

                this.FondDeCaisse = FondDeCaisse;
                this.TotalEspece = TotalEspece;
                this.TotalFraisDeCaisse = TotalFraisDeCaisse;
            }

            public decimal GetNewFond(decimal RemiseBanque)
            {
                // Cash in the drawer is the float plus cash minus expenses. The new float is what
                // remains after the deposit, never below 0. For example, 100 + 500 - 20 = 580, and
                // a deposit of 600 leaves a float of 0.
                decimal NewFondDeCaisse = EspeceEnCaisse - RemiseBanque;
                if (NewFondDeCaisse < 0)
                    NewFondDeCaisse = 0;
                return NewFondDeCaisse;
            }
        }

        /// <summary>
        /// Makes sure a row exists for the currency, adding an empty one if needed, and wraps it.
        /// Each call returns a new wrapper, but wrappers on the same row share the cached coin
        /// details.
        /// </summary>
        public GestionCaisse GetGestionCaisse(long? No_Monnaies = null)
        {
            if (No_Monnaies == null)
                No_Monnaies = GetNoMonnaies();

            // Throws KeyNotFoundException for a currency that is not among the active ones.
            InfoMonnaies InfoMonnaies = _DicMonnaies[(long)No_Monnaies];

            AddGestionCaisse(InfoMonnaies.No_Monnaies);

            return new GestionCaisse(_DicGestionCaisse[InfoMonnaies.No_Monnaies], this);
        }
        /// <summary>
        /// Wraps every gestioncaisse row of the header, in table order.
        /// </summary>
        public List<GestionCaisse> GetGestionCaisses()
        {
            List<GestionCaisse> gestionCaisses = new List<GestionCaisse>();

            foreach (TClassTable gestionCaisse in _EntVte.GetTables("gestioncaisse"))
            {
                gestionCaisses.Add(new GestionCaisse(gestionCaisse, this));
            }
            return gestionCaisses;
        }

        /// <summary>
        /// Fills a new day's opening float per currency from the previous day of the same shop and
        /// till. It adds a row for the shop currency at 0, an empty row for each currency with
        /// takings on that day, and then the computed float for each currency that had a float row.
        /// The instance lock is held throughout.
        /// </summary>
        public void CalCulFondDeCaisse(ContexteMetier ContexteMetier)
        {
            // The float is computed only for a new header, and only when one of the two float
            // options is on.
            if (!IsCreation() || (!ContexteMetier.UserParams.LocalComportement.OptionVente.GestionFondCaisse && !ContexteMetier.UserParams.LocalComportement.OptionVente.IdentFondCaisse))
                return;
      
            lock(this)
            {
                // Chercher le dernier fond de caisse
                DateTime dateVte = GetEntVteDateVte();
                short entvtecaisse = GetEntVteCaisse();
                long noMagasin = GetEntVteNoMagasin();

                // The previous day is the latest earlier date for the same shop and till. When
                // none exists, no_entvte stays 0 and the queries below return nothing.
                string sql = String.Format(@"SELECT e.no_entvte, m.no_monnaies 
                                            FROM entvte AS e 
                                            LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) 
                                            WHERE e.no_magasin = '{0}' AND e.caisse = '{1}' AND e.date_vte IN 
                                                (
                                                    SELECT MAX(ee.date_vte) 
                                                    FROM entvte AS ee WHERE ee.no_magasin = '{0}' AND ee.caisse = '{1}' AND ee.date_vte < '{2}'
                                                )",
                    noMagasin, entvtecaisse, StringSQL.FormatSQLDate(dateVte)
                );
                // Both values stay 0 when there is no previous day. When several headers share
                // that date, the last row read wins.
                long no_monnaies = 0;
                long no_entvte = 0;

                ContexteMetier.SQLReader(sql, (SQLReaderResult data) =>
                {
                    no_monnaies = data.DataReader.GetInt64(1);
                    no_entvte = data.DataReader.GetInt64(0);
                });

                // 0 means there was no previous day, so the shop's own currency is used.
                if (no_monnaies == 0)
                    no_monnaies = (long)GetNoMonnaies();

                // A float row for the shop's currency is always created, starting at 0.
                AddGestionCaisse(no_monnaies, 0);

                // Il peux en avoir plusieurs si la monnaie est utilisée comme un mode de règlement
                StringBuilder sqlReglement = new StringBuilder();

                // The first query adds up cash in the shop currency. The second adds up
                // foreign-currency amounts under the shop's second currency. The third adds up
                // amounts for payment types that have their own currency. Rows with currency 0 are
                // ignored.
                sqlReglement.AppendFormat(@"SELECT SUM(mr.rg), m.no_monnaies 
                                            FROM modreg AS mr 
                                            LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) 
                                            LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) 
                                            LEFT JOIN entvte AS e ON(l.no_entvte = e.no_entvte) 
                                            LEFT JOIN magasin AS m ON(e.no_magasin = m.no_magasin) 
                                            WHERE e.no_entvte = '{0}' AND r.flag & {2} = '{1}' 
                                            GROUP BY m.no_monnaies",
                no_entvte, (long)ComportementReglement.TypeEspece, (long)ComportementReglement.MaskTypeComportementReglement
                );
                sqlReglement.Append(" UNION ");

                sqlReglement.AppendFormat(@"SELECT SUM(mr.valeurdevise), COALESCE(m.no_double_monnaie,0) 
                                            FROM modreg AS mr LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) 
                                            LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) 
                                            LEFT JOIN entvte AS e ON(l.no_entvte = e.no_entvte) 
                                            LEFT JOIN magasin AS m ON(e.no_magasin = m.no_magasin) 
                                            WHERE e.no_entvte = '{0}' AND r.flag & {1} <> 0 AND NOT (r.flag & {4} = '{2}' OR r.flag & {4} = '{3}') 
                                            GROUP BY COALESCE(m.no_double_monnaie,0)",
                no_entvte, (long)ComportementReglement.TypeDevise, (long)ComportementReglement.PreTicketRestaurantNominatif, (long)ComportementReglement.PreRémiseBanque, (long)ComportementReglement.MaskTypeComportementReglement
                );
                sqlReglement.Append(" UNION ");

                sqlReglement.AppendFormat(@"SELECT SUM(mr.valeurdevise), r.no_monnaies 
                                            FROM modreg AS mr 
                                            LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) 
                                            LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) 
                                            WHERE l.no_entvte = '{0}' AND r.no_monnaies IS NOT NULL 
                                            GROUP BY r.no_monnaies",
                no_entvte
                );

                // Takings per currency from the three queries. For example, a cash sum of 120 in
                // currency A and 30 in currency B give A = 120 and B = 30. A currency number of 0
                // is skipped.
                Dictionary<long, decimal> listereglement = new Dictionary<long, decimal>();
                ContexteMetier.SQLReader(sqlReglement.ToString(), (SQLReaderResult data) =>
                {
                    long monnaies = data.DataReader.GetInt64(1);
                    if (monnaies == 0)
                        return;
                    if (listereglement.ContainsKey(monnaies))
                        listereglement[monnaies] += data.DataReader.GetDecimal(0);
                    else
                        listereglement.Add(monnaies, data.DataReader.GetDecimal(0));

                    // Makes sure each currency with takings has a row, even if the previous day
                    // had no float row for it.
                    AddGestionCaisse(monnaies, null, null);
                });

                // The WHERE on e.no_entvte keeps only the currencies that had a gestioncaisse row
                // on the previous day.
                string sqlFond = String.Format(@"SELECT COALESCE(g.fondcaisse, 0), COALESCE(g.remiseespece, 0), m.no_monnaies 
                                            FROM monnaies As m
                                            FULL JOIN gestioncaisse AS g ON(m.no_monnaies = g.no_monnaies) 
                                            LEFT JOIN entvte AS e ON(e.no_entvte = g.no_entvte)
                                            WHERE e.no_entvte = {0}",
                                        no_entvte
                );

                ContexteMetier.SQLReader(sqlFond, (SQLReaderResult data) =>
                {
                    long monnaies = data.DataReader.GetInt64(2);
                    decimal nouveauFond = 0M;
                    // Takings default to 0 for a currency that has a float row but no payments.
                    if (listereglement.ContainsKey(monnaies))
                        nouveauFond = listereglement[monnaies];

                    // With GestionFondCaisse, the new float is yesterday's cash plus yesterday's
                    // float minus the bank deposit. For example, 300 + 150 - 250 gives 200. With
                    // IdentFondCaisse, yesterday's float is reused unchanged. A negative result is
                    // raised to 0.
                    if (ContexteMetier.UserParams.LocalComportement.OptionVente.GestionFondCaisse)
                    {
                        nouveauFond += data.DataReader.GetDecimal(0) - data.DataReader.GetDecimal(1);
                    }
                    else if (ContexteMetier.UserParams.LocalComportement.OptionVente.IdentFondCaisse)
                    {
                        // With IdentFondCaisse alone, the takings read above are dropped and only
                        // the previous float counts.
                        nouveauFond = data.DataReader.GetDecimal(0);
                    }
                    if(nouveauFond < 0)
                        nouveauFond = 0;
                    // The same amount is stored both as the float and as totalculcul, so a later
                    // manual change can be compared with the computed one.
                    this.AddGestionCaisse(monnaies, nouveauFond, null, null, null, nouveauFond);
                });
            }
        }

        /// <summary>
        /// Creates, inserts and returns one float message per qualifying row. A row with no old
        /// value is compared against 0, and on a new day every row qualifies.
        /// </summary>
        public List<UMsgLogFondCaisse> GetMessageImpression()
        {
            List<UMsgLogFondCaisse> ListLog = new List<UMsgLogFondCaisse>();

            foreach (TClassTable data in _EntVte.GetTables("gestioncaisse"))
            {
                // A log entry is written for each currency whose float changed, and for every
                // currency on a new day.
                if (IsCreation() || ((decimal)data["fondcaisse"]) != ((decimal?)data.GetOldValue("fondcaisse") ?? 0))
                {
                    UMsgLogFondCaisse log = new UMsgLogFondCaisse(_ULog, GetEntVteDateVte(), (int)GetCodeMagasin(), GetEntVteCaisse(), !IsCreation(), (decimal)data["fondcaisse"], (decimal?)data.GetOldValue("fondcaisse") ?? 0, _DicMonnaies[(long)data["no_monnaies"]].Symbole);
                    log.InsertLog();
                    ListLog.Add(log);
                }
            }
            return ListLog;
        }

        /// <summary>
        /// Computes one currency's takings for this day and stores cash minus expenses in the
        /// TotalCalCulRemiseBanque of the GestionCaisse passed in. The returned snapshot takes its
        /// float from the row for No_Monnaies, which GetGestionCaisse finds or creates. That row
        /// may differ from the one passed in.
        /// </summary>
        public DonneesRemiseBanque CalCulRemiseEnBanque(ContexteMetier ContexteMetier, GestionCaisse GestionCaisse, long? No_Monnaies = null)
        {
            if (No_Monnaies == null)
                No_Monnaies = GetNoMonnaies();

            GestionCaisse GestionCaisseMonnaies = GetGestionCaisse(No_Monnaies);

            decimal totalespece = 0, totalfraisdecaisse = 0;

            // For the shop currency, cash excludes promo-discount lines, and till expenses are
            // taken out below. For any other currency, amounts are taken from valeurdevise instead
            // of rg.
            if (No_Monnaies == GetNoMonnaies()) // calcul Monnaies Magasin
            {
                // Till expenses are read only for the shop currency; for any other currency
                // totalfraisdecaisse stays 0.
                ContexteMetier.SQLReader(String.Format(@"SELECT sum(rg) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and  r.flag & {0} = {1} ",
                    (long)ComportementReglement.MaskTypeComportementReglement, (long)ComportementReglement.TypeFraisDeCaisse, GetEntVteNoEntVte()
                    ), (SQLReaderResult data) =>
                    {
                        totalfraisdecaisse = data.DataReader.GetDecimal(0);
                    });

                // Cash excludes lines whose typevente has the promo discount bit set.
                ContexteMetier.SQLReader(String.Format(@"SELECT sum(rg) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and  r.flag & {0} = {1} and  (ligvte.typevente & {3}) <> {3}",
                    (long)ComportementReglement.MaskTypeComportementReglement, (long)ComportementReglement.TypeEspece, GetEntVteNoEntVte(), (long)TypeVentePromo.Remise
                    ), (SQLReaderResult data) =>
                    {
                        totalespece = data.DataReader.GetDecimal(0);
                    });
            }
            else
            {
                // For the second currency, foreign-currency payments are read first, leaving out
                // the named meal-ticket and deposit types. The query below then adds, for any
                // non-shop currency, the payments whose type carries that currency.
                if (No_Monnaies == GetSecondNoMonnaies()) // calcul Monnaies doubles
                {
                    ContexteMetier.SQLReader(String.Format(@"SELECT sum(valeurdevise) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and  r.flag & {1} = {1} and NOT (r.flag & {0} = {3} OR r.flag & {0} = {4}) ",
                        (long)ComportementReglement.MaskTypeComportementReglement, (long)ComportementReglement.TypeDevise, GetEntVteNoEntVte(), (long)ComportementReglement.PreTicketRestaurantNominatif, (long)ComportementReglement.PreRémiseBanque
                        ), (SQLReaderResult data) =>
                        {
                            totalespece = data.DataReader.GetDecimal(0);
                        });
                }

                // Leaves out the named meal-ticket type and any type with SansRemiseBanque set.
                // The result is added to what the second-currency query found.
                ContexteMetier.SQLReader(String.Format(@"SELECT sum(valeurdevise) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and r.no_monnaies = {1} and  NOT (r.flag & {0} = {3} OR r.flag & {4} = {4})  ",
                        (long)ComportementReglement.MaskTypeComportementReglement, No_Monnaies, GetEntVteNoEntVte(), (long)ComportementReglement.PreTicketRestaurantNominatif, (long)ComportementReglement.SansRemiseBanque
                        ), (SQLReaderResult data) =>
                        {
                            totalespece += data.DataReader.GetDecimal(0);
                        });
            }
            // The stored total for the deposit is cash minus till expenses, never below 0. For
            // example, 120 - 150 gives 0.
            GestionCaisse.TotalCalCulRemiseBanque = totalespece - totalfraisdecaisse;

            if (GestionCaisse.TotalCalCulRemiseBanque < 0)
                GestionCaisse.TotalCalCulRemiseBanque = 0;

            // The snapshot's EspeceEnCaisse then gives the cash in the drawer, and GetNewFond
            // gives the float left after a deposit.
            return new DonneesRemiseBanque((long)No_Monnaies, GestionCaisseMonnaies.FondCaisse, totalespece, totalfraisdecaisse);
        }

        /// <summary>
        /// Creates a MetierRBAveugle and loads it from this day.
        /// </summary>
        public MetierRBAveugle CreateMetierRBAveugle(ContexteMetier ContextMetier)
        {
            MetierRBAveugle MetierRBAveugle = new MetierRBAveugle();
            MetierRBAveugle.LoadRBAveugle(ContextMetier, this);
            return MetierRBAveugle;
        }

        #endregion

        #endregion

        #region Imprimé


        #region Création d'une donnée
        /// <summary>
        /// DicParite is filled with Add, so a second run would throw; the MonnaiesMagasin null
        /// check limits it to one run. The shop and its currency must be in _DicMagasin and
        /// _DicMonnaies.
        /// </summary>
        private void LoadParite(ContexteMetier ContexteMetier)
        {
            // Exchange rates are loaded once at the sale date. The shop's second currency is set
            // only when the shop has one.
            if (MonnaiesMagasin == null)
            {
                foreach (InfoMonnaies infoMonnaies in _DicMonnaies.Values)
                {
                    MetierMonnaiesParites MetierMonnaiesParites = MetierMonnaiesParites.LoadFromParite(ContexteMetier, infoMonnaies.No_Monnaies, GetEntVteDateVte());

                    DicParite.Add(infoMonnaies.No_Monnaies, MetierMonnaiesParites);
                }

                InfoMagasin InfoMagasin = _DicMagasin[GetEntVteNoMagasin()];

                InfoMonnaies InfoMonnaies = _DicMonnaies[InfoMagasin.No_Monnaies];
                MonnaiesMagasin = DicParite[InfoMonnaies.No_Monnaies];

                if (InfoMagasin.No_double_Monnaie != null)
                {
                    InfoMonnaies = _DicMonnaies[(long)InfoMagasin.No_double_Monnaie];
                    MonnaiesSDMagasin = DicParite[InfoMonnaies.No_Monnaies];
                }
            }
        }

        #endregion

        #region Données de lecture
        /// <summary>
        /// Read on first use from ParamsArrondiSolde and then cached. For imports,
        /// ComplementDeLecture has already set Arrondi.Empty(), so the setting is not read.
        /// </summary>
        public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondiSolde()
        {
            if (_ArrondiSolde == null)
                _ArrondiSolde = (TemplateObjet.ParamsControl.TypeParametre.Arrondi)_ParamsValues.GetValue("ParamsArrondiSolde");
            return _ArrondiSolde;
        }
        /// <summary>
        /// Same scheme, using ParamsArrondiRemise.
        /// </summary>
        public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondiRemise()
        {
            if (_ArrondiRemise == null)
                _ArrondiRemise = (TemplateObjet.ParamsControl.TypeParametre.Arrondi)_ParamsValues.GetValue("ParamsArrondiRemise");
            return _ArrondiRemise;
        }

        /// <summary>
        /// One shop row as read by GetNomMagasin.
        /// </summary>
        public class InfoMagasin : IMetierData
        {
            public object[] Nom;
            public long No_Monnaies;
            public long No_Magasin;
            public Int32 Code_Magasin;
            public String Symbole = "";
            public String OrdreCheque = "";
            /// <summary>
            /// No_MagasinDepot.Equals compares boxed values, so the argument must be a boxed long:
            /// a long 5 matches a depot of 5, but an int 5 does not.
            /// </summary>
            public bool IsDepot(object No_Magasin, long No_Monnaies)
            {
                // The shop counts as a depot only for its own currency and when the depot number
                // matches.
                if (No_MagasinDepot != null && No_Magasin != null && No_Monnaies == this.No_Monnaies)
                    if (No_MagasinDepot.Equals(No_Magasin))
                        return true;

                return false;
            }
            /// <summary>
            /// Filled from magasin.code_depot, and null when that column is null.
            /// </summary>
            public Int64? No_MagasinDepot;
            /// <summary>
            /// The shop's second currency, or null when it has none. LoadParite and the
            /// second-currency getters test it.
            /// </summary>
            public Int64? No_double_Monnaie;
            public Int64 No_Pays;
            /// <summary>
            /// Read from magasin.exterieur. When true, VteExterieur treats every sale of the shop
            /// as an outside sale.
            /// </summary>
            public bool Exterieur;
        }

        /// <summary>
        /// Name and symbol of one currency, as read by GetNomMonnaies.
        /// </summary>
        public class InfoMonnaies : IMetierData
        {
            public long No_Monnaies;
            public String Nom = "";
            public String Symbole = "";

            public InfoMonnaies(string Nom, long No_Monnaies, string Symbole)
            {
                this.Nom = Nom;
                this.No_Monnaies = No_Monnaies;
                this.Symbole = Symbole;
            }
        }

        /// <summary>
        /// Falls back to the shop table, and returns null when neither source has a code.
        /// </summary>
        public Int32? GetCodeMagasin()
        {
            TClassTable revEntite = _EntVte.GetTable("rev_entite");
            // The code saved with the header is preferred over the current shop table.
            if (revEntite["code_entite"] != null)
            {
                return (Int32?)revEntite["code_entite"];
            }
            else if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].Code_Magasin;
            }
            else return null;
        }
        /// <summary>
        /// Returns an empty string when the shop is unknown.
        /// </summary>
        public String GetOrdreCheque()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].OrdreCheque;
            }
            else return "";
        }

        /// <summary>
        /// Convert.ToString turns a database null into an empty string, so a known shop with no
        /// name gives "", while an unknown shop gives null.
        /// </summary>
        public String GetNomMagasin()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return Convert.ToString(_DicMagasin[GetEntVteNoMagasin()].Nom[1]);
            }
            else return null;
        }

        public String GetVilleMagasin()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return Convert.ToString(_DicMagasin[GetEntVteNoMagasin()].Nom[2]);
            }
            else return null;
        }
        public String GetNomSociete()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return Convert.ToString(_DicMagasin[GetEntVteNoMagasin()].Nom[3]);
            }
            else return null;
        }
        /// <summary>
        /// Reads every shop outside quarantine together with its company's cheque order. Column
        /// order matters: columns 0 to 3 fill Nom and columns 4 to 11 fill the other fields. The
        /// symbol and cheque order are read with GetString, so both must be non-null.
        /// </summary>
        private static Dictionary<long, InfoMagasin> GetNomMagasin(ContexteMetier Contexte)
        {
            Dictionary<long, InfoMagasin> dicnommagasins = new Dictionary<long, InfoMagasin>();

            StringBuilder sqlstring = new StringBuilder();
            sqlstring.Append("SELECT m.code_magasin, m.nom, m.ville, m.t_nomsociete, m.no_magasin, m.no_monnaies, m.t_symbole, m.code_depot, m.no_double_monnaie, m.no_pays, s.ordrecheque, m.exterieur ");
            sqlstring.Append("FROM magasin AS m ");
            sqlstring.Append("LEFT JOIN societe AS s USING(no_societe) ");
            sqlstring.Append("WHERE m.quarantaine = 0");

            Contexte.SQLReader(sqlstring.ToString(), SqlDataResult =>
            {
                // Nom holds code, name, town and company name, in that order, and is read by index
                // elsewhere.
                object[] nom = new object[4];
                for (int i = 0; i < 4; i++)
                {
                    nom[i] = SqlDataResult.DataReader.GetValue(i);
                }
                InfoMagasin infoMagasin = new InfoMagasin();
                infoMagasin.Nom = nom;
                infoMagasin.No_Magasin = SqlDataResult.DataReader.GetInt64(4);
                infoMagasin.Code_Magasin = SqlDataResult.DataReader.GetInt32(0);
                infoMagasin.No_Monnaies = SqlDataResult.DataReader.GetInt64(5);
                infoMagasin.Symbole = SqlDataResult.DataReader.GetString(6);

                if (!SqlDataResult.DataReader.IsDBNull(7))
                    infoMagasin.No_MagasinDepot = SqlDataResult.DataReader.GetInt64(7);
                if (!SqlDataResult.DataReader.IsDBNull(8))
                    infoMagasin.No_double_Monnaie = SqlDataResult.DataReader.GetInt64(8);

                infoMagasin.No_Pays = SqlDataResult.DataReader.GetInt64(9);
                infoMagasin.OrdreCheque = SqlDataResult.DataReader.GetString(10);
                infoMagasin.Exterieur = SqlDataResult.DataReader.GetBoolean(11);

                dicnommagasins.Add(SqlDataResult.DataReader.GetInt64(4), infoMagasin);
            });

            return dicnommagasins;
        }

        /// <summary>
        /// Returns the translated word Inconnue when the shop is unknown.
        /// </summary>
        public String GetNomMonnaie()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                long? no_monnaies = _DicMagasin[GetEntVteNoMagasin()].No_Monnaies;
                if (no_monnaies != null)
                    return _DicMonnaies[(long)no_monnaies].Nom;
            }
            return LoadPack.Translate("Inconnue");
        }
        /// <summary>
        /// Returns "?" when the shop is unknown, as the other symbol getters do.
        /// </summary>
        public String GetSymboleMonnaie()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].Symbole;
            }
            return "?";
        }
        /// <summary>
        /// Returns "?" for a null or unknown currency.
        /// </summary>
        public String GetSymboleMonnaie(long? No_Monnaies)
        {
            if (No_Monnaies != null && _DicMonnaies.ContainsKey((long)No_Monnaies))
            {
                return _DicMonnaies[(long)No_Monnaies].Symbole;
            }
            return "?";
        }
        /// <summary>
        /// Null when the header has no shop yet or its shop is not active.
        /// </summary>
        public long? GetNoMonnaies()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].No_Monnaies;
            }
            else return null;
        }
        public String GetSecondeSymboleMonnaie()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                long? noDoubleMonnaie = _DicMagasin[GetEntVteNoMagasin()].No_double_Monnaie;
                if (noDoubleMonnaie != null)
                {
                    return _DicMonnaies[(long)noDoubleMonnaie].Symbole;
                }
            }
            return "?";
        }
        /// <summary>
        /// Returns the translated word Inconnue when the shop is unknown or has no second currency.
        /// </summary>
        public String GetSecondeNomMonnaie()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                long? noDoubleMonnaie = _DicMagasin[GetEntVteNoMagasin()].No_double_Monnaie;
                if (noDoubleMonnaie != null)
                {
                    return _DicMonnaies[(long)noDoubleMonnaie].Nom;
                }
            }
            return LoadPack.Translate("Inconnue");
        }
        public long? GetSecondNoMonnaies()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].No_double_Monnaie;
            }
            else return null;
        }

        /// <summary>
        /// Cloned so the shared culture stays unchanged. Without a currency the shop's symbol is
        /// used; a given currency must be among the active ones, or the lookup throws.
        /// </summary>
        public System.Globalization.NumberFormatInfo GetNumberFormatInfo(long? No_Monnaies = null)
        {
            System.Globalization.NumberFormatInfo numberFormatInfo = (System.Globalization.NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            if (No_Monnaies == null)
                numberFormatInfo.CurrencySymbol = GetSymboleMonnaie().Trim();
            else
                numberFormatInfo.CurrencySymbol = _DicMonnaies[(long)No_Monnaies].Symbole.Trim();
            // The decimal count follows the local setting, with a space as the thousands
            // separator.
            numberFormatInfo.CurrencyDecimalDigits = _ParamsValues.LocalComportement.TailleDecimal;
            numberFormatInfo.CurrencyGroupSeparator = " ";

            return numberFormatInfo;
        }

        /// <summary>
        /// Reads every currency outside quarantine. The name and symbol are read with GetString, so
        /// both must be non-null.
        /// </summary>
        private static Dictionary<long, InfoMonnaies> GetNomMonnaies(ContexteMetier ContexteMetier)
        {
            Dictionary<long, InfoMonnaies> dicmonnaies = new Dictionary<long, InfoMonnaies>();

            String sql = String.Format("SELECT nom, no_monnaies, symbole FROM monnaies WHERE quarantaine = 0");
            ContexteMetier.SQLReader(sql, (SQLReaderResult data) =>
            {
                InfoMonnaies minfo = new InfoMonnaies(data.DataReader.GetString(0), data.DataReader.GetInt64(1),
                data.DataReader.GetString(2));
                dicmonnaies.Add(minfo.No_Monnaies, minfo);
            });

            return dicmonnaies;
        }
        #endregion

        #endregion

        #region Debit pause
        /// <summary>
        /// Pauses the log of every parked debit of every day in the process; ReconnecteDebitAll
        /// resumes them the same way.
        /// </summary>
        public static void DeconnecteDebitAll()
        {
            if (_DicIDDebitPause.Count != 0)
            {
                foreach (KeyValuePair<long, Dictionary<uint, MetierDebit>> data in _DicIDDebitPause)
                {
                    foreach (KeyValuePair<uint, MetierDebit> debit in data.Value)
                    {
                        debit.Value.PauseLog();
                    }
                }
            }
        }

        /// <summary>
        /// Resumes the logs paused by DeconnecteDebitAll, walking the same static dictionary.
        /// </summary>
        public static void ReconnecteDebitAll()
        {
            if (_DicIDDebitPause.Count != 0)
            {
                foreach (KeyValuePair<long, Dictionary<uint, MetierDebit>> data in _DicIDDebitPause)
                {
                    foreach (KeyValuePair<uint, MetierDebit> debit in data.Value)
                    {
                        debit.Value.RecupeLog();
                    }
                }
            }
        }
        /// <summary>
        /// Parks a debit of this day. It is added to both indexes unless already there, the new
        /// count is audited, the debit is flagged as waiting, and the promotion engine is detached.
        /// For example, two debits parked by cashier 12 give a set of two under 12 and, with no
        /// other parked debit, an audit count of 2.
        /// </summary>
        internal void DebitPause(MetierDebit MetierDebit)
        {
            // The cast throws for a header that is not yet saved.
            long No_EntVte = (long)GetEntVteNoEntVte();
            if (No_EntVte != MetierDebit.MetierJourneeVente.GetEntVteNoEntVte())
                throw new UEG_Exception(16777219, "Le débit n'appartient pas à la journée de vente");

            if (!_DicIDDebitPause.ContainsKey(No_EntVte))
                _DicIDDebitPause.Add(No_EntVte, new Dictionary<uint, MetierDebit>());

            if (!_DicVendeurDebitPause.ContainsKey(No_EntVte))
                _DicVendeurDebitPause.Add(No_EntVte, new Dictionary<long, HashSet<MetierDebit>>());

            if (!_DicIDDebitPause[No_EntVte].ContainsKey(MetierDebit.MagicNumber.Magic))
                _DicIDDebitPause[No_EntVte].Add(MetierDebit.MagicNumber.Magic, MetierDebit);

            if (!_DicVendeurDebitPause[No_EntVte].ContainsKey(MetierDebit.GetCaissier().No_Vendeur))
                _DicVendeurDebitPause[No_EntVte].Add(MetierDebit.GetCaissier().No_Vendeur, new HashSet<MetierDebit>());

            if (!_DicVendeurDebitPause[No_EntVte][MetierDebit.GetCaissier().No_Vendeur].Contains(MetierDebit))
                _DicVendeurDebitPause[No_EntVte][MetierDebit.GetCaissier().No_Vendeur].Add(MetierDebit);

            ULog.ThreadLog.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.Audit50_TempsDeTravailConcernéParLaVente, String.Format("Total du nombre de débits en attente  sur la caisse : {0}", _DicIDDebitPause[No_EntVte].Count.ToString()));

            // Once parked, the debit is detached from the promotion engine, so the next sale
            // starts clean.
            MetierDebit.SetMemAttente(true);
            InitDebit(null);
        }

        /// <summary>
        /// Cpt is left unchanged when the cashier has nothing parked. For example, three parked
        /// debits give Cpt = 3 and null, while one gives Cpt = 1 and that debit.
        /// </summary>
        public MetierDebit GetMetierDebit(long? No_Vendeur, ref int Cpt)
        {
            if (No_Vendeur == null) return null;

            long No_EntVte = (long)GetEntVteNoEntVte();

            if (!_DicIDDebitPause.ContainsKey(No_EntVte))
                _DicIDDebitPause.Add(No_EntVte, new Dictionary<uint, MetierDebit>());

            if (!_DicVendeurDebitPause.ContainsKey(No_EntVte))
                _DicVendeurDebitPause.Add(No_EntVte, new Dictionary<long, HashSet<MetierDebit>>());

            if (_DicVendeurDebitPause[No_EntVte].ContainsKey((long)No_Vendeur))
            {
                HashSet<MetierDebit> debits = _DicVendeurDebitPause[No_EntVte][(long)No_Vendeur];
                Cpt = debits.Count;
                // A debit is returned only when the cashier has exactly one parked. Cpt gives the
                // count so the caller can ask which one.
                if (debits.Count == 1)
                    return debits.First();
            }
            return null;
        }

        /// <summary>
        /// Takes a parked debit back onto the till. It is attached to the promotion engine, removed
        /// from both indexes, flagged as not waiting, cleared of customer payments, and its card is
        /// reloaded. A debit that was not parked passes through the removals unchanged.
        /// </summary>
        public void RepriseDebit(ContexteMetier ContexteMetier, MetierDebit MetierDebit)
        {
            long No_EntVte = (long)GetEntVteNoEntVte();
            if (No_EntVte != MetierDebit.MetierJourneeVente.GetEntVteNoEntVte())
                throw new UEG_Exception(16777219, "Le débit n'appartien pas à la journée de vente");

            InitDebit(MetierDebit);

            if (!_DicIDDebitPause.ContainsKey(No_EntVte))
                _DicIDDebitPause.Add(No_EntVte, new Dictionary<uint, MetierDebit>());

            if (!_DicVendeurDebitPause.ContainsKey(No_EntVte))
                _DicVendeurDebitPause.Add(No_EntVte, new Dictionary<long, HashSet<MetierDebit>>());

            if (_DicVendeurDebitPause[No_EntVte].ContainsKey(MetierDebit.GetCaissier().No_Vendeur))
            {
                if (_DicVendeurDebitPause[No_EntVte][MetierDebit.GetCaissier().No_Vendeur].Contains(MetierDebit))
                    _DicVendeurDebitPause[No_EntVte][MetierDebit.GetCaissier().No_Vendeur].Remove(MetierDebit);

                // A cashier's empty set is removed, so ContainsKey means at least one debit is
                // parked.
                if (_DicVendeurDebitPause[No_EntVte][MetierDebit.GetCaissier().No_Vendeur].Count == 0)
                    _DicVendeurDebitPause[No_EntVte].Remove(MetierDebit.GetCaissier().No_Vendeur);
            }

            // After removal, the audit below reports how many debits remain parked on this day.
            if (_DicIDDebitPause[No_EntVte].ContainsKey(MetierDebit.MagicNumber.Magic))
                _DicIDDebitPause[No_EntVte].Remove(MetierDebit.MagicNumber.Magic);

            MetierDebit.SetMemAttente(false);
            // Customer-based payments are dropped on resume, and a loyalty card is reloaded to get
            // its current balance.
            MetierDebit.SuppressionRegClient(true);

            if (MetierDebit.IsCarte())
            {
                // Reloaded by the card number already on the debit.
                MetierDebit.AddCarte(ContexteMetier, MetierCarteClient.LoadFromCarteClient(ContexteMetier, MetierDebit.MetierCarteClient.GetCarteNoCarte()));
            }
            ULog.ThreadLog.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.Audit60_TempsDeTravailConcernéParLaVente, String.Format("Total du nombre de débits en attente sur la caisse : {0}", _DicIDDebitPause[No_EntVte].Count.ToString()));
        }

        /// <summary>
        /// Returns a new list, so resuming debits while walking it does not change the list.
        /// </summary>
        public List<MetierDebit> GetDebitPause()
        {
            long No_EntVte = (long)GetEntVteNoEntVte();

            if (!_DicIDDebitPause.ContainsKey(No_EntVte))
                _DicIDDebitPause.Add(No_EntVte, new Dictionary<uint, MetierDebit>());

            if (!_DicVendeurDebitPause.ContainsKey(No_EntVte))
                _DicVendeurDebitPause.Add(No_EntVte, new Dictionary<long, HashSet<MetierDebit>>());

            List<MetierDebit> debits = new List<MetierDebit>();
            debits.AddRange(_DicIDDebitPause[No_EntVte].Values);
            return debits;
        }
        /// <summary>
        /// Drops every parked debit of this day from both indexes, and Cloture calls it before
        /// closing. Parked debits of other days are left alone.
        /// </summary>
        public void ClearPauseDebit()
        {
            long No_EntVte = (long)GetEntVteNoEntVte();

            if (!_DicIDDebitPause.ContainsKey(No_EntVte))
                _DicIDDebitPause.Add(No_EntVte, new Dictionary<uint, MetierDebit>());
            if (!_DicVendeurDebitPause.ContainsKey(No_EntVte))
                _DicVendeurDebitPause.Add(No_EntVte, new Dictionary<long, HashSet<MetierDebit>>());

            foreach (KeyValuePair<uint, MetierDebit> debit in _DicIDDebitPause[No_EntVte])
            {
                // Each parked debit's log is paused before the lists are emptied.
                debit.Value.PauseLog();
            }
            _DicIDDebitPause[No_EntVte].Clear();
            _DicVendeurDebitPause[No_EntVte].Clear();
        }

        #endregion
    }
}
