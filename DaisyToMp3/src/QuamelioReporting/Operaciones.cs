using System.ServiceModel;

namespace DaisyToMp3.QuamelioReporting
{
    //
    // Resumen:
    //     Interface para la comunicación entre las diferentes aplicaciones Quamelio y el
    //     servicio de reports.
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "QuamelioReporting.Operaciones")]
    public interface Operaciones
    {
        [FaultContract(typeof(GenericException), Action = "http://tempuri.org/Operaciones/EnviarReportGenericExceptionFault", Name = "GenericException", Namespace = "http://schemas.datacontract.org/2004/07/QuamelioReporting.Clases.Exceptions")]
        [OperationContract(Action = "http://tempuri.org/Operaciones/EnviarReport", ReplyAction = "http://tempuri.org/Operaciones/EnviarReportResponse")]
        bool EnviarReport(Report r);


    }
}
