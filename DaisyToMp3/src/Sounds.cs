/*
 * Reproduce los sonidos de aviso del programa (tic, pasar página) con IrrKlang.
 */
using IrrKlang;

namespace DaisyToMp3
{
    public static class Sounds
    {
        private static ISoundEngine _engine;

        public static void PlaySound(string file)
        {
            if (_engine == null) _engine = new ISoundEngine();
            _engine.Play2D(file);
        }
    }
}
