/*
 * Integration tests that send JSON commands through ServiceManager.executeCommand in the same
 * shape the console caller uses. Each test runs against the fresh SQLite file made by the base
 * class. Most tests first seed two clients, one quote linked to the first client and to one
 * product, and a second product with no links; ids start at 1 in insert order. Datos asserts
 * Estado "OK" and decodes the nested Datos JSON, while Ejecutar returns the raw response for
 * checking errors. Some tests reread the file through a new context or call Repositorio directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AlroMex;
using Ejemplo;
using Xunit;

namespace Pruebas
{
    /// <summary>
    /// Las operaciones del servicio, enviadas como las envía el llamador.
    /// </summary>
    [Trait("BaseDatos", "SQLite")]
    public class PruebasServicio : BaseDePruebas
    {
        [Fact]
        public void Insert_GuardaElRegistroQueListadoMuestra()
        {
            // JavaScriptSerializer accepts the single-quoted JSON. Insert returns the saved entity
            // with its generated key, so on an empty file the second insert gets Id 2.
            Datos("{'operation':'Insert','params':{'Entidad':'Cliente','Datos':{'Nombre':'Ana','Alta':'2026-01-15'}}}");
            dynamic cliente = Datos("{'operation':'Insert','params':{'Entidad':'Cliente','Datos':{'Nombre':'Luis'}}}");

            Assert.Equal(2, cliente["Id"]);
            // Listado is expected to return rows in insert order here.
            dynamic clientes = Datos("{'operation':'Listado','params':{'Entidad':'Cliente'}}");
            Assert.Equal("Ana", clientes[0]["Nombre"]);
            Assert.Equal("Luis", clientes[1]["Nombre"]);
        }

        [Fact]
        public void InsertHijo_GuardaElHijoBajoSuPadre()
        {
            Sembrar();
            // DatosPadre names the parent entity, its key field and the key value. Total arrives
            // as text "300" and is converted. The seeded quote holds Id 1, so the new one gets 2.
            dynamic cotizacion = Datos("{'operation':'InsertHijo','params':{'Entidad':'Cotizacion','Datos':{'Folio':'F-2','Total':'300'},'DatosPadre':{'Entidad':'Cliente','Clave':'Id','Valor':2}}}");

            Assert.Equal(2, cotizacion["Id"]);
            // The Select response carries the quote's client reference, which shows the new quote
            // was attached to client 2.
            Assert.Equal("Luis", Datos("{'operation':'Select','params':{'Entidad':'Cotizacion','Clave':'Id','Valor':2}}")["Cliente"]["Nombre"]);
        }

        [Fact]
        public void Select_DevuelveElRegistroConSuReferencia()
        {
            Sembrar();
            dynamic cotizacion = Datos("{'operation':'Select','params':{'Entidad':'Cotizacion','Clave':'Id','Valor':1}}");

            Assert.Equal("F-1", cotizacion["Folio"]);
            // JavaScriptSerializer decodes non-integer numbers as decimal and integers as int,
            // hence 1500.5m here but 2 for ids.
            Assert.Equal(1500.5m, cotizacion["Total"]);
            Assert.Equal("Ana", cotizacion["Cliente"]["Nombre"]);
        }

        [Fact]
        public void Listado_DevuelveTodosLosRegistros()
        {
            Sembrar();
            dynamic productos = Datos("{'operation':'Listado','params':{'Entidad':'Producto'}}");

            // The second product has no price. The null comes back from JSON, and concatenating it
            // yields an empty text after the colon.
            Assert.Equal(new[] { "Tornillo:2.5", "Tuerca:" }, ((object[])productos).Cast<Dictionary<string, object>>().Select(p => p["Nombre"] + ":" + p["Precio"]));
        }

        [Fact]
        public void Buscar_FiltraPorCamposYTraeColeccionesYReferencias()
        {
            Sembrar();
            // Where as an object matches every listed field, so this finds one client. Referencias
            // and Colecciones choose which navigation properties are loaded.
            dynamic clientes = Datos("{'operation':'Buscar','params':{'Entidad':'Cliente','Where':{'Nombre':'Ana','Id':1},'Referencias':false,'Colecciones':true}}");
            dynamic cotizaciones = Datos("{'operation':'Buscar','params':{'Entidad':'Cotizacion','Where':{'Folio':'F-1'},'Referencias':true,'Colecciones':false}}");

            Assert.Single(clientes);
            Assert.Equal("F-1", clientes[0]["Cotizacion"][0]["Folio"]);
            Assert.Equal("Ana", cotizaciones[0]["Cliente"]["Nombre"]);
            // With Colecciones false, the collection is serialised as null, not as an empty list.
            Assert.Null(cotizaciones[0]["Producto"]);
        }

        [Fact]
        public void Filtrar_DevuelveSoloLosQueCumplenLaCondicion()
        {
            Sembrar();
            // Here Where is Entity SQL text, where "it" is the default alias of an ObjectQuery.
            dynamic clientes = Datos("{'operation':'Filtrar','params':{'Entidad':'Cliente','Where':\"it.Nombre = 'Luis'\"}}");

            Assert.Single(clientes);
            Assert.Equal(2, clientes[0]["Id"]);
        }

        [Fact]
        public void Update_CambiaElCampoYNoLaClave()
        {
            Sembrar();
            // Unlike Select and Delete, Update takes its key as a nested Clave object. Datos also
            // sends Id 7, but the key must stay 2.
            dynamic cliente = Datos("{'operation':'Update','params':{'Entidad':'Cliente','Clave':{'Clave':'Id','Valor':2},'Datos':{'Id':7,'Nombre':'Luis M'},'Grupo':''}}");

            Assert.Equal("Luis M", cliente["Nombre"]);
            using (MELREVO_Cotizacion_BD contexto = Contexto())
                Assert.Equal("1 Ana,2 Luis M", string.Join(",", contexto.CreateObjectSet<Cliente>().OrderBy(c => c.Id).AsEnumerable().Select(c => c.Id + " " + c.Nombre)));
        }

        [Fact]
        public void Delete_BorraElRegistro()
        {
            Sembrar();
            // Client 2 has no quotes, so deleting it removes exactly that row.
            Datos("{'operation':'Delete','params':{'Entidad':'Cliente','Clave':'Id','Valor':2}}");

            using (MELREVO_Cotizacion_BD contexto = Contexto())
                Assert.Equal(new[] { "Ana" }, contexto.CreateObjectSet<Cliente>().Select(c => c.Nombre).ToArray());
        }

        [Fact]
        public void Copiar_CopiaUnRegistroConRelacionados()
        {
            Sembrar();
            // Copies quote 1 while overriding Folio. Datos in the response holds only scalars, and
            // the copy gets Id 2.
            Dictionary<string, object> respuesta = Ejecutar("{'operation':'Copiar','params':{'Entidad':'Cotizacion','Clave':'Id','Valor':1,'Datos':{'Folio':'F-2'}}}");

            Assert.Equal("OK", respuesta["Estado"]);
            Assert.Equal("Copia de registro completada", respuesta["Mensaje"]);
            Assert.Equal(new Dictionary<string, object> { { "Id", 2 }, { "Folio", "F-2" }, { "Total", 1500.5m } }, Json.DeserializeObject((string)respuesta["Datos"]));
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                // Include loads both navigations in a new context to check that the copy links to
                // the same client and product as the original.
                Cotizacion copia = contexto.CreateObjectSet<Cotizacion>().Include("Cliente").Include("Producto").Single(c => c.Id == 2);
                Assert.Equal("Ana", copia.Cliente.Nombre);
                Assert.Equal("Tornillo", copia.Producto.Single().Nombre);
            }
        }

        [Fact]
        public void CrearRelacionYBorrarRelacion_EnlazanYDesenlazan()
        {
            Sembrar();
            const string buscar = "{'operation':'Buscar','params':{'Entidad':'Cotizacion','Where':{'Id':1},'Referencias':false,'Colecciones':true}}";
            // This shared fragment closes the command's braces and is appended after each
            // operation prefix. It names quote 1 and product 2.
            const string datos = "'params':{'Datos1':{'Entidad':'Cotizacion','Clave':'Id','Valor':1},'Datos2':{'Entidad':'Producto','Clave':'Id','Valor':2}}}";

            Datos("{'operation':'CrearRelacion'," + datos);
            // After CrearRelacion the quote has two products. BorrarRelacion then removes only the
            // link to product 2.
            Assert.Equal(2, Datos(buscar)[0]["Producto"].Length);

            Datos("{'operation':'BorrarRelacion'," + datos);
            Assert.Equal("Tornillo", Datos(buscar)[0]["Producto"][0]["Nombre"]);
            Assert.Single(Datos(buscar)[0]["Producto"]);
        }

        [Fact]
        public void Estructura_DescribeLosCamposDeLaEntidad()
        {
            // Serialising and decoding again turns both the decoded service result and
            // Repositorio's typed objects into dictionaries with Nombre, Tipo and Nulo.
            Func<object, string> campos = estructura => string.Join(",", ((object[])Json.DeserializeObject(Json.Serialize(estructura)))
                .Cast<Dictionary<string, object>>().Select(c => c["Nombre"] + ":" + c["Tipo"] + ":" + c["Nulo"]));

            Assert.Equal("Id:Int32:False,Folio:String:False,Total:Double:True", campos(Datos("{'operation':'Estructura','params':{'Entidad':'Cotizacion'}}")));
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                Repositorio repositorio = new Repositorio(contexto);
                // EstructuraEntidad adds navigation entries typed Reference or Collection. The
                // service's Estructura returns only the scalars.
                Assert.Equal("Id:Int32:False,Folio:String:False,Total:Double:True,Cliente:Reference:True,Producto:Collection:True", campos(repositorio.EstructuraEntidad("Cotizacion")));
                // ArbolEstructura lists the CLR type of every public property, including
                // ClienteReference, shown with generic type names and Nulo False.
                Assert.Equal("Id:Int32:False,Folio:String:False,Total:Double:True,Cliente:Cliente:False,ClienteReference:EntityReference`1:False,Producto:EntityCollection`1:False", campos(repositorio.ArbolEstructura("Cotizacion")));
            }
        }

        [Fact]
        public void Entidades_ListaLosTiposDelModeloSinParametros()
        {
            // Null params and missing params must give identical output, with each type listed
            // alongside its first key field.
            dynamic entidades = Datos("{'operation':'Entidades','params':null}");

            Assert.Equal("Cliente:Id,Cotizacion:Id,Producto:Id", string.Join(",", ((object[])entidades).Cast<Dictionary<string, object>>().Select(e => e["name"] + ":" + e["keyFirstField"])));
            Assert.Equal(Json.Serialize(entidades), Json.Serialize(Datos("{'operation':'Entidades'}")));
        }

        [Fact]
        public void CoreServicio_RespondeOKACadaOperacion()
        {
            Sembrar();
            // Commands run in order and depend on one another: InsertHijo creates quote 2, which
            // later commands select, copy, relate, unlink and finally delete.
            string[] comandos =
            {
                "{'operation':'Insert','params':{'Entidad':'Producto','Datos':{'Nombre':'Arandela'}}}",
                "{'operation':'InsertHijo','params':{'Entidad':'Cotizacion','Datos':{'Folio':'F-2'},'DatosPadre':{'Entidad':'Cliente','Clave':'Id','Valor':2}}}",
                "{'operation':'Select','params':{'Entidad':'Cotizacion','Clave':'Id','Valor':2}}",
                "{'operation':'Listado','params':{'Entidad':'Cliente'}}",
                "{'operation':'Buscar','params':{'Entidad':'Cliente','Where':{'Id':1},'Referencias':true,'Colecciones':true}}",
                "{'operation':'Filtrar','params':{'Entidad':'Cliente','Where':\"it.Nombre = 'Ana'\"}}",
                "{'operation':'Update','params':{'Entidad':'Cliente','Clave':{'Clave':'Id','Valor':2},'Datos':{'Nombre':'Luis M'},'Grupo':''}}",
                "{'operation':'Copiar','params':{'Entidad':'Cotizacion','Clave':'Id','Valor':1,'Datos':{'Folio':'F-3'}}}",
                "{'operation':'CrearRelacion','params':{'Datos1':{'Entidad':'Cotizacion','Clave':'Id','Valor':2},'Datos2':{'Entidad':'Producto','Clave':'Id','Valor':2}}}",
                "{'operation':'BorrarRelacion','params':{'Datos1':{'Entidad':'Cotizacion','Clave':'Id','Valor':2},'Datos2':{'Entidad':'Producto','Clave':'Id','Valor':2}}}",
                "{'operation':'Estructura','params':{'Entidad':'Cliente'}}",
                "{'operation':'Delete','params':{'Entidad':'Cotizacion','Clave':'Id','Valor':2}}"
            };

            // Every command sent to "Core.Servicio" must answer "OK"; Datos asserts this for each
            // one.
            foreach (string comando in comandos)
                Datos(comando, "Core.Servicio");
        }

        [Fact]
        public void RepositorioSelect_UnCampoDaValoresDosDanFilasYElFiltroTraeLosRelacionados()
        {
            Sembrar();
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                Repositorio repositorio = new Repositorio(contexto);
                // One field returns bare values, and two fields return IDataRecord rows. A filter
                // with no field list returns entities with their references and collections
                // loaded.
                Assert.Equal(new object[] { "F-1" }, repositorio.Select("Cotizacion", new List<string> { "Folio" }).Cast<object>());

                IDataRecord fila = (IDataRecord)repositorio.Select("Cotizacion", new List<string> { "Folio", "Total" }, new Dictionary<string, object> { { "Id", 1 } })[0];
                Assert.Equal("F-1", fila["Folio"]);
                // The record gives the double stored in the column, unlike the decimal from JSON
                // decoding.
                Assert.Equal(1500.5, fila["Total"]);
                // The null price comes back as DBNull, whose string form is empty.
                Assert.Equal(new[] { "Tornillo:2.5", "Tuerca:" }, repositorio.Select("Producto", new List<string> { "Nombre", "Precio" }).Cast<IDataRecord>().Select(f => f["Nombre"] + ":" + f["Precio"]));

                Cotizacion cotizacion = (Cotizacion)repositorio.Select("Cotizacion", new Dictionary<string, object> { { "Id", 1 } })[0];
                Assert.Equal("Ana", cotizacion.Cliente.Nombre);
                Assert.Equal("Tornillo", cotizacion.Producto.Single().Nombre);
            }
        }

        /// <summary>
        /// Cases: an unknown entity, an unknown field, a missing key for Select and Delete, and a
        /// missing parent. Each must answer "Error" with a message and leave the seeded counts of 2
        /// clients and 1 quote unchanged.
        /// </summary>
        [Theory]
        [InlineData("{'operation':'Insert','params':{'Entidad':'Clientes','Datos':{'Nombre':'Eva'}}}")]
        [InlineData("{'operation':'Insert','params':{'Entidad':'Cliente','Datos':{'Nombres':'Eva'}}}")]
        [InlineData("{'operation':'Select','params':{'Entidad':'Cliente','Clave':'Id','Valor':99}}")]
        [InlineData("{'operation':'Delete','params':{'Entidad':'Cliente','Clave':'Id','Valor':99}}")]
        [InlineData("{'operation':'InsertHijo','params':{'Entidad':'Cotizacion','Datos':{'Folio':'H-9'},'DatosPadre':{'Entidad':'Cliente','Clave':'Id','Valor':42}}}")]
        public void ErrorEnLaPeticion_RespondeErrorSinGuardarNada(string comando)
        {
            Sembrar();
            Dictionary<string, object> respuesta = Ejecutar(comando);

            Assert.Equal("Error", respuesta["Estado"]);
            Assert.NotEmpty((string)respuesta["Mensaje"]);
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                Assert.Equal(2, contexto.CreateObjectSet<Cliente>().Count());
                Assert.Equal(1, contexto.CreateObjectSet<Cotizacion>().Count());
            }
        }

        [Fact]
        public void ServiceManager_ServicioUOperacionDesconocidosLanzanAlLlamador()
        {
            // An unknown service name throws to the caller instead of returning an Error response.
            // "Core.Servicio" is also expected to throw for Entidades.
            Assert.ThrowsAny<Exception>(() => Ejecutar("{'operation':'Listado','params':{'Entidad':'Cliente'}}", "Servicios"));
            Assert.ThrowsAny<Exception>(() => Ejecutar("{'operation':'Entidades','params':null}", "Core.Servicio"));
        }

        [Fact]
        public void ToDictionary_FechasYReferenciasSoloSiSePiden()
        {
            DateTime dia = new DateTime(2026, 1, 15), hora = new DateTime(2026, 1, 15, 9, 30, 0);
            // A value with no time part is formatted with ToShortDateString, one with a time with
            // ToString, and a null with an empty string. Using the same calls keeps the comparison
            // culture-independent.
            Assert.Equal(dia.ToShortDateString(), new Cliente { Alta = dia }.ToDictionary()["Alta"]);
            Assert.Equal(hora.ToString(), new Cliente { Alta = hora }.ToDictionary()["Alta"]);
            Assert.Equal("", new Cliente().ToDictionary()["Alta"]);

            Sembrar();
            using (MELREVO_Cotizacion_BD contexto = Contexto())
            {
                Cotizacion cotizacion = contexto.CreateObjectSet<Cotizacion>().Single();
                // Even with the reference loaded, ToDictionary() leaves Cliente null; only
                // ToDictionary(true) includes it as a nested dictionary.
                cotizacion.ClienteReference.Load();
                Assert.Null(cotizacion.ToDictionary()["Cliente"]);
                Assert.Equal("Ana", ((Dictionary<string, object>)cotizacion.ToDictionary(true)["Cliente"])["Nombre"]);
            }
        }
    }
}
