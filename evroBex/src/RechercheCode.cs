/*
 * Holds three public fields, No_CritMod, No_CP_Param and RCode, which default to zero, zero and an
 * empty string; it has no behaviour.
 */
using System;

using Filters;
using logger;
using LoadResources;
using IOLicence;
using PlugIns;

using TemplateObjet.API;
using Parametre;
using Parametre.UserPackageAPI;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;

namespace evroBex
{
    public class RechercheCode
    {
        public Int64 No_CritMod = 0;
        public Int64 No_CP_Param = 0;
        public String RCode = "";
    }
}
