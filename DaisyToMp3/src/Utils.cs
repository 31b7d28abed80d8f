using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IrrKlang;
using Microsoft.Win32;
using System.Text;
using System.IO;
using WMPLib;

namespace DaisyToMp3
{
    public static class Utils
    {
        [DllImport("User32.dll")]
        public static extern IntPtr SetForegroundWindow(IntPtr hWnd);
        public delegate void CallbackAddOrPutText(TextBox tbx, string text, CursorPositions ps);

        // Digo que el cursor se vaya al final porque es útil cuando el lector de pantalla
        // se está ejecutando sobre un textbox de multilínea y además el text box
        // está en modo de sólo lectura porque el sonido proveniente del lector de pantalla
        // se reproduce de forma síncrona (el texto vuelve a llegar después de recibir la petición
        // y esperar a que el lector reproduzca el texto). Si el cursor está al final, el lector
        // se cambia a él y ya no lo recibe más. Pero si no está al final del todo, habrá que hacer
        // que el cursor llageu al principio a base de teclear ctrl + av pág y que luego
        // el lector de texto recoja la información.
        //
        //Sin embargo hay un problema, y es que al cambiar la posición del cursor de esta manera
        //el lecto resalta el texto de la caja de texto, y si seguimos ejecutando esta función
        //para recibir actualizaciones estaremos pisando el texto seleccionado.
        // Para evitar esto se introduce el parámetro ps, que indica las posiciones posibles
        // 1) KeepPosition: Como estaba.
        // 2) GotoEnd: el cursor siempre se va al final.
        // 3) KeepOrGotoEnd: si estabas al final y se añade texto, se va al nuevo final.
        //    si no estabas al final, el cursor permanece donde estaba.
        //    esta última es útil para el log.
        public enum CursorPositions
        {
            KeepPosition,
            GotoEnd,
            KeepOrGotoEnd
        }
        /// <summary>
        /// Permite añadir texto a un text box sin borrar su texto actual, como hace append.
        /// </summary>
        /// <param name="tbx"></param>
        /// <param name="text"></param>
        public static void AddText(TextBox tbx, string text, CursorPositions ps)
        {
            //sacamos de aquí la posición del cursor para cuando se termine.
            if (tbx.InvokeRequired)
                tbx.Invoke(new CallbackAddOrPutText(AddText), new object[] { tbx, text, ps });
            else
            {
                int curpos = tbx.SelectionStart;
                int seleccionado = tbx.SelectionLength;
                bool atFinal = (curpos + 1 >= tbx.TextLength);
                tbx.Text += text;
                if (seleccionado > 1)
                {
                    tbx.SelectionStart = curpos;
                    tbx.SelectionLength = seleccionado;
                }
                else if ((atFinal && ps == CursorPositions.KeepOrGotoEnd) || ps == CursorPositions.GotoEnd)
                    tbx.SelectionStart = tbx.TextLength + 1;
                else
                    tbx.SelectionStart = curpos;
                tbx.ScrollToCaret();
            }
        }
        public static void PutText(TextBox tbx, string text, CursorPositions ps)
        {
            if (tbx.InvokeRequired)
                tbx.Invoke(new CallbackAddOrPutText(PutText), new object[] { tbx, text, ps });
            else
            {

                int curpos = tbx.SelectionStart;
                int seleccionado = tbx.SelectionLength;
                bool atFinal = (curpos + 1 >= tbx.TextLength);

                tbx.Text = text;
                if ((atFinal && ps == CursorPositions.KeepOrGotoEnd) || ps == CursorPositions.GotoEnd)
                    tbx.SelectionStart = tbx.TextLength + 1;
                else if (curpos <= tbx.TextLength)
                    tbx.SelectionStart = curpos;
                tbx.ScrollToCaret();
            }
        }

        /// <summary>
        /// Pasa una cadena a mayúsculas, y deja el resto tal cual están
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string Capitalize(string s)
        {
            // Return the same string if the source string is null or empty
            if (string.IsNullOrEmpty(s))
                return s;
            else
                return s.Substring(0, 1).ToUpper() + (s.Length > 1 ? s.Substring(1) : "");
        }
        /// <summary>
        /// Genera espacios con un número de cadenas correspondiente.
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public static string GenerarEspacios(int num)
        {
            StringBuilder esp = new StringBuilder();
            for (int i = 0; i < num; i++)
                esp.Append(" ");
            return esp.ToString();
        }

        public static string GetWithInitialZeros(int num, int max)
        {
            //primero extraemos el número de cifras del número máximo
            int ceros = max.ToString().Length;

            //despues vemos cuantas cifras tiene el número normal
            int creales = ceros - num.ToString().Length;
            //generamos los ceros iniciales concatenándolos
            string cinicial="";
            for (int i = 0; i < creales; i++)
                cinicial+="0";

                return cinicial + num.ToString();

            
        }
        public static float GetMp3Duration(string filename)
        {
            float ret;
            WindowsMediaPlayer wplayer = new WindowsMediaPlayer();
            IWMPMedia media;
            media = wplayer.newMedia(filename);
            if (media != null)
            {
                ret = (float)media.duration;
                wplayer.close();
            }
            else
                ret = 0;
            return ret;
        }
        public static float GetMp3Duration2(string filename)
        {
            uint dur;
            //Primero comprobamos si se puede acceder al fichero, es decir si IrrKlang lo entiende

            ISoundEngine engine = new ISoundEngine();
            //cargamos el fichero
            ISoundSource fich = engine.GetSoundSource(filename, true);
            //cargamos la longitud del fichero
            dur = fich.PlayLength;
            engine.RemoveSoundSource(filename);

            return ((float)dur) / 1000;
        }
        public static string QuitaAcentos(string str)
        {
            str = str.Replace("á", "a");
            str = str.Replace("é", "e");
            str = str.Replace("í", "i");
            str = str.Replace("ó", "o");
            str = str.Replace("ú", "u");
            str = str.Replace("Á", "A");
            str = str.Replace("É", "E");
            str = str.Replace("Í", "I");
            str = str.Replace("Ó", "O");
            str = str.Replace("Ú", "U");

            return str;
        }
        /// <summary>
        /// Utilidad para el log de depuración. Ahora que no existe una ventana
        /// el depurador se ha eliminado, con lo que en vez de esto usamos depuradores externos.
        /// </summary>
        /// <param name="text"></param>
        public static void WriteDebugLog(string text)
        {
            try
            {
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// ajusta una cadena a una cantidad determinada de caracteres.
        /// Si tiene más espacios, recorta la cadena. Si tiene menos, añade los espacios necesarios al final de la cadena.
        /// </summary>
        /// <param name="cadena"></param>
        /// <param name="longitud"></param>
        /// <returns></returns>
        public static string AjustaCadena(string cadena, int longitud)
        {
            if (cadena.Length == longitud)
                return cadena;
            else if (cadena.Length > longitud)
                return cadena.Substring(0, longitud);
            else
                return cadena + GenerarEspacios(longitud - cadena.Length);
        }

        /// <summary>
        /// Comprueba que un nombre de fichero sea válido, y le quita los caracteres que no estén permitidos.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetValidFileName(string file)
        {
            return GetValidFileName(file, "");
        }
        /// <summary>
        /// Devuelve un nombre de fichero válido con un máximo de 255 caracteres.
        /// </summary>
        /// <param name="file">El nombre de ficher original</param>
        /// <returns></returns>
        public static string GetValidFileName(string file, string path)
        {
            //Lo primero es comprobar que la ruta no sea demasiado larga

            if (!String.IsNullOrEmpty(path))
            {
                if (path.Length > 240)
                {
                    throw new Exception("El path es demasiado largo para poder guardar ficheros en esta carpeta. Elige una ruta más corta.");
                }


            }
            //Eliminamos los caracteres malos del nombre de fichero
            foreach (char c in Path.GetInvalidFileNameChars())
                file = file.Replace(c.ToString(), "");


            // Verify file name:
            int cantidad = 0;
            if (!String.IsNullOrEmpty(path))
                cantidad = path.Length + file.Length;
            else
                cantidad = file.Length;

            if (cantidad > 247)
            {


                //comprobamos si el fichero tiene extensión
                if (file.Substring(file.Length - 4, 1) == ".")
                {
                    string ext = file.Substring(file.Length - 3, 3);

                    //le quitamos la extensión al fichero de entrada y le añadimos puntos suspensivos, para recortarlo.
                    file = file.Substring(0, (244 - ext.Length) - path.Length);

                    //añadimos la extensión
                    file = file + "...." + ext;

                }
                else
                {
                    //el fichero no tiene extensión. Le quitamos caracteres al final
                    file = file.Substring(0, 245 - path.Length) + "...";
                }

            }

            return file;
        }

        public static string getDefaultBrowser()
        {
            string browser = string.Empty;
            RegistryKey key = null;
            try
            {
                key = Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false);

                //trim off quotes
                if (key == null) return null;
                browser = key.GetValue(null).ToString().ToLower();
                if (!browser.EndsWith("exe"))
                {
                    //get rid of everything after the ".exe"
                    browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                    //hack to fix a couple of browsers that don't include .exe as the extension for sub-processes
                    if (browser.StartsWith("\"")) browser = browser.Substring(1);
                }
            }
            finally
            {
                if (key != null) key.Close();
            }

            if (!File.Exists(browser))
                return "iexplore.exe";
            else
                return browser;

        }
    }

}
