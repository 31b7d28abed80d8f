/*
 * Converts one audio file to another format by running ffmpeg.exe from the External folder, either
 * on the calling thread or on a new thread that reports through an FfmpegAsyncResult. Progress
 * comes from ffmpeg's standard error: a Duration line fixes the total length, later progress lines
 * give the time reached, and the ratio is raised as a whole percentage through
 * ConvertProgressChanged. Completed, Error, Percentaje and the running process are instance
 * fields, so an instance tracks one conversion at a time and Stop acts on the most recently
 * started process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Windows.Forms;

namespace DaisyToMp3
{
    /// <summary>
    /// Realiza conversiones a mp3 empleando ffmpeg
    /// </summary>
    public class Ffmpeg
    {
        /// <summary>
        /// Callback para notificar del avance de la conversión
        /// </summary>
        /// <param name="percentaje">Porcentaje de conversión realizado</param>
        public delegate void ConvertProgress(int percentaje);
        /// <summary>
        /// Callback para notificar del avance de la conversión
        /// </summary>
        public event ConvertProgress ConvertProgressChanged;

        /// <summary>
        /// Conversión asíncrona vía delegado
        /// </summary>
        /// <param name="prms"></param>
        private void AsyncConvert(Object prms)
        {
            // The thread start passes an object array in this order: input file, output file,
            // result.
            Object[] args = (Object[])prms;
            AsyncConvert((String)args[0], (String)args[1], (FfmpegAsyncResult)args[2]);
        }
        /// <summary>
        /// Convierte un archivo, con la posibilidad de actuar de forma asíncrona
        /// </summary>
        /// <param name="inputfile">Fichero de origen</param>
        /// <param name="outputfile">Fichero de destino</param>
        /// <param name="rs">Resultado de una conversión asíncrona.
        /// Puede ser NULL si se especificó la ejecución de forma síncrona</param>
        private void AsyncConvert(String inputfile, String outputfile, FfmpegAsyncResult rs)
        {
            Exception err = null;
            Process p = new Process();
            ProcessStartInfo start = p.StartInfo;
            String exe = Path.Combine(Application.StartupPath, "External\\ffmpeg.exe");
            // Status is reset at the start of each run, so it reflects only the latest conversion.
            Completed = false;
            Error = null;
            if (!File.Exists(exe))
            {
                Completed = true;
                Error = new FileNotFoundException("No se encontró el fichero ffmpeg.exe para realizar la conversión.");
                // With a result object, the error goes through it, marked as completed
                // synchronously; without one, it is thrown to the caller.
                if (rs != null) rs.SetAsCompleted(Error, true);
                else
                    throw Error;

                return;
            }
            start.FileName = exe;

            start.RedirectStandardInput = true;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;

            // Only -v 1, the input and the output path are passed, so ffmpeg chooses the output
            // format from the output file's extension.
            start.Arguments = "-v 1 -i \"" + inputfile + "\" \"" + outputfile + "\"";
            start.CreateNoWindow = true;

            p.EnableRaisingEvents = true;
            p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
            p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
            p.Start();
            // Asynchronous reading of both streams starts right after Start, so the Duration and
            // progress lines reach p_ErrorDataReceived while ffmpeg is still running.
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            p.StandardInput.AutoFlush = true;

            // Stored only after Start, so Stop does nothing until the process exists.
            _pid = p.Id;
            _p = p;

            p.WaitForExit();
            Completed = true;
            // Only exit codes above zero count as failure; synchronous callers get the exception
            // thrown, and asynchronous ones receive it through SetAsCompleted.
            if (p.ExitCode > 0)
            {
                err = new Exception("Error convirtiendo " + Path.GetFileName(inputfile) + " a " + Path.GetExtension(outputfile) + ".");
                Error = err;

                if (rs == null) throw err;
            }
            if (rs != null) rs.SetAsCompleted(err, false);
        }

        float _duration_in_segs;
        int _pid;
        Process _p;
        int _percentaje;
        public int Percentaje
        {
            get { return _percentaje; }
            set { _percentaje = value; }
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
        void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data) && e.Data.Contains("Duration:"))
            {
                // Skips the 10 characters of "Duration: " and keeps the text up to the next comma,
                // so Duration: 01:02:03.45, yields 01:02:03.45.
                String time = e.Data.Substring(e.Data.IndexOf("Duration") + 10);
                time = time.Substring(0, time.IndexOf(","));
                float fhoras;
                fhoras = Int32.Parse(time.Substring(0, 2)) * 3600;

                float fminutos;
                fminutos = Int32.Parse(time.Substring(3, 2)) * 60;

                float fsegundos;
                fsegundos = Int32.Parse(time.Substring(6, 2));

                int imilsegundos;
                imilsegundos = Int32.Parse(time.Substring(9));

                float f_total_en_segs;
                f_total_en_segs = fhoras + fminutos + fsegundos;
                // The digits after the dot become a fraction of their own length, leading zeros
                // included: 45 gives 45 / 10^2 = 0.45 and 05 gives 0.05, so the example totals
                // 3600 + 120 + 3 + 0.45 = 3723.45 seconds.
                f_total_en_segs = f_total_en_segs + (imilsegundos / (float)Math.Pow(10, time.Substring(9).Length));
                _duration_in_segs = f_total_en_segs;



            }

            // Progress lines are used only once a duration is known, which keeps the division
            // below from dividing by zero.
            if (_duration_in_segs > 0 && !String.IsNullOrEmpty(e.Data) && e.Data.Contains("size= "))
            {
                String time = e.Data.Substring(e.Data.IndexOf("time=") + 5);
                time = time.Substring(0, time.IndexOf(" bitrate= ") - 1);
                float time_seconds = float.Parse(time, CultureInfo.InvariantCulture);
                // The percentage is truncated: 1861.7 s reached out of 3723.45 s gives 49.
                int pcent = (int)((time_seconds * 100) / _duration_in_segs);
                // The event fires only when the whole percentage changes, and it runs in the
                // stream-reading callback rather than on the thread that started the conversion.
                if (pcent != Percentaje)
                {
                    Percentaje = pcent;
                    if (ConvertProgressChanged != null)
                        ConvertProgressChanged(pcent);
                }
            }
        }

        void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {

        }


        /// <summary>
        /// Convierte un archivo de forma asíncrona
        /// </summary>
        /// <param name="input_file">Fichero origen</param>
        /// <param name="output_file">Fichero destino</param>
        /// <param name="c">Callback para notificar el fin de la conversión</param>
        /// <returns>Resultado de conversión asíncrona</returns>
        public FfmpegAsyncResult ConvertFile(String input_file, String output_file, AsyncCallback c)
        {
            FfmpegAsyncResult rs = new FfmpegAsyncResult(c, new Object());
            // Each asynchronous call starts its own thread; the returned result is the caller's
            // handle to completion and errors.
            Thread t = new Thread(new ParameterizedThreadStart(AsyncConvert));
            t.Start(new Object[] { input_file, output_file, rs });
            return rs;
        }

        /// <summary>
        /// Convierte un archivo de forma síncrona
        /// </summary>
        /// <param name="inputfile">Fichero origen</param>
        /// <param name="outputfile">Fichero destino</param>
        public void ConvertFile(String inputfile, String outputfile)
        {
            // With a null result object, errors are thrown straight to the caller.
            AsyncConvert(inputfile, outputfile, null);
        }


        /// <summary>
        /// Cancela la ejecución de ffmpeg.exe
        /// </summary>
        public void Stop()
        {
            if (_p != null && !_p.HasExited)
            {
                Utils.WriteDebugLog("Vamos a matar el proceso ffmpeg.exe con kill.");
                // Kill is followed by polling every 10 ms until the process has exited; any
                // exception is logged and not rethrown.
                try
                {
                    _p.Kill();
                    Utils.WriteDebugLog("¡Matado ffmpeg.exe!");
                    while (!_p.HasExited) Thread.Sleep(10);
                }
                catch (Exception)
                {
                    Utils.WriteDebugLog("Error al matar el proceso.");
                }
            }
        }

    }
}

namespace DaisyToMp3
{
    /// <summary>
    /// Resultado de una conversión asíncrona de ffmpeg
    /// </summary>
    public class FfmpegAsyncResult : AsyncResult
    {
        public FfmpegAsyncResult(System.AsyncCallback callback, object state) : base(callback, state)
        {
        }
    }
}
