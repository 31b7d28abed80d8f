/*
 * Tests drive FrmPrincipal against a catalog written as update.xml in a temporary folder, reaching
 * its non-public members by name through Entorno. Each test builds a zip whose only entry is
 * nuevo.txt and copies it as Update.zip next to an empty viejo.txt. The test then checks which
 * files exist after the catalog and its operations run. The miniupdate version attribute picks the
 * path: when it matches the installed version "2.0.0", the minioperations run instead of the
 * normal operations.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AutoUpdater;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace DaisyToMp3.Tests
{
    /// <summary>
    /// El autoactualizador con un catálogo local: muestra los detalles, realiza las operaciones
    /// (las normales o las de la miniactualización de la versión instalada) y al cerrarse borra
    /// update.xml y el fichero descargado.
    /// </summary>
    public class AutoUpdaterTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so the two facts share no files; Dispose deletes
        /// it recursively.
        /// </summary>
        readonly string _dir = Entorno.CarpetaTemporal();

        public AutoUpdaterTests()
        {
            Entorno.Prepara();
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        FrmPrincipal Actualizador(string miniupdate)
        {
            string zip = Path.Combine(_dir, "servidor.zip");
            using (ZipOutputStream zs = new ZipOutputStream(File.Create(zip)))
            {
                // The single entry holds one byte (65), so its appearance after unzipping shows
                // that the unzip operation ran.
                zs.PutNextEntry(new ZipEntry("nuevo.txt"));
                zs.Write(new byte[] { 65 }, 0, 1);
            }
            // El catálogo se lee de update.xml, donde lo deja la descarga.
            File.WriteAllText(Path.Combine(_dir, "update.xml"),
                "<catalog><current><version>2.1.0</version><author>Priverex</author>" +
                "<comments>Novedades.</comments><priority>alta</priority>" +
                "<download url=\"" + new Uri(zip) + "\" />" +
                "<operations><unzip>Update.zip</unzip></operations>" +
                "<miniupdate version=\"" + miniupdate + "\" url=\"" + new Uri(zip) + "\" />" +
                "<minioperations><delete>viejo.txt</delete></minioperations>" +
                "</current></catalog>");
            File.WriteAllText(Path.Combine(_dir, "viejo.txt"), "");
            // Update.zip is the name the unzip operation refers to, and it is also one of the
            // files the close handler is expected to delete.
            File.Copy(zip, Path.Combine(_dir, "Update.zip"));
            // "2.0.0" is the installed version, which the catalog's current version (2.1.0) and
            // miniupdate version are compared against.
            return new FrmPrincipal("2.0.0", "DaisyConverter", _dir, 0, "http://localhost/DaisyConverter.xml", null);
        }

        [Fact]
        public void ActualizacionNormalDescomprimeYAlCerrarBorraLosFicheros()
        {
            FrmPrincipal frm = Actualizador("1.0.0");
            Entorno.Llama(frm, "ProcessXmlCatalog");
            string detalles = ((RichTextBox)Entorno.Lee(frm, "TxtUPdate")).Text;
            Assert.Contains("2.1.0", detalles);
            Assert.Contains("Novedades.\n", detalles);
            // miniupdate stays false because the catalog's miniupdate version "1.0.0" differs from
            // the installed "2.0.0".
            Assert.Equal(false, Entorno.Lee(frm, "miniupdate"));

            // The download extension is set directly before PerformXmlOperations, which then
            // unzips Update.zip into the folder.
            Entorno.Pon(frm, "extension_fich_descarga", "zip");
            Entorno.Llama(frm, "PerformXmlOperations");
            Assert.True(File.Exists(Path.Combine(_dir, "nuevo.txt")));
            // viejo.txt survives because its delete is listed only under minioperations, which
            // this path does not run.
            Assert.True(File.Exists(Path.Combine(_dir, "viejo.txt")));

            // The closed handler is invoked with null sender and arguments, so it must not depend
            // on either.
            Entorno.Llama(frm, "FrmPrincipal_FormClosed", null, null);
            Assert.False(File.Exists(Path.Combine(_dir, "update.xml")));
            Assert.False(File.Exists(Path.Combine(_dir, "Update.zip")));
        }

        [Fact]
        public void MiniactualizacionDeLaVersionInstaladaHaceLasMinioperaciones()
        {
            FrmPrincipal frm = Actualizador("2.0.0");
            Entorno.Llama(frm, "ProcessXmlCatalog");
            // Here the miniupdate version equals the installed one, so the flag is true.
            Assert.Equal(true, Entorno.Lee(frm, "miniupdate"));

            Entorno.Llama(frm, "PerformXmlOperations");
            Assert.False(File.Exists(Path.Combine(_dir, "viejo.txt")));
            // nuevo.txt being absent shows the normal unzip operation was skipped on the
            // miniupdate path.
            Assert.False(File.Exists(Path.Combine(_dir, "nuevo.txt")));
        }
    }
}
