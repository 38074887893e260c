/*
 * Defines an Entity Framework ObjectContext over a SQLite file and three entity classes mapped by
 * EDM attributes. Two relationships are declared on the assembly: a client has many quotes and a
 * quote has zero or one client, while quotes and products link many to many. The context loads its
 * mapping metadata from embedded resources, and CrearTablas runs an embedded SQL script that
 * creates the tables; it must run on a new file before any entity is saved there. Scalar setters
 * report each change to the tracker, and navigation properties delegate to the RelationshipManager
 * under the role names declared at the top.
 */
using System;
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.Data.Objects.DataClasses;

[assembly: EdmSchema]
[assembly: EdmRelationship("Ejemplo", "ClienteCotizacion", "Cliente", RelationshipMultiplicity.ZeroOrOne, typeof(Ejemplo.Cliente), "Cotizacion", RelationshipMultiplicity.Many, typeof(Ejemplo.Cotizacion))]
[assembly: EdmRelationship("Ejemplo", "CotizacionProducto", "Cotizacion", RelationshipMultiplicity.Many, typeof(Ejemplo.Cotizacion), "Producto", RelationshipMultiplicity.Many, typeof(Ejemplo.Producto))]

namespace Ejemplo
{
    /// <summary>
    /// Contexto del modelo de cotizaciones sobre un archivo SQLite.
    /// </summary>
    public class MELREVO_Cotizacion_BD : ObjectContext
    {
        /// <summary>
        /// The path is placed as is inside the quoted provider connection string. Foreign Keys=True
        /// makes SQLite enforce the relationship constraints. The second argument is the default
        /// container, which lets entity set names such as "Cliente" resolve in AddObject.
        /// </summary>
        public MELREVO_Cotizacion_BD(string Archivo)
            : base("metadata=res://*/Modelo.csdl|res://*/Modelo.ssdl|res://*/Modelo.msl;provider=System.Data.SQLite.Linq;provider connection string=\"Data Source=" + Archivo + ";Foreign Keys=True\"", "MELREVO_Cotizacion_BD")
        {
        }

        /// <summary>
        /// Crea las tablas del modelo en un archivo nuevo.
        /// </summary>
        public static void CrearTablas(string Archivo)
        {
            // Both the context and the reader are disposed when the block ends. If no resource is
            // named "Tablas.sql", GetManifestResourceStream returns null and the StreamReader
            // constructor throws.
            using (MELREVO_Cotizacion_BD contexto = new MELREVO_Cotizacion_BD(Archivo))
            using (System.IO.StreamReader tablas = new System.IO.StreamReader(typeof(MELREVO_Cotizacion_BD).Assembly.GetManifestResourceStream("Tablas.sql")))
            {
                // The whole script goes to the store as one command text and bypasses the
                // conceptual model.
                contexto.ExecuteStoreCommand(tablas.ReadToEnd());
            }
        }
    }

    /// <summary>
    /// The namespace and name must match the entity type in the CSDL and the types named in the
    /// EdmRelationship attributes.
    /// </summary>
    [EdmEntityType(NamespaceName = "Ejemplo", Name = "Cliente")]
    public class Cliente : EntityObject
    {
        /// <summary>
        /// These backing fields are written only through the setters below, so every change is
        /// reported to the tracker.
        /// </summary>
        private int _Id;
        private string _Nombre;
        private DateTime? _Alta;

        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        public int Id
        {
            get { return _Id; }
            // Changing is reported before the write and Changed after it, so the state manager can
            // record the original value before it is replaced.
            set { ReportPropertyChanging("Id"); _Id = value; ReportPropertyChanged("Id"); }
        }

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        public string Nombre
        {
            get { return _Nombre; }
            set { ReportPropertyChanging("Nombre"); _Nombre = value; ReportPropertyChanged("Nombre"); }
        }

        /// <summary>
        /// The nullable flag matches the DateTime? type, so a client may be saved without this
        /// value.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        public DateTime? Alta
        {
            get { return _Alta; }
            set { ReportPropertyChanging("Alta"); _Alta = value; ReportPropertyChanged("Alta"); }
        }

        [EdmRelationshipNavigationProperty("Ejemplo", "ClienteCotizacion", "Cotizacion")]
        public EntityCollection<Cotizacion> Cotizacion
        {
            // Returns the collection for the "Cotizacion" role of ClienteCotizacion. Both strings
            // must match the role names in the assembly attribute.
            get { return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Cotizacion>("Ejemplo.ClienteCotizacion", "Cotizacion"); }
            // A null assignment is ignored, so the collection cannot be cleared by setting it to
            // null.
            set { if (value != null) ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Cotizacion>("Ejemplo.ClienteCotizacion", "Cotizacion", value); }
        }
    }

    [EdmEntityType(NamespaceName = "Ejemplo", Name = "Cotizacion")]
    public class Cotizacion : EntityObject
    {
        private int _Id;
        private string _Folio;
        private double? _Total;

        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        public int Id
        {
            get { return _Id; }
            set { ReportPropertyChanging("Id"); _Id = value; ReportPropertyChanged("Id"); }
        }

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        public string Folio
        {
            get { return _Folio; }
            set { ReportPropertyChanging("Folio"); _Folio = value; ReportPropertyChanged("Folio"); }
        }

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        public double? Total
        {
            get { return _Total; }
            set { ReportPropertyChanging("Total"); _Total = value; ReportPropertyChanged("Total"); }
        }

        [EdmRelationshipNavigationProperty("Ejemplo", "ClienteCotizacion", "Cliente")]
        public Cliente Cliente
        {
            // The zero-or-one end is exposed twice: as the client itself and as its
            // EntityReference below. Reading and writing go through that reference's Value.
            get { return ClienteReference.Value; }
            set { ClienteReference.Value = value; }
        }

        public EntityReference<Cliente> ClienteReference
        {
            get { return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Cliente>("Ejemplo.ClienteCotizacion", "Cliente"); }
            set { if (value != null) ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Cliente>("Ejemplo.ClienteCotizacion", "Cliente", value); }
        }

        [EdmRelationshipNavigationProperty("Ejemplo", "CotizacionProducto", "Producto")]
        public EntityCollection<Producto> Producto
        {
            // Many-to-many with no join entity. Adding a product here links the two rows through
            // the CotizacionProducto relationship.
            get { return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Producto>("Ejemplo.CotizacionProducto", "Producto"); }
            set { if (value != null) ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Producto>("Ejemplo.CotizacionProducto", "Producto", value); }
        }
    }

    [EdmEntityType(NamespaceName = "Ejemplo", Name = "Producto")]
    public class Producto : EntityObject
    {
        private int _Id;
        private string _Nombre;
        private double? _Precio;

        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        public int Id
        {
            get { return _Id; }
            set { ReportPropertyChanging("Id"); _Id = value; ReportPropertyChanged("Id"); }
        }

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        public string Nombre
        {
            get { return _Nombre; }
            set { ReportPropertyChanging("Nombre"); _Nombre = value; ReportPropertyChanged("Nombre"); }
        }

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        public double? Precio
        {
            get { return _Precio; }
            set { ReportPropertyChanging("Precio"); _Precio = value; ReportPropertyChanged("Precio"); }
        }

        [EdmRelationshipNavigationProperty("Ejemplo", "CotizacionProducto", "Cotizacion")]
        public EntityCollection<Cotizacion> Cotizacion
        {
            // This is the other end of the same relationship used by Cotizacion.Producto, so a
            // link made from either side is one association.
            get { return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Cotizacion>("Ejemplo.CotizacionProducto", "Cotizacion"); }
            set { if (value != null) ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Cotizacion>("Ejemplo.CotizacionProducto", "Cotizacion", value); }
        }
    }
}
