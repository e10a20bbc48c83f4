using System.Linq;
using System.Xml.Linq;

namespace AssemblyRessourceManifest
{
    internal static class ConfiurationParamHelpher
    {
        public static XElement CreateParam(XElement clone, string functionalityName)
        {
            var V_XATTRIBUTE = new XAttribute("Name", functionalityName);
            var V_XELEMENT = new XElement("Functionality", V_XATTRIBUTE);
            var V_PARAMS_XELEMENT = new XElement("Params");
            V_XELEMENT.Add(V_PARAMS_XELEMENT);
            var V_PARAM_XElements = clone.Element("params").Elements("param").ToList();
            foreach (var par in V_PARAM_XElements)
            {
                V_PARAMS_XELEMENT.Add(new XElement(par));
            }
            return V_XELEMENT;
        }
    }
}
