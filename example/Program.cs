using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using AlroMex;

namespace Ejemplo
{
    /// <summary>
    /// Hace la parte del llamador: lee un comando JSON por línea y escribe la respuesta del servicio.
    /// Uso: Ejemplo.exe [archivo de base de datos] [nombre del servicio]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string archivo = args.Length > 0 ? args[0] : "cotizacion.db";
            string servicio = args.Length > 1 ? args[1] : "Servicio";
            JavaScriptSerializer serializador = new JavaScriptSerializer();
            string linea;

            RecursosEdm.Registrar();
            if (!File.Exists(archivo))
                MELREVO_Cotizacion_BD.CrearTablas(archivo);

            while ((linea = Console.ReadLine()) != null)
            {
                if (linea.Trim().Length == 0) continue;
                try
                {
                    using (MELREVO_Cotizacion_BD contexto = new MELREVO_Cotizacion_BD(archivo))
                    {
                        Dictionary<string, object> comando = serializador.Deserialize<Dictionary<string, object>>(linea);
                        Console.WriteLine(ServiceManager.executeCommand(servicio, contexto, comando));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
                }
            }
        }
    }
}
