/*
 * Checks that a new BaseDeTest has created the parametre table, that "aide" lists "base creer",
 * and that an unknown command answers with ERREUR.
 */
using Xunit;

namespace Tests
{
    public class SessionTests
    {
        [Fact]
        public void BaseCreerPuisAide()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                Assert.Equal(1L, b.Sql("SELECT count(*) FROM information_schema.tables WHERE table_name = 'parametre'"));
                Assert.Contains("base creer", b.Session.Executer("aide"));
                Assert.StartsWith("ERREUR", b.Session.Executer("inconnue"));
            }
        }
    }
}
