/*
 * Sustituto de System.Management (WMI), que Mono no implementa. Se compila dentro de DaisyToMp3
 * en lugar del ensamblado del framework, con solo lo que usa WindowsManagement.Shutdown. Hace las
 * veces del apagado del sistema operativo: no apaga nada, InvokeMethod escribe en la consola una
 * línea con el método y sus Flags.
 */
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _propiedades = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return _propiedades.ContainsKey(propertyName) ? _propiedades[propertyName] : null; }
            set { _propiedades[propertyName] = value; }
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Console.WriteLine("System.Management: " + methodName + " Flags=" + inParameters["Flags"]);
            return new ManagementBaseObject();
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
        {
        }

        public ManagementScope Scope { get; } = new ManagementScope();

        public void Get()
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementObject[] GetInstances()
        {
            return new ManagementObject[] { new ManagementObject() };
        }
    }
}
