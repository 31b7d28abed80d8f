/*
 * Parameterless exception type adding no data beyond the base Exception.
 */
using System;

namespace DaisyToMp3
{
    public class CancelException : Exception
    {
        public CancelException():base()
        {
        }

    }
}
