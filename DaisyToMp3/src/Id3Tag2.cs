/*
 * Holds the tag values for one audio file and writes them into an M4A file by running mp4tags.exe
 * from the External folder next to the application. SetMp4Tag turns each set property into one
 * command-line option and quotes text values with Quote, while RemoveTags strips the same set of
 * options in a single call. Both run the tool synchronously, wait for it to exit and show any
 * standard output in a message box; text on standard error is returned in errors as a failure.
 * Every property starts unset, which leaves the matching option out of the command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
namespace DaisyToMp3
{
    /// <summary>
    /// Esta clase almacena el resultado de la obtención de los datos id3v2.
    /// Nota: todas las propiedades se expresan como string porque el proceso de recuperación devuelve el valor de la propiedad, pero el usuario puede haber editado el archivo y en ese caso el dato puede no estar normalizado.
    /// </summary>
    public class Id3Tag2
    {
        /// <summary>
        /// Text tags stay null until set; SetMp4Tag skips null or empty values.
        /// </summary>
        private String _AlbumTitle;

        public String AlbumTitle
        {
            get { return _AlbumTitle; }
            set { _AlbumTitle = value; }
        }
        private String _Artist;

        public String Artist
        {
            get { return _Artist; }
            set { _Artist = value; }
        }
        private String _Composer;

        public String Composer
        {
            get { return _Composer; }
            set { _Composer = value; }
        }
        private String _AlbumArtist;

        public String AlbumArtist
        {
            get { return _AlbumArtist; }
            set { _AlbumArtist = value; }
        }
        
        /// <summary>
        /// Nullable numbers: null leaves the option out, while a set value, zero included, is
        /// always written.
        /// </summary>
        private Int32? _BPM;

        public Int32? BPM
        {
            get { return _BPM; }
            set { _BPM = value; }
        }

        private String _Comment;

        public String Comment
        {
            get { return _Comment; }
            set { _Comment = value; }
        }

        private Int32? _diskNumber;

        public Int32? diskNumber
        {
            get { return _diskNumber; }
            set { _diskNumber = value; }
        }

        private Int32? _NumberOfDisks;

        public Int32? NumberOfDisks
        {
            get { return _NumberOfDisks; }
            set { _NumberOfDisks = value; }
        }
        private String _Genre;

        public String Genre  
        {
            get { return _Genre; }
            set { _Genre = value; }
        }

        private String _Grouping;

        public String Grouping
        {
            get { return _Grouping; }
            set { _Grouping = value; }
        }
        /// <summary>
        /// Passed to mp4tags after -P as a file path, so it holds a path and not image data.
        /// </summary>
        private String _Png;

        public String Png
        {
            get { return _Png; }
            set { _Png = value; }
        }
        
        private String _songTitle;

        public String songTitle
        {
            get { return _songTitle; }
            set { _songTitle = value; }
        }
        /// <summary>
        /// The track number and the track total go out as separate -t and -T options.
        /// </summary>
        private Int32? _TrackNumber;

        public Int32? TrackNumber
        {
            get { return _TrackNumber; }
            set { _TrackNumber = value; }
        }
        private Int32? _NumberOfTracks;

        public Int32? NumberOfTracks
        {
            get { return _NumberOfTracks; }
            set { _NumberOfTracks = value; }
        }
       
        private Int32? _Year;

        public Int32? Year
        {
            get { return _Year; }
            set { _Year = value; }
        }

        /// <summary>
        /// Entrecomilla un argumento de línea de comandos escapando comillas y barras invertidas
        /// </summary>
        private static String Quote(String value)
        {
            // Backslashes are counted rather than copied, because how many are written depends on
            // what follows them: before a quote they are doubled and one more escapes the quote,
            // and before any other character they are copied unchanged. For example, the input
            // a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled because the closing quote follows them and would
            // otherwise be escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static Boolean SetMp4Tag(String file, Id3Tag2 tg, out String errors)
        {
            // The tool is looked up relative to the application folder, not the working directory.
            String exe = Path.Combine(Application.StartupPath, "External\\mp4tags.exe");
            if (!File.Exists(exe))
            {
                errors = "No existe el ejecutable mp4tags.exe.";
                return false;
            }

            //mp4tags -A album -a artista -b bpm -c comentario -d d -D dd -g género -G agrupaciones -P path_caratula -s título -t nº de pista -T n_total_de_pistas -w compositor -y año file
            // Ejmeplo de ejecución:

            //mp4tags -A "The PCT Documentary md" -a "Daisy Text Converter" -b 1 -c "hola <=> mundo" -d 1 -D 1 -g "Testing mp4tags" -G DTC,Téstings -P "letraA.jpg" -s "Test tags" -t 1 -T 1 -w "Écosse España" -y 2010 "output\HelloWorld.m4a"

            if (tg == null)
            {
                errors = "No se ha especificado la etiqueta.";
                return false;
            }
            // Each set property adds one entry, in the order of the usage line above; empty
            // strings count as unset.
            List<String> ls = new List<string>();
            if (!String.IsNullOrEmpty(tg.AlbumTitle)) ls.Add("-A " + Quote(tg.AlbumTitle));
            if (!String.IsNullOrEmpty(tg.Artist)) ls.Add("-a " + Quote(tg.Artist));
            if (tg.BPM.HasValue) ls.Add("-b " + tg.BPM.Value.ToString());
            if (!String.IsNullOrEmpty(tg.Comment)) ls.Add("-c " + Quote(tg.Comment));
            if (tg.diskNumber.HasValue) ls.Add("-d " + tg.diskNumber.Value.ToString());
            if (tg.NumberOfDisks.HasValue) ls.Add("-D " + tg.NumberOfDisks.Value.ToString());
            if (!String.IsNullOrEmpty(tg.Genre)) ls.Add("-g " + Quote(tg.Genre));
            if (!String.IsNullOrEmpty(tg.Grouping)) ls.Add("-G " + Quote(tg.Grouping));
            if (!String.IsNullOrEmpty(tg.Png)) ls.Add("-P " + Quote(tg.Png));
            if (!String.IsNullOrEmpty(tg.songTitle)) ls.Add("-s " + Quote(tg.songTitle));
            if (tg.TrackNumber.HasValue) ls.Add("-t " + tg.TrackNumber.Value.ToString());
            if (tg.NumberOfTracks.HasValue) ls.Add("-T " + tg.NumberOfTracks.Value.ToString());
            if (!String.IsNullOrEmpty(tg.Composer)) ls.Add("-w " + Quote(tg.Composer));
            if (tg.Year.HasValue) ls.Add("-y " + tg.Year.Value.ToString());
            // -R carries AlbumArtist; it is missing from the usage line above, but it is one of
            // the letters RemoveTags clears.
            if (!String.IsNullOrEmpty(tg.AlbumArtist)) ls.Add("-R " + Quote(tg.AlbumArtist));

            String args = String.Join(" ", ls.ToArray());            
            // Utils.QuitaAcentos is applied to the options only; the file path is appended
            // afterwards and reaches the tool unchanged by it.
            args = Utils.QuitaAcentos(args);
            
            String stderr = null;
            String stdout = null;
            Process p = new Process();
            ProcessStartInfo start = p.StartInfo;
            start.FileName = exe;
            // The file path goes last, wrapped in plain quotation marks rather than passed through
            // Quote.
            start.Arguments = args + " \"" + file + "\"";
            start.CreateNoWindow = true;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            // UseShellExecute must be false for the output redirection and the hidden window to
            // take effect.
            start.UseShellExecute = false;
            p.EnableRaisingEvents = true;
            p.Start();
            // Standard error is read on another thread while standard output is read here, and
            // only then does it wait for mp4tags to exit, so a full pipe cannot block the tool.
            System.Threading.Tasks.Task<String> leeErrores = p.StandardError.ReadToEndAsync();
            if (p.StandardOutput != null)
            {
                stdout = p.StandardOutput.ReadToEnd();
            }
            p.WaitForExit();
            stderr = leeErrores.Result;
            p.Close();
            // Any output from the tool is shown in a message box, which blocks the calling thread
            // until it is dismissed.
            if (!String.IsNullOrEmpty(stdout))
                MessageBox.Show(stdout);

            if (!String.IsNullOrEmpty(stderr))
            {
                errors = stderr;
                return false;
            }
            else
            {
                errors = null;
                return true;
            }
        }

        /// <summary>
        /// Elimina todas las etiquetas que soporta mp4tags
        /// </summary>
        /// <param name="file">Ruta completa al archivo a clarificar los datos</param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public static Boolean RemoveTags(String file, out String errors)
        {
            String exe = Path.Combine(Application.StartupPath, "External\\mp4tags.exe");
            if (!File.Exists(exe))
            {
                errors = "No existe el ejecutable mp4tags.exe.";
                return false;
            }

            // Ejemplo de ejecución
            // mp4tags -r AabcdDgGPstTwyR .\No_pasa_nadaE2010_hq.m4a

            String args = "-r AabcdDgGPstTwyR";
            // The -r letters are exactly the option letters SetMp4Tag can write (A a b c d D g G P
            // s t T w y R), so every tag it sets is removed.
            String stderr = null;
            String stdout = null;
            Process p = new Process();
            ProcessStartInfo start = p.StartInfo;
            start.FileName = exe;
            // Launched the same way as in SetMp4Tag, with the same path quoting and output
            // handling.
            start.Arguments = args + " \"" + file + "\"";
            start.CreateNoWindow = true;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            p.EnableRaisingEvents = true;
            p.Start();
            System.Threading.Tasks.Task<String> leeErrores = p.StandardError.ReadToEndAsync();
            if (p.StandardOutput != null)
            {
                stdout = p.StandardOutput.ReadToEnd();
            }
            p.WaitForExit();
            stderr = leeErrores.Result;
            p.Close();
            if (!String.IsNullOrEmpty(stdout))
                MessageBox.Show(stdout);

            if (!String.IsNullOrEmpty(stderr))
            {
                errors = stderr;
                return false;
            }
            else
            {
                errors = null;
                return true;
            }
        }
    }
}
