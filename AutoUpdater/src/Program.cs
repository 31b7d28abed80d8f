/*
 * Parses single-letter command-line options, checks them, and opens the main updater window with
 * the collected values. The name, version, XML source, process ID and install path are required,
 * and the path must exist. Otherwise a message box explains the problem and the program exits.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AutoUpdater
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string version = null;
            string nombre = null;
            string path = null;
            int id = -1;
            string xml = null;
            string proxyHost = null;
            string valorArg;

            if (args == null || args.Length == 0)
            {
                MessageBox.Show("AutoActualizador.\n" +
                                "Uso: autoupdater " +
                                "-v version_actual\n" +
                                "-n nombre del programa\n" +
                                "-p path de instalación\n" +
                                "-i ID del proceso\n" +
                                "-x Fichero XML de versión más reciente\n" +
                                "-o Proxy (host:puerto)\n\n" +
                                "Ejemplo:\n" +
                                "autoupdater -nObnerix -pc:\\archivos de programa\\obnerix -fobnerix.exe -v1.0.0.4 -xhttp://updates.example/current.xml\n",
                "Uso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set before parsing, so this first assignment only stores the name; the texts load on
            // their first lookup.
            LanManager.DefaultLanName = "es-ES";

            for (int i = 0; i < args.Length; i++)
            {
                // Skips arguments too short to hold a letter; a two-character argument yields an
                // empty value.
                if (string.IsNullOrEmpty(args[i]) || args[i].Length < 2)
                    continue;

                valorArg = args[i].Substring(2).Trim().Replace("@g@u@i@o@n", "-");
                switch (args[i].Substring(1, 1))
                {
                    case "i":
                        if (!int.TryParse(valorArg, out id))
                        {
                            MessageBox.Show("Error al obtener la ID del proceso. La ID debe ser un valor numérico correspondiente a una ID de proceso.\n", "¡Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        break;
                    case "l":
                        // An unknown language name is ignored, which keeps the default.
                        if (LanManager.ExisteIdioma(valorArg))
                            LanManager.LanName = valorArg;
                        break;
                    case "p":
                        path = valorArg;
                        break;
                    case "o":
                        proxyHost = valorArg;
                        break;
                    case "v":
                        version = valorArg;
                        break;
                    case "x":
                        xml = valorArg;
                        break;
                    case "n":
                        nombre = valorArg;
                        break;
                    default:
                        MessageBox.Show("Opción desconocida: -" + args[i].Substring(1, 1) + ".\nEscribe autoupdater, para ver la sintaxis correcta.\n", "¡Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                }
            }

            // -o and -l are optional. An id of -1 means -i never appeared.
            if (string.IsNullOrEmpty(nombre) || string.IsNullOrEmpty(version) || string.IsNullOrEmpty(xml) || id == -1 || string.IsNullOrEmpty(path))
            {
                MessageBox.Show("Error, falta alguno de los parámetros requeridos.\nEscribe autoupdater, para ver la sintaxis correcta.\n", "¡Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Removes one trailing backslash, so c:\prog\ becomes c:\prog. The path is non-empty
            // here.
            if (path.Substring(path.Length - 1, 1) == "\\")
                path = path.Substring(0, path.Length - 1);

            if (!Directory.Exists(path))
            {
                MessageBox.Show("El path del programa a actualizar no existe. Asegúrate de haberlo escrito correctamente.", "¡Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmPrincipal(version, nombre, path, id, xml, proxyHost));
        }
    }
}
