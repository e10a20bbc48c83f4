/*
 * Tests RessourceManifest against the AppContainer assembly, the library assembly and this test
 * assembly, each database test on its own new temporary SQLite file. The database tests apply the
 * settings twice, check that failures surface as exceptions, and use a wrapper that refuses
 * manifest inserts. The remaining tests check the client configuration rules, the decryption of
 * embedded resources and the deployment element.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AppContainer;
using DMI;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AssemblyRessourceManifest.Tests
{
    public class RessourceManifestTests
    {
        private static readonly Assembly App = typeof(DMISQLiteInterface).Assembly;
        private static readonly Assembly Library = typeof(RessourceManifest).Assembly;

        private const string Manifest = "SELECT NAME, MAJOR, MINOR, BUILD, REVISION, ORDINANCE FROM ASSEMBLY_RESSOURCE_MANFEST ORDER BY ID;";

        private static DMISQLiteInterface NewDataBase()
        {
            return new DMISQLiteInterface(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        }

        private static string Rows(DMISQLiteInterface con, string sql)
        {
            // Flattens a result into rows joined by ';' and fields joined by spaces; for example,
            // the manifest row AppContainer,1,0,0,0,2 becomes "AppContainer 1 0 0 0 2".
            return string.Join(";", con.Select(sql).Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
        }

        #region DATABASE
        [Fact]
        public void ApplyDataBaseSettings_RunsAndRecordsEachScriptUpToTheAssemblyVersionOnce()
        {
            // QRCODE_APP is listed, and its manifest was embedded without being encrypted: it alone is skipped.
            Assembly.Load("QRCODE_APP");
            var con = NewDataBase();
            const string applied = "AssemblyRessourceManifest 1 0 0 0 1;AppContainer 1 0 0 0 1;AppContainer 1 0 0 0 2;AppContainer 1 1 0 0 1";

            RessourceManifest.ApplyDataBaseSettings(con);
            Assert.Equal(applied, Rows(con, Manifest));
            Assert.Equal("Theme Dark;Language EN", Rows(con, "SELECT * FROM APP_SETTING;"));

            // A second run must add no record and change no setting, so each script is applied
            // once per database.
            RessourceManifest.ApplyDataBaseSettings(con);
            Assert.Equal(applied, Rows(con, Manifest));
            Assert.Equal("Theme Dark;Language EN", Rows(con, "SELECT * FROM APP_SETTING;"));
        }

        [Fact]
        public void ApplyDataBaseSettings_WithoutConnection_Throws()
        {
            Assert.Throws<ArgumentNullException>(() => RessourceManifest.ApplyDataBaseSettings(null));
        }

        [Fact]
        public void ApplyDataBaseSettings_WhenAScriptOrItsRecordFails_Throws()
        {
            var con = NewDataBase();
            // Creating APP_SETTING in advance makes an AppContainer script fail with
            // SqliteException. The next assertion shows that only the library's record, written
            // before that script, remains.
            con.Exec("CREATE TABLE APP_SETTING (NAME VARCHAR(50), VALUE VARCHAR(50));");
            Assert.Throws<SqliteException>(() => RessourceManifest.ApplyDataBaseSettings(con));
            Assert.Equal("AssemblyRessourceManifest 1 0 0 0 1", Rows(con, Manifest));

            // A failed record insert must propagate rather than be ignored.
            Assert.Throws<InvalidOperationException>(() => RessourceManifest.ApplyDataBaseSettings(new RecordFailsInterface()));
        }

        /// <summary>
        /// Forwards every call to a real temporary SQLite database, but throws on any statement
        /// starting with the manifest INSERT, so scripts run while their records cannot be written.
        /// </summary>
        private class RecordFailsInterface : DMISQLInterface
        {
            private readonly DMISQLiteInterface _con = NewDataBase();

            public DataTable Select(string sql)
            {
                return _con.Select(sql);
            }

            public int SelectInt(string sql)
            {
                return _con.SelectInt(sql);
            }

            public void Exec(string sql)
            {
                if (sql.StartsWith("INSERT INTO ASSEMBLY_RESSOURCE_MANFEST"))
                {
                    throw new InvalidOperationException("The record is refused.");
                }
                _con.Exec(sql);
            }
        }
        #endregion

        #region CONFIGURATION
        [Fact]
        public void GetConfiguration_FollowsTheDefaultAndClientRules()
        {
            // Client C1 gets Export and Reports, each with one param, C2 gets an empty root, and
            // the library assembly yields null.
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
                // Decrypting the encrypted copy of Settings.Deployment.xml must give the text of
                // the plain embedded resource.
                Assert.Equal(reader.ReadToEnd(), RessourceManifest.OffDec_UscaRipte_Tion(RessourceManifest.GetRessEncrypted(App, "Settings.Deployment.xml")));
            }
            // A missing resource name yields an empty string rather than an exception.
            Assert.Equal(string.Empty, RessourceManifest.GetRessEncrypted(App, "Missing.xml"));
            Assert.Equal(RessourceManifest.GetResourceTextFile(), RessourceManifest.OffEnc_UscaRipte_Tion());
            Assert.Equal("<SDS name=\"Settings.Database.Versions\"><Versions></Versions></SDS>", RessourceManifest.GetResourceXmlFile(typeof(RessourceManifestTests).Assembly));
        }

        [Fact]
        public void GetDeployment_ReadsTheDeploymentElement()
        {
            // The Version attribute is read from the deployment element, and the library assembly
            // yields null instead of an element.
            Assert.Equal("1.1.0.0", RessourceManifest.GetDeployment(App).Attribute("Version").Value);
            Assert.Null(RessourceManifest.GetDeployment(Library));
        }
        #endregion
    }
}
