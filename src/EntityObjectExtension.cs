/*
 * Extension methods for Entity Framework `EntityObject` instances use reflection to move property
 * values between entities and dictionaries, copy or clone entities, and load navigation
 * properties. `Inicializar` and `Copiar` both assign values through `GetValorSegunTipo`, which
 * turns raw values into the property's CLR type. `ToDictionary` goes the other way, optionally
 * calling `CargarReferencias` and `CargarColecciones` first so navigation ends are loaded before
 * they are read. The private helpers `EsEntidad`, `EsReferencia`, `EsColeccion` and
 * `EsParteDeLaClave` classify each property by its type or name so every public method can skip or
 * handle navigation members. `Clone` builds a new instance and clones child collections
 * recursively, sharing the per-thread `_tracking` list across those nested calls so self
 * references point at the new copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

using System.Data;
using System.Data.Objects.DataClasses;
using System.Data.EntityClient;
using System.Data.SqlClient;

using AlroMex;

namespace AlroMex
{
    /// <summary>
    /// Every member is static; each extension method works on the entity it is called on, reading
    /// and writing its public instance properties by reflection rather than through typed code.
    /// </summary>
    public static class EntityObjectExtension
    {
    #region InicializarValoresEntityObject

        /// <summary>
        /// Metodo para asignar los valores correspondientes a las propiedades de una entidad
        /// </summary>
        /// <param name="Datos">Parametros del sistema</param>
        [ExcludeFromCodeCoverage]
        public static void Inicializar(this EntityObject contexto, Dictionary<string, object> Datos)
        {
            //-------------------------------------------------------------------------
            PropertyInfo propiedadEntidad;
            object valor;

            /* obtener lista de propiedades*/
            foreach (string clave in Datos.Keys)
            {   
                /* asignar valor a las propiedades de esta instancia*/
                propiedadEntidad = contexto.GetType().GetProperty(clave, BindingFlags.Public | BindingFlags.Instance);
                
                /* Si la propiedad es una referencia, ignorarla */ 
                if (propiedadEntidad.PropertyType.BaseType.Name.Contains("EntityObject")) {
                    // Properties whose type's direct base type is named like `EntityObject` are
                    // navigation members and are left untouched. Every key in `Datos` must name a
                    // public instance property, because `GetProperty` returns null for an unknown
                    // name and the check above then throws.
                    continue;
                }

                // The raw value is converted to the property's type before assignment. For
                // example, the string "12" for an `int?` property becomes the `Int32` 12, while a
                // null value stays null and clears a nullable property.
                valor = GetValorSegunTipo(propiedadEntidad, Datos[clave]);

                /* Asignar valor convertido a la propiedad */
                propiedadEntidad.SetValue(contexto, valor, null);
            }
            //-------------------------------------------------------------------------
        }

        /// <summary>
        /// Validar si todos los campos obligatorios tienen su respectivo valor
        /// </summary>
        /// <param name="contexto"></param>
        /// <param name="obligatorios"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static bool ValidarObligatorios(this EntityObject contexto, List<string> obligatorios)
        {
            //-------------------------------------------------------------------------
            PropertyInfo propiedadEntidad;
            // `isOk` starts true and is only ever set to false, so every listed field is checked
            // and an empty list validates as true.
            bool isOk = true;
            object valor = null;
            //-------------------------------------------------------------------------
            foreach (string p in obligatorios)
            {
                // Each name in `obligatorios` must be a public instance property of the entity, or
                // `GetProperty` returns null and the next line throws.
                propiedadEntidad = contexto.GetType().GetProperty(p, BindingFlags.Public | BindingFlags.Instance);

                
                // The value is read before the navigation checks below, so navigation properties
                // are read even though they are then skipped.
                valor = propiedadEntidad.GetValue(contexto, null);

                /* Si el campo es un campo de navegación con referencias */
                if (EsEntidad(propiedadEntidad))
                    continue;

                // Collections and references, like entity properties, are never counted as
                // missing, so a required navigation member always passes.
                if (EsColeccion(propiedadEntidad))
                    continue;

                if (EsReferencia(propiedadEntidad))
                    continue;

                // A required field fails when it is null, when its string form is empty, or when
                // it is "-1". An `int` holding -1 therefore counts as missing, while 0 passes.
                if (valor == null) isOk = false;

                else if (valor.ToString() == string.Empty || valor.ToString() == "-1") isOk = false;
            }

            return isOk;
            //-------------------------------------------------------------------------
        }
        //-------------------------------------------------------------------------
        /// <summary>
        /// Convertir un string al valor esperado por la Propiedad, valida los tipos primtivos conocidos más utilizados.
        /// </summary>
        /// <param name="Propiedad"></param>
        /// <param name="Valor"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        private static object GetValorSegunTipo(PropertyInfo Propiedad, object Valor)
        {
            object valorConvertido = null;
            string tipo = string.Empty;
            // For `Nullable<T>` the underlying type name is used, so an `Int32?` property yields
            // "Int32" and shares the conversion of a plain `Int32`.
            tipo = Propiedad.PropertyType.Name.Contains("Nullable") ?
                Nullable.GetUnderlyingType(Propiedad.PropertyType).Name :
                Propiedad.PropertyType.Name;

            // A null input skips conversion and returns null, whatever the property type.
            if (Valor != null)
            {
                // The cases match the CLR `Type.Name` of the target property, not the runtime type
                // of `Valor`.
                switch (tipo)
                {
                    case "Int16":
                        // Parsing goes through `ToString` with the current culture; non-numeric
                        // text throws `FormatException`, and an out-of-range number, such as
                        // "40000" for `Int16`, throws `OverflowException`.
                        valorConvertido = Int16.Parse(Valor.ToString());
                        break;

                    case "int":
                    case "Int32":
                        // Integer targets are always reparsed from text, even when `Valor` is
                        // already an integer of that size.
                        valorConvertido = Int32.Parse(Valor.ToString());
                        break;

                    case "Int64":
                        valorConvertido = Int64.Parse(Valor.ToString());
                        break;

                    case "double":
                    case "Double":
                        // A value that is already a `double` passes through unchanged; anything
                        // else is parsed from its text form using the current culture.
                        valorConvertido = Valor is double ? Valor : double.Parse(Valor.ToString());
                        break;

                    case "DateTime":
                        // As with `double`, an existing `DateTime` is kept as is; other values are
                        // parsed as date text under the current culture and throw if unreadable.
                        valorConvertido = Valor is DateTime ? Valor : DateTime.Parse(Valor.ToString());
                        break;

                    default:
                        // Every other type, such as `string`, `bool` or `decimal`, is returned
                        // unchanged, so the caller's `SetValue` succeeds only if the value already
                        // fits the property.
                        valorConvertido = Valor;
                        break;
                }
            }

            return valorConvertido;
        }
    #endregion

    #region Referenciar

        /// <summary>
        /// Referenciar la entidad actual a su correspondiente padre
        /// </summary>
        /// <param name="contexto"></param>
        /// <param name="DatosPadre"></param>
        [ExcludeFromCodeCoverage]
        public static void ReferenciarPadre(this EntityObject contexto, Dictionary<string, object> DatosPadre)
        {
            //-------------------------------------------------------------------------
            /* Obtener valores necesarios para llenar el entity key */
            string Entidad = DatosPadre["Entidad"].ToString();
            // `DatosPadre` must contain the keys "Entidad", "Clave" and "Valor"; a missing key
            // makes the dictionary indexer throw.
            string Clave = DatosPadre["Clave"].ToString();
            // `Valor` stays an object because it becomes the key member's value as is, with no
            // conversion.
            object Valor = DatosPadre["Valor"];

            // The reference property is found by convention: an `Entidad` of "Cliente" looks up
            // the property "ClienteReference".
            string prop = string.Format("{0}Reference", Entidad);
            // This placeholder is replaced by the reference read on the line below.
            object entidaRef = new object();

            // The property must exist as a public property; otherwise `propInfoEnt` is null and
            // `GetValue` throws.
            PropertyInfo propInfoEnt = contexto.GetType().GetProperty(prop);
            entidaRef = propInfoEnt.GetValue(contexto, null);

            /* Crear entity key */
            EntityKey entityKeyEntidad = new EntityKey();
            // The key is built for this fixed container name, so it resolves only against that
            // container.
            entityKeyEntidad.EntityContainerName = "MELREVO_Cotizacion_BD";
            // The entity set name is taken to be the same text as `Entidad`.
            entityKeyEntidad.EntitySetName = Entidad;

            // Only a single-member key is built from `Clave` and `Valor`, so a parent with a
            // composite key cannot be described here.
            EntityKeyMember p = new EntityKeyMember(Clave, Valor);
            entityKeyEntidad.EntityKeyValues = new EntityKeyMember[] { p };

            ((EntityReference)entidaRef).EntityKey = entityKeyEntidad;
        }

    #endregion
            
    #region Copiar
        /// <summary>
        /// Copiar todos las propiedades de un mismo tipo de entidad
        /// </summary>
        /// <param name="Entity"></param>
        /// <param name="Destino"></param>
        /// <param name="clave"></param>
        [ExcludeFromCodeCoverage]
        public static EntityObject Copiar(this EntityObject Entity, EntityObject Destino, string clave)
        {
            //-------------------------------------------------------------------------
            /* Obtener informacion del Tipo a Duplicar y Obtener sus propeidades */
            Type type = Entity.GetType();
            // `DeclaredOnly` restricts the list to properties declared on the entity's own class,
            // leaving out members inherited from `EntityObject` such as `EntityKey` and
            // `EntityState`.
            PropertyInfo[] properties = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.SetProperty | 
                                                            BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
            //-------------------------------------------------------------------------
            /* Validar y copiar las propiedades simples */
            foreach (PropertyInfo propiedad in properties)
            {
                /* Ignorar propiedades de navegación */
                if (propiedad.PropertyType.IsGenericType && propiedad.PropertyType.GetGenericTypeDefinition() == typeof(EntityReference<>))
                    continue;

                // Collection navigation properties are skipped, so the destination keeps its own
                // related sets.
                if (propiedad.PropertyType.IsGenericType && propiedad.PropertyType.GetGenericTypeDefinition() == typeof(EntityCollection<>))
                    continue;

                // Properties typed as an entity class are skipped too, leaving only scalar values
                // to copy.
                if (propiedad.PropertyType.IsSubclassOf(typeof(EntityObject)))
                    continue;

                // Read-only properties and the one named by `clave` are not copied, so the
                // destination keeps its own key value.
                if (propiedad.CanWrite && propiedad.Name != clave)
                {
                    // Values pass through `GetValorSegunTipo`, which returns most values unchanged
                    // but reparses integers. `Destino` must be of the same type as `Entity`, since
                    // these `PropertyInfo` objects come from `Entity`'s type.
                    propiedad.SetValue(Destino, GetValorSegunTipo(propiedad, propiedad.GetValue(Entity, null)), null);
                }
            }
            // The same `Destino` instance that was passed in is returned, now modified, so calls
            // can be chained.
            return Destino;
        }

    #endregion

    #region ToDictionary
        /// <summary>
        /// Converts the entity into a name-to-value dictionary. It can optionally load and include
        /// reference entities as nested dictionaries and collections as the result of
        /// `ParaSerializar`.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static Dictionary<string, object> ToDictionary(this EntityObject contexto, bool Referencias = false, bool Colecciones = false)
        {
            Dictionary<string, object> Datos = new Dictionary<string, object>();
            // All public properties are listed here, including the inherited `EntityKey` and
            // `EntityState`, which the loop then skips.
            PropertyInfo[] prop = contexto.GetType().GetProperties();
            string Clave = "";
            string Tipo = "" ;
            object Valor = null;
            object valorBruto = null;

            // References and collections are loaded before the loop, so the values read below are
            // filled in rather than empty for unloaded ends.
            if (Referencias)
                CargarReferencias(contexto);

            if (Colecciones)
                CargarColecciones(contexto);

            foreach (PropertyInfo propiedad in prop)
            {
                /*Cuando es una referencia o una clave para una conexion solo se omite */
                if (EsReferencia(propiedad) || EsParteDeLaClave(propiedad)) continue;

                Clave = propiedad.Name;
                Tipo = TipoVerdadero(propiedad);

                valorBruto = propiedad.GetValue(contexto, null);

                // A collection always gets a key in the result: its list is converted with
                // `ParaSerializar` when `Colecciones` is true, and its value is null otherwise.
                if (EsColeccion(propiedad))
                {
                    Valor = null;
                    if (Colecciones)
                    {
                        // `EntityCollection<T>` implements `IListSource`, and `GetList` exposes
                        // its loaded items as an `IList`.
                        IList coleccion = (valorBruto as IListSource).GetList();
                        Datos.Add(Clave, coleccion.ParaSerializar());
                    }
                    else
                    {
                        Datos.Add(Clave, Valor);
                    }

                    continue;
                }

                if (Tipo == "DateTime")
                {
                    // The cast works for both `DateTime` and `DateTime?` properties, because a
                    // boxed `DateTime` unboxes to `Nullable<DateTime>`.
                    var fecha = (Nullable<DateTime>)valorBruto;
                    if (fecha.HasValue)
                    {
                        
                        // A value exactly at midnight is written as the short date only; any other
                        // time of day uses the full `ToString` form. Both follow the current
                        // culture, and a null date becomes an empty string.
                        if (fecha.Value.TimeOfDay.Ticks == 0)
                            Valor = fecha.Value.ToShortDateString();
                        else
                            Valor = fecha.Value.ToString();
                    }
                    else
                        Valor = string.Empty;
                }
                else
                {
                    // An entity-typed property is filled only when `Referencias` is true and its
                    // name is among the reference names from `Referencias()`. The nested call uses
                    // default arguments, so it neither loads nor expands further levels.
                    if (EsEntidad(propiedad))
                    {
                        Valor = null;
                        if (contexto.Referencias().Contains(Clave) && Referencias)
                            if (valorBruto as EntityObject != null)
                                Valor = ((EntityObject)valorBruto).ToDictionary();
                    }
                    else
                        Valor = valorBruto;
                }

                // `Datos.Add` throws on a repeated key, so each property name must reach this line
                // once.
                Datos.Add(Clave, Valor);

                // Writes each exported property name to the debug output only.
                System.Diagnostics.Debug.WriteLine(string.Format("Propiedad {0}", Clave));
            }

            return Datos;
        }

        [ExcludeFromCodeCoverage]
        private static string TipoVerdadero(PropertyInfo propiedad)
        {
            // Uses the same rule as `GetValorSegunTipo`: a nullable type reports its underlying
            // type name, for example "DateTime" for `DateTime?`.
            return propiedad.PropertyType.Name.Contains("Nullable") ?
                    Nullable.GetUnderlyingType(propiedad.PropertyType).Name : propiedad.PropertyType.Name;
        }

        [ExcludeFromCodeCoverage]
        private static bool EsEntidad(PropertyInfo propiedad)
        {
            // This matches only types whose direct base type name contains "EntityObject". A type
            // with no base type, such as an interface, makes `BaseType` null and this line throws.
            return propiedad.PropertyType.BaseType.Name.Contains("EntityObject");
        }

        [ExcludeFromCodeCoverage]
        private static bool EsReferencia(PropertyInfo propiedad)
        {
            // Compares open generic definitions, so any `EntityReference<T>` matches whatever
            // entity type `T` is.
            return propiedad.PropertyType.IsGenericType && propiedad.PropertyType.GetGenericTypeDefinition() == typeof(EntityReference<>);
        }

        [ExcludeFromCodeCoverage]
        private static bool EsColeccion(PropertyInfo propiedad)
        {
            // Same open-generic test as `EsReferencia`, applied to `EntityCollection<T>`.
            return propiedad.PropertyType.IsGenericType && propiedad.PropertyType.GetGenericTypeDefinition() == typeof(EntityCollection<>);
        }

        [ExcludeFromCodeCoverage]
        private static bool EsParteDeLaClave(PropertyInfo propiedad)
        {
            // These are the names of the state and key members that `EntityObject` exposes on
            // every entity.
            var prop = new List<string>() { "EntityState", "EntityKey" };

            if(prop.Contains(propiedad.Name))
                return true;

            return false;
        }

    #endregion

    #region Reference
        /// <summary>
        /// Identificar si una entidad tiene propiedades de referencias
        /// </summary>
        /// <param name="contexto"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static bool TieneReferencias(this EntityObject contexto)
        {
            int cantidadReferenica = 0;
            PropertyInfo[] propiedades = contexto.GetType().GetProperties();

            // `EntityReference<T>` derives from a base class named "EntityReference", so this
            // counts the reference navigation properties.
            cantidadReferenica = (from prop in propiedades
                                 /* Identificar si es una referencia */
                                 where prop.PropertyType.BaseType.Name == "EntityReference"
                                 select prop
                                 ).Count();

            return (cantidadReferenica > 0);
        }

        /// <summary>
        /// Obtener las propiedades de referencioa de un entidad
        /// </summary>
        /// <param name="contexto"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static List<string> Referencias(this EntityObject contexto)
        {
            List<string> datosRef = new List<string>();
            PropertyInfo[] propiedades = contexto.GetType().GetProperties();

            // The "Reference" text is removed to get the entity property name, so
            // "ClienteReference" becomes "Cliente"; `Replace` removes every occurrence in the
            // name.
            datosRef = (from prop in propiedades
                                  /* Identificar si es una referencia */
                                  where prop.PropertyType.BaseType.Name == "EntityReference"
                                  select prop.Name.Replace("Reference", string.Empty)
                        ).ToList<string>();

            return datosRef;
        }

        [ExcludeFromCodeCoverage]
        public static void CargarReferencias(this EntityObject contexto)
        {
            PropertyInfo[] propiedades = contexto.GetType().GetProperties();
            var referencias = from prop in propiedades
                              where prop.PropertyType.BaseType.Name == "EntityReference"
                              select prop;
            MethodInfo metodoAEjecutar = null;

            foreach (var propInfo in referencias)
            {
                // Takes the first public parameterless `Load` on the reference object; `First`
                // throws if none exists, and a null property value throws before that.
                metodoAEjecutar = (from metodo in propInfo.GetValue(contexto, null).GetType().GetMethods()
                                   where metodo.Name == "Load" && metodo.GetParameters().Count() == 0
                                   select metodo).First();
                // `Load` reads the related entity from the store, so the entity must be tracked by
                // a context when this runs.
                metodoAEjecutar.Invoke(propInfo.GetValue(contexto, null), null);
            }
        }

        /// <summary>
        /// Identificar si una entidad tiene propiedades de colecciones
        /// </summary>
        /// <param name="contexto"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static bool TieneColecciones(this EntityObject contexto)
        {
            int cantidadRef = 0;
            PropertyInfo[] propiedades = contexto.GetType().GetProperties();

            // Matches on the type name "EntityCollection`1", the CLR name of
            // `EntityCollection<T>`, by substring rather than by generic definition.
            cantidadRef = (from prop in propiedades
                                  /* Identificar si es una colección */
                                  where prop.PropertyType.UnderlyingSystemType.Name.Contains("EntityCollection")
                                  select prop.Name).Count();

            return (cantidadRef > 0);
        }

        /// <summary>
        /// Obtener las propiedades de colecciones de una entidad
        /// </summary>
        /// <param name="contexto"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static List<string> Colecciones(this EntityObject contexto)
        {
            List<string> datosRef = new List<string>();
            PropertyInfo[] propiedades = contexto.GetType().GetProperties();

            // Unlike `Referencias`, the names are returned unchanged because collection properties
            // have no suffix to remove.
            datosRef = (from prop in propiedades
                                  /* Identificar si es una colección */
                                  where prop.PropertyType.UnderlyingSystemType.Name.Contains("EntityCollection")
                                  select prop.Name).ToList<string>();

            return datosRef;
        }

        [ExcludeFromCodeCoverage]
        public static void CargarColecciones(this EntityObject contexto)
        {
            PropertyInfo[] propiedades = contexto.GetType().GetProperties();
            MethodInfo[] metodos = null;
            MethodInfo metodoAEjecutar = null;
            object coleccion = null;
            var colecciones = from prop in propiedades
                              where prop.PropertyType.UnderlyingSystemType.Name.Contains("EntityCollection")
                              select prop;

            foreach (PropertyInfo propInfo in colecciones)
            {
                // The collection object is read once and reused for both the method lookup and the
                // `Load` call.
                coleccion = propInfo.GetValue(contexto, null);
                metodos = coleccion.GetType().GetMethods();
                
                metodoAEjecutar = (from metodo in metodos
                                   where metodo.Name == "Load" && metodo.GetParameters().Count() == 0
                                   select metodo).First();
                // Loads every item of the collection from the store, under the same tracking
                // requirement as `CargarReferencias`.
                metodoAEjecutar.Invoke(coleccion, null);
            }
            
        }
    #endregion

    #region ClonarEntity

        /// <summary>
        /// Variable para rastrear las llaves propias, nueva en cada clonación y propia de cada hilo
        /// </summary>
        [ThreadStatic]
        private static List<SelfReferencesTracking> _tracking;
        /// <summary>
        /// Implementar metodo para clonar una entidad
        /// </summary>
        /// <param name="entityObject"></param>
        /// <param name="isRecursive"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static System.Data.Objects.DataClasses.EntityObject Clone(this System.Data.Objects.DataClasses.EntityObject entityObject, bool isRecursive = false)
        {
            /* Crear nueva instancia del objeto a clonar */
            var cloneEntityObject = entityObject.GetType().GetConstructor(new Type[] { }).Invoke(new object[] { });

            /* Identificar y manejar las referencias propias o a entidades con relaciones recursivas */
            //******************
            if (!isRecursive || _tracking == null)
                _tracking = new List<SelfReferencesTracking>();
            // Every clone, top-level or nested, is recorded with its source key so later self
            // references can be redirected to it. The source entity must have a non-null
            // `EntityKey`, or this line throws outside the try block.
            _tracking.Add(new SelfReferencesTracking()
            {
                EntitySetName = entityObject.EntityKey.EntitySetName,
                OriginalKeys = entityObject.EntityKey,
                NewEntityObject = (EntityObject)cloneEntityObject
            });
            //******************
            foreach (var myProperty in entityObject.GetType().GetProperties())
            {
                // Each property is handled inside its own try block: any exception is written to
                // the debug output and only that property is skipped, so the clone can come back
                // partly filled.
                try
                {

                    var value = myProperty.GetValue(entityObject, null);

                    // Key members are not copied, so the clone keeps default key values rather
                    // than duplicating the source key.
                    if (entityObject.EntityKey.EntityKeyValues.Where(x => x.Key == myProperty.Name).Count() == 0)
                    {
                        /* Ignorar la Entity State y la llave */
                        if (myProperty.PropertyType != typeof(EntityKey) && myProperty.PropertyType != typeof(EntityState) && myProperty.PropertyType != typeof(EntityReference<>))
                        {
                            /* Actualizar las referencias o las entidaes con relaciones recursivas */
                            if (myProperty.GetCustomAttributes(typeof(EdmRelationshipNavigationPropertyAttribute), false).Count() == 1)
                            {
                                // Navigation properties are handled only in the top-level call; in
                                // nested clones of children they are left unset. A null navigation
                                // value makes `value.GetType()` throw, and the catch below skips
                                // that property.
                                if (!isRecursive)
                                {
                                    /* Actualizar referencias reflexivas */
                                    if (value.GetType() == entityObject.GetType())
                                    {
                                        // The same related entity is read again from the source
                                        // property and must have an `EntityKey` for the lookup
                                        // below.
                                        var selfRefrencedEntityObject = (EntityObject)myProperty.GetValue(entityObject, null);
                                        //******************
                                        EntityObject selfRefrencingEntityObject = null;
                                        // Finds the clone made earlier in this call for the same
                                        // entity set whose original key matches, so a self reference
                                        // points to the copy and not to the original record. Matching
                                        // needs both the member name and the boxed value to
                                        // compare equal with ==.
                                        foreach (var x in _tracking.Where(x => x.EntitySetName == selfRefrencedEntityObject.EntityKey.EntitySetName))
                                        {

                                            foreach (var keyMember1 in selfRefrencedEntityObject.EntityKey.EntityKeyValues)
                                            {
                                                foreach (var keyMember2 in x.OriginalKeys.EntityKeyValues)
                                                {
                                                    if (selfRefrencingEntityObject == null)
                                                    {
                                                        if (keyMember2.Key == keyMember1.Key && keyMember2.Value == keyMember1.Value)
                                                        {
                                                            selfRefrencingEntityObject = x.NewEntityObject;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // This `break` exits only the innermost loop; the
                                                        // outer loops keep running, but the null check stops
                                                        // a found match from being replaced.
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        //******************

                                        myProperty.SetValue(cloneEntityObject, selfRefrencingEntityObject, null);

                                    }
                                    else
                                    {
                                        /* Actualizar revisar y actualizar colecciones */
                                        if (!isRecursive)
                                        {
                                            /* Crear nueva colección y clonar las entidades anidadas */
                                            if (value.GetType().IsGenericType)
                                            {
                                                // A collection whose element type is the entity's
                                                // own type is skipped and not copied to the clone.
                                                if (value.GetType().GetGenericArguments().First().FullName.Equals(entityObject.GetType().FullName))
                                                    continue;

                                                // Navigation collection properties are `RelatedEnd`
                                                // objects, which can report and perform their own
                                                // loading.
                                                var relatedEnd = (RelatedEnd)myProperty.GetValue(entityObject, null);

                                                // Unloaded children are fetched first so the loop
                                                // below sees the whole set; this needs the source to
                                                // be tracked by a context.
                                                if (!relatedEnd.IsLoaded)
                                                    relatedEnd.Load();

                                                // Builds the closed type `EntityCollection<T>` from
                                                // the property's element type, for example
                                                // `EntityCollection<Detalle>` for a collection of
                                                // `Detalle`.
                                                var elementType = typeof(EntityCollection<>).MakeGenericType(myProperty.PropertyType.GetGenericArguments()[0]);
                                                var newCollection = Activator.CreateInstance(elementType);
                                                foreach (var childEntity in relatedEnd)
                                                {
                                                    MethodInfo mi = newCollection.GetType().GetMethod("Add");
                                                    // Each child is cloned with `isRecursive` true,
                                                    // which keeps the shared `_tracking` list and leaves
                                                    // the child's own navigation properties unset.
                                                    mi.Invoke(newCollection, new[] { Clone((System.Data.Objects.DataClasses.EntityObject)childEntity, isRecursive: true) });
                                                }
                                                // The new collection holding the cloned children is
                                                // assigned to the clone, replacing whatever
                                                // collection it had.
                                                myProperty.SetValue(cloneEntityObject, newCollection, null);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {

                                /* manejo de entity reference */
                                if (value.GetType().BaseType.Name == "EntityReference")
                                {
                                    /* Llaves virtuales para las entidades de referencia */
                                    ((EntityReference)myProperty.GetValue(cloneEntityObject, null)).EntityKey = ((EntityReference)myProperty.GetValue(entityObject, null)).EntityKey;
                                }
                                else
                                {
                                    /* Actualizar el valor de propiedades simples */
                                    myProperty.SetValue(cloneEntityObject, myProperty.GetValue(entityObject, null), null);
                                }
                            }
                        }
                    }
                }
                catch (InvalidCastException injeccionExcepcion)
                {
                    // Cast failures are only written to the debug output, and cloning moves on to
                    // the next property.
                    System.Diagnostics.Debug.WriteLine(injeccionExcepcion.Message);
                }
                catch (Exception excepcion)
                {
                    // Any other failure on a property is handled the same way: logged, then
                    // skipped.
                    System.Diagnostics.Debug.WriteLine(excepcion.Message);
                }

            }

            // The constructor result is typed as `object` and is cast back to `EntityObject` for
            // the caller.
            return (EntityObject)cloneEntityObject;
        }

        /// <summary>
        /// Clase para rastrear llaves propias o reflexivas a.k.a recursivas
        /// </summary>
        public class SelfReferencesTracking
        {
            /// <summary>
            /// The entity set name that limits the key search to entities of the same set.
            /// </summary>
            public string EntitySetName;
            /// <summary>
            /// The clone created for the source entity whose key is stored alongside.
            /// </summary>
            public EntityObject NewEntityObject;
            /// <summary>
            /// The source entity's key, compared member by member to find the clone that stands in
            /// for it.
            /// </summary>
            public EntityKey OriginalKeys;
        }
    #endregion
    }
}
