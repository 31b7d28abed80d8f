/*
 * Holds one chapter's number, name, audio file name and duration as plain settable fields, with no
 * checks on any of them.
 */
namespace DaisyToMp3
{
    /// <summary>
    /// Clase que representa un capítulo de un disco Daisy.
    /// </summary>
    public class Capitulo
    {
        private int _num;

        public int Num
        {
            get { return _num; }
            set { _num = value; }
        }

        private string _nombre;

        public string Nombre
        {
            get { return _nombre; }
            set { _nombre = value; }
        }

        /// <summary>
        /// Disco.GetCapituloPorFichero compares this value ignoring case, so it must not be null
        /// for chapters added to a Disco.
        /// </summary>
        private string _ficheroMp3;

        public string FicheroMp3
        {
            get { return _ficheroMp3; }
            set { _ficheroMp3 = value; }
        }

        private float _duracion;

        public float Duracion
        {
            get { return _duracion; }
            set { _duracion = value; }
        }
    }
}
