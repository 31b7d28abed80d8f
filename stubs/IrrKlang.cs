/*
 * Sustituto de irrKlang.NET, la biblioteca de sonido nativa, que no se puede conseguir aquí.
 * Solo tiene lo que usa el programa. Hace las veces del dispositivo de sonido: Play2D escribe en
 * la consola una línea con el fichero en lugar de sonar. PlayLength, en milisegundos, se calcula
 * de verdad como en el sustituto de WMPLib.
 */
using System;

namespace IrrKlang
{
    public class ISoundSource
    {
        public uint PlayLength { get; internal set; }
    }

    public class ISoundEngine
    {
        public void Play2D(string soundFilename)
        {
            Console.WriteLine("IrrKlang: reproduciendo " + soundFilename);
        }

        public ISoundSource GetSoundSource(string soundName, bool addIfNotFound)
        {
            double segundos = new WMPLib.WindowsMediaPlayer().newMedia(soundName).duration;
            return new ISoundSource { PlayLength = (uint)(segundos * 1000) };
        }

        public void RemoveSoundSource(string name)
        {
        }
    }
}
