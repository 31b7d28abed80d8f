/*
 * Loads a language definition XML for a culture name from the XmlResources resources and serves
 * localized texts from it, falling back to a default language. The first assignment of each name
 * property only stores the name, and loading waits for the first GetText call. A later change to a
 * different name clears the loaded flag and reloads at once. The available languages come from the
 * entry assembly's manifest resource names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace AutoUpdater
{
    public static class LanManager
    {
        private static string _lanName;
        private static string _defaultLanName;
        /// <summary>
        /// These are the root language elements of the current and the default definitions. GetText
        /// searches the first and tries the second only for a missing key.
        /// </summary>
        private static XmlNode _node;
        private static XmlNode _defaultNode;
        /// <summary>
        /// This stays false until a load succeeds, and either setter resets it before reloading, so
        /// GetText can load lazily.
        /// </summary>
        private static bool _loaded = false;

        public static string LanName
        {
            get { return _lanName; }
            set
            {
                // Solo recargamos la definición de idiomas si no es la primera vez que se establece el nombre del idioma, y si el nuevo nombre es distinto al anterior.
                if (!string.IsNullOrEmpty(_lanName) && !_lanName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _lanName = value;
                    _loaded = false;
                    // The reload runs inside the setter, so a name whose resource text comes back
                    // empty throws from this assignment.
                    LoadLanguageDefinitions();
                }
                else
                    _lanName = value;
            }
        }

        public static string DefaultLanName
        {
            get { return _defaultLanName; }
            set
            {
                // Solo recargamos la definición de idiomas si no es la primera vez que se establece el nombre de idioma por defecto, y si el nuevo nombre es distinto al anterior.
                if (!string.IsNullOrEmpty(_defaultLanName) && !_defaultLanName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _defaultLanName = value;
                    _loaded = false;
                    LoadLanguageDefinitions();
                }
                else
                    _defaultLanName = value;
            }
        }

        private static void LoadLanguageDefinitions()
        {
            LoadLanguageDefinitions(_lanName, _defaultLanName);
        }

        /// <summary>
        /// Trims both names and falls back to the default name when no current name is set, then
        /// reads lan_&lt;name&gt;.xml for each. The default file is read only when it names a
        /// different language. Throws before any stored node changes if the current language's text
        /// is empty.
        /// </summary>
        private static void LoadLanguageDefinitions(string lanName, string defaultLanName)
        {
            if (!string.IsNullOrEmpty(lanName))
                lanName = lanName.Trim();
            else
            {
                string defaultLan = DefaultLanName;
                // The setter stores this without recursing, because the stored name is empty here
                // and it reloads only when replacing a non-empty name.
                LanName = defaultLan;
                lanName = defaultLan;
            }

            if (!string.IsNullOrEmpty(defaultLanName))
                defaultLanName = defaultLanName.Trim();

            string strLanguageDef = CResources.GetResource(@"XmlResources", string.Format("lan_{0}.xml", lanName));
            string strDefaultLanguageDef = null;

            if (!string.IsNullOrEmpty(defaultLanName) && !lanName.Equals(defaultLanName, StringComparison.InvariantCultureIgnoreCase))
                strDefaultLanguageDef = CResources.GetResource(@"XmlResources", string.Format("lan_{0}.xml", defaultLanName));

            if (string.IsNullOrEmpty(strLanguageDef))
                throw new Exception("Language not found.");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strLanguageDef);
            _node = doc.SelectSingleNode(@"language");

            if (!string.IsNullOrEmpty(strDefaultLanguageDef))
            {
                doc = new XmlDocument();
                doc.LoadXml(strDefaultLanguageDef);
                _defaultNode = doc.SelectSingleNode(@"language");
            }

            _loaded = true;
        }

        #region Language Management

        public static string[] getNombresIdiomas()
        {
            Assembly a = Assembly.GetEntryAssembly();

            if (a == null)
                return null;

            // Cuts the 29-character prefix AutoUpdater.XmlResources.lan_ and the 4-character .xml
            // suffix. For example, AutoUpdater.XmlResources.lan_es-ES.xml has length 38 and gives
            // Substring(29, 5) = es-ES.
            IEnumerable<string> idiomas = a.GetManifestResourceNames().Where(n => n.StartsWith(@"AutoUpdater.XmlResources")).Select(n => n.Substring(29, n.Length - 33));
            return idiomas.ToArray();
        }

        public static CultureInfo[] GetIdiomas()
        {
            CultureInfo ci = null;
            List<CultureInfo> idiomas = null;
            string[] nombresIdiomas = getNombresIdiomas();

            if (nombresIdiomas == null)
                return null;

            idiomas = new List<CultureInfo>();

            foreach (string nombreIdioma in nombresIdiomas)
            {
                ci = CultureInfo.CreateSpecificCulture(nombreIdioma);

                if (ci != null)
                    idiomas.Add(ci);
            }

            return idiomas.OrderBy(i => i.NativeName).ToArray();
        }

        public static string GetAuthorInfo()
        {
            // Returns null when nothing is loaded or authorInfo is missing or empty. Unlike
            // GetText, it never triggers a load.
            if (_node == null || _node.Attributes["authorInfo"] == null || string.IsNullOrEmpty(_node.Attributes["authorInfo"].Value))
                return null;
            else
                return _node.Attributes["authorInfo"].Value;
        }

        /// <summary>
        /// Strips leading and trailing slashes from both parts and trims only the section, then
        /// queries section/key below the language root. For example, /main/ and title/ query
        /// main/title. Returns null for empty arguments, and a not-found message rather than null
        /// when neither definition has the node.
        /// </summary>
        public static string GetText(string section, string key)
        {
            XmlNode node;

            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
                return null;

            section = section.Trim();

            while (section.StartsWith(@"/"))
            {
                section = section.Substring(1);

                if (section.Length <= 0)
                    break;
            }

            while (section.EndsWith(@"/"))
            {
                section = section.Substring(0, section.Length - 1);

                if (section.Length <= 0)
                    break;
            }

            while (key.StartsWith(@"/"))
            {
                key = key.Substring(1);

                if (key.Length <= 0)
                    break;
            }

            while (key.EndsWith(@"/") && key.Length > 0)
                key = key.Substring(0, key.Length - 1);

            if (!_loaded)
                LoadLanguageDefinitions();

            node = _node.SelectSingleNode(string.Format(@"{0}/{1}", section, key));

            // The fallback works per missing key, so a partial translation still shows the default
            // texts for the rest.
            if (node == null && _defaultNode != null)
                node = _defaultNode.SelectSingleNode(string.Format(@"{0}/{1}", section, key));

            if (node == null)
                return $"Language key {key}, not found";

            return node.InnerText;
        }

        public static bool ExisteIdioma(string lanName)
        {
            // Exact, case-sensitive match against the names derived from the resource names.
            return Array.IndexOf(getNombresIdiomas(), lanName) >= 0;
        }

        #endregion
    }
}
