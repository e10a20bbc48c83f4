/*
 * Reads embedded XML resources from assemblies: database version scripts, client configuration and
 * a deployment manifest. The encrypted ones are stored as dash-separated hex of AES ciphertext and
 * are decrypted with the fixed Key and IV. ApplyDataBaseSettings collects version manifests from
 * loaded assemblies named in _assemblyDMI and puts this assembly first. For each Version at or
 * below an assembly's own version, it runs each child script that has no row in
 * ASSEMBLY_RESSOURCE_MANFEST, then inserts a row recording it. GetConfiguration decrypts the
 * client configuration and keeps only the functionalities enabled for one client UID.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using DMI;

namespace AssemblyRessourceManifest
{
    public static class RessourceManifest
    {
        /// <summary>
        /// Assembly simple names whose database manifests are applied; matching is exact and
        /// case-sensitive.
        /// </summary>
        private static List<string> _assemblyDMI = new List<string>()
        {
            "AppContainer" ,
            "QRCODE_APP",
            "AssemblyRessourceManifest",
            "Dravelor_x_Pelmeno"
        };

        #region ENCRYPTION MODE & HELPHERS
        /// <summary>
        /// 32 dash-separated hex bytes, giving a 256-bit AES key; the IV below has 16, matching the
        /// AES block size.
        /// </summary>
        private const string Key = "00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00";
        private const string IV = "00-00-00-00-00-00-00-00-00-00-00-00-00-00-00-00";
        private static Byte[] HexToBytes(string value)
        {
            // Parses the BitConverter.ToString format, so "0A-FF" becomes {0x0A, 0xFF}; an empty
            // string yields one empty part, which byte.Parse rejects with a FormatException.
            return value.Split('-').Select(x => byte.Parse(x, System.Globalization.NumberStyles.HexNumber))
         .ToArray();
        }
        #endregion

        #region MAIN ENC\DEC SCHEMMAS
        /// <summary>
        /// Null or empty input throws rather than producing a padding-only ciphertext.
        /// </summary>
        private static string EncryptStringToBytes_Aes(string plainText)
        {
            if (plainText == null || plainText.Length <= 0)
            {
                throw new ArgumentNullException("plainText");
            }
            string encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = HexToBytes(Key);
                aesAlg.IV = HexToBytes(IV);
                // Aes.Create defaults to CBC with PKCS7 padding, and OffDec_UscaRipte_Tion relies
                // on the same defaults.
                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // Read only after the StreamWriter is disposed: disposing it closes the
                        // CryptoStream, which writes the final padded block. Output looks like
                        // "3A-0F-…", three characters per byte minus one.
                        encrypted = BitConverter.ToString(msEncrypt.ToArray());
                    }
                }
                return encrypted;
            }
        }
        #endregion

        #region RESSOURCE
        private const string _RESSOURCE_DATABASE_MANIFEST_FILENAME_ = "Settings.DataBase.xml.Crypted";
        private const string _RESSOURCE_CONFIGURATION_CLIENT_MANIFEST_FILENAME_ = "Settings.Configuration.Client.xml.Crypted";
        private const string _RESSOURCE_DEPLOYMENT_MANIFEST_FILENAME_ = "Settings.Deployment.xml";
        /// <summary>
        /// Re-encrypts this assembly's decrypted database manifest to hex; when the resource is
        /// absent it encrypts the empty-Versions fallback XML instead.
        /// </summary>
        public static string OffEnc_UscaRipte_Tion()
        {
            return EncryptStringToBytes_Aes(GetResourceXmlFile(typeof(RessourceManifest).Assembly));
        }

        /// <summary>
        /// Encrypts a plain-text resource into the hex form the .Crypted resources use. It returns
        /// empty when no resource name ends with ressFileName, and SingleOrDefault throws if more
        /// than one does.
        /// </summary>
        public static string GetRessEncrypted(Assembly assembly, string ressFileName)
        {
            var ressName = assembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(ressFileName));
            if (ressName == null)
            {
                return string.Empty;
            }

            using (Stream stream = assembly.GetManifestResourceStream(ressName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return EncryptStringToBytes_Aes(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Inverse of EncryptStringToBytes_Aes: the input must be dash-separated hex, and a wrong
        /// key or damaged data surfaces as a CryptographicException from the padding check.
        /// </summary>
        public static string OffDec_UscaRipte_Tion(string cipherText)
        {
            string plaintext = string.Empty;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = HexToBytes(Key);
                aesAlg.IV = HexToBytes(IV);
                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msDecrypt = new MemoryStream(HexToBytes(cipherText)))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }

        private static bool IsAssemblyDMI(string name)
        {
            return _assemblyDMI.Exists(a => a == name);
        }


        /// <summary>
        /// Returns the database manifest text from the executing assembly still encrypted, and
        /// unlike GetResourceXmlFile it has no fallback when the resource is absent.
        /// </summary>
        public static string GetResourceTextFile()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            string resourceName = assembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(_RESSOURCE_DATABASE_MANIFEST_FILENAME_));
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }

        }

        public static string GetResourceXmlFile(Assembly assembly)
        {
            string resourceName = assembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(_RESSOURCE_DATABASE_MANIFEST_FILENAME_));
            if (resourceName == null)
            {
                // An empty Versions list makes ApplyDataBaseSettings run nothing for this
                // assembly.
                return "<SDS name=\"Settings.Database.Versions\"><Versions></Versions></SDS>";
            }
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return OffDec_UscaRipte_Tion(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Assemblies whose manifest fails to decrypt or parse are silently left out of the result.
        /// </summary>
        public static List<(Assembly, XElement)> GetAssemblyDatabaseManifestXML()
        {
            List<(Assembly, XElement)> result = new List<(Assembly, XElement)>();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in assemblies.Where(r => IsAssemblyDMI(r.GetName().Name)))
            {
                try
                {
                    result.Add((a, XElement.Parse(GetResourceXmlFile(a))));
                }
                catch (Exception)
                {
                }
            }


            return result;
        }


        /// <summary>
        /// The deployment manifest is embedded as plain XML, not encrypted; returns null when
        /// absent.
        /// </summary>
        public static XElement GetDeployment(Assembly assembly)
        {

            string versionFilename = assembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(_RESSOURCE_DEPLOYMENT_MANIFEST_FILENAME_));
            if (versionFilename == null)
            {
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(versionFilename))
            using (StreamReader reader = new StreamReader(stream))
            {
                return XElement.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Returns null when the resource is absent. Each functionality is kept or dropped by
        /// defaultRule and the matching client's Rule.
        /// </summary>
        public static XElement GetConfiguration(Assembly assembly, string Client_UID)
        {

            string resourceName = assembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(_RESSOURCE_CONFIGURATION_CLIENT_MANIFEST_FILENAME_));
            if (resourceName == null)
            {
                return null;
            }
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                var xmlConfig = XElement.Parse(OffDec_UscaRipte_Tion(reader.ReadToEnd()));
                var configSettings = new XElement("Root");
                var functionalities = xmlConfig.Element("Functionalities").Elements("Functionality").ToList();
                // Any missing element or attribute in one functionality throws inside the try, so
                // only that functionality is skipped.
                foreach (var func in functionalities)
                {
                    try
                    {
                        XElement el = null;
                        string name = func.Attribute("Name").Value;
                        // The first Client whose UID equals Client_UID; a Client lacking a UID
                        // attribute throws and skips the whole functionality.
                        var client = func.Element("Clients").Elements("Client").Where(ac => ac.Attribute("UID").Value == Client_UID).FirstOrDefault();
                        // With defaultRule DISABLE, the functionality is kept only when the client
                        // exists with Rule ENABLE, and then it takes that client's params.
                        if (func.Attribute("defaultRule").Value == "DISABLE")
                        {
                            if (client == null || client.Attribute("Rule").Value == "DISABLE")
                            {
                                continue;
                            }
                        }
                        // With defaultRule ENABLE and no matching client, the functionality's own
                        // params are used. For example, with client "A" set to DISABLE, UID "B"
                        // gets the defaults.
                        if (func.Attribute("defaultRule").Value == "ENABLE" && client == null)
                        {
                            el = ConfiurationParamHelpher.CreateParam(func, name);
                        }
                        if (func.Attribute("defaultRule").Value == "ENABLE" && client != null)
                        {
                            // A matching client with any Rule other than ENABLE leaves el null, so
                            // an ENABLE default is overridden to off for that client.
                            if (client.Attribute("Rule").Value == "ENABLE")
                            {
                                el = ConfiurationParamHelpher.CreateParam(client, name);
                            }
                        }
                        if (func.Attribute("defaultRule").Value == "DISABLE" && client != null)
                        {
                            if (client.Attribute("Rule").Value == "ENABLE")
                            {
                                el = ConfiurationParamHelpher.CreateParam(client, name);
                            }
                        }

                        // Any defaultRule other than ENABLE or DISABLE also leaves el null and
                        // adds nothing.
                        if (el != null) configSettings.Add(el);
                    }
                    catch (Exception)
                    {
                    }
                }

                return configSettings;
            }

        }



        public static void ApplyDataBaseSettings(DMISQLInterface con)
        {
            #region 
            /*
                No data base version is set = No Version row in Table Resssource manifest
                 */
            #endregion
            #region 
            /*
                Argument Null Exception if con != init'ed Must be throw for developpers
                 */
            #endregion
            if (con == null)
            {
                throw new ArgumentNullException("Argument null Exception : Con Object not defined.");
            }

            List<(Assembly, XElement)> assemblies = GetAssemblyDatabaseManifestXML();
            // FirstOrDefault on a tuple list gives (null, null) when not found, which is why Item1
            // is tested.
            var currentAssembly = assemblies.FirstOrDefault(a => a.Item1.GetName().Name == Assembly.GetAssembly(typeof(RessourceManifest)).GetName().Name);
            if (currentAssembly.Item1 != null)
            {
                assemblies.Remove(currentAssembly);
                assemblies.Insert(0, currentAssembly);
            }
            assemblies.ForEach(w =>
            {
                foreach (var version in w.Item2.Element("Versions").Elements("Version").Where(v => new Version(int.Parse(v.Attribute("Major").Value), int.Parse(v.Attribute("Minor").Value), int.Parse(v.Attribute("Build").Value), int.Parse(v.Attribute("Revision").Value)) <= w.Item1.GetName().Version).OrderBy(o => int.Parse(o.Attribute("Major").Value)).ThenBy(o => int.Parse(o.Attribute("Minor").Value)).ThenBy(o => int.Parse(o.Attribute("Build").Value)).ThenBy(o => int.Parse(o.Attribute("Revision").Value)).Elements())
                {
                    // A script counts as applied when a row matches the assembly name, all four
                    // version parts and the Ordinance; single quotes in the name are doubled.
                    string sql_select_str = "SELECT * FROM ASSEMBLY_RESSOURCE_MANFEST WHERE NAME = '" + w.Item1.GetName().Name.Replace("'", "''") + "' AND ";
                    sql_select_str += "Major = " + version.Parent.Attribute("Major").Value + " AND Minor = " + version.Parent.Attribute("Minor").Value + " AND  Build = " + version.Parent.Attribute("Build").Value + " AND  Revision = " + version.Parent.Attribute("Revision").Value + " AND Ordinance = " + version.Attribute("Ordinance").Value + " ;";

                    System.Data.DataTable c_select = null;
                    try
                    {
                        // A failed query is treated the same as no matching row, so the script
                        // runs.
                        c_select = con.Select(sql_select_str);
                    }
                    catch (Exception)
                    {
                    }

                    if (c_select == null || c_select.Rows.Count == 0)
                    {
                        bool executed_sql = true;
                        try
                        {
                            // A script failure propagates and stops the remaining scripts and
                            // assemblies; scripts already recorded stay recorded.
                            con.Exec(version.Value);
                        }
                        catch { executed_sql = false; throw; }
                        if (executed_sql)
                        {
                            sql_select_str = "select max(ID) FROM ASSEMBLY_RESSOURCE_MANFEST;";
                            // The new ID is one above the current maximum.
                            int id = con.SelectInt(sql_select_str) + 1;
                            // Builds the VALUES list in the column order of the INSERT below,
                            // storing the script text with its quotes doubled.
                            sql_select_str = $"{id}, '{w.Item1.GetName().Name.Replace("'", "''")}', " + version.Parent.Attribute("Major").Value + ", " + version.Parent.Attribute("Minor").Value + ",  " + version.Parent.Attribute("Build").Value + ",  " + version.Parent.Attribute("Revision").Value + ", '" + version.Value.Replace("'", "''") + "'," + version.Attribute("Ordinance").Value + " ";


                            string sql_str = "INSERT INTO ASSEMBLY_RESSOURCE_MANFEST (ID, NAME, MAJOR, MINOR, BUILD, REVISION, CONTENT, ORDINANCE) VALUES(" + sql_select_str + ");";
                            try
                            {
                                // If this insert fails, the script has already run but is not
                                // recorded, so a later pass would run it again.
                                con.Exec(sql_str);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                    }


                }

            });
        }
        #endregion


    }
}
