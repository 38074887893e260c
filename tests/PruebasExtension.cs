/*
 * Tests the EntityObject extension methods and the Response type in memory, with no database.
 * Existencia and Nodo are plain EntityObject subclasses with auto-properties and no change
 * reporting; they cover short, long, nullable and self-referencing members that the example model
 * lacks. Each test builds entities directly and asserts the conversion, validation, copying,
 * cloning and navigation-name discovery the extensions are expected to perform.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Objects.DataClasses;
using AlroMex;
using Ejemplo;
using Xunit;

namespace Pruebas
{
    /// <summary>
    /// Entidad con los tipos enteros que el modelo del ejemplo no tiene.
    /// </summary>
    public class Existencia : EntityObject
    {
        /// <summary>
        /// These properties carry no EdmScalarProperty attributes, yet the tests expect Inicializar
        /// and Copiar to fill them.
        /// </summary>
        public int Id { get; set; }
        public short Lote { get; set; }
        public long Serie { get; set; }
        public double? Peso { get; set; }
        public DateTime? Caducidad { get; set; }
        public string Nombre { get; set; }
    }

    /// <summary>
    /// Entidad que se referencia a sí misma; Clone la reconoce por el atributo de navegación.
    /// </summary>
    public class Nodo : EntityObject
    {
        public string Nombre { get; set; }
        [EdmRelationshipNavigationProperty("Pruebas", "NodoPadre", "Padre")]
        public Nodo Padre { get; set; }
    }

    /// <summary>
    /// Las extensiones de EntityObject y la respuesta, sin base de datos.
    /// </summary>
    public class PruebasExtension
    {
        [Fact]
        public void Inicializar_ConvierteElTextoAlTipoDeCadaPropiedad()
        {
            Existencia existencia = new Existencia { Peso = 1, Nombre = "x" };
            // Traced: text "7" becomes int 7, boxed int 3 becomes short 3, and "5000000000"
            // exceeds the int range, so it must parse as long. A null clears Peso, which was 1
            // before. The date text becomes a DateTime, and a null clears Nombre.
            existencia.Inicializar(new Dictionary<string, object> { { "Id", "7" }, { "Lote", 3 }, { "Serie", "5000000000" }, { "Peso", null }, { "Caducidad", "2026-01-15" }, { "Nombre", null } });

            Assert.Equal(7, existencia.Id);
            Assert.Equal((short)3, existencia.Lote);
            Assert.Equal(5000000000L, existencia.Serie);
            Assert.Null(existencia.Peso);
            Assert.Equal(new DateTime(2026, 1, 15), existencia.Caducidad);
            Assert.Null(existencia.Nombre);

            Cotizacion cotizacion = new Cotizacion();
            // Text "1500" becomes the double 1500.0. A plain string given for the Cliente
            // navigation property is expected to leave it null, not to throw.
            cotizacion.Inicializar(new Dictionary<string, object> { { "Total", "1500" }, { "Cliente", "Ana" } });
            Assert.Equal(1500.0, cotizacion.Total);
            Assert.Null(cotizacion.Cliente);
        }

        [Fact]
        public void ValidarObligatorios_NuloVacioYMenosUnoFaltan()
        {
            // The list also names navigation properties. The last assertions expect a quote with
            // only Folio set to pass, so here only the Folio check decides the result.
            List<string> obligatorios = new List<string> { "Folio", "Cliente", "ClienteReference", "Producto" };

            Assert.False(new Cotizacion().ValidarObligatorios(obligatorios));
            Assert.False(new Cotizacion { Folio = "" }.ValidarObligatorios(obligatorios));
            // "-1" counts as missing just like null and the empty string. An empty list passes for
            // any entity.
            Assert.False(new Cotizacion { Folio = "-1" }.ValidarObligatorios(obligatorios));
            Assert.True(new Cotizacion { Folio = "F-1" }.ValidarObligatorios(obligatorios));
            Assert.True(new Cotizacion().ValidarObligatorios(new List<string>()));
        }

        [Fact]
        public void Copiar_CopiaLosEscalaresMenosLaClave()
        {
            Existencia origen = new Existencia { Id = 1, Lote = 3, Serie = 5000000000L, Peso = 2, Caducidad = new DateTime(2026, 1, 15), Nombre = "Caja" };
            // "Id" is excluded from the copy, so the destination keeps 9 while every other scalar
            // is overwritten with the source's values.
            Existencia destino = (Existencia)origen.Copiar(new Existencia { Id = 9 }, "Id");

            Assert.Equal(9, destino.Id);
            Assert.Equal(new object[] { (short)3, 5000000000L, 2.0, new DateTime(2026, 1, 15), "Caja" }, new object[] { destino.Lote, destino.Serie, destino.Peso, destino.Caducidad, destino.Nombre });
        }

        [Fact]
        public void Clone_LaReferenciaPropiaApuntaSoloACopiasDeLaMismaLlamada()
        {
            // The EntityKey is what lets Clone recognise the same entity. Pointing Padre at itself
            // makes a one-node cycle.
            Nodo raiz = new Nodo { Nombre = "Raiz", EntityKey = new EntityKey("C.Nodo", "Id", 1) };
            raiz.Padre = raiz;
            Nodo copia = (Nodo)raiz.Clone();

            Assert.Equal("Raiz", copia.Nombre);
            // The cycle is rebuilt on the copy: its Padre is the copy itself, not the original.
            Assert.Same(copia, copia.Padre);
            // La copia de la raíz es de la llamada anterior: la hoja no debe apuntar a ella.
            Assert.Null(((Nodo)new Nodo { Padre = raiz, EntityKey = new EntityKey("C.Nodo", "Id", 2) }.Clone()).Padre);
        }

        [Fact]
        public void ReferenciasYColecciones_NombranLasPropiedadesDeNavegacion()
        {
            // Cotizacion has one reference, Cliente; ClienteReference is not listed separately.
            // Its one collection is Producto. Cliente has a collection but no reference, and
            // Existencia has neither.
            Assert.True(new Cotizacion().TieneReferencias());
            Assert.Equal(new[] { "Cliente" }, new Cotizacion().Referencias());
            Assert.Equal(new[] { "Producto" }, new Cotizacion().Colecciones());
            Assert.False(new Cliente().TieneReferencias());
            Assert.Empty(new Cliente().Referencias());
            Assert.True(new Cliente().TieneColecciones());
            Assert.False(new Existencia().TieneColecciones());
        }

        [Fact]
        public void Response_ToStringDaElJson()
        {
            Response respuesta = new Response { Estado = "OK", Datos = "[]", Mensaje = "Listado correcto" };

            // Properties serialise in the order Estado, Datos, Mensaje. Datos is itself JSON text,
            // so it appears as a quoted string.
            Assert.Equal("{\"Estado\":\"OK\",\"Datos\":\"[]\",\"Mensaje\":\"Listado correcto\"}", respuesta.ToString());
        }
    }
}
