/*
 * Tests run FrmMain's conversion methods by name on a three-chapter DAISY book built in a
 * temporary folder, and check the output files. Mp3 checks read the trailing 128-byte ID3v1.1
 * block byte by byte, with the layout Id3Tag11 writes. Mp4 and m4b checks parse ffprobe's flat
 * key=value output. Other facts cover zip layout detection, cancellation, books split over two
 * CDs, chapters without audio and missing or failing external tools. Each instance owns its folder
 * and form, and Dispose releases both.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DaisyToMp3.Tests
{
    /// <summary>
    /// Las conversiones de FrmMain (bw_DoWork llama a ConvertAMp3OMp4 o ConvertAM4b) sobre un libro
    /// DAISY de tres capítulos, con las herramientas de External.
    /// </summary>
    public class ConversionTests : IDisposable
    {
        readonly string _dir = Entorno.CarpetaTemporal();
        readonly string _libro;
        readonly string _destino;
        readonly FrmMain _frm;

        public ConversionTests()
        {
            Entorno.Prepara();
            _libro = Path.Combine(_dir, "fuente", "libro");
            _destino = Path.Combine(_dir, "destino");
            Directory.CreateDirectory(_destino);
            Entorno.CreaLibro(_libro, "ID-1");
            _frm = Entorno.Formulario();
        }

        public void Dispose()
        {
            _frm.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// With -of flat, ffprobe prints lines such as tags.album="...", which the assertions
        /// search as plain substrings.
        /// </summary>
        static string Ffprobe(string fichero, string mostrar)
        {
            return Entorno.Ejecuta("ffprobe", "-v error " + mostrar + " -of flat \"" + fichero + "\"");
        }

        [Fact]
        public void Mp3DesdeCarpetaCopiaLosCapitulosConSuEtiquetaId3v11()
        {
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Folder, Conversion.ConvertTypes.Mp3, _destino, _libro);
            Entorno.Llama(_frm, "ConvertAMp3OMp4", c);

            for (int n = 1; n <= 3; n++)
            {
                // Output files are named "<number>. <chapter name>.mp3", for example "2. Capítulo
                // 2.mp3".
                byte[] datos = File.ReadAllBytes(Path.Combine(_destino, n + ". Capítulo " + n + ".mp3"));
                byte[] tag = datos.Skip(datos.Length - 128).ToArray();
                Encoding enc = Encoding.GetEncoding(1252);
                Assert.Equal("TAG", enc.GetString(tag, 0, 3));
                // TrimEnd strips the zero padding of each fixed-width field; the year needs no
                // trim because "2020" fills all four bytes.
                Assert.Equal(n + ". Capítulo " + n, enc.GetString(tag, 3, 30).TrimEnd('\0'));
                Assert.Equal("Ana Autora", enc.GetString(tag, 33, 30).TrimEnd('\0'));
                Assert.Equal("El libro de prueba", enc.GetString(tag, 63, 30).TrimEnd('\0'));
                Assert.Equal("2020", enc.GetString(tag, 93, 4));
                // A zero at offset 125 marks v1.1, which makes offset 126 the track number; 12 at
                // offset 127 is Generos.Other.
                Assert.Equal(0, tag[125]);
                Assert.Equal(n, tag[126]);
                Assert.Equal(12, tag[127]);
                // La etiqueta anterior se quita: el fichero es el original más los 128 bytes
                Assert.Equal(new FileInfo(Path.Combine(_libro, "cap" + n + ".mp3")).Length + 128, datos.Length);
            }
            // FicherosDaisy ends up with one entry per converted chapter.
            Assert.Equal(3, c.FicherosDaisy.Count);
        }

        [Fact]
        public void Mp4DesdeZipConvierteCadaCapituloAAacEtiquetado()
        {
            string zip = Entorno.CreaZip(Path.Combine(_dir, "libro.zip"), Path.Combine(_dir, "fuente"));
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Zip, Conversion.ConvertTypes.Mp4, _destino, zip);
            // The chapter count is already known from the zip before any conversion runs.
            Assert.Equal(3, c.Libro.TotalCapitulos);
            Entorno.Llama(_frm, "ConvertAMp3OMp4", c);

            Assert.Equal(new[] { "1. Capítulo 1.mp4", "2. Capítulo 2.mp4", "3. Capítulo 3.mp4" },
                Directory.GetFiles(_destino).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            string info = Ffprobe(Path.Combine(_destino, "2. Capítulo 2.mp4"), "-show_streams -show_format");
            Assert.Contains("codec_name=\"aac\"", info);
            Assert.Contains("tags.album=\"El libro de prueba\"", info);
            Assert.Contains("tags.artist=\"Ana Autora\"", info);
            // The track tag is written as number over total, so chapter 2 of 3 gives "2/3".
            Assert.Contains("tags.track=\"2/3\"", info);
        }

        [Fact]
        public void M4bDesdeCarpetaUneLosCapitulosConSusTiempos()
        {
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Folder, Conversion.ConvertTypes.M4b, _destino, _libro);
            // mp3wrap nombra cada fichero que une: así se sabe qué capítulo se está uniendo
            Assert.Equal(2, c.Libro.GetCapituloPorFichero("cap2.mp3").Num);
            Entorno.Llama(_frm, "ConvertAM4b", c);

            Assert.Equal(new[] { "El libro de prueba.m4b" }, Directory.GetFiles(_destino).Select(Path.GetFileName).ToArray());
            string m4b = Path.Combine(_destino, "El libro de prueba.m4b");
            string capitulos = Ffprobe(m4b, "-show_chapters");
            Assert.Contains("chapters.chapter.2.tags.title=\"Capítulo 3\"", capitulos);
            // Each start_time value is the text between the first pair of quotes, parsed with the
            // invariant culture so the decimal point reads the same under any locale.
            double[] inicios = capitulos.Split('\n').Where(l => l.Contains(".start_time=")).Select(l => double.Parse(l.Split('"')[1], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(3, inicios.Length);
            // With precision 0, values are compared after rounding to whole seconds, so starts of
            // 0, 2 and 5 mean chapters of about 2 and 3 seconds.
            Assert.Equal(0, inicios[0], 0);
            Assert.Equal(2, inicios[1], 0);
            Assert.Equal(5, inicios[2], 0);
            Assert.Contains("tags.title=\"El libro de prueba\"", Ffprobe(m4b, "-show_format"));
        }

        [Fact]
        public void FfmpegAvisaDelAvanceDeLaConversion()
        {
            Ffmpeg f = new Ffmpeg();
            int ultimo = 0;
            // The handler keeps only the latest percentage, so the range check needs the last
            // notification to land between 50 and 100.
            f.ConvertProgressChanged += p => ultimo = p;
            f.ConvertFile(Path.Combine(_libro, "cap3.mp3"), Path.Combine(_destino, "cap3.mp4"));
            Assert.InRange(ultimo, 50, 100);
        }

        [Fact]
        public void CancelarDuranteLaExtraccionBorraLoEscritoYLanzaCancelException()
        {
            string zip = Entorno.CreaZip(Path.Combine(_dir, "libro.zip"), Path.Combine(_dir, "fuente"));
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Zip, Conversion.ConvertTypes.Mp3, _destino, zip);
            // The cancel flag is set before the call, so the conversion stops during zip
            // extraction, throws CancelException and leaves the destination empty.
            Entorno.Pon(_frm, "_cancelado", true);

            Assert.Throws<CancelException>(() => Entorno.Llama(_frm, "ConvertAMp3OMp4", c));
            Assert.Empty(Directory.GetFiles(_destino));
        }

        [Fact]
        public void LibroEnDosCdsNumeraLosCapitulosSeguidos()
        {
            string cd1 = Path.Combine(_dir, "cd1"), cd2 = Path.Combine(_dir, "cd2");
            Entorno.CreaLibro(cd1, "ID-2", "1 of 2");
            Entorno.CreaLibro(cd2, "ID-2", "2 of 2", 4);
            // Both folders carry the same identifier, ID-2, and are passed together as one
            // conversion.
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Folder, Conversion.ConvertTypes.Mp3, _destino, cd1, cd2);
            // Numbering continues across the two folders instead of restarting at 1 on the second
            // CD.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, c.Libro.GetTodosCapitulos().Select(x => x.Num).ToArray());
            Entorno.Llama(_frm, "ConvertAMp3OMp4", c);
            Assert.True(File.Exists(Path.Combine(_destino, "6. Capítulo 6.mp3")));
        }

        [Fact]
        public void ElZipDebeTenerUnSoloNccEnLaRaizOEnUnaCarpeta()
        {
            // The array lets the out parameter come back in args[1]: a zip made from fuente holds
            // the book under libro/, while a zip made from the book folder holds ncc.html at its
            // root.
            object[] args = { Entorno.CreaZip(Path.Combine(_dir, "libro.zip"), Path.Combine(_dir, "fuente")), null };
            Assert.Equal(FrmMain.ZipNCCResults.OK, Entorno.Llama(_frm, "GetNccFileFromZip", args));
            Assert.Equal("libro/ncc.html", args[1]);
            args = new object[] { Entorno.CreaZip(Path.Combine(_dir, "plano.zip"), _libro), null };
            Assert.Equal(FrmMain.ZipNCCResults.OK, Entorno.Llama(_frm, "GetNccFileFromZip", args));
            Assert.Equal("ncc.html", args[1]);
            // A zip of the empty destination folder gives NotFound; adding a second book under
            // fuente gives MultipleNCC.
            Assert.Equal(FrmMain.ZipNCCResults.NotFound, Entorno.Llama(_frm, "GetNccFileFromZip", Entorno.CreaZip(Path.Combine(_dir, "vacio.zip"), _destino), null));
            Entorno.CreaLibro(Path.Combine(_dir, "fuente", "otro"), "ID-3");
            Assert.Equal(FrmMain.ZipNCCResults.MultipleNCC, Entorno.Llama(_frm, "GetNccFileFromZip", Entorno.CreaZip(Path.Combine(_dir, "dos.zip"), Path.Combine(_dir, "fuente")), null));
        }

        [Fact]
        public void ZipSinComprimirConElLibroEnLaRaizSeConvierteAMp3YAM4b()
        {
            string zip = Entorno.CreaZip(Path.Combine(_dir, "guardado.zip"), _libro, true);
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Zip, Conversion.ConvertTypes.Mp3, _destino, zip);
            Assert.Equal(3, c.Libro.TotalCapitulos);
            Entorno.Llama(_frm, "ConvertAMp3OMp4", c);
            Assert.Equal(3, Directory.GetFiles(_destino, "*.mp3").Length);

            // A separate destination keeps the m4b check apart from the mp3 files already written.
            string m4b = Path.Combine(_dir, "m4b");
            Directory.CreateDirectory(m4b);
            Entorno.Llama(_frm, "ConvertAM4b", Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Zip, Conversion.ConvertTypes.M4b, m4b, zip));
            Assert.True(File.Exists(Path.Combine(m4b, "El libro de prueba.m4b")));
        }

        [Fact]
        public void UnEncabezadoSinAudioNoDaCapituloYLosDemasSiguen()
        {
            // Chapter 2's smil is replaced by a sequence holding only a text reference and no
            // audio, so that heading yields no chapter and chapters 1 and 3 remain.
            File.WriteAllText(Path.Combine(_libro, "cap2.smil"), "<smil><body><seq dur=\"3.000s\"><par><text src=\"ncc.html#h2\" id=\"t2\"/></par></seq></body></smil>");
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Folder, Conversion.ConvertTypes.Mp3, _destino, _libro);
            Assert.Equal(new[] { "Capítulo 1", "Capítulo 3" }, c.Libro.GetTodosCapitulos().Select(x => x.Nombre).ToArray());
        }

        [Fact]
        public void M4bSinMp3WrapTerminaConSuError()
        {
            string mp3wrap = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External", "mp3wrap.exe");
            Conversion c = Entorno.PreparaConversion(_frm, Conversion.DaisyTypes.Folder, Conversion.ConvertTypes.M4b, _destino, _libro);
            // mp3wrap.exe is renamed so the m4b conversion cannot find it; the finally block
            // restores it even if the assertion fails, so later tests still have the tool.
            File.Move(mp3wrap, mp3wrap + ".no");
            try
            {
                Assert.ThrowsAny<Exception>(() => Entorno.Llama(_frm, "ConvertAM4b", c));
            }
            finally
            {
                File.Move(mp3wrap + ".no", mp3wrap);
            }
        }

        [Fact]
        public void Mp4tagsYMp4chapsDevuelvenElErrorDeLaHerramienta()
        {
            string error;
            // ncc.html is not an mp4, so both helpers return false with an error text that names
            // the tool that failed.
            string noEsMp4 = Path.Combine(_libro, "ncc.html");
            Assert.False(Id3Tag2.SetMp4Tag(noEsMp4, new Id3Tag2 { songTitle = "Título" }, out error));
            Assert.Contains("mp4tags.exe", error);
            Assert.False(Mp4Chaps.ConvertMp4ChaptersToQuickTimes(noEsMp4, out error));
            Assert.Contains("mp4chaps.exe", error);
        }
    }
}
