/*
 * Exposes create, read, list, filter, update, delete, copy, many-to-many link and structure
 * operations on entities chosen by name at run time, and returns each result as a text response.
 * Every public method builds a fresh Repositorio over the one shared ObjectContext, casts its
 * loosely typed arguments to string-keyed dictionaries, and calls a single repository operation.
 * Entities that come back are turned into JSON, either through the private Serializar helper or
 * through the ToDictionary and ParaSerializar helpers. Any exception, including a failed cast, is
 * caught and turned into an "Error" state with the exception message, so callers never see a
 * thrown error and must check Estado.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Collections;

namespace AlroMex.Core
{
    /// <summary>
    /// Holds no state of its own beyond the context, so every call works only through the
    /// repository and the context passed at construction.
    /// </summary>
    public class Servicio
    {
        /// <summary>
        /// Shared by every Repositorio this class creates, so all operations on one Servicio
        /// instance run against the same context and see its tracked entities.
        /// </summary>
        private ObjectContext _contexto = null;

        /// <summary>
        /// The context is stored as given with no null check, so a null context surfaces later as
        /// an "Error" response from the first operation that uses it.
        /// </summary>
        public Servicio(ObjectContext Contexto)
        {
            _contexto = Contexto;
        }

        #region Interface EVROTEC Asistant

        /// <summary>
        /// Realiza una inserción en la tabla indicada con el indicativo de Clave/Valor enviado (EVROTEC Factory) - DNC=002
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Datos"></param>
        /// <returns></returns>
        public string Insert(string Entidad, object Datos)
        {
            // Estado, Mensaje and Datos are filled in on each path, and the ToString result of
            // this object is what the caller receives.
            Response resultado = new Response();

            try
            {
                // A new repository per call is cheap because it only wraps the shared context.
                Repositorio repositorio = new Repositorio(_contexto);

                //Ejecutamos el método de Inserción
                object objeto = repositorio.Insertar(Entidad, (Dictionary<string, object>)Datos);

                resultado.Estado = "OK";
                resultado.Mensaje = "Insercion de registro correcta";
                // Serializar reflects over the inserted object and writes only its scalar
                // properties, so the response carries the stored values without related entities.
                resultado.Datos = Serializar(objeto);
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                // Each public method falls back to its own method-named text here when the message
                // is null.
                resultado.Mensaje = ex.Message == null ? "Error en Insertar()" : ex.Message;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Realiza una inserción en la tabla indicada con el indicativo de Clave/Valor enviado (EVROTEC Factory) - DNC=002
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Datos"></param>
        /// <param name="DatosPadre"></param>
        /// <returns></returns>
        public string InsertHijo(string Entidad, object Datos, object DatosPadre)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);

                // Both casts run before any insert, so a caller that passes anything other than a
                // Dictionary<string, object> gets an "Error" response and nothing is inserted.
                var valores = (Dictionary<string, object>)Datos;
                var padre = (Dictionary<string, object>)DatosPadre;
                //Ejecutamos el método de Inserción
                object objeto = repositorio.InsertarHijo(padre, Entidad, valores);

                resultado.Estado = "OK";
                resultado.Mensaje = "Insercion de registro correcta";
                resultado.Datos = Serializar(objeto);
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en InsertarHijo()" : ex.Message;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Obtiene el registro indicado por la clave pasad como paramétro (EVROTEC Factory) - DNC=003
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Clave"></param>
        /// <param name="Valor"></param>
        /// <returns></returns>
        public string Select(string Entidad, string Clave, object Valor)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);
                // An empty select list together with a where dictionary of one pair builds a
                // lookup by a single key, for example Clave "Id" and Valor 5 gives the filter Id =
                // 5.
                List<string> select = new List<string>();
                Dictionary<string, object> where= new Dictionary<string, object>();
                where.Add(Clave, Valor);
                // The repository may return any number of matches, but only the first one is used
                // below.
                IList lista = repositorio.Select(Entidad, select, where);

                // When nothing matches, indexing the empty list throws, and the catch turns it
                // into an "Error" response with empty Datos.
                EntityObject objeto = (EntityObject)lista[0];

                JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
                // Unlike Update, which passes false for both flags, this passes true as the first
                // flag to ToDictionary.
                string jsonString = jsonStringSerialize.Serialize(objeto.ToDictionary(true, false));

                resultado.Estado = "OK";
                resultado.Mensaje = "Selección de registro correcta";
                resultado.Datos = jsonString;
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Select()" : ex.Message;
                resultado.Datos = String.Empty;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Obtiene la lista de registros de la tabla indicada (EVROTEC Factory) - DNC=004
        /// </summary>
        /// <param name="Entidad"></param>
        /// <returns></returns>
        public string Listado(string Entidad)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);
                // Reads all records of the entity with no filter.
                IList lista = repositorio.Select(Entidad);
                
                JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
                // Both flags are false here, while Buscar lets the caller choose them.
                string jsonString = jsonStringSerialize.Serialize(lista.ParaSerializar(false, false));

                resultado.Estado = "OK";
                resultado.Mensaje = "Listado correcto";
                resultado.Datos = jsonString;
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Listado()" : ex.Message;
                resultado.Datos = String.Empty;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Obtiene la lista de registros de la tabla indicada (EVROTEC Factory) - DNC=004
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Where"></param>
        /// <returns></returns>
        public string Buscar(string Entidad, object Where, Boolean Referencias, Boolean Colecciones)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);
                // The filter arrives as a dictionary of field names and values and is passed on
                // unchanged.
                IList lista = repositorio.Select(Entidad, (Dictionary<string, object>)Where);

                JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
                // The Referencias and Colecciones flags from the caller are forwarded as they are
                // to ParaSerializar.
                string jsonString = jsonStringSerialize.Serialize(lista.ParaSerializar(Referencias, Colecciones));

                resultado.Estado = "OK";
                resultado.Mensaje = "Listado correcto";
                resultado.Datos = jsonString;
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Listado()" : ex.Message;
                resultado.Datos = String.Empty;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Obtiene el 'n' registros en función del filtro de la tabla indicada (EVROTEC Feature) - DNC=016
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Where"></param>
        /// <returns></returns>
        public string Filtrar(string Entidad, string Where)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);
                // Unlike Buscar, the filter here is a single string handed to a different Select
                // overload of the repository.
                IList lista = repositorio.Select(Entidad, Where);

                JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
                string jsonString = jsonStringSerialize.Serialize(lista.ParaSerializar(false, false));

                resultado.Estado = "OK";
                resultado.Mensaje = "Listado correcto";
                resultado.Datos = jsonString;
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Listado()" : ex.Message;
                resultado.Datos = String.Empty;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Realiza una modificación en la tabla indicada con el indicativo de Clave/Valor enviado (EVROTEC Factory) - DNC=005
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Clave"></param>
        /// <param name="Datos"></param>
        /// <param name="Grupo"></param>
        /// <returns></returns>
        public string Update(string Entidad, object Clave, object Datos, string Grupo)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);

                //Ejecutamos el método de Modificacion
                object objeto = repositorio.Update(Entidad, (Dictionary<string, object>)Clave, (Dictionary<string, object>)Datos);

                JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
                // The returned object is cast to EntityObject, so a result that is not an entity
                // fails the cast and yields an "Error" response.
                string jsonString = jsonStringSerialize.Serialize(((EntityObject)objeto).ToDictionary(false, false));

                resultado.Estado = "OK";
                resultado.Mensaje = "Actualización de registro correcta";
                resultado.Datos = jsonString;
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                // Unlike the read methods, this catch leaves Datos as it was.
                resultado.Mensaje = ex.Message == null ? "Error en Update()" : ex.Message;
            }

            return resultado.ToString();          
        }

        /// <summary>
        /// Elimina el registro indicado por la clave pasad como paramétro (EVROTEC Factory) - DNC=006
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Clave"></param>
        /// <param name="Valor"></param>
        /// <returns></returns>
        public string Delete(string Entidad, string Clave, object Valor)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);

                // Valor must parse as an integer, so a value such as "abc" throws here and the
                // delete below never runs; the original Valor, not the parsed number, is what the
                // repository receives.
                int id = int.Parse(Valor.ToString());
                repositorio.Delete(Entidad, Clave, Valor);

                resultado.Estado = "OK";
                resultado.Mensaje = "Se borro el registro correctamente";
                // An empty JSON object is returned, so callers get valid JSON even though no
                // record data comes back.
                resultado.Datos = "{}";
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Delete()" : ex.Message;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Método copia genérica
        /// </summary>
        /// <param name="Entidad"></param>
        /// <param name="Clave"></param>
        /// <param name="Valor"></param>
        /// <param name="Datos"></param>
        /// <returns></returns>
        public string Copiar(string Entidad, string Clave, object Valor, object Datos)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);

                // Clave and Valor select the source record, and Datos holds the field values
                // passed to the repository for the copy.
                object entidad = repositorio.Copiar(Entidad, Clave, Valor, (Dictionary<string, object>)Datos);

                resultado.Estado = "OK";
                resultado.Mensaje = "Copia de registro completada";
                resultado.Datos = Serializar(entidad);
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Copia()" : ex.Message;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Método que crea una relación de N:N
        /// </summary>
        /// <param name="Datos1"></param>
        /// <param name="Datos2"></param>
        /// <returns></returns>
        public string CrearRelacion(object Datos1, object Datos2)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);

                // Each dictionary describes one side of the link, and both casts must succeed
                // before the repository is called.
                repositorio.CrearRelacion((Dictionary<string, object>)Datos1, (Dictionary<string, object>)Datos2);

                resultado.Estado = "OK";
                resultado.Mensaje = "Relación creada correctamente";
                // An empty JSON array is returned because creating a link produces no record to
                // report.
                resultado.Datos = "[]";
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en CrearRelacion()" : ex.Message;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Elimina una relación de la tabla indicada
        /// </summary>
        /// <param name="Datos1"></param>
        /// <param name="Datos2"></param>
        /// <returns></returns>
        public string BorrarRelacion(object Datos1, object Datos2)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);

                repositorio.BorrarRelacion((Dictionary<string, object>)Datos1, (Dictionary<string, object>)Datos2);

                resultado.Estado = "OK";
                resultado.Mensaje = "Relación borrada correctamente";
                resultado.Datos = "[]";
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en BorrarRelacion()" : ex.Message;
            }

            return resultado.ToString();
        }

        /// <summary>
        /// Obtiene la estructura de una clase 
        /// </summary>
        /// <param name="Entidad">Nombre de la entidad que usada en la aplicación Web</param>
        /// <returns></returns>
        public string Estructura(string Entidad)
        {
            Response resultado = new Response();

            try
            {
                Repositorio repositorio = new Repositorio(_contexto);
                
                // The repository gets the runtime type of the context, so it works with the
                // concrete context class rather than the ObjectContext base type.
                object estructura = repositorio.Estructura(_contexto.GetType(), Entidad);

                resultado.Estado = "OK";
                resultado.Mensaje = "Estructura de la clase";

                JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
                // JavaScriptSerializer writes out whatever object the repository built, with no
                // filtering of its members.
                resultado.Datos = jsonStringSerialize.Serialize(estructura);
            }
            catch (Exception ex)
            {
                resultado.Estado = "Error";
                resultado.Mensaje = ex.Message == null ? "Error en Estructura()" : ex.Message;
            }

            return resultado.ToString();
        }

        #endregion

        #region Métodos auxiliares

        /// <summary>
        /// Builds a flat name-to-value dictionary from the public properties of Target and
        /// serializes it, leaving out entity bookkeeping and navigation members so that only column
        /// values reach the JSON; a null Target throws at GetType.
        /// </summary>
        private string Serializar(Object Target)
        {
            Dictionary<string, object> valores = new Dictionary<string, object>();

            //Obtenemos todas las propiedades del objeto
            PropertyInfo[] props = Target.GetType().GetProperties();
            // EntityState and EntityKey are Entity Framework tracking members rather than data, so
            // they are left out by exact name.
            List<String> invalidos = new List<string>();
            invalidos.Add("EntityState");
            invalidos.Add("EntityKey");
            String propiedad = String.Empty;
            String tipo = String.Empty;
            Object valor = null;
            foreach (PropertyInfo property in props)
            {
                // Leaves out properties whose names contain "Reference", those whose type
                // implements IRelatedEnd (the Entity Framework collection and reference ends), and
                // those whose type derives from EntityObject, so that related entities are not
                // written out.
                if (!property.Name.Contains("Reference") && !invalidos.Contains(property.Name) && !typeof(IRelatedEnd).IsAssignableFrom(property.PropertyType) && !property.PropertyType.IsSubclassOf(typeof(EntityObject)))
                {
                    propiedad = property.Name;

                    // For a Nullable<T> property the type name is "Nullable`1", so the underlying
                    // type name is used instead, and DateTime? and DateTime are treated alike
                    // below.
                    tipo = property.PropertyType.Name.Contains("Nullable") ? System.Nullable.GetUnderlyingType(property.PropertyType).Name : property.PropertyType.Name;

                    // Dates are written as short date strings in the current culture rather than
                    // in the default JavaScriptSerializer date format.
                    if (tipo == "DateTime")
                    {
                        // Unboxing to DateTime? works for both a boxed DateTime and a null
                        // DateTime?, and a null value becomes an empty string.
                        var f = (DateTime?)property.GetValue(Target, null);
                        valor = f.HasValue ? f.Value.ToShortDateString() : String.Empty;
                    }
                    else
                    {
                        valor = property.GetValue(Target, null);
                    }
                    valores.Add(propiedad, valor);
                }

                // propiedad is only set for included properties, so for a skipped property this
                // writes the last included name, or an empty string before any was included.
                System.Diagnostics.Debug.WriteLine(String.Format("Propiedad {0}", propiedad));
            }

            JavaScriptSerializer jsonStringSerialize = new JavaScriptSerializer();
            // The values are already plain scalars and strings at this point, so serialization
            // writes a flat JSON object keyed by property name.
            string jsonString = jsonStringSerialize.Serialize(valores);
            
            return jsonString;
        }

        #endregion
    }
}
