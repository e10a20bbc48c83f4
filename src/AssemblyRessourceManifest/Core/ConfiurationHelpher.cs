/*
 * Builds a Functionality element carrying the caller's name, with a Params child that holds copies
 * of each param under the source's params child. GetConfiguration uses it to emit
 * per-functionality settings.
 */
using System.Xml.Linq;

namespace AssemblyRessourceManifest
{
    internal static class ConfiurationParamHelpher
    {
        public static XElement CreateParam(XElement clone, string functionalityName)
        {
            var functionality = new XElement("Functionality", new XAttribute("Name", functionalityName));
            var paramsElement = new XElement("Params");
            functionality.Add(paramsElement);
            foreach (var par in clone.Element("params").Elements("param"))
            {
                paramsElement.Add(new XElement(par));
            }
            return functionality;
        }
    }
}
