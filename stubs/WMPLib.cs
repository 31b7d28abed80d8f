/*
 * Sustituto de WMPLib, la biblioteca COM del Reproductor de Windows Media, que no existe en esta
 * plataforma. Solo tiene lo que usa Utils.GetMp3Duration: newMedia devuelve un IWMPMedia cuya
 * duración, en segundos, se calcula de verdad leyendo el mp3 con NLayer.
 */
using System;

namespace WMPLib
{
    public interface IWMPMedia
    {
        double duration { get; }
    }

    public class WindowsMediaPlayer
    {
        private class Media : IWMPMedia
        {
            public double duration { get; set; }
        }

        public IWMPMedia newMedia(string bstrURL)
        {
            using (NLayer.MpegFile mp3 = new NLayer.MpegFile(bstrURL))
            {
                return new Media { duration = mp3.Duration.TotalSeconds };
            }
        }

        public void close()
        {
        }
    }
}
