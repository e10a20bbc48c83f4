/*
 * Loads an assembly by name, runs its entry point with console output captured, and checks that
 * each run prints a fresh random key and IV.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace AssemblyRessourceManifest.Tests
{
    public class KeyProgramTests
    {
        private static string RunKeyProgram()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("Ressources_Key_Reserved_To_AssemblyRessourceManifest").EntryPoint.Invoke(null, null);
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString().Trim();
        }

        [Fact]
        public void Main_PrintsFreshKeyAndIV()
        {
            string first = RunKeyProgram();
            // Expects 32 hex bytes joined by hyphens, then two spaces, three dashes and a space,
            // then 16 more hex bytes.
            Assert.Matches(new Regex("^[0-9A-F]{2}(-[0-9A-F]{2}){31}  --- [0-9A-F]{2}(-[0-9A-F]{2}){15}$"), first);
            Assert.NotEqual(first, RunKeyProgram());
        }
    }
}
