/*
 * Resultado de una operación asíncrona de las herramientas externas (ffmpeg, mp3wrap).
 * SetAsCompleted guarda la excepción, marca el resultado como completado,
 * activa el evento de espera y llama al callback.
 */
using System;
using System.Threading;

namespace DaisyToMp3
{
    public class AsyncResult : IAsyncResult
    {
        private readonly AsyncCallback _callback;
        private readonly object _state;
        private readonly ManualResetEvent _evento = new ManualResetEvent(false);
        private bool _completado;
        private bool _sincrono;
        private Exception _excepcion;

        public AsyncResult(AsyncCallback callback, object state)
        {
            _callback = callback;
            _state = state;
        }

        public void SetAsCompleted(Exception exception, bool completedSynchronously)
        {
            _excepcion = exception;
            _sincrono = completedSynchronously;
            _completado = true;
            _evento.Set();
            if (_callback != null) _callback(this);
        }

        public object AsyncState
        {
            get { return _state; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return _evento; }
        }

        public bool CompletedSynchronously
        {
            get { return _sincrono; }
        }

        public bool IsCompleted
        {
            get { return _completado; }
        }
    }
}
