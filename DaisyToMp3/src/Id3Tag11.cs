/*
 * Etiqueta ID3v1.1 de un fichero mp3: el bloque de 128 bytes que empieza por "TAG" al final del
 * fichero. Los textos van en Windows-1252, recortados o rellenos con ceros hasta su ancho.
 */
using System.IO;
using System.Text;

namespace DaisyToMp3
{
    public class Id3Tag11
    {
        /// <summary>
        /// Géneros ID3v1 (solo los que usa el programa)
        /// </summary>
        public enum Generos
        {
            Other = 12
        }

        private string _titulo;
        public string Titulo
        {
            get { return _titulo; }
            set { _titulo = value; }
        }
        private string _artista;
        public string Artista
        {
            get { return _artista; }
            set { _artista = value; }
        }
        private string _album;
        public string Album
        {
            get { return _album; }
            set { _album = value; }
        }
        private string _comentario;
        public string Comentario
        {
            get { return _comentario; }
            set { _comentario = value; }
        }
        private int _ano;
        public int Ano
        {
            get { return _ano; }
            set { _ano = value; }
        }
        private int _pista;
        public int Pista
        {
            get { return _pista; }
            set { _pista = value; }
        }
        private Generos _genero;
        public Generos Genero
        {
            get { return _genero; }
            set { _genero = value; }
        }

        /// <summary>
        /// Quita la etiqueta ID3v1 del final del fichero, si la tiene
        /// </summary>
        public static void RemoveId3tag(string file)
        {
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
            {
                if (fs.Length < 128) return;
                byte[] cabecera = new byte[3];
                fs.Seek(-128, SeekOrigin.End);
                fs.Read(cabecera, 0, 3);
                if (Encoding.ASCII.GetString(cabecera) == "TAG") fs.SetLength(fs.Length - 128);
            }
        }

        /// <summary>
        /// Añade la etiqueta ID3v1.1 al final del fichero
        /// </summary>
        public static void SetId3Tag(Id3Tag11 tag, string file)
        {
            MemoryStream ms = new MemoryStream(128);
            EscribeTexto(ms, "TAG", 3);
            EscribeTexto(ms, tag.Titulo, 30);
            EscribeTexto(ms, tag.Artista, 30);
            EscribeTexto(ms, tag.Album, 30);
            EscribeTexto(ms, tag.Ano > 0 ? tag.Ano.ToString() : null, 4);
            EscribeTexto(ms, tag.Comentario, 28);
            ms.WriteByte(0);
            ms.WriteByte((byte)tag.Pista);
            ms.WriteByte((byte)tag.Genero);
            using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write))
            {
                ms.WriteTo(fs);
            }
        }

        private static void EscribeTexto(Stream s, string texto, int longitud)
        {
            byte[] campo = new byte[longitud];
            if (!string.IsNullOrEmpty(texto))
            {
                byte[] bytes = Encoding.GetEncoding(1252).GetBytes(texto);
                System.Array.Copy(bytes, campo, System.Math.Min(bytes.Length, longitud));
            }
            s.Write(campo, 0, longitud);
        }
    }
}
