/*
 * Runs one update pass for another program in stages. It downloads a catalog XML, checks that the
 * catalog offers a newer version, shows the update details and waits for the Continue button. It
 * then downloads the update package, runs the operations listed in the catalog in order, and
 * deletes the downloaded files when the form closes. The calls chain through events: Load,
 * DownloadXml, wc_DownloadFileCompleted, ProcessXmlCatalog, then Continue, DownloadUpdate,
 * downloader_DownloadFileCompleted and PerformXmlOperations. The stages share four fields:
 * u_state, the catalog node in actual, the miniupdate flag and the download URL. u_state decides
 * whether closing is allowed and whether late download events still act.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace AutoUpdater
{
    /// <summary>
    /// Holds a whole update run in one window; the fields below carry data from one stage's event
    /// handler to the next.
    /// </summary>
    public class FrmPrincipal : Form
    {
        private enum UpdateState
        {
            /// <summary>
            /// As value 0 this is also what u_state holds before the catalog has been read, so
            /// closing while the catalog still downloads goes through without a question.
            /// </summary>
            ShowingDetails = 0,
            DownloadingUpdate,
            PerformingOperations,
            Error,
            cancelled,
            Finished
        }



        //para leer un mensaje con jaws
        [DllImport("jfwapi.dll", EntryPoint = "JFWSayString")]
        public static extern int JFWSayString(String sText, bool iInterrupt);



        //Controles del formulario
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Shows progress and the catalog details; the catalog handlers keep only its first line
        /// and rewrite everything after it.
        /// </summary>
        private System.Windows.Forms.RichTextBox TxtUPdate;
        private System.Windows.Forms.Label LblDetalles;
        private System.Windows.Forms.Button BtnContinuar;
        private System.Windows.Forms.Button BtnCancelar;



        //Información recibida por parámetros
        private string program_version;
        /// <summary>
        /// Used for messages and the window title; version checks use program_version instead.
        /// </summary>
        private string program_name;
        /// <summary>
        /// Folder that receives update.xml and the downloaded package. It is also the base for
        /// every file the catalog names and the target folder for unzip operations.
        /// </summary>
        private string program_path;
        private string xml_file;
        private string url_descarga;
        /// <summary>
        /// Already formatted by GetLength for display, not a byte count.
        /// </summary>
        private string tamano_descarga;
        /// <summary>
        /// Taken from the download URL; DeleteUpdateFiles uses it to find the package again, so it
        /// must stay set after DownloadUpdate.
        /// </summary>
        private string extension_fich_descarga;



        //informacion del proxy a utilizar
        private string program_proxy;

        //proceso que llama al actualizador
        private int program_process_id;
        

        //Variables internas
        private System.TimeSpan intervalo_descarga;
        /// <summary>
        /// Last computed speed in bytes per second; it keeps its old value on progress events that
        /// arrive before a full second has passed.
        /// </summary>
        private long velocidad_actual;
        /// <summary>
        /// Byte count at the start of the current speed window, reset together with
        /// intervalo_descarga.
        /// </summary>
        private long bytes_descarga;

        /// <summary>
        /// Written by every stage and read by FrmPrincipal_FormClosing and the completion handlers
        /// to decide whether to close, ask, refuse or ignore an event.
        /// </summary>
        private UpdateState u_state;
        /// <summary>
        /// Created only by DownloadUpdate; FrmPrincipal_FormClosed cancels and disposes it when the
        /// form closes mid-download, and its Disposed event deletes the downloaded files.
        /// </summary>
        private WebClient downloader;
        
        //Apunta al nodo actual
        private XmlNode actual;

        //Indica si se trata de una miniactualización
        private bool miniupdate;


        /// <summary>
        /// Disposes the designer components only; the downloader is not among them and is disposed
        /// by FrmPrincipal_FormClosed when the form closes during the download.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Because of AcceptButton and CancelButton, Enter clicks Continue and Escape clicks
        /// Cancel. Button captions and accessible names are left empty here and filled from
        /// LanManager in FrmPrincipal_Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.TxtUPdate = new System.Windows.Forms.RichTextBox();
            this.LblDetalles = new System.Windows.Forms.Label();
            this.BtnContinuar = new System.Windows.Forms.Button();
            this.BtnCancelar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // TxtUPdate
            // 
            this.TxtUPdate.Location = new System.Drawing.Point(160, 15);
            this.TxtUPdate.Name = "TxtUPdate";
            this.TxtUPdate.ReadOnly = true;
            this.TxtUPdate.Size = new System.Drawing.Size(290, 500);
            this.TxtUPdate.TabIndex = 1;
            this.TxtUPdate.Text = "";
            // 
            // LblDetalles
            // 
            this.LblDetalles.AccessibleDescription = "Detalles de la actualización";
            this.LblDetalles.AccessibleName = "Detalles de la actualización:";
            this.LblDetalles.AutoSize = true;
            this.LblDetalles.Location = new System.Drawing.Point(10, 15);
            this.LblDetalles.Name = "LblDetalles";
            this.LblDetalles.Size = new System.Drawing.Size(139, 13);
            this.LblDetalles.TabIndex = 0;
            this.LblDetalles.Text = "Detalles de la actualización:";
            // 
            // BtnContinuar
            // 
            this.BtnContinuar.AccessibleDescription = "";
            this.BtnContinuar.AccessibleName = "";
            this.BtnContinuar.AutoSize = true;
            this.BtnContinuar.Location = new System.Drawing.Point(10, 525);
            this.BtnContinuar.Name = "BtnContinuar";
            this.BtnContinuar.Size = new System.Drawing.Size(131, 23);
            this.BtnContinuar.TabIndex = 2;
            this.BtnContinuar.UseVisualStyleBackColor = true;
            this.BtnContinuar.Click += new System.EventHandler(this.BtnContinuar_Click);
            // 
            // BtnCancelar
            // 
            this.BtnCancelar.AccessibleDescription = "";
            this.BtnCancelar.AccessibleName = "";
            this.BtnCancelar.AutoSize = true;
            this.BtnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BtnCancelar.Location = new System.Drawing.Point(375, 525);
            this.BtnCancelar.Name = "BtnCancelar";
            this.BtnCancelar.Size = new System.Drawing.Size(75, 23);
            this.BtnCancelar.TabIndex = 3;
            this.BtnCancelar.UseVisualStyleBackColor = true;
            this.BtnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
            // 
            // FrmPrincipal
            // 
            this.AcceptButton = this.BtnContinuar;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.BtnCancelar;
            this.ClientSize = new System.Drawing.Size(492, 666);
            this.Controls.Add(this.BtnCancelar);
            this.Controls.Add(this.BtnContinuar);
            this.Controls.Add(this.LblDetalles);
            this.Controls.Add(this.TxtUPdate);
            this.Name = "FrmPrincipal";
            this.Text = "AutoActualizador";
            this.Load += new System.EventHandler(this.FrmPrincipal_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmPrincipal_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmPrincipal_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        /// <summary>
        /// Only stores the arguments; nothing is downloaded until the Load event passes xmlf to
        /// DownloadXml, where it must parse as an absolute URI.
        /// </summary>
        public FrmPrincipal(string ver, string p_name, string p_path, int p_id, string xmlf, string p_proxy)
        {
            InitializeComponent();
            program_version = ver;
            program_name = p_name;
            program_path = p_path;
            program_process_id = p_id;
            xml_file = xmlf;
            program_proxy = p_proxy;
            
        }



        //Compara la version actual del programa con la disponible en el XML. True si el XML contiene una versión más reciente
        private bool CompareVersions(string current, string FromXml)
        {   
            //se comparan parte a parte como números (2.10 es más reciente que 2.9); la parte que falta vale 0
            string[] current_v = current.Split('.');
            // Example: current "2.9", catalog "2.10". The first parts are 2 and 2; the second
            // parts are 9 and 10, so the result is true. For "1.0" against "1" the missing part
            // counts as 0, every part matches and the result is false, so only a strictly newer
            // catalog version starts an update.
            string[] xml_v = FromXml.Split('.');

            for (int i = 0; i < Math.Max(current_v.Length, xml_v.Length); i++)
            {
                // A part that is not a whole number, such as "1.0b", makes int.Parse throw here.
                int c = i < current_v.Length ? int.Parse(current_v[i]) : 0;
                int x = i < xml_v.Length ? int.Parse(xml_v[i]) : 0;
                if (x != c)
                    return (x > c);
            }
            return false;
        }




        //devuelve una cadena legible con el tamaño del fichero a descargar
        private string GetLength(Int64 bytes)
        {
            // Keeps one decimal digit, truncated rather than rounded, with a comma as separator.
            // 1536 gives "1,5 KB"; 2359296 gives "2,2 MB" because 262144*10/1048576 = 2.5 is cut
            // to 2. Anything under 1024, including a ContentLength of -1 from a server that sends
            // no length, is printed as bytes.
            if(bytes < 1024)
                return bytes.ToString() + " bytes";

            Int64 puro;
            Int64 resto;

            //Kbytes
            if(bytes < 1048576)
            {
                puro = (bytes/1024);
                resto = (bytes % 1024);
                resto = (10 * resto)/1024;
                return puro.ToString() + "," + resto.ToString() + " KB";
            }

            //si llega aquí son megas
            puro = (bytes/1048576);
            resto = (bytes%1048576);
            resto = (10 * resto)/1048576;
            return puro.ToString() + "," + resto.ToString() + " MB";
        }




        //Obtener proxy del sistema o url de propiedades
        private System.Net.IWebProxy GetProxy()
        {
            // With no proxy argument, the system proxy is used with the logged-on user's default
            // credentials; an explicit proxy gets no credentials.
            if (String.IsNullOrEmpty(program_proxy))
            {
                //hay que obtener el proxy del sistema
                IWebProxy res = WebRequest.GetSystemWebProxy();
                res.Credentials = CredentialCache.DefaultCredentials;
                return res;
            }

            string url;
            int puerto;
            // The text is split at the last colon, so "proxy.local:3128" gives host proxy.local
            // and port 3128; without a colon, or with a port that is not a number, 8080 is used.
            int index = program_proxy.LastIndexOf(":");

            if (index == -1)
            {
                //la url no indica puerto
                url = program_proxy;
                puerto = 8080;
            }
            else
            {
                url = program_proxy.Substring(0, index);
                if (!int.TryParse(program_proxy.Substring(index + 1), out puerto))
                    puerto = 8080;
            }

            IWebProxy web_res = new WebProxy(url, puerto);
            return web_res;
        }


        //Textos del idioma actual
        private string L(string key)
        {
            // Texts of this form live in the autoUpdater section; the overload below reaches
            // shared sections such as general.
            return LanManager.GetText("autoUpdater", key);
        }

        private string L(string section, string key)
        {
            return LanManager.GetText(section, key);
        }


        private void DownloadXml(string file)
        {
            // The call returns at once. The file is saved as update.xml in the program folder, and
            // wc_DownloadFileCompleted continues with ProcessXmlCatalog once it arrives.
            WebClient wc = new WebClient();
            // This progress line is later overwritten by wc_DownloadProgressChanged, which keeps
            // only the first line of the box.
            TxtUPdate.Text += L("msgProgresoCero") + System.Environment.NewLine;
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);
            wc.Proxy = GetProxy();
            wc.DownloadFileAsync(new Uri(file), program_path + "\\update.xml");
            //la descarga se irá procesando en los eventos wc_...
        }





        /// <summary>
        /// Reads the saved catalog and runs a chain of checks: the file loads, a current element
        /// exists, a version exists and is newer, and the operations and URL are present. The
        /// package size is then queried and the details are listed. Each failed check shows a
        /// message, closes the form and returns; on success the form waits in ShowingDetails for
        /// Continue.
        /// </summary>
        private void ProcessXmlCatalog()
        {
            XmlDocument xmldoc = new XmlDocument();
            // A null resolver keeps the loader from fetching any external DTD or entity the
            // catalog refers to.
            xmldoc.XmlResolver = null;
            // Cleared first so that only the branch below can select a mini update.
            miniupdate = false;

            try
            {
                xmldoc.Load(program_path + "\\update.xml");
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format(L("msgErrorCargar"), e.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return;
            }
            


            // The leading // in this and the later queries searches the whole document, so
            // elements are found wherever they sit in the catalog, not only inside current.
            actual = xmldoc.SelectSingleNode("//current");

            if (actual == null)
            {
                MessageBox.Show(L("msgErrorObtenerInfoCatalogo"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return;
            }



            //Cogemos la versión del catálogo de actualizaciones e la parte <current> para comprobar
            //si hay actualizaciones disponibles, salimos si no hay 
            XmlNode node = actual.SelectSingleNode("//version");
            if (node == null)
            {
                MessageBox.Show(L("msgErrorSinVersionEnXml"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return;
            }

            // An equal or older catalog version is reported as "no update" and ends the run.
            if (!CompareVersions(this.program_version, node.InnerText))
            {
                MessageBox.Show(string.Format(L("msgSinVersion"), program_name), L("general", "msgInfo"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                this.Close();
                return;
            }

            //Ahora estudiamos el bloque de actualización: Puede ser una actualización normal o
            //una miniactualización. --Normal: Siempre la miniatualización viene acompañada de la última versión del programa
            //Bajamos el instalador aunque no haga falta para el programa principal
            node = actual.SelectSingleNode("//miniupdate");
            // A mini update is chosen only when the version attribute of the miniupdate element
            // matches program_version exactly as text. In that case node stays on the miniupdate
            // element and its url attribute is downloaded; otherwise node ends on the download
            // element.
            if (node != null && node.Attributes["version"].Value == program_version)
            {
                //se trata de una miniactualización para la versión actual
                //comprobamos si está presente el conjunto de operaciones.
                if (actual.SelectSingleNode("//minioperations") == null)
                {
                    MessageBox.Show(L("msgErrorSinOperacionesDeInstalacion"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    this.Close();
                    return;
                }

                //vale, hay conjunto de operaciones
                miniupdate = true;
            }
            else
            {
                //actualización normal.
                if (actual.SelectSingleNode("//operations") == null)
                {
                    MessageBox.Show(L("msgErrorSinOperaciones"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    this.Close();
                    return;
                }

                //Necesitamos la URL de descarga.
                node = actual.SelectSingleNode("//download");
                if (node == null)
                {
                    MessageBox.Show(L("msgErrorUrlNoEncontrada"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    this.Close();
                    return;
                }
            }
           
           




            //La url es válida? -Obtenemos su tamaño
            try
            {
                // A GET request is made just to read ContentLength for the size shown to the user,
                // and the response is closed without reading the body. url_descarga is set only
                // after this succeeds, so an unreachable URL ends the run here.
                WebRequest wr = WebRequest.Create(node.Attributes["url"].Value);
                wr.Method = "GET";
                wr.Proxy = GetProxy();
                WebResponse resp = wr.GetResponse();
                this.tamano_descarga = GetLength(resp.ContentLength);
                resp.Close();
                this.url_descarga = node.Attributes["url"].Value;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(L("msgErrorObtenerXmlActualizacion"), ex.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return;
            }



            
            //Mostramos las operaciones a realizar y la información del catalogo
            this.Text = "Autoactualizador para " + program_name;

            // Missing catalog elements below show placeholder text instead of stopping the update.
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(L("msgProgramaAActualizar"), this.program_name) + Environment.NewLine);

            node = actual.SelectSingleNode("//author");
            string str = node == null ? "Desconocido" : node.InnerText;
            sb.Append(string.Format(L("msgAutor"), str) + Environment.NewLine);
            
            node = actual.SelectSingleNode("//version");
            str = node == null ? "Desconocida" : node.InnerText;
            sb.Append(string.Format(L("msgVersion"), str) + Environment.NewLine);
            
            node = actual.SelectSingleNode("//reldate");
            str = node == null ? "Desconocida" : node.InnerText;

            DateTime date;
            // A parseable release date is rewritten in the current culture's format; anything else
            // is shown exactly as written.
            if (DateTime.TryParse(str, out date))
                str = date.ToString();

            sb.Append(string.Format(L("msgFechaLanzamiento"), str) + Environment.NewLine);
           
            // Comment lookup falls back in this order: the updater's current language, then its
            // default language, then the first comments element of any language.
            node = actual.SelectSingleNode("//comments[@lan='" + LanManager.LanName + "']"); //comentario en el idioma actual del actualizador
            if (node == null)
                node = actual.SelectSingleNode("//comments[@lan='" + LanManager.DefaultLanName + "']");  //sino el comentario del idioma por defecto del actualizador
            if(node == null)
                node = actual.SelectSingleNode("//comments");

            str = node == null ? L("msgSinComentarios") : node.InnerText;
            // A newline is added only when the comment does not already end with one, which avoids
            // an empty line.
            sb.Append(string.Format(L("msgComentariosParaVersion"), str) + (str.EndsWith(Environment.NewLine) ? "" : Environment.NewLine));
            
            node = actual.SelectSingleNode("//priority");
            str = node == null ? "desconocida" : node.InnerText;
            sb.Append(string.Format(L("msgPrioridadDescarga"), str) + Environment.NewLine);
            sb.Append(string.Format(L("msgTamanoDescarga"), tamano_descarga) + Environment.NewLine);
           
            TxtUPdate.Text += "\n\n" + L("msgDetalle") + "\n\n" + sb.ToString() + "\n";
            // Switching to ShowingDetails lets the form close without a question until Continue
            // starts the download.
            this.u_state = UpdateState.ShowingDetails;
        }







        /// <summary>
        /// Needs url_descarga from ProcessXmlCatalog. The package is saved in the program folder as
        /// "Update" plus the extension after the URL's last dot, so ".../setup.exe" becomes
        /// Update.exe. The handlers are attached before the download starts so that no completion
        /// or progress event is missed.
        /// </summary>
        private void DownloadUpdate()
        {        
            //La variable actual permanece activa durante toda la ejecución del programa
            //Apunta ahora a los datos del update a descargar

            //Descargamos el programa de instalación de la actualización
            //Cogemos la extension del fichero a descargar            
            downloader = new WebClient();
            downloader.DownloadFileCompleted += new AsyncCompletedEventHandler(downloader_DownloadFileCompleted);
            downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(downloader_DownloadProgressChanged);
            // Disposing the client, which FrmPrincipal_FormClosed does on a cancel, triggers
            // deletion of the downloaded files through this event.
            downloader.Disposed += new EventHandler(downloader_Disposed);

            int punto = this.url_descarga.LastIndexOf(".");
            if (punto == -1 || punto == this.url_descarga.Length)
                this.extension_fich_descarga = "";
            else
                this.extension_fich_descarga = this.url_descarga.Substring(punto + 1);

            try
            {
                downloader.Proxy = GetProxy();
                // The call returns once the download has started; downloader_DownloadFileCompleted
                // does the rest.
                downloader.DownloadFileAsync(
                    new Uri(this.url_descarga),
                    this.program_path + "\\Update" + (this.extension_fich_descarga != String.Empty ? "." + this.extension_fich_descarga : ""));
                TxtUPdate.Clear();
                TxtUPdate.Text = L("msgDescargando");
                TxtUPdate.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(L("msgErrorComenzarDescarga"), ex.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return;
            }


            // Set only after the download started, so a failure to start closes without the cancel
            // question, and closing from now on asks first.
            this.u_state = UpdateState.DownloadingUpdate;
            // The current time in ticks, wrapped as a TimeSpan, starts the first speed window for
            // downloader_DownloadProgressChanged.
            intervalo_descarga = new System.TimeSpan(System.DateTime.Now.Ticks);
        }



        //Ruta completa de un fichero que nombra el catálogo; null si queda fuera de la carpeta del programa
        private string RutaEnPrograma(string fichero)
        {
            // Example with program_path "C:\App": "bin\a.exe" gives "C:\App\bin\a.exe" and is
            // returned, while "..\a.exe" resolves to "C:\a.exe", fails the prefix test and gives
            // null. File.Exists(null) is false, so callers report such entries as missing. The
            // trailing separator in the prefix keeps a sibling folder like C:\AppX from matching.
            string ruta = Path.GetFullPath(program_path + "\\" + fichero);
            return ruta.StartsWith(Path.GetFullPath(program_path + "\\"), StringComparison.OrdinalIgnoreCase) ? ruta : null;
        }



        //Borrar ficheros de descargas
        private void DeleteUpdateFiles()
        {
            //borramos el instalador y el catálogo de actualizacion
            bool error_ficheros = false;
            // Collects the names of files that could not be deleted for one combined warning.
            string ficheros_erroneos = null;
            if (File.Exists(program_path + "\\update.xml"))
            {
                try
                {
                    File.Delete(program_path + "\\update.xml");
                }
                catch (Exception e)
                {
                    ficheros_erroneos = "update.xml";
                    error_ficheros = true;
                }
            }

            // Looks for the package under the name DownloadUpdate gave it, built from
            // extension_fich_descarga.
            if (File.Exists(program_path + "\\" + "Update." + this.extension_fich_descarga))
            {
                try
                {
                    File.Delete(program_path + "\\" + "Update." + this.extension_fich_descarga);
                }
                catch (Exception e)
                {
                    // Names are joined with ", ", so two failures read "update.xml, Update.exe".
                    ficheros_erroneos += string.IsNullOrEmpty(ficheros_erroneos) ? ("Update." + extension_fich_descarga) : (", Update." + extension_fich_descarga);
                    error_ficheros = true;
                }
            }


            // Only a warning; it does not stop the form from closing.
            if (error_ficheros)
                MessageBox.Show(string.Format(L("msgErrorBorrarFicheros"), ficheros_erroneos), L("general", "msgAviso"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }


        //Realizar las operaciones xml
        private void PerformXmlOperations()
        {
            // Runs the children of operations, or of minioperations for a mini update, in document
            // order. Children whose name matches no case, including text and comment nodes, are
            // skipped. A failing step sets u_state to Error and returns, sometimes after Close,
            // and downloader_DownloadFileCompleted reads u_state to tell success from failure.
            this.TxtUPdate.Text = L("msgRealizandoActualizacion") + Environment.NewLine;

            XmlNode node;
            if (this.miniupdate)
                node = actual.SelectSingleNode("//minioperations");
            else
                node = actual.SelectSingleNode("//operations");

            XmlNodeList children = node.ChildNodes;
            // Set before the loop so that FormClosing refuses to close while operations run; if it
            // is still this value afterwards, the caller treats the run as a success.
            this.u_state = UpdateState.PerformingOperations;

            foreach (XmlNode n in children)
            {
                switch (n.Name)
                {
                    case "displaymessage":
                        {   
                            //ver el tipo
                            MessageBoxIcon symbol;
                            // A missing or unknown type attribute falls back to the information
                            // icon, as does type "information".
                            if (n.Attributes["type"] == null)
                                symbol = MessageBoxIcon.Asterisk;
                            else
                                switch (n.Attributes["type"].Value)
                                {
                                    case "information":
                                        symbol = MessageBoxIcon.Asterisk;
                                        break;
                                    case "error":
                                        symbol = MessageBoxIcon.Hand;
                                        break;
                                    case "exclamation":
                                        symbol = MessageBoxIcon.Exclamation;
                                        break;
                                    default:
                                        symbol = MessageBoxIcon.Asterisk;
                                        break;
                                }

                            //mostramos el mensaje
                            MessageBox.Show(
                                n.InnerText, 
                                n.Attributes["title"] == null? L("msgFinalizadoActualizador") : n.Attributes["title"].Value, 
                                MessageBoxButtons.OK, 
                                symbol);
                        }
                        break;
                    case "killprogramprocess":
                        {                            
                            //matamos el proceso
                            TxtUPdate.AppendText(string.Format(L("msgDeteniendoProceso"), this.program_process_id.ToString()) + Environment.NewLine);

                            // If no process has that id, GetProcessById throws, the exception is
                            // swallowed and proceso stays null. Nothing is killed then, and an
                            // already exited program does not count as an error.
                            Process proceso = null;
                            try
                            {
                                proceso = Process.GetProcessById(this.program_process_id);
                            }
                            catch (Exception ex)
                            { }

                            try
                            {
                                if (proceso != null)
                                {
                                    proceso.Kill();
                                }
                            }
                            catch (Exception e)
                            {
                                // Only a failed Kill stops the run.
                                this.u_state = UpdateState.Error;
                                MessageBox.Show(string.Format(L("msgErrorAlActualizar"), e.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.Close();
                                return;
                            }
                        }
                        break;
                    case "exec":
                        {
                            //ejecutamos un programa
                            //Comprobamos si está el fichero
                            if (!File.Exists(RutaEnPrograma(n.InnerText)))
                            {
                                this.u_state = UpdateState.Error;
                                MessageBox.Show(L("msgErrorNoExisteEjecutable"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.Close();
                                return;
                            }


                            Process proceso;
                            try
                            {
                                TxtUPdate.AppendText(string.Format(L("msgEjecutando"), n.InnerText) + Environment.NewLine);
                                proceso = Process.Start(RutaEnPrograma(n.InnerText));
                            }
                            catch (Exception e)
                            {
                                this.u_state = UpdateState.Error;
                                MessageBox.Show(string.Format(L("msgErrorIniciarProceso"), n.InnerText, e.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.Close();
                                return;
                            }


                            //esperamos si es necesario
                            if (n.Attributes["wait"] != null && n.Attributes["wait"].Value != "false")
                            {
                                // Without a wait attribute the program is started and the next
                                // operation follows at once; any value other than "false" makes
                                // the updater block here until the program exits.
                                try
                                {
                                    proceso.WaitForInputIdle();
                                }
                                catch (Exception e)
                                { } //excepcion cuando se ejecutan fichero bat.

                                // Blocks the form's thread, so the window does not respond until
                                // the started program ends.
                                proceso.WaitForExit();


                                //un poco rollo, pero, como lo mismo es un setup factory 6
                                //y necesita que el actualizador se inicie por el instalador para evitar el error
                                //en arranque en silencio...
                                if (n.Attributes["setupfactory6"] != null && n.Attributes["setupfactory6"].Value == "true")
                                {
                                    // When setupfactory6 is "true", the updater pauses 400 ms
                                    // after the launched process exits and then waits for a
                                    // process named irsetup, if one is running, to finish as well.
                                    TxtUPdate.AppendText(L("msgEsperandoSf6") + Environment.NewLine);
                                    System.Threading.Thread.Sleep(400);
                                    Process[] procs = Process.GetProcessesByName("irsetup");
                                    if (procs.Length > 0)
                                    {
                                        // When several irsetup processes are found, only the last
                                        // entry of the array is waited for.
                                        Process setup = procs[procs.Length - 1];
                                        TxtUPdate.AppendText(L("msgEsperandoFinInstalacion") + Environment.NewLine);
                                        setup.WaitForInputIdle();
                                        setup.WaitForExit();
                                    }
                                }
                            }
                        }
                        break;

                    case "delete":
                        {                           
                            //comprobamos si tenemos que ver que no hay fichero o es que lo intentamos borrar incondicionalmente
                            string val = n.Attributes["checkIfExists"] != null ? n.Attributes["checkIfExists"].Value : null;
                            // An absent, empty or "true" checkIfExists makes a missing file an
                            // error; any other value deletes the file only if present and goes on
                            // silently otherwise.
                            if (string.IsNullOrEmpty(val) || val == "true")
                            {
                                if (!File.Exists(RutaEnPrograma(n.InnerText)))
                                {
                                    this.u_state = UpdateState.Error;
                                    MessageBox.Show(string.Format(L("msgErrorFicheroNoEncontrado"), n.InnerText), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    // Returns without Close; the caller sees the Error state and
                                    // closes the form.
                                    return;
                                }
                            }

                            try
                            {
                                // Existence is checked again because the "no check" branch reaches
                                // here even when the file is absent.
                                if (File.Exists(RutaEnPrograma(n.InnerText)))
                                    File.Delete(RutaEnPrograma(n.InnerText));                                
                            }
                            catch (Exception e)
                            {
                                this.u_state = UpdateState.Error;
                                MessageBox.Show(string.Format(L("msgErrorEliminar"), n.InnerText, e.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                return;
                            }
                        }
                        break;


                    case "unzip":
                        {
                            TxtUPdate.AppendText(L("msgDescomprimiendo") + Environment.NewLine);

                            //Descomprimimos un fichero
                            //Comprobamos si está el fichero
                            if (!File.Exists(RutaEnPrograma(n.InnerText)))
                            {
                                this.u_state = UpdateState.Error;
                                MessageBox.Show(string.Format(L("msgErrorNoFicheroDescomprimir"), n.InnerText), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.Close();
                                return;
                            }

                            //lo descomprimimos
                            FastZip fz = new FastZip();                    
                            try
                            {
                                // Extracts into the program folder itself; the zip file stays
                                // where it was.
                                fz.ExtractZip(RutaEnPrograma(n.InnerText), program_path, null);
                            }
                            catch (Exception e)
                            {
                                this.u_state = UpdateState.Error;
                                MessageBox.Show(string.Format(L("msgErrorDescomprimirFichero"), e.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.Close();
                                return;
                            }
                        }
                        break;
                } //switch   
            } //foreach
        } //perform update








        private void FastZip_FileCompleted(object sender, ICSharpCode.SharpZipLib.Core.ScanEventArgs e)
        { }





        //evento de descarga de cada catalogo
        protected void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            TxtUPdate.Text = TxtUPdate.Lines[0] +
                Environment.NewLine + string.Format(L("msgProgreso"), e.ProgressPercentage.ToString()) + Environment.NewLine;            
        }



        //evento de finalización de descarga de catalogo
        protected void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // When raised on another thread, the handler re-runs itself on the form's thread
                // through Invoke so the message box and Close run there.
                if (this.InvokeRequired) // no llamás?
                {
                    this.Invoke(new AsyncCompletedEventHandler(wc_DownloadFileCompleted), new object[] { sender, e }); // hago la llamada!
                    return;
                }
                u_state = UpdateState.Error;
                MessageBox.Show(string.Format(L("msgErrorDescargarActualizacionConEx"), e.Error.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Stop);
                this.Close();
                return;
            }


            // Keeps the first line again, notes the finished catalog download and hands over to
            // ProcessXmlCatalog.
            TxtUPdate.Text = TxtUPdate.Lines[0] + Environment.NewLine + L("msgCatalogoDescargado") + Environment.NewLine;
            ProcessXmlCatalog();
        }






#region EventFunctions
        private void FrmPrincipal_Load(object sender, EventArgs e)
        {
            // Captions come from LanManager here because the designer code leaves them unset.
            BtnContinuar.AccessibleDescription = BtnContinuar.AccessibleName = L("");
            this.BtnContinuar.Text = L("msgBtnContinuar");
            BtnCancelar.AccessibleDescription = BtnCancelar.AccessibleName = L("");
            this.BtnCancelar.Text = L("msgBtnCancelar");
            this.LblDetalles.Text = L("msgDetalle");
            this.TxtUPdate.Text = L("msgRecuperandoActualizacion") + System.Environment.NewLine;

            try
            {
                // Catches what DownloadXml throws while starting, for example a malformed catalog
                // URI; the message is shown and the form stays open.
                this.DownloadXml(this.xml_file);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(L("msgErrorDescargarActualizacionConEx"), ex.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }







        private void downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Errors that arrive after a cancel are expected, because FrmPrincipal_FormClosed
            // calls CancelAsync, and they are ignored here.
            if (e.Error != null && u_state != UpdateState.cancelled)
            {//hubo un error de descarga
                MessageBox.Show(e.Error.Message);
                u_state = UpdateState.Error;
                this.Close();
                return;
            }


            // After a cancel the form is already closing and the Disposed handler deletes the
            // files, so nothing else happens here.
            if (u_state != UpdateState.cancelled) //la cancelación viene en el evento formclosed, por tanto terminamos, el borrado sobra, se hace en dispose
            {
                //Realizar cambios sobre los procesos elegidos
                PerformXmlOperations();
                // Any state other than PerformingOperations means an operation failed and has
                // already shown its own message.
                if (u_state != UpdateState.PerformingOperations) //una operación falló (y ya lo ha dicho): no hay mensaje de éxito
                {
                    this.Close();
                    return;
                }
                u_state = UpdateState.Finished;


                // An optional msgsuccess element in the catalog replaces the default success
                // message; its text and title attributes each fall back to a language text when
                // absent.
                XmlNode node = actual.SelectSingleNode("//msgsuccess");
                if (node == null)
                    MessageBox.Show(L("msgActualizacionSatisfactoria"), L("general", "msgFelicidades"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                else
                {
                    MessageBox.Show(
                        node.Attributes["text"] == null ? L("msgActualizacionFinalizada") : node.Attributes["text"].Value,
                        node.Attributes["title"] == null ? L("general", "msgFelicidades") : node.Attributes["title"].Value,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                    u_state = UpdateState.Finished;
                }


                this.Close();
            }
        }





        //Evento del progreso de la descarga
        private void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            //Tendremos que Recuperar la posición del cursor porque al hacer cambios en el control la pierde
            int posicion_aux = TxtUPdate.SelectionStart;

            // Example: if 3 seconds have passed and the received bytes went from 100000 to 400000,
            // the speed is 300000/3 = 100000 bytes per second, shown by GetLength as "97,6 KB".
            System.TimeSpan transcurrido = new TimeSpan(System.DateTime.Now.Ticks).Subtract(intervalo_descarga);
            // Under a full second, the previous speed stays in place and the window keeps growing.
            if (transcurrido.Seconds > 0)
                this.velocidad_actual = (e.BytesReceived - bytes_descarga) / transcurrido.Seconds;

            // The speed variant is used only once a positive speed has been measured, so early
            // events show only percentage and size.
            if (velocidad_actual > 0)
            {
                TxtUPdate.Text = string.Format(
                    L("msgDescargandoActualizacionConPorcentajeYVelocidad"),
                    new string[] { e.ProgressPercentage.ToString(), this.GetLength(e.BytesReceived), this.tamano_descarga, this.GetLength(velocidad_actual) });
            }
            else
            {
                TxtUPdate.Text = string.Format(
                    L("msgDescargandoActualizacionConPorcentaje"),
                    e.ProgressPercentage.ToString(),
                    this.GetLength(e.BytesReceived),
                    this.tamano_descarga);
            }

            // The window restarts only after a speed was computed, so bytes received in shorter
            // intervals count toward the next measurement.
            if (transcurrido.Seconds > 0)
            {
                intervalo_descarga = new TimeSpan(System.DateTime.Now.Ticks);
                bytes_descarga = e.BytesReceived;
            }


            // Rewriting Text moves the caret, so the earlier position is put back and scrolled
            // into view.
            TxtUPdate.SelectionStart = posicion_aux;
            TxtUPdate.ScrollToCaret();
        }





        //El webclient se deseecha por cualquier causa, por tanto deberemos borrar los ficheros aquí
        private void downloader_Disposed(object sender, EventArgs e)
        {
            // Runs when FrmPrincipal_FormClosed disposes the client after a cancel.
            DeleteUpdateFiles();
        }



        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            // Closing goes through FrmPrincipal_FormClosing, which decides from u_state whether to
            // ask, allow or refuse.
            this.Close();
        }

        private void BtnContinuar_Click(object sender, EventArgs e)
        {
            // The button is disabled afterwards so that a second click cannot start another
            // download.
            this.DownloadUpdate();
            this.BtnContinuar.Enabled = false;
        } 
#endregion




        private void FrmPrincipal_FormClosing(object sender, FormClosingEventArgs e)
        {
            // ShowingDetails closes freely, DownloadingUpdate asks the user first, and
            // PerformingOperations refuses. Error, cancelled and Finished leave e.Cancel as it
            // came, so the form closes.
            if (u_state == UpdateState.ShowingDetails)
                e.Cancel = false;
            else if (u_state == UpdateState.DownloadingUpdate)
            {
                DialogResult r = MessageBox.Show(L("msgPreguntaCancelar"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r == DialogResult.Yes)
                    e.Cancel = false;
                else
                    e.Cancel = true;
            }
            else if (u_state == UpdateState.PerformingOperations)
            {
                MessageBox.Show(L("msgImposibleCancelar"), L("general", "msgAviso"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
        }

        private void FrmPrincipal_FormClosed(object sender, FormClosedEventArgs e)
        {
            bool borrar = false;

            // During a download the deletion is left to the Disposed handler, and borrar stops the
            // files from being deleted a second time below.
            if (u_state == UpdateState.DownloadingUpdate)
            {
                u_state = UpdateState.cancelled;
                borrar = true;
                // CancelAsync makes the pending completion event arrive with the cancelled state,
                // so downloader_DownloadFileCompleted does nothing.
                downloader.CancelAsync();
                downloader.Dispose();
            }
            else
            {                
                // Every other state also becomes cancelled, so any late download event finds
                // nothing left to do.
                u_state = UpdateState.cancelled;
            }

            if (!borrar)
                DeleteUpdateFiles();
        }
    }
}
