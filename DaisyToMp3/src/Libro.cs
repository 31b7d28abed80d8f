/*
 * Metadata record for one audiobook plus its list of discs, each holding chapters. Its helpers
 * walk the discs in list order to count, flatten or search chapters. ToString builds a readable
 * multi-line summary from whichever fields are set. Discos starts null because the empty
 * constructor sets nothing.
 */
using System.Text;
using System.Collections.Generic;
using System;


namespace DaisyToMp3
{
    /// <summary>
    /// Clase con datos referentes a un libro
    /// </summary>
    /// 
    public class Libro
    {

        public Libro()
        {

        }
        private string titulo;

        public string Titulo
        {
            get
            {
                return titulo;
            }
            set
            {
                titulo = value;
            }
        }

        private string autor;

        public string Autor
        {
            get
            {
                return autor;
            }
            set
            {
                autor = value;
            }
        }
        private Nullable<DateTime> fechaCreacion;

        public Nullable<DateTime> FechaCreacion
        {
            get
            {
                return fechaCreacion;
            }
            set
            {
                fechaCreacion = value;
            }
        }
        private string formato;

        public string Formato
        {
            get
            {
                return formato;
            }
            set
            {
                formato = value;
            }
        }

        private string idioma;

        public string Idioma
        {
            get
            {
                return idioma;
            }
            set
            {
                idioma = value;
            }
        }

        private string publicadoPor;

        public string PublicadoPor
        {
            get
            {
                return publicadoPor;
            }
            set
            {
                publicadoPor = value;
            }
        }
        /// <summary>
        /// The duration is kept as a DateTime, and ToString prints only its time-of-day part as
        /// HH:mm:ss.
        /// </summary>
        private Nullable<DateTime> duracion;

        public Nullable<DateTime> Duracion
        {
            get
            {
                return duracion;
            }
            set
            {
                duracion = value;
            }
        }
        private string narrador;

        public string Narrador
        {
            get
            {
                return narrador;
            }
            set
            {
                narrador = value;
            }
        }
        private string edicion;

        public string Edicion
        {
            get
            {
                return edicion;
            }
            set
            {
                edicion = value;
            }
        }

        private string editorial;

        public string Editorial
        {
            get
            {
                return editorial;
            }
            set
            {
                editorial = value;
            }
        }

        /// <summary>
        /// Set independently of Discos; nothing here keeps it equal to Discos.Count.
        /// </summary>
        private int numeroDiscos;

        public int NumeroDiscos
        {
            get
            {
                return numeroDiscos;
            }
            set
            {
                numeroDiscos = value;
            }
        }

        private List<Disco> discos;

        public List<Disco> Discos
        {
            get
            {
                return discos;
            }
            set
            {
                discos = value;
            }
        }

        /// <summary>
        /// Sums Capitulos.Count over every disc, and returns 0 when Discos is null or empty.
        /// Example: discs with 3 and 5 chapters give 8.
        /// </summary>
        public int TotalCapitulos
        {
            get
            {
                int cant = 0;
                if (Discos == null || Discos.Count == 0)
                    return 0;
                foreach (Disco disc in Discos)
                    cant += disc.Capitulos.Count;
                return cant;

            }
        }




        private string identificador;

        public string Identificador
        {
            get
            {
                return identificador;
            }
            set
            {
                identificador = value;
            }
        }
        private string nombreIdentificador;

        public string NombreIdentificador
        {
            get
            {
                return nombreIdentificador;
            }
            set
            {
                nombreIdentificador = value;
            }
        }

        /// <summary>
        /// Adds one line per field that is set, in a fixed order, each ending with
        /// Environment.NewLine. A string counts as set only when it is non-empty, NumeroDiscos only
        /// when it is above 0, and a date only when it has a value. Example: Titulo "A" and
        /// NumeroDiscos 2 give "Título: A" and "Número de cds del libro: 2." on two lines. A book
        /// with nothing set yields an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (!String.IsNullOrEmpty(Titulo))
                sb.Append("Título: " + Titulo + Environment.NewLine);
            if (!String.IsNullOrEmpty(Autor))
                sb.Append("Autor: " + Autor + Environment.NewLine);
            if (!String.IsNullOrEmpty(Formato))
                sb.Append("Formato: " + Formato + Environment.NewLine);
            if (NumeroDiscos > 0)
                sb.Append("Número de cds del libro: " + NumeroDiscos.ToString() + "." + Environment.NewLine);
            if (!String.IsNullOrEmpty(Idioma))
                sb.Append("Idioma: " + Idioma + Environment.NewLine);
            if (Duracion.HasValue)
                sb.Append("Duración: " + Duracion.Value.ToString("HH:mm:ss") + Environment.NewLine);
            if (!String.IsNullOrEmpty(Narrador))
                sb.Append("Narrador: " + Narrador + Environment.NewLine);
            // In a .NET custom format the slashes stand for the current culture's date separator,
            // so the printed date can differ by locale.
            if (FechaCreacion.HasValue)
                sb.Append("Creado el " + FechaCreacion.Value.ToString("dd/MM/yyyy") + Environment.NewLine);
            if (!String.IsNullOrEmpty(Edicion))
                sb.Append("Edición: " + Edicion + Environment.NewLine);
            if (!String.IsNullOrEmpty(Editorial))
                sb.Append("Editorial: " + Editorial + Environment.NewLine);
            if (!String.IsNullOrEmpty(PublicadoPor))
                sb.Append("Publicado por: " + PublicadoPor + Environment.NewLine);

            if (sb.Length > 0)
                return sb.ToString();
            else
                return string.Empty;



        }

        /// <summary>
        /// Asks each disc in order and returns the first chapter found for the file, or null if no
        /// disc has one. Discos must not be null here, since unlike TotalCapitulos this method has
        /// no null check.
        /// </summary>
        public Capitulo GetCapituloPorFichero(string fichero)
        {
            Capitulo cap;
            foreach (Disco disc in Discos)
            {
                cap = disc.GetCapituloPorFichero(fichero);
                if (cap != null)
                    return cap;



            }
            return null;
        }
        /// <summary>
        /// Builds a new list holding every chapter, disc by disc in Discos order, with each disc's
        /// own chapter order kept. It throws on a null Discos, as GetCapituloPorFichero does.
        /// </summary>
        public List<Capitulo> GetTodosCapitulos()
        {
            List<Capitulo> caps = new List<Capitulo>();
            foreach (Disco disc in Discos)
                caps.AddRange(disc.Capitulos);
            return caps;
        }

    }

}
