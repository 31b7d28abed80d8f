/*
 * Converts DAISY talking books, read from a folder or a zip file, into one MP3 or MP4 file per
 * chapter or into a single M4B audiobook. On the UI thread, IniciarProceso gets the source through
 * GetXmlDaisy and reads the book's metadata from ncc.html. It then collects every disc, builds the
 * chapter list with ObtenerCapitulosDisco, asks for a destination and starts a BackgroundWorker
 * whose DoWork runs ConvertAMp3OMp4 or ConvertAM4b. The worker sends bar values and log lines
 * through ReportProgress, and it shares two flags with the UI thread: _cancelado, which the Start
 * button sets and the conversion loops poll, and _terminado, which only a run that ends without an
 * exception sets. When the worker ends, bw_RunWorkerCompleted restores the buttons and, after a
 * finished run, writes the optional m3u playlist and info.txt, then either reports success or
 * closes the form so FrmMain_FormClosed can call WindowsManagement.Shutdown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
namespace DaisyToMp3
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// IniciarProceso creates a new worker for each conversion. The progress relays below and
        /// both converters call ReportProgress on it, so they only make sense while a run is in
        /// progress.
        /// </summary>
        private BackgroundWorker _bw = null;
        /// <summary>
        /// Set on the UI thread by the Start button while it acts as Cancel, and polled by the
        /// worker's copy, wait and conversion loops, which then throw CancelException.
        /// IniciarProceso and bw_RunWorkerCompleted reset it to false.
        /// </summary>
        private bool _cancelado = false;
        /// <summary>
        /// Set true by bw_DoWork only when the converter returns without throwing.
        /// bw_RunWorkerCompleted skips the playlist, info file and success message while it is
        /// false, and BtnIniciar_Click refuses a cancel request once it is true.
        /// </summary>
        private bool _terminado = false;
        /// <summary>
        /// Data of the current run, kept on the form because bw_RunWorkerCompleted and
        /// wr_Mp3Wrapping only receive event arguments and still need the book, the destination and
        /// the output lists.
        /// </summary>
        private Conversion _datosConversion = null;
        /// <summary>
        /// Answer stored by ChkShutdown_CheckedChanged. bw_RunWorkerCompleted uses it instead of
        /// asking when the shutdown box is ticked, so no dialog is left waiting before the form
        /// closes.
        /// </summary>
        private bool _crearM3uAlFinalizar = false;
        /// <summary>
        /// Same rule as _crearM3uAlFinalizar, for the info.txt question.
        /// </summary>
        private bool _crearInfoAlFinalizar = false;
        /// <summary>
        /// Set only when a finished run has ChkShutdown ticked. FrmMain_FormClosed then hides its
        /// config-save error box and calls WindowsManagement.Shutdown.
        /// </summary>
        private bool _apagarAlSalir = false;

        /// <summary>
        /// Result of GetNccFileFromZip. GetXmlDaisy shows a different error for each value other
        /// than OK and then asks for another zip.
        /// </summary>
        public enum ZipNCCResults
        {
            OK = 0,
            NotFound = 1,
            MultipleNCC = 2,
            Error = 3,
        }

        /// <summary>
        /// Only builds the designer controls; the language, the menu texts and the Start button's
        /// Tag are set later in FrmMain_Load.
        /// </summary>
        public FrmMain() {
            InitializeComponent();
        }

        /// <summary>
        /// Función asíncrona que se llama cuando se acaba de añadir la división de capítulos al mp4
        /// (en esta función no se hace nada)
        /// </summary>
        /// <param name="res"></param>
        private void Mp4Box_Completed(IAsyncResult res) {

        }

        /// <summary>
        /// Load order matters: configuration and language come first so L works. Then come the
        /// language menu, the update menu state, the check for an open updater, the first-run and
        /// donation questions, and only then the translated texts and the update thread.
        /// </summary>
        private void FrmMain_Load(object sender, EventArgs e) {
            bool noRecordarDonacion = false;
            this.TxtInfo.Enabled = false;
            Config.LoadConfiguration();
            string lan = Config.Idioma;
            // The language is resolved in this order: the saved setting, then the thread culture
            // name (for example fr-FR), then es-ES if LanManager.ExisteIdioma rejects the result.
            // The chosen name is written back to Config.
            if (lan == null) lan = Thread.CurrentThread.CurrentCulture.Name;
            if (!LanManager.ExisteIdioma(lan)) lan = "es-ES";
            Config.Idioma = lan;
            LanManager.LanName = lan;
            LanManager.DefaultLanName = "es-ES";
            CultureInfo[] idiomas = LanManager.GetIdiomas();
            ToolStripMenuItem mnuIdioma = null;
            // One checkable item per culture returned by LanManager. The Tag holds the culture
            // name that mnuCambioIdioma_Click applies, and the item matching the resolved language
            // starts checked.
            foreach (CultureInfo idioma in idiomas) {
                mnuIdioma = new ToolStripMenuItem(idioma.NativeName);
                if (idioma.Name == lan) mnuIdioma.Checked = true;
                mnuIdioma.Tag = idioma.Name;
                mnuIdioma.Click += new EventHandler(mnuCambioIdioma_Click);
                this.MnuHerramientasIdioma.DropDownItems.Add(mnuIdioma);
            }

            // The beta option only has meaning when update checks are on, so it starts unchecked
            // and disabled otherwise. MnuHerramientasBuscarActualizaciones_Click keeps the same
            // rule at run time.
            this.MnuHerramientasBuscarActualizaciones.Checked = Config.buscarActualizaciones;
            if (!this.MnuHerramientasBuscarActualizaciones.Checked) {
                this.MnuHerramientasBuscarActualizacionesBeta.Checked = this.MnuHerramientasBuscarActualizacionesBeta.Enabled = false;
            } else
                this.MnuHerramientasBuscarActualizacionesBeta.Checked = Config.buscarActualizacionesBeta;

            // Returns before any question, translated text or update thread. Calling Close inside
            // Load ends the form, and FrmMain_FormClosed still saves the configuration.
            if (Updates.IsUpdaterAbierto()) {
                MessageBox.Show(string.Format(L("updates", "msgErrorAutoupdaterAbierto"), Application.ProductName), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
                return;
            }

            // On a first start the beta setting is written only when the first answer is Yes, so a
            // No leaves its stored value untouched.
            if (Config.InicioPorPrimeraVez) {
                //Preguntamos si quiere buscar actualizaciones al inicio del programa:
                DialogResult buscarActualizaciones = MessageBox.Show(string.Format(L("msgPreguntaBuscarActualizacionesAlIniciar"), Application.ProductName), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                Config.buscarActualizaciones = buscarActualizaciones == DialogResult.Yes;
                if (buscarActualizaciones == DialogResult.Yes) {
                    //Preguntamos si quiere actualizaciones de las versiones beta (probablemente no):
                    buscarActualizaciones = MessageBox.Show(L("msgPreguntaBuscarActualizacionBetaAlIniciar"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    Config.buscarActualizacionesBeta = buscarActualizaciones == DialogResult.Yes;
                }
            }
            // The donation prompt appears whenever the reminder is on, and also on the first start
            // of a version other than the one saved on close, or when no version was saved yet,
            // even after the reminder was switched off.
            if (Config.RecordarDonacion || String.IsNullOrEmpty(Config.UltimaVersionAbierta) || Config.UltimaVersionAbierta != Application.ProductVersion) {

                // Yes opens the donation page and stops the reminder. No followed by No to the
                // reminder question also stops it, while No followed by Yes keeps it on.
                DialogResult r1 = System.Windows.Forms.MessageBox.Show(L("msgPreguntaDonacion"), L("general", "msgPregunta"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
                if (r1 == DialogResult.No) {
                    DialogResult r2 = System.Windows.Forms.MessageBox.Show(L("msgRecordarDonacion"), L("general", "msgPregunta"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
                    if (r2 == DialogResult.No) {
                        noRecordarDonacion = true;
                    }
                } else {
                    this.MnuHerramientasDonar_Click(this, new EventArgs());
                    noRecordarDonacion = true;
                }
                Config.RecordarDonacion = !noRecordarDonacion;
            }
            // Applying the texts here also sets BtnIniciar.Tag to "iniciar", the value
            // BtnIniciar_Click and mnuCambioIdioma_Click compare against.
            this.AjustaIdiomaInterfaz();
            // The update check runs on a separate thread so Load does not wait for it. Its
            // argument is an object array holding false and this form.
            if (Config.buscarActualizaciones) new System.Threading.Thread(new ParameterizedThreadStart(Updates.CheckUpdates)).Start(new object[] { false, this });
            Updates.CompruebaYEjecutaActualizacionAutoactualizador();
        }

        /// <summary>
        /// Handles a click on a language item under Tools &gt; Language. Clicking the language
        /// already in use does nothing.
        /// </summary>
        void mnuCambioIdioma_Click(object sender, EventArgs e) {
            ToolStripMenuItem mnu = (ToolStripMenuItem)sender;
            if (mnu.Checked) return; //Se ha hecho en el mismo idioma
            // The change is refused during a conversion: AjustaIdiomaInterfaz would reset the
            // Start button's Tag from "cancelar" to "iniciar", and the button would stop acting as
            // Cancel.
            if (this.BtnIniciar.Tag as String == "cancelar") {
                MessageBox.Show(this.L("msgAjustarIdiomaAlTerminar"), this.L("general", "msgAviso"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ToolStripMenuItem aux = null;
            // Finds the item checked before the click so that only one language stays checked.
            foreach (ToolStripMenuItem mi in MnuHerramientasIdioma.DropDownItems) {
                if (mi.Checked) {
                    aux = mi;
                    break;
                }
            }
            aux.Checked = false;
            mnu.Checked = true;
            // Both the live language and the saved setting change, then every control text is
            // reloaded from the new language.
            LanManager.LanName = mnu.Tag as string;
            Config.Idioma = mnu.Tag as string;
            this.AjustaIdiomaInterfaz();
        }

        /// <summary>
        /// The same button starts and cancels. Its Tag is "cancelar" while a worker runs and
        /// "iniciar" otherwise.
        /// </summary>
        private void BtnIniciar_Click(object sender, EventArgs e) {
            if (BtnIniciar.Tag as String == "cancelar") {
                DialogResult dr = MessageBox.Show(this.L("msgCancelarOperacion"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr == DialogResult.No) return;
                // If _terminado is already set, the worker has returned from its converter, so
                // raising the flag would have no effect.
                if (this._terminado) {
                    MessageBox.Show(L("msgYaHaTerminado"), L("general", "msgUps"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                // Only raises the flag. The worker stops at its next poll, throws CancelException,
                // and bw_DoWork reports it.
                _cancelado = true;
            } else {
                // Builds a context menu with mp3, mp4 and m4b entries. Each entry has a folder
                // item and a zip item whose Tag names the target format.
                ContextMenu cm = new ContextMenu();
                MenuItem miIni = new MenuItem(L("menuItemIni")); //Menú iniciar
                MenuItem miIni2 = new MenuItem(L("menuItemIni2"));
                MenuItem miM4b = new MenuItem(L("msgMnuConvertirAM4b"));
                MenuItem miDesdeZip = new MenuItem(L("msgMnuDesdeZip"));
                MenuItem miDesdeCarpeta = new MenuItem(L("msgMnuDesdeCarpeta"));

                //Submenú de convertir a mp3
                miDesdeCarpeta.Tag = "mp3";
                miDesdeZip.Tag = "mp3";
                miDesdeCarpeta.Click += new EventHandler(MiCarpeta_Click);
                miDesdeZip.Click += new EventHandler(MiZip_Click);
                miIni.MenuItems.AddRange(new MenuItem[] { miDesdeCarpeta, miDesdeZip });

                //Submenú de convertir a mp4
                miDesdeCarpeta = miDesdeCarpeta.CloneMenu();
                miDesdeZip = miDesdeZip.CloneMenu();
                miDesdeCarpeta.Tag = "mp4";
                miDesdeZip.Tag = "mp4";
                miIni2.MenuItems.AddRange(new MenuItem[] { miDesdeCarpeta, miDesdeZip });

                //Submenú de convertir a un archivo m4b
                miDesdeCarpeta = miDesdeCarpeta.CloneMenu();
                miDesdeZip = miDesdeZip.CloneMenu();
                miDesdeCarpeta.Tag = "m4b";
                miDesdeZip.Tag = "m4b";
                miM4b.MenuItems.AddRange(new MenuItem[] { miDesdeCarpeta, miDesdeZip });
                cm.MenuItems.AddRange(new MenuItem[] { miIni, miIni2, miM4b });
                // The point is relative to the button, so the menu opens inside it at an offset
                // equal to the button's own position on the form, for example 11,37.
                cm.Show(this.BtnIniciar, this.BtnIniciar.Location);

            }
        }
        /// <summary>
        /// Maps the clicked item's Tag to a target format, keeping Mp3 for any unexpected value,
        /// and starts the process with a folder as source.
        /// </summary>
        void MiCarpeta_Click(Object sender, EventArgs e) {
            Conversion.ConvertTypes cnvt = Conversion.ConvertTypes.Mp3;
            MenuItem miClick = (MenuItem)sender;
            switch ((string)miClick.Tag) {
                case "mp3":
                    cnvt = Conversion.ConvertTypes.Mp3;
                    break;
                case "mp4":
                    cnvt = Conversion.ConvertTypes.Mp4;
                    break;
                case "m4b":
                    cnvt = Conversion.ConvertTypes.M4b;
                    break;
            }
            this.IniciarProceso(Conversion.DaisyTypes.Folder, cnvt);
        }
        /// <summary>
        /// Same mapping as MiCarpeta_Click, but the DAISY book is read from a zip file.
        /// </summary>
        void MiZip_Click(Object sender, EventArgs e) {
            Conversion.ConvertTypes cnvt = Conversion.ConvertTypes.Mp3;
            MenuItem miClick = (MenuItem)sender;
            switch ((string)miClick.Tag) {
                case "mp3":
                    cnvt = Conversion.ConvertTypes.Mp3;
                    break;
                case "mp4":
                    cnvt = Conversion.ConvertTypes.Mp4;
                    break;
                case "m4b":
                    cnvt = Conversion.ConvertTypes.M4b;
                    break;

            }
            IniciarProceso(Conversion.DaisyTypes.Zip, cnvt);
        }

        /// <summary>
        /// The button is disabled during a conversion. bw_RunWorkerCompleted also calls this
        /// handler to close the form after a run with shutdown requested.
        /// </summary>
        private void BtnSalir_Click(object sender, EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Relays Mp4Box progress to the worker. At 1 percent it also logs whether the tool is
        /// reading or writing the split file; every other value only moves the bar.
        /// </summary>
        void bx_ProgressChanged(int percentaje, Mp4Box.Operations op) {
            if (percentaje == 1)
                _bw.ReportProgress(percentaje, new object[] { (op == Mp4Box.Operations.Reading ? L("msgLeyendoMp4") : L("msgEscribiendoMp4Dividido")) + Environment.NewLine });
            else
                _bw.ReportProgress(percentaje, new object[0]);
        }

        /// <summary>
        /// Relays Ffmpeg's percentage. The empty array tells bw_ProgressChanged that there is no
        /// text to add.
        /// </summary>
        void f_ConvertProgressChanged(int percentaje) {
            _bw.ReportProgress(percentaje, new object[0]);
        }

        /// <summary>
        /// Función asíncrona que se llama cuando se acaba de hacer la unión de XXX mp3s en un fichero wrap
        /// (en esta función no se hace nada)
        /// </summary>
        /// <param name="res"></param>
        private void Mp3Wrap_Completed(IAsyncResult res) {

        }

        /// <summary>
        /// Función que se llama cuando empieza la unión de un fichero mp3 (para saber progreso)
        /// </summary>
        /// <param name="mp3_file">Ruta del mp3</param>
        void wr_Mp3Wrapping(string mp3_file) {

            // Defaults to the bare file name. When the book has chapters and one matches the file,
            // the line names the chapter instead, for example chapter 3 of 12. The bar keeps its
            // current value because only text is new.
            string toReport = "Uniendo: " + mp3_file + ".";
            if (_datosConversion != null && _datosConversion.Libro != null && _datosConversion.Libro.TotalCapitulos > 0) {
                Capitulo cap = _datosConversion.Libro.GetCapituloPorFichero(mp3_file);
                if (cap != null) toReport = "Uniendo el capítulo " + cap.Nombre + " (capítulo " + cap.Num.ToString() + " de " + _datosConversion.Libro.TotalCapitulos.ToString() + ").";
            }
            _bw.ReportProgress(ProgressBarConversion.Value, new object[] { toReport + Environment.NewLine });
        }

        /// <summary>
        /// Relays Mp3Wrap's join percentage with no text.
        /// </summary>
        void wr_WrapProgressChanged(int percentaje) {
            _bw.ReportProgress(percentaje, new object[0]);
        }

        /// <summary>
        /// Función asíncrona que se llama cuando se acaba de hacer la conversión de los mp3 a mp4
        /// (en esta función no se hace nada)
        /// </summary>
        /// <param name="res"></param>
        private void Ffmpeg_Completed(IAsyncResult res) {

        }
        /// <summary>
        /// Se llama cuando se inicia el BackgroundWorker
        /// realmente en este punto se llama a la función que comienza la conversión
        /// con los datos pasados y que se obtiene en el Argument
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            // The argument is the object array built at the end of IniciarProceso, and index 0
            // holds the Conversion.
            object[] args = (object[])e.Argument;
            Conversion datosConversion = (Conversion)args[0];
            try {
                // Mp3 and Mp4 go to ConvertAMp3OMp4, and M4b goes to ConvertAM4b. _terminado is
                // reached only if neither throws.
                if (datosConversion.ConvertTo == Conversion.ConvertTypes.Mp3 || datosConversion.ConvertTo == Conversion.ConvertTypes.Mp4) ConvertAMp3OMp4(datosConversion);
                else if (datosConversion.ConvertTo == Conversion.ConvertTypes.M4b) ConvertAM4b(datosConversion);
                _terminado = true;
            } catch (Exception ex) {
                // The per-chapter formats leave finished chapters on disk, so the user decides
                // whether to keep them. After an error the error message comes first; after a
                // cancel only the question is shown.
                if (datosConversion.ConvertTo == Conversion.ConvertTypes.Mp3 || datosConversion.ConvertTo == Conversion.ConvertTypes.Mp4) {
                    DialogResult resultado;
                    if (ex is CancelException) resultado = MessageBox.Show(this.L("msgConservarFicheros"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    else {
                        MessageBox.Show(string.Format(this.L("msgErrorAlConvertir"), ex.Message), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        resultado = MessageBox.Show(this.L("msgConservarFicheros"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    }
                    // Deletes every path recorded in FicherosCopiados and collects those that
                    // fail, so that a single message can list them separated by commas.
                    if (resultado == DialogResult.No) {
                        List<string> fallos = new List<string>();
                        foreach (string f in datosConversion.FicherosCopiados) {
                            try {
                                File.Delete(f);
                            } catch (Exception) {
                                fallos.Add(f);
                            }
                        }
                        if (fallos.Count > 0) {
                            MessageBox.Show(String.Format(this.L("msgErrorBorrarFicheros"), string.Join(", ", fallos.ToArray())), L("general", "msgAviso"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    // Returns so that the per-chapter formats skip the M4b messages below.
                    return;
                }
                // M4b runs only show the cancel or error message, and paths left in
                // FicherosCopiados are not deleted here.
                if (ex is CancelException) MessageBox.Show(this.L("msgOperacionCancelada"), L("general", "msgInfo"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                else MessageBox.Show(string.Format(this.L("msgErrorAlConvertir"), ex.Message), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Función que se añade a la llamada de progreso de BackGroundWorker
        /// para realizar cambios en la interfaz gráfica
        /// Ya que, si se hacen desde el lugar donde se obtiene el progreso,
        /// darán error (porque van en otro thread)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void bw_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            // Runs on the UI thread. Every caller passes an object array as UserState: an empty
            // one for bar-only updates, or one holding a single string of log text.
            object[] uState = (object[])e.UserState;
            bool playSound = false;
            // The sound file is looked up next to the executable and plays only when the bar value
            // changes and the file exists.
            string soundFile = Path.Combine(Application.StartupPath, "pasar_pagina.ogg");
            string text = null;
            if (uState.Length > 0) text = (string)uState[0]; //Si se mandó el texto
            // The value is compared before it is assigned, so repeated reports at the same
            // percentage, such as log-only lines, stay silent.
            if (this.ProgressBarConversion.Value != e.ProgressPercentage) playSound = true;
            ProgressBarConversion.Value = e.ProgressPercentage;
            if (!string.IsNullOrEmpty(text)) {
                // TxtInfo is disabled while idle and is enabled when the first line of text
                // arrives in a run.
                if (!this.TxtInfo.Enabled) this.TxtInfo.Enabled = true;
                Utils.AddText(this.TxtInfo, text, Utils.CursorPositions.KeepPosition);
            }
            if (playSound && File.Exists(soundFile)) Sounds.PlaySound(soundFile);
        }

        /// <summary>
        /// Se llama cuando el BackGroundWorker acaba de hacer su trabajo
        /// (bien porque se ha completado, bien porque se canceló o bien como resultado de una excepción inesperada)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void bw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            // Restores the idle state whatever the outcome: Tag back to "iniciar", Exit enabled,
            // log cleared, shutdown box hidden, and the cancel flag reset for the next run.
            this.TxtInfo.Enabled = false;
            BtnSalir.Enabled = true;
            BtnIniciar.Text = L("msgBtnIniciar");
            BtnIniciar.Tag = "iniciar";
            BtnIniciar.AccessibleDescription = BtnIniciar.AccessibleName = L("msgAcBtnIniciar");
            TxtInfo.Clear();
            BtnSalir.Focus();
            ChkShutdown.Visible = false;
            this._cancelado = false;
            // Cancelled and failed runs stop here, because bw_DoWork has already shown their
            // messages.
            if (!this._terminado) return;
            string fichero = null;
            //Primero creamos la lista de reproducción, si se marcó que se hiciera:
            DialogResult dialogResult;
            // Only ConvertAMp3OMp4 fills FicherosDaisy, so an M4b run never offers a playlist.
            if (_datosConversion.FicherosDaisy.Count > 0) {
                // With shutdown ticked, the answers stored by ChkShutdown_CheckedChanged replace
                // the question.
                if (this.ChkShutdown.Checked) {
                    if (this._crearM3uAlFinalizar) dialogResult = DialogResult.Yes;
                    else dialogResult = DialogResult.No;
                } else
                    dialogResult = MessageBox.Show(this.L("msgCrearListaReproduccion"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (dialogResult == DialogResult.Yes) {
                    StringBuilder texto = new StringBuilder();
                    // Writes one line per output file name, without its folder. The playlist
                    // itself is saved in the destination beside those files.
                    foreach (string o in _datosConversion.FicherosDaisy) texto.Append(Path.GetFileName(o) + Environment.NewLine);
                    try {
                        fichero = _datosConversion.Libro.Titulo;
                        // The book title is turned into a file name valid for the destination.
                        // AppendAllText adds to an existing playlist of the same name instead of
                        // replacing it.
                        fichero = Utils.GetValidFileName(fichero, _datosConversion.Destino);
                        File.AppendAllText(Path.Combine(_datosConversion.Destino, fichero + ".m3u"), texto.ToString());
                    } catch (Exception ex) {
                        // Errors are shown only when shutdown is not requested, so no dialog holds
                        // up the close.
                        if (!this.ChkShutdown.Checked) MessageBox.Show(string.Format(this.L("msgErrorCrearListaReproduccion"), ex.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            //Ahora creamos el ficheor de información si procede:
            if (this.ChkShutdown.Checked) {
                if (this._crearInfoAlFinalizar) dialogResult = DialogResult.Yes;
                else dialogResult = DialogResult.No;
            }
            else dialogResult = MessageBox.Show(this.L("msgCrearFicheroInfo"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dialogResult == DialogResult.Yes) {
                // The text comes from Libro.ToString, and an existing info.txt is appended to.
                string aux = this._datosConversion.Libro.ToString();
                try {
                    File.AppendAllText(Path.Combine(this._datosConversion.Destino, "info.txt"), aux);
                } catch (Exception ex) {
                    if (!this.ChkShutdown.Checked) MessageBox.Show(string.Format(this.L("msgErrorCrearFicheroInfo"), ex.Message), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // msgLibroConvertido receives the total chapter count as its only argument.
            if (!this.ChkShutdown.Checked) {
                MessageBox.Show(string.Format(this.L("msgLibroConvertido"), _datosConversion.Libro.TotalCapitulos.ToString()), L("general", "msgPerfecto"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            } else {
                // The flag must be set before closing, because FrmMain_FormClosed reads
                // _apagarAlSalir to decide on shutdown.
                this._apagarAlSalir = true;
                this.BtnSalir_Click(this, new EventArgs());
            }
        }

        /// <summary>
        /// Función que se llama para obtener una frase en el idioma actual de la aplicación
        /// </summary>
        /// <param name="key">La clave de la frase que se quiere obtener</param>
        /// <returns></returns>
        private string L(string key) {
            // Shortcut for the frmMain section of the language data.
            return this.L("frmMain", key);
        }

        /// <summary>
        /// Función que se llama para obtener una frase en el idioma actual de la aplicación
        /// </summary>
        /// <param name="section">La seccion donde se encuentra la frase</param>
        /// <param name="key">La clave de la frase que se quiere obtener</param>
        /// <returns></returns>
        private string L(string section, string key) {
            // Every text lookup of the form ends here. The section and key select the phrase in
            // LanManager's current language.
            return LanManager.GetText(section, key);
        }

        /// <summary>
        /// Ajusta la frases de los controles en el idioma actual de la aplicación
        /// </summary>
        private void AjustaIdiomaInterfaz() {
            // Reapplies every translatable text. Because it also resets BtnIniciar.Tag to
            // "iniciar", language changes are refused while a conversion runs.
            BtnIniciar.Text = L("msgBtnIniciar");
            BtnIniciar.AccessibleName = L("msgAcBtnIniciar");
            BtnIniciar.Tag = "iniciar";
            BtnSalir.Text = L("msgBtnSalir");
            BtnSalir.AccessibleName = L("msgAcBtnSalir");
            TxtInfo.AccessibleName = TxtInfo.AccessibleDescription = L("msgAcProgreso");
            this.ChkShutdown.Text = L("msgShutdown");
            this.MnuHerramientas.Text = L("msgMnuHerramientas");
            this.MnuHerramientasIdioma.Text = L("msgMnuHerramientasIdioma");
            this.MnuHerramientasDonar.Text = L("msgMnuHerramientasDonar");
            this.MnuHerramientasBuscarActualizaciones.Text = L("msgMnuHerramientasBuscarActualizaciones");
            this.MnuHerramientasBuscarActualizacionesBeta.Text = L("msgMnuHerramientasBuscarActualizacionesBeta");
            this.MnuAyuda.Text = L("msgMnuAyuda");
            this.MnuAyudaAcercaDe.Text = L("msgMnuAyudaAcercaDe");
            this.MnuAyudaManual.Text = L("msgMnuAyudaManual");
        }

        /// <summary>
        /// Función que comprueba si un fichero zip pasado como string es válido o no
        /// Para ser un zip válido debe comprender un fichero ncc.html,
        /// o varios ficheros ncc.html, pero sólo uno en cada carpeta del zip
        /// </summary>
        /// <param name="zip_path">El fichero zip (en ruta str)</param>
        /// <returns></returns>
        private ZipNCCResults GetNccFileFromZip(string zip_path, out string ncc_path) {
            // Collects the distinct top-level prefixes of the entries, then looks for ncc.html
            // directly under each one. For example, entries book/ncc.html and book/a.mp3 give the
            // prefix book/ and the result OK with book/ncc.html. Entries cd1/ncc.html and
            // cd2/ncc.html give MultipleNCC.
            ZipFile zf;
            List<string> dirs = new List<string>();
            int index = -1;
            List<int> indexes = new List<int>();
            ncc_path = null;
            try {
                // A zip that cannot be opened returns Error before anything is enumerated.
                zf = new ZipFile(zip_path);
            } catch (Exception) {
                return ZipNCCResults.Error;
            }
            foreach (ZipEntry entrada in zf) {
                // A root-level ncc.html has no slash, so IndexOf gives -1 and the prefix becomes
                // the empty string, which stands for the zip root. Other root-level files add no
                // prefix.
                if (entrada.Name.Contains("/") || entrada.Name == "ncc.html") { //la raíz del zip es la carpeta ""
                    string dir = entrada.Name.Substring(0, entrada.Name.IndexOf("/") + 1);
                    if (!dirs.Contains(dir)) dirs.Add(dir);
                }
            }
            if (dirs.Count == 0) {
                zf.Close();
                return ZipNCCResults.NotFound;
            }
            foreach (string s in dirs) {
                // The search is case-sensitive and only one level deep, so an entry named
                // NCC.HTML, or one inside a nested folder, is not counted.
                index = zf.FindEntry(s + "ncc.html", false);
                if (index >= 0) {
                    indexes.Add(index);
                    continue;
                }
            }
            if (indexes.Count == 0) {
                zf.Close();
                return ZipNCCResults.NotFound;
            }
            if (indexes.Count > 1) {
                zf.Close();
                return ZipNCCResults.MultipleNCC;
            }
            // With exactly one match, its full entry name, such as book/ncc.html, is returned
            // through ncc_path.
            ncc_path = zf[indexes[0]].Name;
            zf.Close();
            return ZipNCCResults.OK;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until the buffer is
        /// full. A read of zero before that means the stream is shorter than the buffer and raises
        /// EndOfStreamException.
        /// </summary>
        private void ReadWholeArray(Stream stream, byte[] data) {
            int offset = 0;
            int remaining = data.Length;
            while (remaining > 0) {
                int read = stream.Read(data, offset, remaining);
                if (read <= 0)
                    throw new EndOfStreamException(String.Format("End of stream reached with {0} bytes left to read", remaining));
                remaining -= read;
                offset += read;
            }
        }

        /// <summary>
        /// Returns the whole text of one zip entry, or null when the ZipFile is null or no entry
        /// matches the name (ignoring case).
        /// </summary>
        private string GetFileTextFromZip(ZipFile zf, string filename) {
            int index;
            ZipEntry ze;
            // Decoded with code page 1252, the same encoding GetXmlDaisy and ObtenerCapitulosDisco
            // use for files read from a folder.
            Encoding enc = Encoding.GetEncoding(1252);
            if (zf == null) return null;
            index = zf.FindEntry(filename, true);
            if (index == -1) return null;
            ze = zf[index];
            using (Stream zipstream = zf.GetInputStream(ze)) { //una entrada guardada sin comprimir no da un InflaterInputStream
                // The buffer is sized from the entry's uncompressed Size and then filled by
                // ReadWholeArray.
                byte[] data = new byte[ze.Size];
                ReadWholeArray(zipstream, data);
                return enc.GetString(data);
            }
        }

        /// <summary>
        /// Adapta una ruta XPath al espacio de nombres xhtml, si se indicó un gestor de espacios de nombres
        /// </summary>
        /// <param name="path">La ruta XPath</param>
        /// <param name="xnm">El gestor de espacios de nombres (o null)</param>
        /// <returns></returns>
        private string GetNsPath(string path, XmlNamespaceManager xnm) {
            // Without a manager the path is returned unchanged. With one, each step gets the ns1
            // prefix: //html/head/title becomes //ns1:html/ns1:head/ns1:title, and a bare a
            // becomes ns1:a.
            bool dobleBarra = path.StartsWith("//");
            if (xnm == null) return path;
            // The leading double slash is reduced to one before the replace and restored
            // afterwards. Otherwise the empty step between the two slashes would also get a prefix
            // and the path would be invalid.
            if (dobleBarra) path = path.Substring(1);
            path = path.Replace("/", "/ns1:");
            if (dobleBarra) path = "/" + path;
            if (!path.StartsWith("/")) path = "ns1:" + path;
            return path;
        }

        /// <summary>
        /// Reads the meta element's content attribute, the one every metadata lookup in
        /// IniciarProceso uses except the identifier scheme.
        /// </summary>
        private string GetLibroMeta(string nombre, XmlDocument doc, XmlNamespaceManager xnm) {
            return GetLibroMeta(nombre, "content", doc, xnm);
        }

        /// <summary>
        /// Obtiene el valor de un atributo del metadato indicado del libro
        /// </summary>
        private string GetLibroMeta(string nombre, string atributo, XmlDocument doc, XmlNamespaceManager xnm) {
            // The name goes into an XPath predicate, for example
            // //html/head/meta[@name='ncc:setInfo']. The result is null when the element or the
            // requested attribute is missing.
            XmlNode nodoMeta = doc.SelectSingleNode(GetNsPath("//html/head/meta[@name='" + nombre + "']", xnm), xnm);
            if (nodoMeta != null && nodoMeta.Attributes[atributo] != null) return nodoMeta.Attributes[atributo].Value;
            return null;
        }

        /// <summary>
        /// Pide el libro DAISY (y sus discos, si tiene varios), obtiene sus datos y capítulos,
        /// pide la carpeta de destino e inicia la conversión en segundo plano
        /// </summary>
        /// <param name="dt">Tipo de entrada DAISY (zip o carpeta)</param>
        /// <param name="cnv">Formato al que se convierte</param>
        private void IniciarProceso(Conversion.DaisyTypes dt, Conversion.ConvertTypes cnv) {
            // Runs entirely on the UI thread and returns without side effects whenever a dialog is
            // cancelled, until the worker is started at the end.
            Conversion datosConversion = new Conversion();
            int numCapitulos = 0;
            datosConversion.ConvertTo = cnv;
            datosConversion.DaisyType = dt;
            Libro libro = datosConversion.Libro;
            XmlNamespaceManager nsManager = null;
            XmlNode nodo;
            string destino = null;
            XmlDocument doc;
            string valor, pathNcc, ficheroZip, pathNccEnZip;
            DialogResult res;
            bool correcto = false;
            FolderBrowserDialog fbd = null;
            // The cancel flag is cleared before the source is requested. A null document means the
            // user cancelled or the file could not be parsed.
            _cancelado = false;
            doc = GetXmlDaisy(datosConversion, out pathNcc, out ficheroZip, out pathNccEnZip);
            if (doc == null) return;
            // When the query without a namespace finds no title, the elements are taken to be in
            // the XHTML namespace. All later queries then go through GetNsPath with the ns1
            // prefix.
            nodo = doc.SelectSingleNode("/html/head/title");
            if (nodo == null) {
                nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("ns1", "http://www.w3.org/1999/xhtml");
            }
            // Every metadata field is optional, and a missing meta leaves the Libro default in
            // place.
            nodo = doc.SelectSingleNode(GetNsPath("//html/head/title", nsManager), nsManager);
            if (nodo != null) libro.Titulo = nodo.InnerText;
            valor = GetLibroMeta("dc:creator", doc, nsManager);
            if (valor != null) libro.Autor = valor;
            valor = GetLibroMeta("dc:date", doc, nsManager);
            if (valor != null) {
                DateTime fecha;
                // Only an exact year-month-day value with dashes is kept; any other format leaves
                // FechaCreacion unset.
                if (DateTime.TryParseExact(valor, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out fecha)) libro.FechaCreacion = fecha;
            }
            valor = GetLibroMeta("dc:format", doc, nsManager);
            if (valor != null) libro.Formato = valor;
            valor = GetLibroMeta("dc:language", doc, nsManager);
            if (valor != null) libro.Idioma = valor;
            valor = GetLibroMeta("dc:publisher", doc, nsManager);
            if (valor != null) libro.PublicadoPor = valor;
            valor = GetLibroMeta("ncc:totalTime", doc, nsManager);
            if (valor != null) {
                DateTime duracion;
                // HH:mm:ss is parsed as a time of day, so a total of 24 hours or more does not
                // parse and leaves Duracion unset.
                if (DateTime.TryParseExact(valor, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out duracion)) libro.Duracion = duracion;
            }
            valor = GetLibroMeta("ncc:narrator", doc, nsManager);
            if (valor != null) libro.Narrador = valor;
            valor = GetLibroMeta("ncc:sourceEdition", doc, nsManager);
            if (valor != null) libro.Edicion = valor;
            valor = GetLibroMeta("ncc:sourcePublisher", doc, nsManager);
            if (valor != null) libro.Editorial = valor;
            valor = GetLibroMeta("dc:identifier", doc, nsManager);
            if (valor != null) libro.Identificador = valor;
            // The same dc:identifier meta also supplies the identifier's scheme through its scheme
            // attribute.
            valor = GetLibroMeta("dc:identifier", "scheme", doc, nsManager);
            if (valor != null) libro.NombreIdentificador = valor;
            // Answering No restarts the whole selection through a recursive call with a fresh
            // Conversion. This call then returns immediately after it.
            res = MessageBox.Show(string.Format(L("msgLibroEncontrado"), libro.Titulo, libro.Autor), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (res == DialogResult.No) {
                IniciarProceso(dt, cnv);
                return;
            }
            valor = GetLibroMeta("ncc:setInfo", doc, nsManager);
            if (valor != null) {
                // ncc:setInfo must be digits, " of ", digits, for example 2 of 3, which splits
                // into disc 2 and total 3. Anything else aborts with a message.
                if (!Regex.IsMatch(valor, @"^\d+\ of\ \d+$")) {
                    MessageBox.Show(L("msgErrorDaisyMalFormado"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string[] partes = valor.Split(new string[] { " of " }, StringSplitOptions.RemoveEmptyEntries);
                int discoActual = int.Parse(partes[0]);
                int totalDiscos = int.Parse(partes[1]);
                // Starting from a later disc is allowed after confirmation, and the book is then
                // converted from that disc alone.
                if (discoActual > 1) {
                    res = MessageBox.Show(string.Format(L("msgNoEsPrimerCD"), discoActual.ToString()), L("general", "msgAviso"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (res == DialogResult.No) {
                        IniciarProceso(dt, cnv);
                        return;
                    }
                }
                // Only when the first of several discs is chosen does FrmVariosDiscos ask how to
                // handle the set. Cancel aborts the whole process.
                if (totalDiscos > 1 && discoActual == 1) {
                    FrmVariosDiscos frmDiscos = new FrmVariosDiscos();
                    res = frmDiscos.ShowDialog();
                    if (res == DialogResult.Cancel) return;
                    datosConversion.MultipartConversionType = frmDiscos.MultipartConversionType;
                } else {
                    datosConversion.MultipartConversionType = Conversion.MultipartConversionTypes.SoloUnCD;
                }
                libro.Discos = new List<Disco>();
                libro.NumeroDiscos = totalDiscos;
                // SoloUnCD gives one Disco numbered like the chosen disc. Any other choice
                // prepares one Disco per disc, numbered from 1 to the total, to be filled by the
                // loop below.
                if (datosConversion.MultipartConversionType == Conversion.MultipartConversionTypes.SoloUnCD) {
                    libro.Discos.Add(new Disco());
                    libro.Discos[0].NumDisco = discoActual;
                } else {
                    for (int k = 0; k < totalDiscos; k++) {
                        Disco disco = new Disco();
                        disco.NumDisco = k + 1;
                        libro.Discos.Add(disco);
                    }
                }
            } else {
                // Books without setInfo are treated as a single disc with default numbering.
                libro.Discos = new List<Disco>();
                libro.Discos.Add(new Disco());
            }
            // Disc 1 reuses the document already loaded. Each later disc is requested through
            // GetXmlDaisy, whose dialog shows the disc number because CDActual is set first.
            for (int numDisco = 0; numDisco < libro.Discos.Count; numDisco++) {
                datosConversion.CDActual = numDisco + 1;
                if (numDisco > 0) { //Pedimos y comprobamos cada uno de los siguientes discos
                    correcto = false;
                    // Repeats until the disc fits. Identifier, title and author, when present,
                    // must equal the first disc's, ignoring case. setInfo must exist with the same
                    // total, and its number must be exactly the next one, so a repeated or skipped
                    // disc is rejected. Cancelling the dialog ends the whole process.
                    do {
                        doc = GetXmlDaisy(datosConversion, out pathNcc, out ficheroZip, out pathNccEnZip);
                        if (doc == null) return;
                        nodo = doc.SelectSingleNode("/html/head/title");
                        if (nodo == null) {
                            nsManager = new XmlNamespaceManager(doc.NameTable);
                            nsManager.AddNamespace("ns1", "http://www.w3.org/1999/xhtml");
                        }
                        string identificador = GetLibroMeta("dc:identifier", doc, nsManager);
                        if (identificador != null && !identificador.Equals(libro.Identificador, StringComparison.InvariantCultureIgnoreCase)) {
                            MessageBox.Show(string.Format(L("msgErrorIdentificadoresNoCoinciden"), (numDisco + 1).ToString(), libro.Titulo), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // continue inside a do-while jumps to the condition. Since correcto is
                            // still false, the same disc is requested again.
                            continue;
                        }
                        string titulo = GetLibroMeta("dc:title", doc, nsManager);
                        if (titulo != null && !titulo.Trim().Equals(libro.Titulo.Trim(), StringComparison.InvariantCultureIgnoreCase)) {
                            MessageBox.Show(string.Format(L("msgErrorTitulosNoCoinciden"), (numDisco + 1).ToString(), libro.Titulo, titulo), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            continue;
                        }
                        string autor = GetLibroMeta("dc:creator", doc, nsManager);
                        if (autor != null && !autor.Equals(libro.Autor, StringComparison.InvariantCultureIgnoreCase)) {
                            MessageBox.Show(string.Format(L("msgErrorAutoresNoCoinciden"), libro.Autor, autor), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            continue;
                        }
                        string infoDiscos = GetLibroMeta("ncc:setInfo", doc, nsManager);
                        if (infoDiscos == null) {
                            MessageBox.Show(L("msgErrorSinInfoSobreCds"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            continue;
                        }
                        if (!Regex.IsMatch(infoDiscos, @"\d+ of \d+")) {
                            MessageBox.Show(L("msgErrorMetadatosCdsIncorrecto"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            continue;
                        }
                        string[] partesDisco = infoDiscos.Split(new string[] { " of " }, StringSplitOptions.RemoveEmptyEntries);
                        int totalDiscosDisco = int.Parse(partesDisco[1]);
                        int numeroDisco = int.Parse(partesDisco[0]);
                        if (totalDiscosDisco != libro.NumeroDiscos) {
                            MessageBox.Show(L("msgErrorNumVolumenesNoCoinciden"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        } else if (numeroDisco < numDisco + 1) {
                            MessageBox.Show(string.Format(L("msgErrorDiscoYaIntroducido"), numeroDisco.ToString(), (numDisco + 1).ToString()), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        } else if (numeroDisco > numDisco + 1) {
                            MessageBox.Show(string.Format(L("msgErrorSaltoDisco"), numeroDisco.ToString(), (numDisco + 1).ToString()), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        } else correcto = true;
                    } while (!correcto);
                }
                // Each Disco keeps its own namespace manager and body node, which
                // ObtenerCapitulosDisco walks.
                libro.Discos[numDisco].NManager = nsManager;
                libro.Discos[numDisco].NodoDatosDaisy = doc.SelectSingleNode(GetNsPath("//html/body", nsManager), nsManager);
                // For zip input, Origen is the zip path and RutaEnZip is the folder prefix of
                // ncc.html inside it. For folder input, Origen is the folder itself.
                libro.Discos[numDisco].Origen = dt == Conversion.DaisyTypes.Zip ? ficheroZip : pathNcc;
                if (dt == Conversion.DaisyTypes.Zip) libro.Discos[numDisco].RutaEnZip = pathNccEnZip;
                datosConversion.Paso = Conversion.Pasos.GettingInfo;
                try {
                    // numCapitulos carries the running total, so numbering continues across discs:
                    // if disc 1 gives 10 chapters, disc 2 starts at 11. Any exception while
                    // reading chapters aborts with a message.
                    ObtenerCapitulosDisco(datosConversion, libro.Discos[numDisco], numCapitulos);
                    numCapitulos += libro.Discos[numDisco].Capitulos.Count;
                } catch (Exception) {
                    MessageBox.Show(L("msgErrorObtenerCapitulos"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            //Pedimos la carpeta de destino:
            do {
                // Repeats until the destination is accepted. Cancel ends the process without
                // starting anything.
                correcto = true;
                fbd = new FolderBrowserDialog();
                fbd.Description = L("msgCarpetaDestino");
                if (!string.IsNullOrEmpty(Config.UltimoDirectorioDestino)) fbd.SelectedPath = Config.UltimoDirectorioDestino;
                fbd.RootFolder = Environment.SpecialFolder.Desktop;
                fbd.ShowNewFolderButton = true;
                res = fbd.ShowDialog();
                fbd.Dispose();
                if (res == DialogResult.Cancel) {
                    return;
                }
                // In folder mode, a destination equal to any disc's source folder is refused, with
                // a singular or plural message. Zip sources are not compared, since their Origen
                // is a zip file path.
                Disco discoEnDestino = libro.Discos.Where(d => d.Origen.Equals(fbd.SelectedPath, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (dt == Conversion.DaisyTypes.Folder && discoEnDestino != null) {
                    if (libro.Discos.Count == 1) MessageBox.Show(L("msgErrorCarpetaOrigenDestinoCoinciden"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else MessageBox.Show(L("msgErrorCarpetasOrigenDestinoCoinciden"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    correcto = false;
                } else {
                    // A folder that already holds files requires a subfolder, and answering No
                    // asks for the folder again. For an empty folder the subfolder is optional,
                    // and No uses the folder as it is.
                    if (Directory.GetFiles(fbd.SelectedPath).Length > 0) {
                        res = DialogResult.Yes;
                        DialogResult crearSubcarpeta = MessageBox.Show(string.Format(L("msgCrearSubcarpeta"), Application.ProductName, libro.Titulo), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (crearSubcarpeta == DialogResult.No) {
                            correcto = false;
                            continue;
                        }
                    } else {
                        res = MessageBox.Show(string.Format(L("msgCrearSubcarpetaDirVacio"), fbd.SelectedPath, libro.Titulo), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    }
                    if (res == DialogResult.Yes) {
                        bool yaExiste = false;
                        int sufijo = 1;
                        // The subfolder is named after the title. If it already exists, a number
                        // counting up from 1 is appended: with Title and Title1 present, the
                        // result is Title2, and the user is told the new name.
                        string subcarpeta = Utils.GetValidFileName(libro.Titulo, fbd.SelectedPath);
                        string nombreSubcarpeta = subcarpeta;
                        subcarpeta = Path.Combine(fbd.SelectedPath, subcarpeta);
                        if (Directory.Exists(subcarpeta)) {
                            yaExiste = true;
                            while (Directory.Exists(subcarpeta + sufijo.ToString())) {
                                sufijo++;
                            }
                            subcarpeta += sufijo.ToString();
                        }
                        if (yaExiste) {
                            MessageBox.Show(string.Format(L("msgSubcarpetaYaExiste"), nombreSubcarpeta, nombreSubcarpeta + sufijo.ToString()), L("general", "msgAviso"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        try {
                            Directory.CreateDirectory(subcarpeta);
                        } catch (Exception) {
                            MessageBox.Show(L("msgErrorCrearSubdir"), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        // The new subfolder replaces the chosen path so that the code after the
                        // loop picks it up.
                        fbd.SelectedPath = subcarpeta;
                    }
                }
            } while (!correcto);
            // The final folder, subfolder included, is remembered as the starting point of the
            // next run.
            destino = fbd.SelectedPath;
            Config.UltimoDirectorioDestino = fbd.SelectedPath;
            datosConversion.Destino = destino;
            // Switches the window to running mode: the Start button becomes Cancel with Tag
            // "cancelar", Exit is disabled, and the shutdown option appears.
            BtnIniciar.Text = L("msgBtnCancelar");
            BtnIniciar.Tag = "cancelar";
            BtnIniciar.AccessibleDescription = BtnIniciar.AccessibleName = L("msgAcBtnCancelar");
            BtnSalir.Enabled = false;
            TxtInfo.Focus();
            ChkShutdown.Visible = true;
            _datosConversion = datosConversion;
            _terminado = false;
            // A new worker for each run, with progress reporting on because every converter uses
            // ReportProgress. The Conversion travels at index 0 of the argument array.
            _bw = new BackgroundWorker();
            _bw.WorkerReportsProgress = true;
            _bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            _bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            _bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            _bw.RunWorkerAsync(new object[] { datosConversion });
        }

        /// <summary>
        /// Asks for a DAISY source, zip or folder, until one with a usable ncc.html is chosen, then
        /// loads that file into an XmlDocument. Returns null when a dialog is cancelled or the text
        /// cannot be parsed. Missing local DTD files throw to the caller.
        /// </summary>
        private XmlDocument GetXmlDaisy(Conversion datosConversion, out string pathNcc, out string ficheroZip, out string pathNccEnZip) {
            Libro libro = datosConversion.Libro;
            String doctype = null;
            DialogResult r;
            string ncc = null;
            string texto;
            XmlDocument doc;
            string ncc_path_zip = null;
            bool br = false;
            OpenFileDialog dlgOrigen = new OpenFileDialog();
            FolderBrowserDialog fbdOrigen = new FolderBrowserDialog();
            pathNccEnZip = null;
            ficheroZip = null;
            pathNcc = null;
            if (datosConversion.DaisyType == Conversion.DaisyTypes.Zip) {
                do {
                    br = true;
                    // The title with the disc number is used only once libro.Discos has been set,
                    // which IniciarProceso does after reading the first disc, and only for
                    // complete multi-part conversions.
                    if (libro.Discos != null && datosConversion.MultipartConversionType == Conversion.MultipartConversionTypes.Completa) {
                        dlgOrigen.Title = string.Format(this.L("msgAbrirZipMultivolumen"), datosConversion.CDActual.ToString(), libro.Titulo);
                    } else {
                        dlgOrigen.Title = this.L("msgAbrirZip");
                    }
                    dlgOrigen.ValidateNames = true;
                    dlgOrigen.ShowReadOnly = false;
                    dlgOrigen.ShowHelp = false;
                    dlgOrigen.Multiselect = false;
                    dlgOrigen.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    dlgOrigen.Filter = "Ficheros zip (*.zip)|*.zip";
                    dlgOrigen.CheckFileExists = true;
                    r = dlgOrigen.ShowDialog();
                    dlgOrigen.Dispose();
                    if (r == DialogResult.Cancel) return null;
                    ficheroZip = dlgOrigen.FileName;
                    // Each failure shows its own message, and br set to false makes the loop ask
                    // for another zip.
                    switch (GetNccFileFromZip(ficheroZip, out ncc_path_zip)) {
                        case ZipNCCResults.NotFound:
                            MessageBox.Show(this.L("msgErrorNccNoEncontrado"), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            br = false;
                            break;
                        case ZipNCCResults.MultipleNCC:
                            MessageBox.Show(this.L("msgErrorVariosNcc"), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            br = false;
                            break;
                        case ZipNCCResults.Error:
                            MessageBox.Show(this.L("msgErrorAbrirZip"), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            br = false;
                            break;
                        case ZipNCCResults.OK:
                            br = true;
                            break;
                    }
                    if (!br) continue;
                    // pathNccEnZip is the folder prefix including its slash, for example book/ for
                    // book/ncc.html, or empty at the zip root. Chapter entries are later looked up
                    // as this prefix plus their relative name.
                    if (ncc_path_zip.Contains("/")) pathNccEnZip = ncc_path_zip.Substring(0, ncc_path_zip.IndexOf("/") + 1);
                    else pathNccEnZip = "";

                } while (!br);
                // The zip's folder is stored as the last source folder, which the folder dialog
                // below reuses.
                Config.UltimoDirectorioOrigen = Path.GetDirectoryName(dlgOrigen.FileName);
            } else {
                do {
                    br = true;
                    // Reopens in the last source folder, whether it was chosen here or from a zip.
                    if (!string.IsNullOrEmpty(Config.UltimoDirectorioOrigen)) fbdOrigen.SelectedPath = Config.UltimoDirectorioOrigen;
                    fbdOrigen.RootFolder = Environment.SpecialFolder.Desktop;
                    if (libro.Discos != null && datosConversion.MultipartConversionType == Conversion.MultipartConversionTypes.Completa) {
                        fbdOrigen.Description = string.Format(this.L("msgAbrirCarpetaMultivolumen"), datosConversion.CDActual.ToString(), libro.Titulo);
                    } else {
                        fbdOrigen.Description = this.L("msgBuscarCarpetaDaisy");
                    }
                    fbdOrigen.ShowNewFolderButton = false;
                    r = fbdOrigen.ShowDialog();
                    fbdOrigen.Dispose();
                    if (r == DialogResult.Cancel) {
                        return null;
                    } //Devolvemos un nulo que indica que ha cancelado el ciclo
                    // A folder is accepted only if ncc.html is directly inside it.
                    if (!File.Exists(Path.Combine(fbdOrigen.SelectedPath, "ncc.html"))) {
                        MessageBox.Show(this.L("msgErrorNoEsCarpetaDaisy"), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        br = false;
                    }
                } while (!br);
                Config.UltimoDirectorioOrigen = fbdOrigen.SelectedPath;
                ncc = Path.Combine(fbdOrigen.SelectedPath, "ncc.html");
                // pathNcc is the chosen folder, the one that holds ncc.html.
                pathNcc = Path.GetDirectoryName(ncc);
            }
            if (datosConversion.DaisyType == Conversion.DaisyTypes.Zip) { //Si los ficheros DAISY son un fichero Zip
                using (ZipFile zfNcc = new ZipFile(ficheroZip)) texto = GetFileTextFromZip(zfNcc, ncc_path_zip);
            } else { //Si por el contrario, la entrada es una carpeta:
                texto = File.ReadAllText(ncc, Encoding.GetEncoding(1252));
            }
            //Comprobamos el doctype:
            int pos = texto.IndexOf("<head");
            // Everything before <head is treated as the prologue, where a DOCTYPE declaration is
            // looked for.
            string ss = texto.Substring(0, pos);
            if (ss.Contains("<!DOCTYPE")) {
                string dtdname = null;
                // Works on lower-case text and captures the DTD label. For a public identifier
                // -//W3C//DTD XHTML 1.0 Strict//EN it captures xhtml 1.0 strict, which becomes
                // xhtml1 after cutting at the first dot and removing spaces. Without a match the
                // label XHTML1 is used.
                Regex rgx = new Regex("<!doctype.*?html.*?public.*?\"-//w3c//dtd (?<doctype>.*?)//", RegexOptions.Compiled);
                // Works on the original text. It captures the declaration up to the quote before
                // the system identifier, plus the DTD file name at its end, for example
                // xhtml1-strict.dtd.
                Regex rgx2 = new Regex("(?<doctype><!DOCTYPE (.+))\\\" \\\".+\\/(?<dtd>.+\\.dtd)\\\">", RegexOptions.Compiled);
                if (rgx.IsMatch(ss.ToLower())) {
                    dtdname = rgx.Match(ss.ToLower()).Groups["doctype"].Value;
                    dtdname = dtdname.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries)[0].Replace(" ", ""); //Convertimos XHTML 1.0 en XHTML1
                } else dtdname = "XHTML1";
                if (rgx2.IsMatch(ss)) {
                    Match mat = rgx2.Match(ss);
                    string dtd = mat.Groups["dtd"].Value;
                    if (!string.IsNullOrEmpty(dtd)) {
                        // The DTD must exist in the dtd folder under the label's subfolder,
                        // otherwise an exception leaves this method.
                        if (!Directory.Exists(Path.Combine(Application.StartupPath, "dtd"))) throw new DirectoryNotFoundException("DTD directory not found.");
                        string path = Path.Combine(Application.StartupPath, "dtd\\" + dtdname + "\\" + dtd);
                        if (!File.Exists(path)) throw new FileNotFoundException("No se encontró el fichero de tipo de documento " + dtdname + " " + dtd + ".");
                        doctype = mat.Groups["doctype"].Value + "\" \"file://" + Path.Combine(Application.StartupPath, "dtd\\" + dtdname + "\\" + dtd).Replace("\\", "/") + "\">";
                    } else doctype = null;
                }
            }
            // Keeps the text from <head through the last </body> (7 is the length of </body>). It
            // is wrapped in a new html element with the XHTML namespace, with the rebuilt DOCTYPE
            // in front when there is one. The original html start tag and anything after the body
            // are dropped.
            texto = texto.Substring(pos);
            texto = texto.Substring(0, texto.LastIndexOf("</body", StringComparison.InvariantCultureIgnoreCase) + 7);
            texto = (!String.IsNullOrEmpty(doctype) ? doctype + Environment.NewLine : "") + "<html  xmlns=\"http://www.w3.org/1999/xhtml\">" + Environment.NewLine + texto + Environment.NewLine + "</html>";
            // XML is case-sensitive, so upper-case body tags are lowered to pair with each other
            // and to match the //html/body query. A lone ampersand between spaces is escaped,
            // because a bare & is not well-formed XML.
            texto = texto.Replace("<BODY>", "<body>");
            texto = texto.Replace("</BODY>", "</body>");
            texto = texto.Replace(" & ", " &amp; ");
            doc = new XmlDocument();
            // If parsing fails, everything up to the first .dtd"> is cut off and a transitional
            // XHTML DOCTYPE pointing at the local xhtml1 copy is put in front, then one more parse
            // is tried.
            try {
                doc.LoadXml(texto);
            } catch (Exception ex) {
                texto = texto.Substring(texto.IndexOf(".dtd\">") + 6);
                texto = "<!DOCTYPE html PUBLIC \" -//W3C//DTD XHTML 1.0 Transitional//EN\" \"file://" + Path.Combine(Application.StartupPath, "dtd\\xhtml1\\xhtml1-transitional.dtd").Replace("\\", "/") + "\">" + Environment.NewLine + texto;
                try {
                    doc.LoadXml(texto);
                } catch (Exception) {
                    // Only the first parse error is shown; the exception from the retry is
                    // discarded.
                    MessageBox.Show(string.Format(L("msgErrorProcesarDaisy"), ex.Message), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
            return doc;
        }

        /// <summary>
        /// Starts numbering at 0, so the first chapter found on the disc is number 1.
        /// </summary>
        private void ObtenerCapitulosDisco(Conversion c, Disco dc) {
            ObtenerCapitulosDisco(c, dc, 0);
        }

        /// <summary>
        /// Función que carga en un disco los capítulos del mismo
        /// </summary>
        /// <param name="c"></param>
        /// <param name="dc"></param>
        /// <param name="inicioNumCapitulo">El capítulo por el que va el proceso</param>
        private void ObtenerCapitulosDisco(Conversion datosConversion, Disco dc, int inicioNumCapitulo) {
            // Walks the direct children of the disc's body node. Each heading whose anchor points
            // to a file with an existing audio clip yields one Capitulo, numbered on from
            // inicioNumCapitulo, and is added to dc.Capitulos.
            TimeSpan ts = new TimeSpan(0);
            DateTime? lastReported = null;
            string tick = Path.Combine(Application.StartupPath, "tick.ogg");
            int numero = inicioNumCapitulo;
            ZipFile zf = null;
            // Zip input is recognised by the .zip ending of Origen. The archive stays open for the
            // whole walk and is closed at the end.
            if (dc.Origen.ToLower().EndsWith(".zip")) zf = new ZipFile(dc.Origen);
            foreach (XmlNode nodoDatos in dc.NodoDatosDaisy.ChildNodes) {
                bool reproductor = false;
                // The tick plays on the first node and then at most about once per second while
                // nodes are processed.
                if (File.Exists(tick)) { //Hacemos sonar un tic indicador de que el proceso está funcionando por si se ha quedado atascado, por ejemplo.
                    if (lastReported != null) {
                        ts = new TimeSpan(DateTime.Now.Ticks - lastReported.Value.Ticks);
                        if (ts.TotalSeconds > 1) {
                            reproductor = true;
                            lastReported = DateTime.Now;
                        }
                    } else {
                        reproductor = true;
                        lastReported = DateTime.Now;
                    }
                    if (reproductor) Sounds.PlaySound(tick);
                }
                // Only two-character names made of h or H followed by a digit count as headings;
                // every other element is skipped.
                if (nodoDatos.Name.Length == 2 && nodoDatos.Name.StartsWith("h", true, CultureInfo.InvariantCulture) && Regex.IsMatch(nodoDatos.Name.Substring(1, 1), @"\d")) { //Si es un elemento de encabezado (h1, h2...)
                    bool capituloEncontrado = false;
                    // The anchor is looked up as a and then as A.
                    XmlNode nodoA = nodoDatos.SelectSingleNode(GetNsPath("a", dc.NManager), dc.NManager);
                    if (nodoA == null) nodoA = nodoDatos.SelectSingleNode(GetNsPath("A", dc.NManager), dc.NManager);
                    if (nodoA.Attributes["rel"] != null && Regex.IsMatch(nodoA.Attributes["rel"].Value, @"^\d+ of \d+$")) { //el rel del elemento A que indica el número de capítulos y volúmenes
                        continue;
                    }
                    // For example, an href of chapter.smil#t1 gives chapter.smil. That file is
                    // read from the disc folder, or from RutaEnZip inside the zip, and a missing
                    // file skips the heading.
                    string srcOrigen = nodoA.Attributes["href"].Value; //Obtiene el fichero xml del que sale el capítulo
                    srcOrigen = srcOrigen.Substring(0, srcOrigen.IndexOf("#"));
                    string texto;
                    if (zf == null) { //No es un zip (es una carpeta)
                        string srcXml = Path.Combine(dc.Origen, srcOrigen);
                        if (!File.Exists(srcXml)) {
                            continue;
                        }
                        texto = File.ReadAllText(srcXml, Encoding.GetEncoding(1252));
                    } else { //Es un zip
                        texto = this.GetFileTextFromZip(zf, dc.RutaEnZip + srcOrigen);
                        if (texto == null) {
                            continue;
                        }
                    }
                    // Scans the file for audio src attributes in order. The first clip that
                    // exists, next to the file for folders or as an entry for zips, gives the
                    // chapter, and missing clips are passed over by moving one character ahead.
                    int posicion = 0;
                    do {
                        posicion = texto.IndexOf("<audio src=\"", posicion);
                        if (posicion > 0) {
                            Capitulo cap = new Capitulo();
                            string aux = texto.Substring(posicion);
                            // Keeps the value between the quotes: <audio src="a01.mp3" gives
                            // a01.mp3.
                            aux = aux.Substring(aux.IndexOf("\"") + 1);
                            aux = aux.Substring(0, aux.IndexOf("\""));
                            if (datosConversion.DaisyType == Conversion.DaisyTypes.Folder && !File.Exists(Path.Combine(dc.Origen, aux))) { //Cada sonido tiene que estar en el mismo directorio que el xml
                                capituloEncontrado = false;
                                posicion++;
                                continue;
                            } else if (datosConversion.DaisyType == Conversion.DaisyTypes.Zip && zf.FindEntry(dc.RutaEnZip + aux, true) == -1) {
                                posicion++;
                                continue;
                            }
                            capituloEncontrado = true;
                            cap.Nombre = nodoA.InnerText.Trim();
                            //Aquí borramos el primer elemento de la lista de capítulos de cada disco
                            //pero sólo del segundo disco en (en todos los siguientes, ya que suele ser el mismo)
                            if (datosConversion.Libro.Discos.Count > 1 && dc.Capitulos.Count == 0 && dc.NumDisco > 1 && datosConversion.Libro.Discos[0].Capitulos.Count > 0 && datosConversion.Libro.Discos[0].Capitulos[0].Nombre.Trim().Equals(cap.Nombre.Trim(), StringComparison.InvariantCultureIgnoreCase)) {
                                continue;
                            }
                            // Zip chapters keep the relative entry name and folder chapters the
                            // full path, and both converters depend on this difference.
                            cap.FicheroMp3 = datosConversion.DaisyType == Conversion.DaisyTypes.Zip ? aux : Path.Combine(dc.Origen, aux);
                            numero++;
                            cap.Num = numero;
                            // With a dur attribute in the file, folder chapters take their length
                            // from the mp3 itself, and zip chapters keep the default until they
                            // are measured after extraction. Without one, the mp3 is measured and
                            // any exception gives 0.
                            posicion = texto.IndexOf(" dur=\"");
                            if (posicion > -1) {
                                string dur = texto.Substring(posicion + 6);
                                dur = dur.Substring(0, dur.IndexOf("\""));
                                if (dur.EndsWith("s")) dur = dur.Substring(0, dur.Length - 1);
                                float auxf = float.Parse(dur, CultureInfo.InvariantCulture);
                                if (datosConversion.DaisyType == Conversion.DaisyTypes.Folder) cap.Duracion = Utils.GetMp3Duration(Path.Combine(dc.Origen, cap.FicheroMp3));
                            } else {
                                try {
                                    cap.Duracion = Utils.GetMp3Duration(Path.Combine(dc.Origen, cap.FicheroMp3));
                                } catch (Exception) {
                                    cap.Duracion = 0;
                                }
                            }
                            dc.Capitulos.Add(cap);
                        }
                    } while (!capituloEncontrado && posicion > 0); //sin más audios en el smil, el encabezado no da capítulo
                }
            }
            if (zf != null) zf.Close();
        }

        /// <summary>
        /// Builds the chapter text for Mp4Box: a CHAPTERn=start line and a CHAPTERnNAME=title line
        /// per chapter, where start is the sum of the earlier durations. Returns null when there
        /// are no chapters or any duration is 0; ConvertAM4b then keeps the mp4 without chapters.
        /// </summary>
        private string GetCapitulosParaMp4Box(Conversion c) {
            StringBuilder capitulos;
            int segundos, centesimas;
            TimeSpan total = new TimeSpan();
            if (c == null || c.Libro == null || c.Libro.TotalCapitulos == 0) return null;
            capitulos = new StringBuilder();
            foreach (Capitulo cap in c.Libro.GetTodosCapitulos()) {
                if (cap.Duracion == 0) return null;
                capitulos.Append("CHAPTER" + cap.Num.ToString() + "=");
                // The duration is split at the decimal point, and the fraction is padded or cut to
                // three digits of milliseconds: 65.25 gives 65 s and 250 ms, and 3.1416 gives 3 s
                // and 141 ms.
                string smsegs = cap.Duracion.ToString(CultureInfo.InvariantCulture);
                if (smsegs.Contains(".")) {
                    segundos = int.Parse(smsegs.Substring(0, smsegs.IndexOf(".")));
                    centesimas = int.Parse(smsegs.Substring(smsegs.IndexOf(".") + 1).PadRight(3, '0').Substring(0, 3));
                } else {
                    segundos = int.Parse(smsegs);
                    centesimas = 0;
                }
                // Hours are the whole part of TotalHours, so they keep counting past a day. After
                // chapters of 65.25 s and 3600 s, the third chapter starts at 1:01:05.250; the
                // first always starts at 0:00:00.000.
                string sh = total.TotalHours.ToString(CultureInfo.InvariantCulture);
                if (sh.Contains(".")) sh = sh.Substring(0, sh.IndexOf("."));
                capitulos.Append(sh + ":" + total.Minutes.ToString("00") + ":" + total.Seconds.ToString("00") + "." + total.Milliseconds.ToString("000") + Environment.NewLine);
                capitulos.Append("CHAPTER" + cap.Num.ToString() + "NAME=" + cap.Nombre + Environment.NewLine);
                total = total.Add(new TimeSpan(0, 0, 0, segundos, centesimas));
            }
            return capitulos.ToString();
        }

        /// <summary>
        /// Combina una carpeta con una ruta relativa y comprueba que el resultado quede dentro de la carpeta
        /// </summary>
        private static string GetRutaEnCarpeta(string carpeta, string rutaRelativa) {
            // Combines the folder with a relative entry name and returns the result only if its
            // full path lies inside the folder. With folder C:\out, sub\a.mp3 gives
            // C:\out\sub\a.mp3, while ..\a.mp3 resolves to C:\a.mp3 and throws
            // InvalidDataException.
            string ruta = Path.Combine(carpeta, rutaRelativa);
            string carpetaCompleta = Path.GetFullPath(carpeta);
            // The trailing separator stops a sibling such as C:\output from passing the prefix
            // test for C:\out.
            if (!carpetaCompleta.EndsWith(Path.DirectorySeparatorChar.ToString())) carpetaCompleta += Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(ruta).StartsWith(carpetaCompleta, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid audio file path in DAISY book: " + rutaRelativa);
            return ruta;
        }

        /// <summary>
        /// Builds one M4B in this order: zip chapters are extracted into the destination, and all
        /// mp3s are joined with Mp3Wrap in batches of 250. Ffmpeg converts the result to mp4,
        /// Mp4Box adds the chapter list, and the file is tagged, has its chapters converted by
        /// Mp4Chaps, and is renamed after the book title. Each external step is polled every 100 ms
        /// and stopped on cancel.
        /// </summary>
        private void ConvertAM4b(Conversion c) {
            string final;
            int ultimoMp3; string error;
            Id3Tag2 t2;
            List<string> mp3s = new List<string>();
            int totalActual = 0; float fraccionTotal = 0;
            Mp3Wrap wr = new Mp3Wrap();
            Ffmpeg f = new Ffmpeg();
            if (c == null || c.Libro == null || c.Libro.TotalCapitulos == 0) return;
            // Bar share of one chapter: with 8 chapters each adds 12.5, so after chapter 3 the bar
            // shows 37.
            fraccionTotal = 100f / c.Libro.TotalCapitulos;

            foreach (Disco dc in c.Libro.Discos) {
                if (c.DaisyType == Conversion.DaisyTypes.Zip) {
                    ZipFile zf = new ZipFile(dc.Origen);
                    foreach (Capitulo cap in dc.Capitulos) {
                        string nombre;
                        // The entry name is resolved under the destination, and a name that would
                        // leave it ends the run with InvalidDataException.
                        nombre = GetRutaEnCarpeta(c.Destino, cap.FicheroMp3);
                        _bw.ReportProgress(totalActual, new object[] { string.Format(L("msgExtrayendoCapitulo"), cap.Nombre, cap.Num.ToString(), c.Libro.TotalCapitulos.ToString()) });
                        byte[] buffer = new byte[1024]; //leeremos en bloques de 1kb, así sólo usaremos 1kb de memoria
                        using (Stream zipstream = zf.GetInputStream(zf.FindEntry(dc.RutaEnZip + cap.FicheroMp3, true))) //guardado o comprimido
                        using (FileStream fs = File.Create(nombre)) {
                            int len;
                            // Copies in 1 KB blocks and checks the cancel flag before each read,
                            // so a cancel stops within one block.
                            while (!_cancelado && (len = zipstream.Read(buffer, 0, buffer.Length)) > 0) {
                                fs.Write(buffer, 0, len);
                            }
                        }
                        // A partial file is deleted, or recorded in FicherosCopiados if deletion
                        // fails, before CancelException is thrown.
                        if (_cancelado) {
                            if (File.Exists(nombre)) {
                                try {
                                    File.Delete(nombre);
                                } catch (Exception) {
                                    c.FicherosCopiados.Add(nombre);
                                }
                            }
                            throw new CancelException();
                        }
                        // The extracted file is measured here, because zip chapters may have no
                        // duration yet from ObtenerCapitulosDisco.
                        cap.Duracion = Utils.GetMp3Duration(nombre);
                        c.FicherosCopiados.Add(nombre);
                        if (_cancelado) {
                            throw new CancelException();
                        }
                        _bw.ReportProgress(totalActual, new object[] { L("msgExtraido") + Environment.NewLine });
                        // Names are quoted for joining. Zip names are relative and the destination
                        // is passed to WrapFiles alongside them; folder names are full paths into
                        // the source.
                        mp3s.Add("\"" + cap.FicheroMp3 + "\"");
                        totalActual = (int)(fraccionTotal * cap.Num);
                    }
                    zf.Close();
                } else {
                    // Folder sources are joined straight from the source folder without being
                    // copied.
                    foreach (Capitulo cap in dc.Capitulos) {
                        mp3s.Add("\"" + cap.FicheroMp3 + "\"");
                    }
                }
            }
            ultimoMp3 = 0;
            wr.WrapProgressChanged += new Mp3Wrap.WrapProgressEventHandler(this.wr_WrapProgressChanged);
            wr.Mp3Wrapping += new Mp3Wrap.Mp3WrappingEventHandler(this.wr_Mp3Wrapping);
            // A new Guid names every intermediate file, which keeps them apart from chapter and
            // title names in the destination.
            c.IdentificadorLibro = Guid.NewGuid();
            final = Path.Combine(c.Destino, c.IdentificadorLibro.ToString() + ".mp3");
            do {
                string temp = Path.Combine(c.Destino, c.IdentificadorLibro.ToString() + "_parte.mp3");
                // When a part file from an earlier batch exists, it goes first in the list, so
                // each batch extends the audio joined so far.
                if (File.Exists(temp)) wr.WrapFiles(Path.Combine(c.Destino, c.IdentificadorLibro.ToString() + ".mp3"), "\"" + temp + "\" " + string.Join(" ", mp3s.Skip(ultimoMp3).Take(250).ToArray()), c.Destino, mp3s.Count, new AsyncCallback(this.Mp3Wrap_Completed));
                else wr.WrapFiles(final, string.Join(" ", mp3s.Skip(ultimoMp3).Take(250).ToArray()), c.Destino, mp3s.Count, new AsyncCallback(this.Mp3Wrap_Completed));
                while (!wr.Completed && !this._cancelado) {
                    System.Threading.Thread.Sleep(100);
                    if (_cancelado) break;
                } //Mientras no se complete o se cancele, esperamos
                // The wrapped output is taken to be the requested name with _MP3WRAP inserted
                // before .mp3, so guid.mp3 becomes guid_MP3WRAP.mp3. The check keeps the insertion
                // from repeating in later batches.
                if (!final.Contains("_MP3WRAP")) final = final.Insert(final.Length - 4, "_MP3WRAP"); //El nombre del final del fichero wrapeado llevará MP3WRAP insertado
                // Failure path: stop the tool if it was cancelled, then remove the partial output
                // and any part file, keeping undeletable ones in FicherosCopiados. Then throw
                // CancelException or the tool's own error.
                if (!wr.Completed && this._cancelado || wr.Completed && wr.Error != null) { //Si se canceló o hubo un error:
                    if (!wr.Completed && this._cancelado) Utils.WriteDebugLog("Se ha cancelado el proceso de unión de los mp3s.");
                    if (this._cancelado && !wr.Completed) { //Si se canceló, ordenamos que se pare el proceso
                        Utils.WriteDebugLog("Cancelamos el mp3wrap con Stop.");
                        wr.Stop();
                    }
                    if (File.Exists(final)) { //Y por si ya se había empezado a crear el fichero, lo borramos, o lo añadimos a los ficheros a borrar en caso de que esté bloqueado
                        Utils.WriteDebugLog("Existe el fichero wrap (ya se ha empezado a crear), así que nos lo cargamos.");
                        try {
                            File.Delete(final);
                            Utils.WriteDebugLog("Fichero mp3 eliminado.");
                        } catch (Exception ex) {
                            Utils.WriteDebugLog("Error al eliminar el fichero: " + ex.Message);
                            c.FicherosCopiados.Add(final);
                        }
                    }
                    if (File.Exists(temp)) {
                        Utils.WriteDebugLog("Existe el fichero wrap de una de las partes (el libro debe ser de más de 250 capítulos), así que nos lo cargamos.");
                        try {
                            File.Delete(temp);
                            Utils.WriteDebugLog("Fichero mp3 eliminado.");
                        } catch (Exception ex) {
                            Utils.WriteDebugLog("Error al eliminar el fichero: " + ex.Message);
                            c.FicherosCopiados.Add(temp);
                        }
                    }
                    if (_cancelado) throw new CancelException();
                    else throw wr.Error;
                }

                // Example with 600 files: batch 1 joins 0 to 249 and is moved to guid_parte.mp3.
                // Batch 2 joins that file with 250 to 499 and replaces it. Batch 3 adds the last
                // 100, ultimoMp3 becomes 600, the part file is deleted, and the output stays at
                // final.
                if (mp3s.Count - ultimoMp3 < 250) ultimoMp3 = mp3s.Count; else ultimoMp3 += 250;
                if (File.Exists(temp)) File.Delete(temp);
                if (ultimoMp3 < mp3s.Count) {
                    File.Move(final, temp);
                }
            } while (ultimoMp3 < mp3s.Count);
            // After the join only the wrapped file is kept: extracted chapter files are deleted
            // and the list is reset to that one file.
            c.FicherosCopiados.Add(final);
            if (_cancelado) {
                throw new CancelException();
            }
            foreach (string s in c.FicherosCopiados) {
                if (s != final) File.Delete(s);
            }
            c.FicherosCopiados.Clear();
            c.FicherosCopiados.Add(final);
            //Una vez acabada la una de los mp3s, ahora convertimos el mp3 en un fichero mp4
            f = new Ffmpeg();
            // Ffmpeg converts the joined mp3 into guid.mp4, and guid_dividido.mp4 is the name
            // Mp4Box will later write with chapters.
            f.ConvertProgressChanged += new Ffmpeg.ConvertProgress(f_ConvertProgressChanged);
            string Final_dest = Path.Combine(c.Destino, c.IdentificadorLibro.ToString() + ".mp4");
            string Final_dest_cap = Path.Combine(c.Destino, c.IdentificadorLibro.ToString() + "_dividido.mp4");
            _bw.ReportProgress(0, new object[] { L("msgConvertirAm4b") + Environment.NewLine });
            f.ConvertFile(final, Final_dest, new AsyncCallback(this.Ffmpeg_Completed));
            while (!f.Completed && !_cancelado) { //Mientras no se complete o se cancele, esperamos
                System.Threading.Thread.Sleep(100);
                if (_cancelado) break;
            }
            if (!f.Completed && this._cancelado || f.Completed && f.Error != null) { //Si se canceló o hubo un error:
                if (!f.Completed && this._cancelado) Utils.WriteDebugLog("Se ha cancelado el proceso de conversión a mp4.");
                if (this._cancelado && !f.Completed) { //Si se canceló, ordenamos que se pare el proceso
                    Utils.WriteDebugLog("Cancelamos el Ffmpeg con Stop.");
                    f.Stop();
                }
                if (File.Exists(Final_dest)) { //Y por si ya se había empezado a crear el fichero, lo borramos, o lo añadimos a los ficheros a borrar en caso de que esté bloqueado
                    Utils.WriteDebugLog("Existe el fichero mp4 (a se ha empezado a crear), así que nos lo cargamos.");
                    try {
                        File.Delete(Final_dest);
                        Utils.WriteDebugLog("Fichero mp4 eliminado.");
                    } catch (Exception ex) {
                        Utils.WriteDebugLog("Error al eliminar el fichero: " + ex.Message);
                        c.FicherosCopiados.Add(Final_dest);
                    }
                }
                if (this._cancelado) throw new CancelException();
                else throw f.Error;
            }
            // Once the mp4 exists, the joined mp3 is deleted and removed from the list.
            if (f.Completed && f.Error == null) {
                File.Delete(final);
                c.FicherosCopiados.Remove(final);
            }
            c.FicherosCopiados.Add(Final_dest);
            if (this._cancelado) {
                throw new CancelException();
            }
            //Y ahora si es posible y se quieren los capítulos, se añaden los capítulos sobre el mp4:
            _bw.ReportProgress(0, new object[] { L("msgCreandoEstructura") });
            // Without usable durations the mp4 stays unsplit, DivididoEnCapitulos is false, and a
            // log line reports it.
            string capitulos;
            capitulos = GetCapitulosParaMp4Box(c);
            if (string.IsNullOrEmpty(capitulos)) {
                c.DivididoEnCapitulos = false;
                _bw.ReportProgress(ProgressBarConversion.Value, new object[] { L("msgErrorObtenerDuracion") + Environment.NewLine });
            } else {
                // The chapter text is written to guid.txt in the destination. Mp4Box receives bare
                // file names and uses the destination as its working directory.
                string fichero = Path.Combine(c.Destino, c.IdentificadorLibro.ToString() + ".txt");
                File.WriteAllText(fichero, capitulos);
                c.FicherosCopiados.Add(fichero);
                _bw.ReportProgress(100, new object[] { this.L("general", "msgOK") + Environment.NewLine + "Añadiendo división de capítulos al audiolibro... " + Environment.NewLine });
                Mp4Box bx = new Mp4Box();
                bx.ProgressChanged += new Mp4Box.ProgressChangedEventHandler(this.bx_ProgressChanged);
                bx.WorkingDirectory = c.Destino;
                bx.AddChaptersToMp4File(Path.GetFileName(Final_dest), Path.GetFileName(fichero), Path.GetFileName(Final_dest_cap), new AsyncCallback(this.Mp4Box_Completed));
                while (!bx.Completed && !_cancelado) { //Mientras no se complete o se cancele, esperamos
                    System.Threading.Thread.Sleep(100);
                    if (_cancelado) break;
                }
                if (!bx.Completed && this._cancelado || bx.Completed && bx.Error != null) { //Si se canceló o hubo un error:
                    if (!bx.Completed && this._cancelado) Utils.WriteDebugLog("Se ha cancelado el proceso de inclusión de capítulos en el mp4.");
                    if (this._cancelado && !bx.Completed) { //Si se canceló, ordenamos que se pare el proceso
                        Utils.WriteDebugLog("Cancelamos el mp4box con Stop.");
                        bx.Stop();
                    }
                    // A failed chapter pass removes the chapter text and any partial split file,
                    // keeping undeletable ones listed, before the exception is thrown.
                    try { //Eliminamos el fichero txt con la marca de capítulos
                        File.Delete(fichero);
                        c.FicherosCopiados.Remove(fichero);
                    } catch (Exception) { }
                    if (File.Exists(Final_dest_cap)) { //Y por si ya se había empezado a crear el fichero, lo borramos, o lo añadimos a los ficheros a borrar en caso de que esté bloqueado
                        Utils.WriteDebugLog("Existe el fichero mp4 dividido por capítulos (ya se ha empezado a crear), así que nos lo cargamos.");
                        try {
                            File.Delete(Final_dest_cap);
                            Utils.WriteDebugLog("Fichero mp4 dividido en capítulos eliminado.");
                        } catch (Exception ex) {
                            Utils.WriteDebugLog("Error al eliminar el fichero: " + ex.Message);
                            c.FicherosCopiados.Add(Final_dest_cap);
                        }
                    }
                    if (this._cancelado) throw new CancelException();
                    else throw bx.Error;
                }
                // After Mp4Box succeeds, the unsplit mp4 and the chapter text are deleted, and the
                // split file is added to FicherosCopiados.
                if (f.Completed && f.Error == null) {
                    File.Delete(Final_dest);
                    File.Delete(fichero);
                    c.FicherosCopiados.Remove(Final_dest);
                }
                c.FicherosCopiados.Add(Final_dest_cap);
                c.DivididoEnCapitulos = true;
                if (this._cancelado) {
                    throw new CancelException();
                }
                _bw.ReportProgress(100, new object[] { this.L("msgDivisionCreada") + Environment.NewLine });
                //Y ahora, si es posible, se etiqueta el libro:
                _bw.ReportProgress(0, new object[] { L("msgEtiquetandoMp4") });
                // The tag describes the whole book as one track on one disc, with the year taken
                // from the creation date when it is known.
                t2 = new Id3Tag2();
                t2.AlbumArtist = c.Libro.Autor;
                t2.AlbumTitle = c.Libro.Titulo;
                t2.Artist = c.Libro.Autor;
                t2.Comment = "Libro convertido de daisy a m4b con " + Application.ProductName + ", http://www.priverex.example.";
                t2.Composer = c.Libro.Autor;
                t2.diskNumber = 1;
                t2.Genre = "Audiolibro";
                t2.NumberOfDisks = 1;
                t2.NumberOfTracks = 1;
                t2.songTitle = c.Libro.Titulo;
                t2.TrackNumber = 1;
                if (c.Libro.FechaCreacion.HasValue) t2.Year = c.Libro.FechaCreacion.Value.Year;
                // A tagging failure is logged and Etiquetado is set to false, but the run
                // continues.
                if (!Id3Tag2.SetMp4Tag(Final_dest_cap, t2, out error)) {
                    c.Etiquetado = false;
                    _bw.ReportProgress(100, new object[] { string.Format(" " + this.L("msgErrorEtiquetar"), error) + Environment.NewLine });
                } else {
                    _bw.ReportProgress(100, new object[] { " " + this.L("general", "msgOK") + Environment.NewLine });
                }
                //Y ahora, si es posible también, se convierte el fichero de capítulos de Mp4 a QuickTimes:
                _bw.ReportProgress(0, new object[] { L("msgTransformandoAQuickTimes") + Environment.NewLine });
                // The chapter conversion is optional as well: a failure only logs the error, and
                // success clears FicherosCopiados.
                bool ret = Mp4Chaps.ConvertMp4ChaptersToQuickTimes(Final_dest_cap, out error);
                if (!ret) {
                    _bw.ReportProgress(99, new object[] { " " + string.Format(L("msgErrorConvirtiendoAQuickTimes"), error) + Environment.NewLine });
                } else {
                    _bw.ReportProgress(99, new object[] { " " + L("MsgConvertido") + Environment.NewLine });
                    c.FicherosCopiados.Clear();
                }
            }
            // The kept file, split or not, is renamed to the title made valid for the destination,
            // with the .m4b extension.
            final = c.Libro.Titulo;
            final = Utils.GetValidFileName(final, c.Destino);
            File.Move(c.DivididoEnCapitulos ? Final_dest_cap : Final_dest, System.IO.Path.Combine(c.Destino, final + ".m4b"));
        }

        /// <summary>
        /// Produces one file per chapter, named with a zero-padded number and the chapter name. Mp3
        /// copies or extracts each file and writes a tag with Id3Tag11. Mp4 converts each chapter
        /// with Ffmpeg, from the extracted copy for zip input or straight from the source for
        /// folders, then tags it. Outputs go to FicherosDaisy for the playlist and FicherosCopiados
        /// for removal.
        /// </summary>
        private void ConvertAMp3OMp4(Conversion c) { //Este sería el cuerpo del segundo thread
            string final;
            ZipFile zf = null;
            int totalActual = 0;
            float fraccionTotal = 0;
            string error;
            if (c == null) return;
            // Bar share per chapter, as in ConvertAM4b. The bar value is recomputed from the
            // chapter number after each chapter.
            fraccionTotal = 100f / c.Libro.TotalCapitulos;
            foreach (Disco dc in c.Libro.Discos) {
                if (c.DaisyType == Conversion.DaisyTypes.Zip) {
                    // One archive is opened per disc and closed after that disc's chapters.
                    zf = new ZipFile(dc.Origen);
                }
                foreach (Capitulo cap in dc.Capitulos) {
                    string capTitulo = cap.Nombre;
                    string pre = "";
                    // Pads the number to the width of the total: with 120 chapters, chapter 7 gets
                    // two zeros and becomes 007., giving "007. Name", so the files sort in order.
                    int maxtam = c.Libro.TotalCapitulos.ToString().Length - cap.Num.ToString().Length;
                    for (int kk = 0; kk < maxtam; kk++) pre += "0"; //Añadimos tantos cero como hagan falta para que el tamaño (número de caracteres) del número de capítulos sea igual al máximo de los números de íntegro
                    pre = pre + cap.Num.ToString() + ".";
                    capTitulo = pre + " " + capTitulo;
                    capTitulo = Utils.GetValidFileName(capTitulo, c.Destino);
                    final = Path.Combine(c.Destino, capTitulo);
                    // Extraction works as in ConvertAM4b, but into the numbered name with .mp3
                    // added, and the extracted file is measured for its duration.
                    if (c.DaisyType == Conversion.DaisyTypes.Zip) {
                        _bw.ReportProgress(totalActual, new object[] { string.Format(L("msgExtrayendoCapDeZip"), cap.Nombre, cap.Num.ToString(), c.Libro.TotalCapitulos.ToString()) });
                        byte[] buffer = new byte[1024]; //leeremos en bloques de 1kb, así sólo usaremos 1kb de memoria
                        using (Stream zipstream = zf.GetInputStream(zf.FindEntry(dc.RutaEnZip + cap.FicheroMp3, true))) //guardado o comprimido
                        using (FileStream fs = File.Create(final + ".mp3")) {
                            int len;
                            while (!_cancelado && (len = zipstream.Read(buffer, 0, buffer.Length)) > 0) {
                                fs.Write(buffer, 0, len);
                            }
                        }
                        if (_cancelado) {
                            if (File.Exists(final + ".mp3")) {
                                try {
                                    File.Delete(final + ".mp3");
                                } catch (Exception) {
                                    c.FicherosCopiados.Add(final + ".mp3");
                                }
                            }
                            throw new CancelException();
                        }
                        cap.Duracion = Utils.GetMp3Duration(final + ".mp3");
                        c.FicherosCopiados.Add(final + ".mp3");
                        if (_cancelado) {
                            throw new CancelException();
                        }
                        _bw.ReportProgress(totalActual, new object[] { " " + L("msgExtraido") + Environment.NewLine });
                    } else {
                        // Folder sources are copied only for Mp3; for Mp4, Ffmpeg reads the
                        // original file.
                        if (c.ConvertTo == Conversion.ConvertTypes.Mp3) {
                            _bw.ReportProgress(totalActual, new object[] { string.Format(L("msgCopiandoCapitulo"), cap.Nombre, cap.Num.ToString(), c.Libro.TotalCapitulos.ToString()) + Environment.NewLine });
                            File.Copy(cap.FicheroMp3, final + ".mp3");
                            FileAttributes fAttr = File.GetAttributes(final + ".mp3");
                            if ((fAttr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) fAttr &= ~FileAttributes.ReadOnly; //Si el fichero estaba marcado como sólo lectura, lo quitamos de ese modo, o luego no podremos añadirle los tag id3
                            File.SetAttributes(final + ".mp3", fAttr);
                            if (_cancelado) {
                                throw new CancelException();
                            }
                        }
                    }
                    if (c.ConvertTo == Conversion.ConvertTypes.Mp3) {
                        //Primero se pone el tag id3:
                        Id3Tag11 t11 = new Id3Tag11();
                        // The tag uses the padded number plus the chapter name as title, and the
                        // book title as album.
                        t11.Genero = Id3Tag11.Generos.Other;
                        t11.Album = c.Libro.Titulo;
                        t11.Artista = c.Libro.Autor;
                        t11.Titulo = pre + " " + cap.Nombre;
                        t11.Comentario = "Capítulo " + cap.Num.ToString() + " de " + c.Libro.TotalCapitulos.ToString();
                        // Chapter numbers above 255 are written as track 0.
                        t11.Pista = cap.Num > 255 ? 0 : cap.Num;
                        if (c.Libro.FechaCreacion.HasValue) t11.Ano = c.Libro.FechaCreacion.Value.Year;
                        // Any existing tag is removed before the new one is written.
                        Id3Tag11.RemoveId3tag(final + ".mp3");
                        Id3Tag11.SetId3Tag(t11, final + ".mp3");
                        c.FicherosCopiados.Add(final + ".mp3");
                        // The playlist keeps only the file name.
                        c.FicherosDaisy.Add(Path.GetFileName(final + ".mp3"));
                    }
                    if (c.ConvertTo == Conversion.ConvertTypes.Mp4) {
                        Ffmpeg f = new Ffmpeg();
                        _bw.ReportProgress(totalActual, new object[] { string.Format(L("MsgConvirtiendoCapAMp4"), cap.Nombre, cap.Num.ToString(), c.Libro.TotalCapitulos.ToString()) + Environment.NewLine });
                        //Primero se pone el tag id3:
                        Id3Tag2 t2 = new Id3Tag2();
                        t2.AlbumArtist = c.Libro.Autor;
                        t2.AlbumTitle = c.Libro.Titulo;
                        t2.Artist = c.Libro.Autor;
                        t2.Comment = "Libro convertido de daisy a mp4 con " + Application.ProductName + ", http://www.priverex.example.";
                        t2.Composer = c.Libro.Autor;
                        t2.diskNumber = 1;
                        t2.Genre = "Audiolibro";
                        t2.NumberOfDisks = 1;
                        t2.NumberOfTracks = c.Libro.TotalCapitulos;
                        t2.songTitle = cap.Nombre;
                        t2.TrackNumber = cap.Num;
                        if (c.Libro.FechaCreacion.HasValue) t2.Year = c.Libro.FechaCreacion.Value.Year;
                        // Ffmpeg reads the extracted copy for zip input and the original chapter
                        // file for folder input.
                        string dest = final + ".mp4";
                        string source;
                        if (c.DaisyType == Conversion.DaisyTypes.Zip) source = final + ".mp3";
                        else source = Path.Combine(dc.Origen, cap.FicheroMp3);
                        f.ConvertFile(source, dest, new AsyncCallback(this.Ffmpeg_Completed));
                        while (!f.Completed && !_cancelado) { //Mientras no se complete o se cancele, esperamos
                            System.Threading.Thread.Sleep(100);
                            if (_cancelado) break;
                        }
                        // Failure path as in ConvertAM4b: stop Ffmpeg on cancel, remove the
                        // partial mp4 or list it, then throw CancelException or Ffmpeg's error.
                        if (!f.Completed && this._cancelado || f.Completed && f.Error != null) { //Si se canceló o hubo un error:
                            if (!f.Completed && this._cancelado) Utils.WriteDebugLog("Se ha cancelado el proceso de conversión a mp4.");
                            if (this._cancelado && !f.Completed) { //Si se canceló, ordenamos que se pare el proceso
                                Utils.WriteDebugLog("Cancelamos el Ffmpeg con Stop.");
                                f.Stop();
                            }
                            if (File.Exists(dest)) { //Y por si ya se había empezado a crear el fichero, lo borramos, o lo añadimos a los ficheros a borrar en caso de que esté bloqueado
                                Utils.WriteDebugLog("Existe el fichero mp4 (a se ha empezado a crear), así que nos lo cargamos.");
                                try {
                                    File.Delete(Path.Combine(c.Destino, capTitulo + ".mp4"));
                                    Utils.WriteDebugLog("Fichero mp4 eliminado.");
                                } catch (Exception ex) {
                                    Utils.WriteDebugLog("Error al eliminar el fichero: " + ex.Message);
                                    c.FicherosCopiados.Add(dest);
                                }
                            }
                            if (this._cancelado) throw new CancelException();
                            else throw f.Error;
                        }

                        // After a successful conversion from a zip, the extracted mp3 is deleted
                        // and dropped from the list; folder input has nothing to delete.
                        if (f.Completed && f.Error == null && c.DaisyType == Conversion.DaisyTypes.Zip) {
                            File.Delete(final + ".mp3");
                            c.FicherosCopiados.Remove(final + ".mp3");
                        }
                        c.FicherosCopiados.Add(dest);
                        if (this._cancelado) {
                            throw new CancelException();
                        }
                        // A tagging failure is logged for that chapter without stopping the run.
                        bool r = Id3Tag2.SetMp4Tag(dest, t2, out error);
                        if (!r) {
                            _bw.ReportProgress(totalActual, new object[] { string.Format(this.L("msgErrorEtiquetarCapitulo"), cap.Num.ToString(), cap.Nombre, error) + Environment.NewLine });
                        } else {
                            _bw.ReportProgress(totalActual, new object[] { this.L("msgFicheroEtiquetado") + Environment.NewLine });
                        }
                        // The full mp4 path is stored here; bw_RunWorkerCompleted keeps only the
                        // file name when writing the playlist.
                        c.FicherosDaisy.Add(dest);
                    }
                    // Bar value after this chapter: for example, chapter 5 of 20 gives 25.
                    totalActual = (int)(fraccionTotal * cap.Num);
                }
                if (zf != null) zf.Close();
            }
        }

        /// <summary>
        /// Función que se llama al cerrar el formulario
        /// en este caso guarda la configuración y se aplica el apagado si se indicó que se hiciera al finalizar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e) {
            // Saving the running version means that, on the next start of the same version,
            // FrmMain_Load shows the donation prompt only if the reminder is still on.
            Config.UltimaVersionAbierta = Application.ProductVersion;
            if (!Config.SaveConfiguration() && !this._apagarAlSalir) MessageBox.Show(string.Format(L("msgErrorGuardarConfig"), Application.StartupPath), L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (this._apagarAlSalir) WindowsManagement.Shutdown();
        }

        /// <summary>
        /// Función que se llama cuando se abre el menú herramientas
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuHerramientas_DropDownOpening(object sender, EventArgs e) {

        }

        /// <summary>
        /// Se llama cuando se hace clic sobre el menú de la donación
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuHerramientasDonar_Click(object sender, EventArgs e) {
            // Opens the donation page in the browser returned by Utils.getDefaultBrowser, passing
            // the address as its argument. When no browser is found, the address itself is
            // started. Any failure shows one message.
            try {
                Process p = new Process();
                p.StartInfo.FileName = Utils.getDefaultBrowser();
                if (String.IsNullOrEmpty(p.StartInfo.FileName)) {
                    p.StartInfo.FileName = "http://www.priverex.example/donations.htm";
                } else p.StartInfo.Arguments = "http://www.priverex.example/donations.htm";
                p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                p.StartInfo.CreateNoWindow = false;

                p.Start();
            } catch (Exception) {
                MessageBox.Show(this.L("msgErrorAbrirVentanaDonacion"), this.L("general", "msgUps"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Se llama cuando se hace clic sobre el menú de que busque actualizaciones al iniciar el programa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuHerramientasBuscarActualizaciones_Click(object sender, EventArgs e) {
            // The beta option depends on the main one. Switching updates off also unchecks,
            // disables and saves beta as false. Switching them on only enables beta again and
            // leaves it unchecked.
            this.MnuHerramientasBuscarActualizaciones.Checked = !this.MnuHerramientasBuscarActualizaciones.Checked;
            if (!this.MnuHerramientasBuscarActualizaciones.Checked) {
                this.MnuHerramientasBuscarActualizacionesBeta.Checked = this.MnuHerramientasBuscarActualizacionesBeta.Enabled = false;
                Config.buscarActualizacionesBeta = false;
            } else {
                this.MnuHerramientasBuscarActualizacionesBeta.Enabled = true;
            }
            Config.buscarActualizaciones = this.MnuHerramientasBuscarActualizaciones.Checked;
        }

        /// <summary>
        /// Se llama cuando se hace clic sobre el menú de que busque actualizaciones beta (no estables) al iniciar el programa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuHerramientasBuscarActualizacionesBeta_Click(object sender, EventArgs e) {
            // Toggles and saves the beta setting. The item is disabled while update checks are
            // off, so it can only change while they are on.
            this.MnuHerramientasBuscarActualizacionesBeta.Checked = !this.MnuHerramientasBuscarActualizacionesBeta.Checked;
            Config.buscarActualizacionesBeta = this.MnuHerramientasBuscarActualizacionesBeta.Checked;
        }

        /// <summary>
        /// Se llama cuando se hace clic sobre el menú de acerca de del programa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuAyudaAcercaDe_Click(object sender, EventArgs e) {
            // The variant with translator credit is used only when LanManager returns author info
            // for the current language.
            string nombreTraductor = LanManager.GetAuthorInfo();
            if (!string.IsNullOrEmpty(nombreTraductor)) MessageBox.Show(string.Format(this.L("msgAcercaDeConTraduccion"), Application.ProductName, Application.ProductVersion, nombreTraductor), this.L("msgTituloAcercaDe"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(string.Format(this.L("msgAcercaDe"), Application.ProductName, Application.ProductVersion), this.L("msgTituloAcercaDe"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Se llama cuando se hace clic sobre el menú del manual del programa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuAyudaManual_Click(object sender, EventArgs e) {
            // Looks for doc\leeme_ plus the language name plus .txt in the startup folder, for
            // example doc\leeme_en-US.txt. When that file is missing, the es-ES file is offered,
            // and the question names the missing language in its native form.
            string fichero = Path.Combine(Application.StartupPath, @"doc\leeme_" + LanManager.LanName + ".txt");
            if (!File.Exists(fichero)) { //Buscamos si existe el fichero en el idioma seleccionado, si no es el caso, lo buscamos en español y preguntamos al usuario si en caso aceptable:
                string leemeEspanol = Path.Combine(Application.StartupPath, @"doc\leeme_es-ES.txt");
                if (File.Exists(leemeEspanol)) {
                    DialogResult res = MessageBox.Show(string.Format(this.L("msgLeemeEnEspanyol"), CultureInfo.CreateSpecificCulture(LanManager.LanName).NativeName), this.L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (res == DialogResult.No) return;
                    fichero = leemeEspanol;

                } else {
                    MessageBox.Show(this.L("msgSinLeeme"), this.L("general", "msgAviso"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            // Starts the text file through Process.Start, and any failure shows a single error
            // message.
            try {
                Process p = new Process();
                p.StartInfo.FileName = fichero;
                p.Start();
            } catch (Exception) {
                MessageBox.Show(this.L("msgErrorAbrirLeeme"), this.L("general", "msgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Se llama cuando se marca o desmarca el checkbox de apagar
        /// con el fin de que pregunte al usuario si desea se creen el m3u y el fichero de información cuando termine
        /// ya que no se sabe qué elección tomará durante el proceso
        /// y así pueda marcar la que quiera en background
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChkShutdown_CheckedChanged(object sender, EventArgs e) {
            // Asks both end-of-run questions only when the box is ticked. Unticking keeps the
            // stored answers, but bw_RunWorkerCompleted reads them only while the box is ticked
            // and otherwise asks again.
            if (!this.ChkShutdown.Checked) return;
            DialogResult result = MessageBox.Show(this.L("msgCrearListaReproduccion"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            this._crearM3uAlFinalizar = result == DialogResult.Yes;
            result = MessageBox.Show(this.L("msgCrearFicheroInfo"), L("general", "msgPregunta"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            this._crearInfoAlFinalizar = result == DialogResult.Yes;
        }
    }
}
