using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using AlroMex;
using Ejemplo;

namespace Pruebas
{
    /// <summary>
    /// Cada prueba trabaja sobre un archivo SQLite nuevo, con las tablas del ejemplo.
    /// </summary>
    public abstract class BaseDePruebas : IDisposable
    {
        protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        protected readonly string Archivo = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected BaseDePruebas()
        {
            RecursosEdm.Registrar();
            MELREVO_Cotizacion_BD.CrearTablas(Archivo);
        }

        public void Dispose()
        {
            File.Delete(Archivo);
        }

        /// <summary>
        /// Ana (1) con la cotización F-1 (1) y el producto Tornillo (1); Luis (2); el producto Tuerca (2) sin relación.
        /// </summary>
        protected void Sembrar()
        {
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                Cotizacion cotizacion = new Cotizacion { Folio = "F-1", Total = 1500.5, Cliente = new Cliente { Nombre = "Ana", Alta = new DateTime(2026, 1, 15) } };
                cotizacion.Producto.Add(new Producto { Nombre = "Tornillo", Precio = 2.5 });
                contexto.AddObject("Cotizacion", cotizacion);
                contexto.SaveChanges();
                contexto.AddObject("Cliente", new Cliente { Nombre = "Luis" });
                contexto.SaveChanges();
                contexto.AddObject("Producto", new Producto { Nombre = "Tuerca" });
                contexto.SaveChanges();
            }
        }

        protected MELREVO_Cotizacion_BD Contexto()
        {
            return new MELREVO_Cotizacion_BD(Archivo);
        }

        /// <summary>
        /// Envía el comando como lo hace el llamador y devuelve la respuesta leída de nuevo.
        /// </summary>
        protected Dictionary<string, object> Ejecutar(string comando, string servicio = "Servicio")
        {
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                string respuesta = ServiceManager.executeCommand(servicio, contexto, Json.Deserialize<Dictionary<string, object>>(comando));
                return Json.Deserialize<Dictionary<string, object>>(respuesta);
            }
        }

        /// <summary>
        /// Ejecuta un comando que debe responder "OK" y devuelve sus Datos.
        /// </summary>
        protected dynamic Datos(string comando, string servicio = "Servicio")
        {
            Dictionary<string, object> respuesta = Ejecutar(comando, servicio);
            Xunit.Assert.True("OK" == (string)respuesta["Estado"], (string)respuesta["Mensaje"]);
            return Json.DeserializeObject((string)respuesta["Datos"]);
        }
    }
}
