/*
 * Reads a text resource embedded in the entry assembly as UTF-8 and returns null when that
 * resource does not exist.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace DaisyToMp3
{
    /// <summary>
    /// Acceso a los recursos incrustados en el ensamblado
    /// </summary>
    public static class CResources
    {
        public static string GetResource(string folder, string filename)
        {
            Assembly asm = Assembly.GetEntryAssembly();
            string res = "";
            // Names take the form DaisyToMp3.folder.filename, for example
            // DaisyToMp3.XmlResources.lan_es.xml.
            res = "DaisyToMp3." + folder + "." + filename;
            Stream stream = asm.GetManifestResourceStream(res);
            if (stream == null) return null;
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            res = reader.ReadToEnd();
            reader.Close();
            return res;
        }
    }
}
