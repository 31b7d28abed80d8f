/*
 * Loads interface text for the chosen language from XML files embedded in the entry assembly and
 * answers text lookups from them. When a key is missing in that language, the lookup falls back to
 * a second, default language. On first assignment, LanName and DefaultLanName only record names:
 * the XML is parsed lazily by GetText through the _loaded flag, or at once when a name that was
 * already set is changed. The parsed root language elements are kept in _node and _defaultNode and
 * shared by all callers, while getNombresIdiomas and GetIdiomas list the available languages by
 * scanning embedded resource names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;
using System.Globalization;
namespace DaisyToMp3
{
    /// <summary>
    /// Maneja los idiomas de la aplicación
    /// </summary>
    public static class LanManager
    {
        /// <summary>
        /// False until LoadLanguageDefinitions finishes; GetText checks it to load on first use,
        /// and both setters clear it before reloading.
        /// </summary>
        private static bool _loaded = false;

        private static string _lanName;
        private static string _defaultLanName;
        private static XmlNode _node;
        private static XmlNode _defaultNode;

        /// <summary>
        /// Nombre del idioma a utilizar
        /// </summary>
        public static string LanName
        {
            get
            {
                //Returns the  language name
                return _lanName;
            }
            set
            {
                // Only a change from an already set name, compared ignoring case, reloads at once;
                // the first assignment just stores the name and leaves loading to the next GetText
                // call.
                if (!String.IsNullOrEmpty(_lanName) && !_lanName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    //Sets the language and calls for the loadXmlDoc function
                    _lanName = value;
                    _loaded = false;
                    //Load the xml doc
                    LoadLanguageDefinitions();
                }
                else
                {
                    _lanName = value;
                }
            }
        }

        /// <summary>
        /// Nombre del idioma por defecto
        /// </summary>
        public static string DefaultLanName
        {
            get
            {
                //Returns the  language name
                return _defaultLanName;
            }
            set
            {
                // Same rule as LanName: a changed, previously set default reloads at once, and
                // LoadLanguageDefinitions then parses the main language again too.
                if (!String.IsNullOrEmpty(_defaultLanName) && !_defaultLanName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    //Sets the language and calls for the loadXmlDoc function
                    _defaultLanName = value;
                    _loaded = false;
                    //Load the xml doc
                    LoadLanguageDefinitions();
                }
                else
                {
                    _defaultLanName = value;
                    // A main language already loaded without it is parsed again, with this
                    // fallback, by the next GetText.
                    _loaded = false;
                }
            }
        }
       
        /// <summary>
        /// Carga los ficheros de idioma del idioma actual
        /// </summary>
        private static void LoadLanguageDefinitions()
        {
            LoadLanguageDefinitions(_lanName, _defaultLanName);
        }

        /// <summary>
        /// Carga los ficheros de idioma de un idioma espcíficado
        /// </summary>
        /// <param name="lanName">Idioma a cargar</param>
        /// <param name="defaultLanName">Idioma de respaldo si no se encuentra un texto en el idioma principal</param>
        private static void LoadLanguageDefinitions(string lanName, string defaultLanName)
        {
            lanName = lanName.Trim();
            if (!String.IsNullOrEmpty(defaultLanName)) defaultLanName = defaultLanName.Trim();

            
            XmlDocument xmlDoc, xmlDoc2;
            // Resource names follow the CResources pattern, so language es is read from
            // DaisyToMp3.XmlResources.lan_es.xml; a missing resource comes back as null.
            String langDef = CResources.GetResource("XmlResources", "lan_" + lanName + ".xml");
            String defaultLangDef = null;
            // The fallback is parsed only when it names a different language; otherwise
            // _defaultNode is cleared, so no earlier default answers for it.
            if (!String.IsNullOrEmpty(defaultLanName) && !lanName.Equals(defaultLanName, StringComparison.InvariantCultureIgnoreCase))
                defaultLangDef = CResources.GetResource("XmlResources", "lan_" + defaultLanName + ".xml");
                
            if (String.IsNullOrEmpty(langDef))
            {
                throw new Exception("Language not found.");
            }
            xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(langDef);
            // GetText evaluates its lookup paths relative to this root language element.
            _node = xmlDoc.SelectSingleNode("language");
            _defaultNode = null;

            if (!String.IsNullOrEmpty(defaultLangDef))
            {
                xmlDoc2 = new XmlDocument();
                xmlDoc2.LoadXml(defaultLangDef);
                _defaultNode = xmlDoc2.SelectSingleNode("language");
            }

            _loaded = true;
            
        }


        public static String[] getNombresIdiomas()
        {
            Assembly asm = Assembly.GetEntryAssembly();
            if (asm == null) return null;
            // Keeps names starting with DaisyToMp3.XmlResources and cuts off the 28 characters of
            // DaisyToMp3.XmlResources.lan_ plus the 4 of .xml; the 34-character
            // DaisyToMp3.XmlResources.lan_es.xml gives Substring(28, 2), which is es.
            IEnumerable<string> langs = asm.GetManifestResourceNames().Where(n => n.StartsWith("DaisyToMp3.XmlResources")).Select(n => n.Substring(28, n.Length - 32));
            return langs.ToArray();
        }

        public static CultureInfo[] GetIdiomas()
        {
            CultureInfo cul = null;
            List<CultureInfo> ls = null;
            String[] nombres = getNombresIdiomas();
            if (nombres == null) return null;
            ls = new List<CultureInfo>();
            foreach (String name in nombres)
            {
                cul = CultureInfo.CreateSpecificCulture(name);
                if (cul == null) continue;
                ls.Add(cul);
            }
            // The cultures are returned sorted by NativeName.
            return ls.OrderBy(i => i.NativeName).ToArray();
        }

        public static String GetAuthorInfo()
        {
            if (_node != null && _node.Attributes["authorInfo"] != null && !String.IsNullOrEmpty(_node.Attributes["authorInfo"].Value))
                return _node.Attributes["authorInfo"].Value;
            return null;
        }

        public static String GetText(String section, String key)
        {
            if (String.IsNullOrEmpty(section) || String.IsNullOrEmpty(key)) return null;

            // Surrounding slashes are removed so the two parts join into one relative path:
            // section /menu/ and key open give the XPath menu/open.
            section = section.Trim();
            while (section.StartsWith("/") && section.Length > 0) section = section.Substring(1);
            while (section.EndsWith("/") && section.Length > 0) section = section.Substring(0, section.Length - 1);
            while (key.StartsWith("/") && key.Length > 0) key = key.Substring(1);
            while (key.EndsWith("/") && key.Length > 0) key = key.Substring(0, key.Length - 1);

            if (!_loaded)
                LoadLanguageDefinitions();

            // A key missing in the main language is tried in the default language; if both lack
            // it, a readable message naming the key is returned instead of null.
            XmlNode node = _node.SelectSingleNode(section + "/" + key);
            if (node == null && _defaultNode != null)
            {
                node = _defaultNode.SelectSingleNode(section + "/" + key);
            }
            if (node == null)
                return "Language key " + key + ", not found";
            else
                return node.InnerText;
        }

        public static bool ExisteIdioma(String lanName)
        {
            // Matching is exact and case-sensitive against the embedded names, unlike the
            // case-insensitive comparisons in the setters.
            return (Array.IndexOf(getNombresIdiomas(), lanName) >= 0);
        }
    }    
}
