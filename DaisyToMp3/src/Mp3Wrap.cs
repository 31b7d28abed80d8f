/*
 * Joins MP3 files by running the external mp3wrap.exe from the application's external folder and
 * turning its console output into progress events. WrapFiles either runs the job on the calling
 * thread and throws on failure, or starts a new thread and returns an Mp3WrapAsyncResult that the
 * worker completes. While the tool runs, its standard output and error are appended to text files
 * beside the executable. Each output line naming a new file raises Mp3Wrapping, and
 * WrapProgressChanged fires when the percentage moves. Stop kills the running tool through the
 * stored process.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace DaisyToMp3
{
    public class Mp3Wrap
    {
        public delegate void Mp3WrappingEventHandler(string mp3_file);
        public delegate void WrapProgressEventHandler(int percentaje);
        public event WrapProgressEventHandler WrapProgressChanged;
        public event Mp3WrappingEventHandler Mp3Wrapping;
        /// <summary>
        /// _pid and _p are set once the tool starts; Stop relies on _p.
        /// </summary>
        int _pid;
        Process _p;
        /// <summary>
        /// Divisor of the progress percentage, set by WrapFiles before the tool starts.
        /// </summary>
        int _totalFicheros;
        /// <summary>
        /// Counts each change of file name seen in the tool's output.
        /// </summary>
        int _ficherosUnidos = 0;

        #region Propiedades
        
        private int _percent;
        public int Percentaje
        {
            get { return _percent; }
            set { _percent = value; }
        }
        private string _mp3Actual;
        public string Mp3Actual
        {
            get { return _mp3Actual; }
            set { _mp3Actual = value; }
        }
        private bool _completed;
        public bool Completed
        {
            get { return _completed; }
            set { _completed = value; }
        }
        private Exception _error;
        public Exception Error
        {
            get { return _error; }
            set { _error = value; }
        }

        #endregion

        #region Procesamiento

        /// <summary>
        /// Thread entry point. It unpacks the four-element array built by the asynchronous
        /// WrapFiles, in the order output, inputs, working directory, result.
        /// </summary>
        private void AsyncWrap(object prms)
        {
            object[] args = (object[])prms;
            AsyncWrap((string)args[0], (string)args[1], (string)args[2], (Mp3WrapAsyncResult) args[3]);
        }
        private void AsyncWrap(string outputfile, string inputfiles, string workingDirectory, Mp3WrapAsyncResult rs)
        {

            Exception wrap_error = null;
            string wrap_application =Path.Combine(Application.StartupPath, @"External\mp3wrap.exe");
            Process wrap_proc = new Process();
            ProcessStartInfo wrap_info = wrap_proc.StartInfo;
            wrap_info.FileName = wrap_application;
            if (!string.IsNullOrEmpty(workingDirectory)) wrap_info.WorkingDirectory=workingDirectory;
            // Redirecting output with UseShellExecute false is what lets the two handlers below
            // receive each line. CreateNoWindow hides the console.
            wrap_info.RedirectStandardInput = true;
            wrap_info.RedirectStandardError = true;
            wrap_info.RedirectStandardOutput = true;
            wrap_info.UseShellExecute = false;
            // Only the output file is quoted. inputfiles is passed as is, so the caller must
            // quote names that contain spaces. A first argument containing "_MP3WRAP" gets the -a
            // flag in front.
            wrap_info.Arguments = (outputfile.Contains("_MP3WRAP") ? " -a " : "") + "\"" + outputfile + "\" " + inputfiles;
            wrap_info.CreateNoWindow = true;
            wrap_proc.EnableRaisingEvents = true;
            wrap_proc.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
            wrap_proc.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
            try
            {
                wrap_proc.Start();
            }
            catch (Exception ex)
            {
                // Without the tool, or if it cannot start, the job ends with that error: through
                // the result object on the asynchronous path, thrown on the synchronous one.
                Completed = true;
                this.Error = ex;
                if (rs == null) throw;
                rs.SetAsCompleted(ex, false);
                return;
            }
            // The asynchronous reads start after Start. The handlers then run on pool threads
            // while this thread blocks in WaitForExit.
            wrap_proc.BeginErrorReadLine();
            wrap_proc.BeginOutputReadLine();
            wrap_proc.StandardInput.AutoFlush = true;
            _pid = wrap_proc.Id;
            _p = wrap_proc;
            wrap_proc.WaitForExit();
            Completed = true;
            // Only a positive exit code counts as failure; Completed is already true either way.
            if (wrap_proc.ExitCode > 0)
            {
                wrap_error = new Exception("Error uniendo los mp3.");
                this.Error = wrap_error;
            }
            // Asynchronous callers get the error through the result object; only the synchronous
            // path throws.
            if (rs!=null) rs.SetAsCompleted(wrap_error, false);

            if (wrap_error != null && rs == null) {
                throw wrap_error;
            }
        }

        /// <summary>
        /// Every line is appended, including the null Data sent when the stream closes, which
        /// writes an empty line.
        /// </summary>
        void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            File.AppendAllText(Path.Combine(Application.StartupPath, "error_mp3wrap.txt"), e.Data + Environment.NewLine);
        }

        void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            File.AppendAllText(Path.Combine(Application.StartupPath, "output_mp3wrap.txt"), e.Data + Environment.NewLine);
            // Logging happens before this check, so blank and end-of-stream lines still reach the
            // log file.
            if (string.IsNullOrEmpty(e.Data)) return; 
            if (e.Data.Contains("Wrapping"))
            {
                int percentaje = this.Percentaje;
                string mp3_file;
                // Extracts the file name from a line such as "Wrapping C:\a b\x.mp3 ... OK". It
                // cuts from "Wrapping", then from the first space, then before " ... ", which
                // gives "C:\a b\x.mp3" and finally "x.mp3". A line without " ... " makes Substring
                // throw.
                string texto = e.Data.Trim();
                mp3_file = texto.Substring(texto.IndexOf("Wrapping"));
                mp3_file = mp3_file.Substring(mp3_file.IndexOf(" "));
                mp3_file = mp3_file.Substring(0, mp3_file.IndexOf(" ... "));
                mp3_file = mp3_file.Trim();
                mp3_file = Path.GetFileName(mp3_file);
                // A new name counts as one more file. For example, 3 files of 8 gives 300 / 8 = 37
                // with integer division. A _totalFicheros of 0 throws DivideByZeroException.
                if (this.Mp3Actual == null || Mp3Actual!=mp3_file)
                {
                    this.Mp3Actual = mp3_file;
                    this._ficherosUnidos++;
                    percentaje = Convert.ToInt32((_ficherosUnidos * 100) / _totalFicheros);
                    if (this.Mp3Wrapping != null) this.Mp3Wrapping(mp3_file);
                }
                // Progress is reported only when the value differs from Percentaje.
                if (this.Percentaje != percentaje)
                {
                    this.Percentaje = percentaje;
                    if (this.WrapProgressChanged != null) this.WrapProgressChanged(percentaje);
                }
            }
        }

        #endregion
        #region "Métodos públicos"
        /// <summary>
        /// Returns at once. The new thread is a foreground thread, so it keeps the process alive
        /// until the tool exits. The worker completes the returned result through SetAsCompleted,
        /// with c passed to its constructor.
        /// </summary>
        public Mp3WrapAsyncResult WrapFiles(string output_file, string input_files, string workingDirectory, int totalFicheros, AsyncCallback c)
        {
            this._totalFicheros = totalFicheros;
            this.Completed = false;
            Mp3WrapAsyncResult rs = new Mp3WrapAsyncResult(c, new object());
            Thread t = new Thread(this.AsyncWrap);
			object[] args = new object[4];
			args[0] = output_file;
			args[1] = input_files;
			args[2] = workingDirectory;
			args[3] = rs;
            t.Start(args);
            return rs;

        }
        /// <summary>
        /// Blocks until the tool exits and throws if it returned a positive exit code.
        /// </summary>
        public void WrapFiles(string output_file, string input_files, string workingDirectory, int totalFicheros)
        {
           
            this._totalFicheros = totalFicheros;
            this.AsyncWrap(output_file, input_files,workingDirectory, null); 

        }
        /// <summary>
        /// Does nothing if no tool was started or it has already exited. A Kill failure, such as
        /// the process ending between the check and the call, is ignored.
        /// </summary>
        public void Stop()
        {
            if (this._p != null && !this._p.HasExited)
            {
                try
                {
                    this._p.Kill();
                }
                catch (Exception e)
                {

                }
            }
        }
        #endregion

    }
}

namespace DaisyToMp3
{
    /// <summary>
    /// Resultado de una unión asíncrona de mp3wrap
    /// </summary>
    public class Mp3WrapAsyncResult : AsyncResult
    {
        public Mp3WrapAsyncResult(System.AsyncCallback callback, object state) : base(callback, state)
        {
        }
    }
}
