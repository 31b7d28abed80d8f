/*
 * Holds the settings and running state of one book conversion in a single mutable object. That
 * state covers the book's metadata, the target format, whether the source is a zip or a folder,
 * the source and copied file lists, the current step, the destination path, how a multi-CD book is
 * handled and which CD is current. Every member is a plain property over a private field with no
 * validation, so callers read and write it freely while the conversion proceeds. Only the
 * constructor sets anything up.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
namespace DaisyToMp3
{
    public class Conversion
    {
        public enum ConvertTypes
        {
            Mp3,
            Mp4,
            M4b

        }

        public enum DaisyTypes
        {
            Zip, Folder
        }
        /// <summary>
        /// These steps are only labels for Paso, and nothing here advances them, so the code
        /// driving a conversion must set Paso itself. A new Conversion starts at GettingInfo, the
        /// value 0.
        /// </summary>
        public enum Pasos
        {
            GettingInfo,
            FindingDaisy,
            FindingDestination,
            CoppingMp3s,
            ConvertingFilesToMp4,
            WrappingMp3s,
            ConvertingWrappedToMp4,
            CreatingChaptersFromDaisy,
            ApplyChaptersToMp4,
            ChangeChaptersToQuickTime,
            TagginMp4,
            RenamingMp4ToM4b
        }

        /// <summary>
        /// Completa is 0, so it is the value of MultipartConversionType on a new object until a
        /// caller changes it.
        /// </summary>
        public enum MultipartConversionTypes
        {
            Completa,
            SoloUnCD
        }
        private Libro libro;

        public Libro Libro
        {
            get
            {
                return libro;
            }
            set
            {
                libro = value;
            }
        }

        /// <summary>
        /// Stays Guid.Empty until a caller assigns one.
        /// </summary>
        private Guid identificadorLibro;

        public Guid IdentificadorLibro
        {
            get
            {
                return identificadorLibro;
            }
            set
            {
                identificadorLibro = value;
            }
        }


        private ConvertTypes convertTo;

        public ConvertTypes ConvertTo
        {
            get
            {
                return convertTo;
            }
            set
            {
                convertTo = value;
            }
        }


        private DaisyTypes daisyType;

        public DaisyTypes DaisyType
        {
            get
            {
                return daisyType;
            }
            set
            {
                daisyType = value;
            }
        }


        /// <summary>
        /// TotalFicheros and Errores are plain counters with no bounds. Nothing here keeps them in
        /// step with the file lists, so callers must update them.
        /// </summary>
        private int totalFicheros;

        public int TotalFicheros
        {
            get
            {
                return totalFicheros;
            }
            set
            {
                totalFicheros = value;
            }
        }


        private int errores;

        public int Errores
        {
            get
            {
                return errores;
            }
            set
            {
                errores = value;
            }
        }


        private bool etiquetado;

        public bool Etiquetado
        {
            get
            {
                return etiquetado;
            }
            set
            {
                etiquetado = value;
            }
        }
        private bool divididoEnCapitulos;

        public bool DivididoEnCapitulos
        {
            get
            {
                return divididoEnCapitulos;
            }
            set
            {
                divididoEnCapitulos = value;
            }
        }


        /// <summary>
        /// Starts as an empty list from the constructor, but the setter accepts null. Code reading
        /// it cannot assume non-null once a caller has replaced it.
        /// </summary>
        private List<string> ficherosDaisy;

        public List<string> FicherosDaisy
        {
            get
            {
                return ficherosDaisy;
            }
            set
            {
                ficherosDaisy = value;
            }
        }


        private List<string> ficherosCopiados;

        public List<string> FicherosCopiados
        {
            get
            {
                return ficherosCopiados;
            }
            set
            {
                ficherosCopiados = value;
            }
        }

        private Pasos paso;

        public Pasos Paso
        {
            get
            {
                return paso;
            }
            set
            {
                paso = value;
            }
        }
        private string destino;

        public string Destino
        {
            get
            {
                return destino;
            }
            set
            {
                destino = value;
            }
        }

        private MultipartConversionTypes multipartConversionType;

        public MultipartConversionTypes MultipartConversionType
        {
            get
            {
                return multipartConversionType;
            }
            set
            {
                multipartConversionType = value;
            }
        }

        private int cdActual;

        public int CDActual
        {
            get
            {
                return cdActual;
            }
            set
            {
                cdActual = value;
            }
        }

    /// <summary>
    /// Creates Libro and both lists up front, so a fresh object never hands them out as null.
    /// Libro's own Discos is still null at this point, so GetTodosCapitulos and
    /// GetCapituloPorFichero throw until discs are assigned.
    /// </summary>
    public Conversion()
        {
            this.Libro = new Libro();
            FicherosCopiados = new List<string>();
            FicherosDaisy = new List<string>();

        }
    }
}
