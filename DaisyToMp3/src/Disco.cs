/*
 * Models one disc as a number, an ordered list of Capitulo entries, the Origen and RutaEnZip
 * strings, and an XML node with the namespace manager needed to query it. GetCapituloPorFichero
 * finds a chapter by the name of its audio file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DaisyToMp3
{
    /// <summary>
    /// Clase que representa un Disco Daisy - Aloja capítulos.
    /// </summary>
    public class Disco
    {
        

        #region PROPIEDADES

        #region NumDisco
        private int _num_disco;

        public int NumDisco
        {
            get { return _num_disco; }
            set { _num_disco = value; }
        }
        #endregion

        #region Capitulos
        /// <summary>
        /// The constructor sets this to an empty list, but the public setter can replace it, even
        /// with null.
        /// </summary>
        private List<Capitulo> _capitulos;

        public List<Capitulo> Capitulos
        {
            get { return _capitulos; }
            set { _capitulos = value; }
        }
        #endregion

        #region Origen
        private string _origen;

        public string Origen
        {
            get { return _origen; }
            set { _origen = value; }
        }
        #endregion

        #region RutaEnZip
        private string _rutaEnZip;

        public string RutaEnZip
        {
            get { return _rutaEnZip; }
            set { _rutaEnZip = value; }
        }
        #endregion

        #region NManager
        private System.Xml.XmlNamespaceManager _nManager;

        /// <summary>
        /// Queries against NodoDatosDaisy that use prefixed names need this manager to resolve the
        /// prefixes.
        /// </summary>
        public System.Xml.XmlNamespaceManager NManager
        {
            get { return _nManager; }
            set { _nManager = value; }
        }
        #endregion

        #region NodoDatosDaisy
        private XmlNode _nodoDatosDaisy;

        public XmlNode NodoDatosDaisy
        {
            get { return _nodoDatosDaisy; }
            set { _nodoDatosDaisy = value; }
        }
        #endregion

        #endregion

        #region MÉTODOS PÚBLICOS
        #region GetCapituloPorFichero
        /// <summary>
        /// Devuelve el capítulo correspondiente al fichero pasado como parámetro
        /// </summary>
        /// <param name="fichero"></param>
        /// <returns></returns>
        public Capitulo GetCapituloPorFichero(string fichero)
        {
            // The file name is matched (FicheroMp3 holds a full path for folder books), ignoring
            // case; the first hit wins, so with duplicate file names the earliest chapter is
            // returned, and no match gives null. Every chapter needs a non-null FicheroMp3.
            Capitulo resultado = (from c in Capitulos
                                  where System.IO.Path.GetFileName(c.FicheroMp3).Equals(fichero, StringComparison.InvariantCultureIgnoreCase)
                                  select c).FirstOrDefault();
            return resultado;
        }
        #endregion
        #endregion

        #region Constructores

        public Disco()
        {
            Capitulos = new List<Capitulo>();
        }

        #endregion

    }
}
