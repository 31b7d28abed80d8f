/*
 * Switches LanManager to the English resource and has the main form reapply its texts through its
 * private AjustaIdiomaInterfaz. It then gathers the text of every top-level control, every
 * top-level menu item and each item one level below it. It expects the English exit label and no
 * placeholder text containing "Language key".
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DaisyToMp3.Tests
{
    /// <summary>
    /// Cambiar de idioma vuelve a poner todos los textos de la ventana principal desde el fichero
    /// del idioma elegido.
    /// </summary>
    public class IdiomaTests
    {
        [Fact]
        public void ElInglesTraduceLaVentanaPrincipalSinClavesQueFalten()
        {
            Entorno.Prepara();
            Entorno.CargaIdioma(typeof(FrmMain), "DaisyToMp3.XmlResources.lan_en-US.xml");
            try
            {
                using (FrmMain frm = new FrmMain())
                {
                    Entorno.Llama(frm, "AjustaIdiomaInterfaz");
                    MenuStrip menu = (MenuStrip)Entorno.Lee(frm, "AppMenu");
                    string[] textos = frm.Controls.Cast<Control>().Select(c => c.Text)
                        .Concat(menu.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>().Concat(new[] { m })).Select(m => m.Text)).ToArray();
                    Assert.Contains("E&xit", textos);
                    Assert.DoesNotContain(textos, t => t.Contains("Language key"));
                    Assert.NotNull(LanManager.GetAuthorInfo());
                }
            }
            finally
            {
                // Puts Spanish back even when an assertion fails, since the language lives in
                // static fields that every later test shares.
                Entorno.CargaIdioma(typeof(FrmMain), "DaisyToMp3.XmlResources.lan_es-ES.xml");
            }
        }
    }
}
