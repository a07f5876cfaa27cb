using System;
using System.IO;
using RepCommon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The till through the Daemon's commands (J10, J12, J14, J24), on the rows of Daemon/exemples/caisse.sql.
    /// </summary>
    public class CaisseTests
    {
        private static readonly string Hier = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        private static readonly string Demain = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

        private static BaseDeTest Base()
        {
            BaseDeTest b = new BaseDeTest();
            Caisse.Lignes(b);
            return b;
        }

        private static string[] Signature(BaseDeTest b, string Table, string Ou)
        {
            return ((string)b.Sql("SELECT signature FROM " + Table + " WHERE " + Ou)).Split('\t');
        }

        [Fact]
        public void J10_JourneeOuverteOuRefusee()
        {
            using (BaseDeTest b = Base())
            {
                Assert.Contains("refusée : 5 : Date supérieure", b.Session.Executer("journee ouvrir " + Demain));
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM entvte"));
                Assert.StartsWith("Journée ouverte : entvte 16385, date " + Hier, b.Session.Executer("journee ouvrir " + Hier));
                Assert.Contains("refusée : 7 : Vous devez clôturer la journée précédente", b.Session.Executer("journee ouvrir"));
                Assert.Equal(1L, b.Sql($"SELECT count(*) FROM entvte WHERE date_vte = '{Hier}' AND no_magasin = 16385 AND caisse = 1 AND ouverture IS NOT NULL AND NOT cloture"));
            }
        }
    }
}
