using System.Runtime.Serialization;

namespace DaisyToMp3.QuamelioReporting
{
    /// <summary>
    /// Fallo genérico que devuelve el servicio de reports (contrato Operaciones)
    /// </summary>
    [DataContract]
    public class GenericException
    {
    }
}
