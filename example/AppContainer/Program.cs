/*
 * Console entry point: args[0] names the SQLite file, which is opened and passed to
 * RessourceManifest.ApplyDataBaseSettings before any table is read. The program then prints each
 * manifest record in ID order with its version and script number, every app setting, the
 * configuration for the client named by args[1], and the deployment element.
 */
using System;
using System.Data;
using System.Reflection;
using AssemblyRessourceManifest;

namespace AppContainer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var con = new DMISQLiteInterface(args[0]);
            Assembly app = typeof(Program).Assembly;
            RessourceManifest.ApplyDataBaseSettings(con);

            Console.WriteLine("ASSEMBLY_RESSOURCE_MANFEST:");
            foreach (DataRow row in con.Select("SELECT NAME, MAJOR, MINOR, BUILD, REVISION, ORDINANCE FROM ASSEMBLY_RESSOURCE_MANFEST ORDER BY ID;").Rows)
            {
                Console.WriteLine($"  {row[0]} {row[1]}.{row[2]}.{row[3]}.{row[4]} script {row[5]}");
            }
            Console.WriteLine("APP_SETTING:");
            foreach (DataRow row in con.Select("SELECT NAME, VALUE FROM APP_SETTING;").Rows)
            {
                Console.WriteLine($"  {row[0]} = {row[1]}");
            }
            Console.WriteLine("Configuration of " + args[1] + ":");
            Console.WriteLine(RessourceManifest.GetConfiguration(app, args[1]));
            Console.WriteLine("Deployment:");
            Console.WriteLine(RessourceManifest.GetDeployment(app));
        }
    }
}
