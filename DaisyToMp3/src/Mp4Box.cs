/*
 * Añade la división de capítulos a un fichero mp4 ejecutando MP4Box.exe de la carpeta External,
 * en un hilo propio. El progreso se saca de las líneas de la herramienta
 * ("<etiqueta>: |=====     | (NN/100)") y se notifica con ProgressChanged, como escritura si la
 * etiqueta dice Writing y como lectura en otro caso. Completed y Error indican el estado de la
 * última ejecución, y Stop mata el proceso en curso.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DaisyToMp3
{
    /// <summary>
    /// Añade capítulos a ficheros mp4 empleando MP4Box
    /// </summary>
    public class Mp4Box
    {
        public enum Operations
        {
            Reading,
            Writing
        }
        /// <summary>
        /// Callback para notificar del avance de la operación
        /// </summary>
        /// <param name="percentaje">Porcentaje realizado</param>
        /// <param name="op">Operación en curso (lectura o escritura)</param>
        public delegate void ProgressChangedEventHandler(int percentaje, Operations op);
        public event ProgressChangedEventHandler ProgressChanged;

        Process _p;
        string _workingDirectory;
        public string WorkingDirectory
        {
            get { return _workingDirectory; }
            set { _workingDirectory = value; }
        }
        bool _completed;
        public bool Completed
        {
            get { return _completed; }
            set { _completed = value; }
        }
        Exception _error;
        public Exception Error
        {
            get { return _error; }
            set { _error = value; }
        }

        private void AsyncAddChapters(object prms)
        {
            object[] args = (object[])prms;
            AsyncAddChapters((string)args[0], (string)args[1], (string)args[2], (AsyncResult)args[3]);
        }

        private void AsyncAddChapters(string mp4File, string chaptersFile, string outputFile, AsyncResult rs)
        {
            Exception err = null;
            Process p = new Process();
            ProcessStartInfo start = p.StartInfo;
            start.FileName = Path.Combine(Application.StartupPath, "External\\MP4Box.exe");
            if (!string.IsNullOrEmpty(WorkingDirectory)) start.WorkingDirectory = WorkingDirectory;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            start.Arguments = "-add \"" + mp4File + "\" -chap \"" + chaptersFile + "\" -new \"" + outputFile + "\"";
            start.CreateNoWindow = true;
            p.OutputDataReceived += new DataReceivedEventHandler(p_DataReceived);
            p.ErrorDataReceived += new DataReceivedEventHandler(p_DataReceived);
            try
            {
                p.Start();
                _p = p;
                p.BeginErrorReadLine();
                p.BeginOutputReadLine();
                p.WaitForExit();
                if (p.ExitCode != 0) err = new Exception("Error añadiendo los capítulos a " + mp4File + ".");
            }
            catch (Exception ex)
            {
                err = ex;
            }
            Error = err;
            Completed = true;
            rs.SetAsCompleted(err, false);
        }

        void p_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            Match m = Regex.Match(e.Data, @"^(?<etiqueta>[^:|]*):.*\((?<pcent>\d+)/100\)");
            if (!m.Success || ProgressChanged == null) return;
            Operations op = m.Groups["etiqueta"].Value.Contains("Writing") ? Operations.Writing : Operations.Reading;
            ProgressChanged(int.Parse(m.Groups["pcent"].Value), op);
        }

        /// <summary>
        /// Añade los capítulos de forma asíncrona; devuelve el control al momento
        /// </summary>
        /// <param name="mp4File">Fichero mp4 de origen</param>
        /// <param name="chaptersFile">Fichero con la marca de capítulos</param>
        /// <param name="outputFile">Fichero mp4 de destino</param>
        /// <param name="c">Callback para notificar el fin de la operación</param>
        public IAsyncResult AddChaptersToMp4File(string mp4File, string chaptersFile, string outputFile, AsyncCallback c)
        {
            Completed = false;
            Error = null;
            AsyncResult rs = new AsyncResult(c, new object());
            Thread t = new Thread(new ParameterizedThreadStart(AsyncAddChapters));
            t.Start(new object[] { mp4File, chaptersFile, outputFile, rs });
            return rs;
        }

        /// <summary>
        /// Cancela la ejecución de MP4Box.exe
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_p != null && !_p.HasExited) _p.Kill();
            }
            catch (Exception)
            {
            }
        }
    }
}
