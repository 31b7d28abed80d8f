/*
 * Handles self-update. It downloads a version descriptor XML and compares its version with the
 * running one. If the version is newer and the user accepts, it starts autoupdater.exe from the
 * application folder and exits. The updater's process id is stored in Config and saved, so
 * IsUpdaterAbierto can later tell whether that process is still running. CheckUpdates has
 * overloads for a form owner, for no owner and for a single object argument, and all of them end
 * in the two-argument version. A separate routine unpacks a downloaded zip of the updater itself
 * over the application folder.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
namespace DaisyToMp3
{
    public static class Updates
    {
        private const string ADDRESS_CHECK = "http://www.priverex.example/DaisyConverter.xml";
        /// <summary>
        /// Returns true only if the stored id still names a running process called autoupdater,
        /// compared case-insensitively. An exited or differently named process clears the stored id
        /// in memory without saving it. A lookup failure, such as GetProcessById throwing for an
        /// unknown id, clears the id and saves it.
        /// </summary>
        public static bool IsUpdaterAbierto()
        {
            //comprobamos el identificador del proceso de actualización
            if (Config.PidProcesoAutoupdater == 0)
                return false;
            try
            {
                Process proc = Process.GetProcessById(Config.PidProcesoAutoupdater);
                //si se había abierto el autoactualizador... ¿sigue abierto?
                if (proc != null && !proc.HasExited && proc.ProcessName.Equals("autoupdater", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
                else
                {
                    Config.PidProcesoAutoupdater = 0;
                    return false;

                }
            }
            catch (Exception)
            {
                Config.PidProcesoAutoupdater = 0;
                Config.SaveConfiguration();
                return false;
            }
        }
        /// <summary>
        /// Example: 1.2 against 1.2.1 compares 0 with 1 in the third part and returns true, while
        /// 1.2 against 1.2.0 finds no difference and returns false. A part that is not an integer
        /// makes int.Parse throw, and CheckUpdates catches it.
        /// </summary>
        private static bool CompareVersions(string current, string FromXml)
        {
            //Se comparan parte a parte como números (2.10 es más reciente que 2.9); la parte que falta vale 0
            string[] actual = current.Split('.');
            string[] xml = FromXml.Split('.');
            for (int i = 0; i < Math.Max(actual.Length, xml.Length); i++)
            {
                int v_actual = i < actual.Length ? int.Parse(actual[i]) : 0;
                int v_xml = i < xml.Length ? int.Parse(xml[i]) : 0;
                if (v_xml != v_actual)
                    return (v_xml > v_actual);
            }
            return false;
        }
        public static void CheckUpdates(Form frmOwner)
        {
            CheckUpdates(false, frmOwner);
        }
        public static void CheckUpdates()
        {
            CheckUpdates(false, null);
        }
        /// <summary>
        /// Expects an object array whose first item is a bool for ShowNoUpdate and whose second is
        /// a Form or null. A non-Form second item becomes null, but a missing item or a non-bool
        /// first item throws.
        /// </summary>
        public static void CheckUpdates(Object ob)
        {
            Object[] datos = (Object[])ob;
            Form form = (datos[1] as Form);
            CheckUpdates((bool)datos[0], form);
        }
        /// <summary>
        /// If autoupdater.exe is not in the startup folder, the method does nothing, not even show
        /// a message.
        /// </summary>
        public static void CheckUpdates(bool ShowNoUpdate, Form frmOwner)
        {
            //Comprobamos de entrada si el autoactualizador está en la carpeta
            if (!File.Exists(Application.StartupPath + "\\autoupdater.exe"))
            {
            }
            else
            {
                // A new GUID name on each call keeps separate checks from sharing a file. The
                // finally block deletes that file on every exit path, including the early returns.
                string xmlCheck = Guid.NewGuid().ToString() + ".xml";
                try
                {
                    WebClient wc = new WebClient();
                    wc.DownloadFile(ADDRESS_CHECK, Application.StartupPath + "\\" + xmlCheck);
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external DTDs or entities referenced by the downloaded
                    // file are not fetched.
                    doc.XmlResolver = null;
                    doc.Load(Application.StartupPath + "\\" + xmlCheck);
                    // If the owner form was closed while the download ran, the check stops
                    // silently.
                    if (frmOwner != null && frmOwner.IsDisposed)
                        return;
                    XmlNode node = doc.SelectSingleNode("//version");
                    if (node == null)
                        return;
                    //Comprobamos la versión
                    if (!CompareVersions(Application.ProductVersion, node.InnerText))
                    {
                        if (ShowNoUpdate)
                        {
                            MessageBox.Show(String.Format(LanManager.GetText("updates", "msgSinNuevaVersion"), Application.ProductName), LanManager.GetText("general", "msgInfo"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        return;
                    }

                    //pero si la versión es más alta, buscamos el atributo beta
                    bool esBeta = false;
                    // A missing or unparsable beta attribute counts as a stable release.
                    if (node.Attributes["beta"] != null)
                    {
                        bool beta;
                        if (bool.TryParse(node.Attributes["beta"].Value, out beta))
                            esBeta = beta;
                        else
                            esBeta = false;

                    }

                    // Beta versions are offered only when Config allows beta updates; otherwise
                    // they are reported the same way as no new version.
                    if (esBeta && !Config.buscarActualizacionesBeta)
                    {
                        if (ShowNoUpdate)
                            MessageBox.Show(String.Format(LanManager.GetText("updates", "msgSinNuevaVersion"), Application.ProductName), LanManager.GetText("general", "msgInfo"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    DialogResult resul;
                    XmlNode prior = doc.SelectSingleNode("//priority");
                    // A missing priority node falls back to the literal desconocida, which appears
                    // only in the stable-release message.
                    string priority = prior == null ? "desconocida" : prior.InnerText;
                    if (esBeta)
                        resul = MessageBox.Show(String.Format(LanManager.GetText("updates", "msgNuevaVersionBeta"), Application.ProductName, node.InnerText.Trim()), LanManager.GetText("general", "msgAviso"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    else
                        resul = MessageBox.Show(String.Format(LanManager.GetText("updates", "msgNuevaVersion"), Application.ProductName, node.InnerText.Trim(), priority), LanManager.GetText("general", "msgAviso"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (resul == DialogResult.No)
                        return;
                    // A start button Tag of Cancelar is read as a conversion in progress. Updating
                    // then would exit the app mid-job, so the user is told and nothing starts. A
                    // null Tag throws here and lands in the catch.
                    if (frmOwner is FrmMain)
                    {
                        FrmMain form = frmOwner as FrmMain;
                        if (((string)form.BtnIniciar.Tag).Equals("Cancelar", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MessageBox.Show(LanManager.GetText("updates", "msgErrorOperacionEnCurso"), LanManager.GetText("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                    }


                    // Passes the updater the language, product name, current version, install
                    // folder, descriptor address and this process's id. It then records and saves
                    // the new process id before Application.Exit, so the next start can detect the
                    // running updater.
                    Process proc = Process.Start(Path.Combine(Application.StartupPath, "autoupdater.exe"), "-l" + Config.Idioma + " -n" + Application.ProductName + " -v" + Application.ProductVersion + " -p\"" + Application.StartupPath + "\" -x\"http://www.priverex.example/DaisyConverter.xml\" -i" + Process.GetCurrentProcess().Id.ToString());
                    Config.PidProcesoAutoupdater = proc.Id;
                    Config.SaveConfiguration();
                    Application.Exit();
                }
                catch (Exception e)
                {
                    //si el mensaje dice porque no puede buscar actualizaciones en este momento, nos lo callamos a no ser que nos hayan obligado a decírselo
                    if (ShowNoUpdate)
                        MessageBox.Show(String.Format(LanManager.GetText("updates", "msgErrorObtenerActualizacion"), e.Message, e.GetType()), LanManager.GetText("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Download, XML and version-parsing errors end here, and they are shown only
                    // when the caller asked for feedback.
                    return;
                }
                finally
                {
                    //borramos el fichero xml de actualizaciones
                    if (File.Exists(Application.StartupPath + "\\" + xmlCheck))
                    {
                        // A failed delete is ignored, so cleanup never changes the outcome of the
                        // check.
                        try
                        {
                            File.Delete(Application.StartupPath + "\\" + xmlCheck);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Busca el fichero que indica que se ha descargado
        /// una actualización del autoactualizador, y después intenta ejecutarla.
        /// </summary>
        public static void CompruebaYEjecutaActualizacionAutoactualizador()
        {
            // Acts only when update_autoupdater.zip exists in the startup folder. It extracts the
            // zip into that folder, overwriting existing files, then deletes the zip, and launches
            // nothing. If extraction fails, the error is shown and the zip stays, so the next call
            // tries again.
            string fichero = Path.Combine(Application.StartupPath, "update_autoupdater.zip");
            if (!File.Exists(fichero))
            {
                return;
            }
            //si existe lo ejecutamos
            try
            {
                FastZip fz = new FastZip();
                fz.ExtractZip(fichero, Application.StartupPath, FastZip.Overwrite.Always, null, null, null, true);
                File.Delete(fichero);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: " + e.Message, LanManager.GetText("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
