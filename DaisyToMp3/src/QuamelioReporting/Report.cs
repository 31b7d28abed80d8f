using System.Runtime.Serialization;

namespace DaisyToMp3.QuamelioReporting
{
    /// <summary>
    /// Report que se envía al servicio de reports (contrato Operaciones)
    /// </summary>
    [DataContract]
    public class Report
    {
    }
}
