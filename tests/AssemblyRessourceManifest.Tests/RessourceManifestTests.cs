using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AppContainer;
using Xunit;

namespace AssemblyRessourceManifest.Tests
{
    public class RessourceManifestTests
    {
        private static readonly Assembly App = typeof(DMISQLiteInterface).Assembly;
        private static readonly Assembly Library = typeof(RessourceManifest).Assembly;

        private static string Rows(DMISQLiteInterface con, string sql)
        {
            return string.Join(";", con.Select(sql).Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
        }

        #region DATABASE
        [Fact]
        public void ApplyDataBaseSettings_RunsAndRecordsEachScriptUpToTheAssemblyVersionOnce()
        {
            var con = new DMISQLiteInterface(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            const string manifest = "SELECT NAME, MAJOR, MINOR, BUILD, REVISION, ORDINANCE FROM ASSEMBLY_RESSOURCE_MANFEST ORDER BY ID;";
            const string applied = "AssemblyRessourceManifest 1 0 0 0 1;AppContainer 1 0 0 0 1;AppContainer 1 0 0 0 2;AppContainer 1 1 0 0 1";

            RessourceManifest.ApplyDataBaseSettings(con);
            Assert.Equal(applied, Rows(con, manifest));
            Assert.Equal("Theme Dark;Language EN", Rows(con, "SELECT * FROM APP_SETTING;"));

            RessourceManifest.ApplyDataBaseSettings(con);
            Assert.Equal(applied, Rows(con, manifest));
            Assert.Equal("Theme Dark;Language EN", Rows(con, "SELECT * FROM APP_SETTING;"));
        }

        [Fact]
        public void ApplyDataBaseSettings_WithoutConnection_Throws()
        {
            Assert.Throws<ArgumentNullException>(() => RessourceManifest.ApplyDataBaseSettings(null));
        }
        #endregion

        #region CONFIGURATION
        [Fact]
        public void GetConfiguration_FollowsTheDefaultAndClientRules()
        {
            Assert.Equal("<Root><Functionality Name=\"Export\"><Params><param Name=\"Format\">CSV</param></Params></Functionality>"
                + "<Functionality Name=\"Reports\"><Params><param Name=\"Max\">50</param></Params></Functionality></Root>",
                RessourceManifest.GetConfiguration(App, "C1").ToString(SaveOptions.DisableFormatting));
            Assert.Equal("<Root />", RessourceManifest.GetConfiguration(App, "C2").ToString());
            Assert.Null(RessourceManifest.GetConfiguration(Library, "C1"));
        }
        #endregion

        #region RESSOURCE
        [Fact]
        public void EncryptedRessources_DecryptBackToTheirText()
        {
            using (var reader = new StreamReader(App.GetManifestResourceStream("AppContainer.Settings.Deployment.xml")))
            {
                Assert.Equal(reader.ReadToEnd(), RessourceManifest.OffDec_UscaRipte_Tion(RessourceManifest.GetRessEncrypted(App, "Settings.Deployment.xml")));
            }
            Assert.Equal(string.Empty, RessourceManifest.GetRessEncrypted(App, "Missing.xml"));
            Assert.Equal(RessourceManifest.GetResourceTextFile(), RessourceManifest.OffEnc_UscaRipte_Tion());
            Assert.Equal("<SDS name=\"Settings.Database.Versions\"><Versions></Versions></SDS>", RessourceManifest.GetResourceXmlFile(typeof(RessourceManifestTests).Assembly));
        }

        [Fact]
        public void GetDeployment_ReadsTheDeploymentElement()
        {
            Assert.Equal("1.1.0.0", RessourceManifest.GetDeployment(App).Attribute("Version").Value);
            Assert.Null(RessourceManifest.GetDeployment(Library));
        }
        #endregion
    }
}
