using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

// Los formularios se crean en un solo hilo: libgdiplus de Mono falla (SIGSEGV) si dos clases de
// prueba miden texto a la vez.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DaisyToMp3.Tests
{
    /// <summary>
    /// Lo que necesitan las pruebas para recorrer el código del programa: las carpetas External y
    /// dtd junto a Application.StartupPath (la del host de pruebas), los textos del idioma cargados
    /// en LanManager, libros DAISY de prueba y llamadas a los métodos privados de los formularios.
    /// </summary>
    public static class Entorno
    {
        const BindingFlags Todos = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly string Salida = AppDomain.CurrentDomain.BaseDirectory;

        static Entorno()
        {
            foreach (string nombre in new[] { "External", "dtd", "autoupdater.exe" })
            {
                Ejecuta("ln", "-sfn \"" + Path.Combine(Salida, nombre) + "\" \"" + Path.Combine(Application.StartupPath, nombre) + "\"");
            }
            CargaIdioma(typeof(FrmMain), "DaisyToMp3.XmlResources.lan_es-ES.xml");
            CargaIdioma(typeof(AutoUpdater.FrmPrincipal), "AutoUpdater.XmlResources.lan_es-ES.xml");
        }

        public static void Prepara() { }

        /// <summary>
        /// Carga un idioma en el LanManager del ensamblado del tipo dado, como haría GetText con
        /// los recursos del ensamblado de entrada (que aquí es el host de pruebas).
        /// </summary>
        public static void CargaIdioma(Type tipoDelPrograma, string recurso)
        {
            Type lan = tipoDelPrograma.Assembly.GetTypes().Single(t => t.Name == "LanManager");
            XmlDocument doc = new XmlDocument();
            doc.Load(tipoDelPrograma.Assembly.GetManifestResourceStream(recurso));
            lan.GetField("_node", Todos).SetValue(null, doc.SelectSingleNode("language"));
            lan.GetField("_lanName", Todos).SetValue(null, recurso.Substring(recurso.Length - 9, 5));
            lan.GetField("_loaded", Todos).SetValue(null, true);
        }

        public static object Llama(object obj, string metodo, params object[] args)
        {
            Type t = obj as Type ?? obj.GetType();
            MethodInfo m = t.GetMethods(Todos).Single(x => x.Name == metodo && x.GetParameters().Length == args.Length);
            try
            {
                return m.Invoke(obj is Type ? null : obj, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static void Pon(object obj, string campo, object valor)
        {
            obj.GetType().GetField(campo, Todos).SetValue(obj, valor);
        }

        public static object Lee(object obj, string campo)
        {
            return obj.GetType().GetField(campo, Todos).GetValue(obj);
        }

        public static string Ejecuta(string programa, string argumentos)
        {
            ProcessStartInfo psi = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(programa + " " + argumentos + " terminó con " + p.ExitCode);
                return salida;
            }
        }

        public static string CarpetaTemporal()
        {
            string dir = Path.Combine(Path.GetTempPath(), "daisytest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Escribe un libro DAISY 2.02 de tres capítulos de 2, 3 y 4 segundos: ncc.html con su doctype
        /// XHTML 1.0, tres smil y tres mp3. Los capítulos se llaman "Capítulo n" desde primerCapitulo.
        /// </summary>
        public static void CreaLibro(string dir, string identificador, string setInfo = null, int primerCapitulo = 1)
        {
            Directory.CreateDirectory(dir);
            StringBuilder cuerpo = new StringBuilder();
            for (int i = 1; i <= 3; i++)
            {
                Ejecuta("ffmpeg", "-v error -y -f lavfi -i sine=frequency=" + (300 + 100 * i) + ":duration=" + (i + 1) + " -ac 1 -ar 22050 -b:a 32k \"" + Path.Combine(dir, "cap" + i + ".mp3") + "\"");
                File.WriteAllText(Path.Combine(dir, "cap" + i + ".smil"),
                    "<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n<smil><body><seq dur=\"" + (i + 1) + ".000s\"><par endsync=\"last\">" +
                    "<text src=\"ncc.html#h" + i + "\" id=\"t" + i + "\"/>\n<audio src=\"cap" + i + ".mp3\" clip-begin=\"npt=0.000s\" clip-end=\"npt=" + (i + 1) + ".000s\" id=\"a" + i + "\"/>" +
                    "</par></seq></body></smil>\n");
                cuerpo.Append("<h1 id=\"h" + i + "\"><a href=\"cap" + i + ".smil#t" + i + "\">Capítulo " + (primerCapitulo + i - 1) + "</a></h1>\n");
            }
            File.WriteAllText(Path.Combine(dir, "ncc.html"),
                "<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n" +
                "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\n" +
                "<html xmlns=\"http://www.w3.org/1999/xhtml\">\n<head>\n<title>El libro de prueba</title>\n" +
                "<meta name=\"dc:title\" content=\"El libro de prueba\" />\n<meta name=\"dc:creator\" content=\"Ana Autora\" />\n" +
                "<meta name=\"dc:date\" content=\"2020-05-04\" />\n<meta name=\"dc:identifier\" content=\"" + identificador + "\" />\n" +
                (setInfo == null ? "" : "<meta name=\"ncc:setInfo\" content=\"" + setInfo + "\" />\n") +
                "</head>\n<body>\n" + cuerpo + "</body>\n</html>\n", Encoding.GetEncoding(1252));
        }

        /// <summary>
        /// Mete en un zip lo que hay dentro de la carpeta raíz, con sus subcarpetas; sinComprimir
        /// guarda las entradas tal cual (Stored), como suelen ir los mp3
        /// </summary>
        public static string CreaZip(string zip, string raiz, bool sinComprimir = false)
        {
            if (!sinComprimir)
            {
                new FastZip().CreateZip(zip, raiz, true, null);
                return zip;
            }
            using (ZipFile zf = ZipFile.Create(zip))
            {
                zf.BeginUpdate();
                foreach (string f in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories))
                    zf.Add(new StaticDiskDataSource(f), f.Substring(raiz.Length + 1), CompressionMethod.Stored);
                zf.CommitUpdate();
            }
            return zip;
        }

        /// <summary>
        /// Prepara la conversión como IniciarProceso tras GetXmlDaisy: los datos del libro, sus
        /// discos y, con ObtenerCapitulosDisco del formulario, sus capítulos.
        /// </summary>
        public static Conversion PreparaConversion(FrmMain frm, Conversion.DaisyTypes tipo, Conversion.ConvertTypes destinoTipo, string destino, params string[] origenes)
        {
            Conversion c = new Conversion { DaisyType = tipo, ConvertTo = destinoTipo, Destino = destino };
            c.Libro.Titulo = "El libro de prueba";
            c.Libro.Autor = "Ana Autora";
            c.Libro.FechaCreacion = new DateTime(2020, 5, 4);
            c.Libro.NumeroDiscos = origenes.Length;
            c.Libro.Discos = origenes.Select((o, i) => new Disco { NumDisco = i + 1 }).ToList();
            int numCapitulos = 0;
            for (int i = 0; i < origenes.Length; i++)
            {
                Disco dc = c.Libro.Discos[i];
                string texto;
                if (tipo == Conversion.DaisyTypes.Zip)
                {
                    object[] args = { origenes[i], null };
                    Llama(frm, "GetNccFileFromZip", args);
                    string ncc = (string)args[1];
                    dc.Origen = origenes[i];
                    dc.RutaEnZip = ncc.Substring(0, ncc.IndexOf("/") + 1);
                    texto = (string)Llama(frm, "GetFileTextFromZip", new ZipFile(origenes[i]), ncc);
                }
                else
                {
                    dc.Origen = origenes[i];
                    texto = File.ReadAllText(Path.Combine(origenes[i], "ncc.html"), Encoding.GetEncoding(1252));
                }
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(texto);
                dc.NManager = new XmlNamespaceManager(doc.NameTable);
                dc.NManager.AddNamespace("ns1", "http://www.w3.org/1999/xhtml");
                dc.NodoDatosDaisy = doc.SelectSingleNode("//ns1:html/ns1:body", dc.NManager);
                Llama(frm, "ObtenerCapitulosDisco", c, dc, numCapitulos);
                numCapitulos += dc.Capitulos.Count;
            }
            return c;
        }

        public static FrmMain Formulario()
        {
            FrmMain frm = new FrmMain();
            Pon(frm, "_bw", new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true });
            return frm;
        }
    }
}
