/*
 * Returns the whole text of a resource embedded in the entry assembly, decoded as UTF-8.
 */
using System.IO;
using System.Text;
using System.Reflection;

namespace AutoUpdater
{
    public static class CResources
    {
        public static string GetResource(string folder, string filename)
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            string source = "";

            // Folder "Data" and file "a.txt" give "AutoUpdater.Data.a.txt".
            source = "AutoUpdater." + folder + "." + filename;
           
            // An unknown name yields a null stream, so the reader below throws.
            Stream file = assembly.GetManifestResourceStream(source);
            StreamReader sr = new StreamReader(file, System.Text.Encoding.UTF8);

            source = sr.ReadToEnd();
            sr.Close();

            return source;
        }         
    }
}
