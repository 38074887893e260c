/*
 * Generic data access over an Entity Framework ObjectContext, where entities and entity sets are
 * named by strings. Each write method ends with SaveChanges, so every call commits on its own.
 * Queries are built as Entity SQL text. CrearWhere and AgregarParametros must walk the same
 * dictionary so that @p0, @p1… line up with their values, and Identificador puts names in
 * brackets. SeleccionarPorId returns a detached object, which Update and Delete attach again
 * before changing it. The Estructura methods describe an entity's properties by reflection over a
 * newly created instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Objects;
using System.Reflection;
using System.Collections;
using System.Data.Objects.DataClasses;
using System.ComponentModel;
using System.Data;
using System.Web.Script.Serialization;

namespace AlroMex
{
    public class Repositorio
    {

        public Repositorio(ObjectContext Contexto)
        {
            _contexto = Contexto;
            // Metadata is loaded from the context's assembly so that CreateQuery<object> can
            // resolve the entity types named in Entity SQL strings.
            Assembly asmContexto = Assembly.GetAssembly(_contexto.GetType());
            _contexto.MetadataWorkspace.LoadFromAssembly(asmContexto);
        }
        /// <summary>
        /// Shared by every method; all reads, attaches and saves go through this single context.
        /// </summary>
        ObjectContext _contexto;

        
         #region Comandos
        
        public object Insertar(String Entidad, Dictionary<string, object> Datos)
        {
            Adaptador adp = new Adaptador();
            EntityObject ob = adp.CrearTipo(_contexto.GetType(), Entidad);
            ob.Inicializar(Datos);

            // Entidad serves both as the class name for CrearTipo and as the entity set name for
            // AddObject, so the two must match.
            _contexto.AddObject(Entidad, ob);
            _contexto.SaveChanges();
            return ob;
        }

        public object InsertarHijo(Dictionary<string, object> DatosPadre, string Entidad, Dictionary<string, object> Datos)
        {
            Adaptador adp = new Adaptador();
            EntityObject ob = adp.CrearTipo(_contexto.GetType(), Entidad);
            ob.Inicializar(Datos);
            // The parent link is set from DatosPadre before AddObject, so the child and its
            // relationship are saved in the same SaveChanges.
            ob.ReferenciarPadre(DatosPadre);

            _contexto.AddObject(Entidad, ob);
            _contexto.SaveChanges();
            return ob;
        }

        public object Copiar(string Entidad, string Clave, object Valor, Dictionary<string, object> Datos)
        {
            string NombreConjunto = string.Format("{0}.{1}",_contexto.DefaultContainerName,Entidad);
            EntityKey ek = new EntityKey(NombreConjunto, Clave, Valor);
            // The set name is qualified with DefaultContainerName, for example
            // "Container.Cliente". A key that is not found makes GetObjectByKey throw
            // ObjectNotFoundException.
            EntityObject obO = (EntityObject)_contexto.GetObjectByKey(ek);
            EntityObject ob = obO.Clone(false);
            // Datos overwrites the cloned values before the clone is added as a new object.
            ob.Inicializar(Datos);

            _contexto.AddObject(Entidad, ob);
            _contexto.SaveChanges();
            return ob;
        }

        public object Update(string Entidad, Dictionary<string, object> Clave, Dictionary<string, object> Datos)
        {

            // Clave must hold the entries "Clave", the key property name, and "Valor", its value.
            EntityObject obO = (EntityObject)SeleccionarPorId(Entidad, Clave["Clave"].ToString(), Clave["Valor"]);

            // The key field is removed from the caller's Datos, which changes that dictionary, so
            // Inicializar does not assign the key property of an object that is about to be
            // tracked.
            if (Datos.ContainsKey(Clave["Clave"].ToString()))
                Datos.Remove(Clave["Clave"].ToString());

            // SeleccionarPorId returned the object detached. Attaching it first makes the context
            // track the assignments below as modifications for SaveChanges.
            _contexto.AttachTo(Entidad, obO);
            obO.Inicializar(Datos);
            
            obO.CargarReferencias();

            _contexto.SaveChanges();
            
            return obO;
        }
  
        public void Delete(string Entidad, string Clave, object Valor)
        {
            object obO = SeleccionarPorId(Entidad, Clave, Valor);

            // DeleteObject works only on a tracked object, so the detached result of
            // SeleccionarPorId is attached again first.
            _contexto.AttachTo(Entidad, obO);
            _contexto.DeleteObject(obO);
            _contexto.SaveChanges();
        }

        /// <summary>
        /// Links two existing entities. Each side is found by one key filter (Entidad, Clave,
        /// Valor) and the first match is used, so no match throws ArgumentOutOfRangeException. Each
        /// entity must have a collection property named exactly like the other entity's name, for
        /// example Datos1 "Producto" and Datos2 "Proveedor" need Producto.Proveedor and
        /// Proveedor.Producto.
        /// </summary>
        public void CrearRelacion(Dictionary<String, object> Datos1, Dictionary<String, object> Datos2)
        {
            Adaptador adp = new Adaptador();
            EntityObject ob = adp.CrearTipo(_contexto.GetType(), Datos1["Entidad"].ToString());

            Dictionary<String, object> filtro = new Dictionary<string, object>();

            filtro.Clear();
            filtro.Add(Datos1["Clave"].ToString(), Datos1["Valor"]);

            IList obl = Select(Datos1["Entidad"].ToString(), filtro);

            filtro.Clear();
            filtro.Add(Datos2["Clave"].ToString(), Datos2["Valor"]);

            IList obl2 = Select(Datos2["Entidad"].ToString(), filtro);

            EntityObject ob1 = (EntityObject)obl[0];
            EntityObject ob2 = (EntityObject)obl2[0];

            ob1.CargarColecciones();
            ob2.CargarColecciones();

            Object cEntity = ob1.GetType().GetProperty(Datos2["Entidad"].ToString()).GetValue(ob1, null);
            // The navigation collection is reached through IListSource.GetList, which returns a
            // list that can be changed without knowing its generic element type.
            IList cEntityList = (IList)((IListSource)cEntity).GetList();

            cEntityList.Add(ob2);

            Object cEntity2 = ob2.GetType().GetProperty(Datos1["Entidad"].ToString()).GetValue(ob2, null);
            IList cEntityList2 = (IList)((IListSource)cEntity2).GetList();

            cEntityList2.Add(ob1);

            
            _contexto.SaveChanges();

        }

        /// <summary>
        /// Mirror of CrearRelacion: it uses the same lookups and property-naming rule, but removes
        /// each entity from the other's collection.
        /// </summary>
        public void BorrarRelacion(Dictionary<String, object> Datos1, Dictionary<String, object> Datos2)
        {

            Dictionary<String, object> filtro = new Dictionary<string, object>();

            filtro.Clear();
            filtro.Add(Datos1["Clave"].ToString(), Datos1["Valor"]);

            IList obl = Select(Datos1["Entidad"].ToString(), filtro);

            filtro.Clear();
            filtro.Add(Datos2["Clave"].ToString(), Datos2["Valor"]);

            IList obl2 = Select(Datos2["Entidad"].ToString(), filtro);

            EntityObject ob1 = (EntityObject)obl[0];
            EntityObject ob2 = (EntityObject)obl2[0];

            ob1.CargarColecciones();
            ob2.CargarColecciones();

            Object cEntity = ob1.GetType().GetProperty(Datos2["Entidad"].ToString()).GetValue(ob1, null);
            IList cEntityList = (IList)((IListSource)cEntity).GetList();

            cEntityList.Remove(ob2);

            Object cEntity2 = ob2.GetType().GetProperty(Datos1["Entidad"].ToString()).GetValue(ob2, null);
            IList cEntityList2 = (IList)((IListSource)cEntity2).GetList();

            cEntityList2.Remove(ob1);


            _contexto.SaveChanges();

        }
        
        #endregion

        #region Consultas
        public object SeleccionarPorId(string Entidad, string Clave, object Valor)
        {
            String NombreConjunto = string.Format("{0}.{1}", _contexto.DefaultContainerName, Entidad);
            EntityKey ek = new EntityKey(NombreConjunto, Clave, Valor);
            EntityObject ob = (EntityObject)_contexto.GetObjectByKey(ek);
            // The result is detached, so later changes to it are not tracked until it is attached
            // again.
            _contexto.Detach(ob);
            return ob;
        }

        public IList Select(string Entidad)
        {
            ObjectQuery<object> _consulta;
            // Entidad is used as a complete Entity SQL expression, typically an entity set name.
            _consulta = _contexto.CreateQuery<object>(Entidad);
            IList _lista = _consulta.ToList();

            return _lista;
        }
        
        /// <summary>
        /// One field yields plain values and several yield ROW records (see CrearSelect), so the
        /// results are not entity objects.
        /// </summary>
        public IList Select(string Entidad, List<string> Campos)
        {
            String Select = CrearSelect(Campos);
            String consulta = string.Format("SELECT VALUE {1} FROM ({0}) AS it", Entidad, Select);
            ObjectQuery<object> _consulta = _contexto.CreateQuery<object>(consulta);
            IList _lista = _consulta.ToList();

            return _lista;
        }
        
        public IList Select(string Entidad, List<string> Campos, Dictionary<string, object> Where)
        {
            String Select = CrearSelect(Campos);
            String Filtro = CrearWhere(Where);
            String consulta = string.Format("SELECT VALUE {1} FROM ({0}) AS it WHERE {2}", Identificador(Entidad), Select, Filtro);
            ObjectQuery<object> _consulta = _contexto.CreateQuery<object>(consulta);
            // Parameter names come from AgregarParametros and match the @pN placeholders from
            // CrearWhere only because the same unchanged dictionary is enumerated in the same
            // order both times.
            AgregarParametros(_consulta, Where);
            IList _lista = _consulta.ToList();

            return _lista;
        }

        /// <summary>
        /// Where needs at least one entry, because an empty filter leaves a bare "WHERE" and the
        /// query fails to parse. A prototype instance supplies the names of the reference and
        /// collection properties, and each is passed to Include so that related objects are loaded
        /// with the query.
        /// </summary>
        public IList Select(string Entidad, Dictionary<string, object> Where)
        {
            string filtro;
            Adaptador adp = new Adaptador();
            EntityObject objT = adp.CrearTipo(_contexto.GetType(), Entidad);
            List<string> referencias = new List<string>();
            List<string> colecciones = new List<string>();

            if (objT.TieneReferencias()) referencias = objT.Referencias();

            if (objT.TieneColecciones()) colecciones = objT.Colecciones();

            filtro = CrearWhere(Where);

            String consulta = string.Format("SELECT VALUE it FROM ({0}) AS it WHERE {1}", Identificador(Entidad), filtro);
            ObjectQuery<object> _consulta = _contexto.CreateQuery<object>(consulta);
            AgregarParametros(_consulta, Where);

            foreach (string s in referencias)
            {
                _consulta = _consulta.Include(s);
            }

            foreach (string s in colecciones)
            {
                _consulta = _consulta.Include(s);
            }

            IList _lista = _consulta.ToList();

            return _lista;
        }
        
        public IList Select(string Entidad, string Where)
        {
            // Entidad and Where are placed into the query text as given, with no brackets or
            // parameters.
            String consulta = string.Format("SELECT VALUE it FROM ({0}) AS it WHERE {1}", Entidad, Where);
            ObjectQuery<object> _consulta = _contexto.CreateQuery<object>(consulta);
            IList _lista = _consulta.ToList();

            return _lista;
        }
        #endregion

        #region Funciones
         
        private string CrearWhere(Dictionary<string, object> Where)
        {
            int Contador = 0;
            int Total = Where.Count;
            string filtro = string.Empty;

            foreach (var kvp in Where)
            {
                if (Contador > 0 && Contador < Total)
                {
                    filtro += " AND ";
                }
                filtro += string.Format("it.{0} = @p{1}", Identificador(kvp.Key), Contador);
                Contador += 1;
            }
            
            return filtro;
        }

        private void AgregarParametros(ObjectQuery<object> consulta, Dictionary<string, object> Where)
        {
            int Contador = 0;
            foreach (var kvp in Where)
            {
                consulta.Parameters.Add(new ObjectParameter("p" + Contador, kvp.Value));
                Contador += 1;
            }
        }

        /// <summary>
        /// Brackets each dot-separated part, for example "Modelo.Cliente" becomes
        /// "[Modelo].[Cliente]". Empty parts (as in "a..b") or parts already holding a bracket
        /// throw ArgumentException, so a name cannot close its bracket early.
        /// </summary>
        private static string Identificador(string nombre)
        {
            string[] partes = nombre.Split('.');
            for (int i = 0; i < partes.Length; i++)
            {
                if (partes[i].Length == 0 || partes[i].IndexOf('[') >= 0 || partes[i].IndexOf(']') >= 0)
                    throw new ArgumentException("Nombre no valido: " + nombre);
                partes[i] = "[" + partes[i] + "]";
            }
            return string.Join(".", partes);
        }

        /// <summary>
        /// Null or empty gives "it", the whole entity. ["Id"] gives "it.[Id] ". ["Id","Nombre"]
        /// gives "ROW(it.[Id] ,it.[Nombre] )", because SELECT VALUE needs a single expression.
        /// </summary>
        private string CrearSelect(List<string> Campos)
        {
            string Select = string.Empty;
            int Contador = 0;
            int Total = Campos == null ? 0 : Campos.Count;
            
            if (Total > 0)
            {
                foreach (var campo in Campos)
                {
                    if (Contador > 0 && Contador < Total)
                    {
                        Select += ",";
                    }
                    Select += string.Format("it.{0} ", Identificador(campo));
                    Contador += 1;
                }
                if (Total > 1)
                    Select = string.Format("ROW({0})", Select);
            }
            else
            {
                Select = "it";
            }

            return Select;
        }

        /// <summary>
        /// Returns a lazily evaluated sequence of anonymous {Nombre, Tipo, Nulo} objects for the
        /// scalar properties only. EntityReference&lt;&gt;, EntityCollection&lt;&gt; and
        /// EntityObject-typed properties are filtered out, and DeclaredOnly leaves out members
        /// inherited from EntityObject.
        /// </summary>
        public object Estructura(Type contexto, string Entidad)
        {
            Adaptador adp = new Adaptador();
            EntityObject objT = adp.CrearTipo(_contexto.GetType(), Entidad);
            PropertyInfo[] miembrosO = objT.GetType().GetProperties(BindingFlags.Public |BindingFlags.Instance |BindingFlags.GetProperty |BindingFlags.SetProperty |BindingFlags.DeclaredOnly);
            
            var estructura = from propiedad in miembrosO
                             where (!propiedad.PropertyType.IsGenericType ||
                                 propiedad.PropertyType.GetGenericTypeDefinition() != typeof(System.Data.Objects.DataClasses.EntityReference<>)) &&
                                (!propiedad.PropertyType.IsGenericType ||
                                 propiedad.PropertyType.GetGenericTypeDefinition() != typeof(System.Data.Objects.DataClasses.EntityCollection<>))
                             && !propiedad.PropertyType.IsSubclassOf(typeof(EntityObject))
                             select new
                             {
                                 // A Nullable<int> property has type name "Nullable`1", so Tipo
                                 // becomes the underlying "Int32" and Nulo becomes true.
                                 Nombre = propiedad.Name,
                                 Tipo = propiedad.PropertyType.Name.Contains("Nullable") ? Nullable.GetUnderlyingType(propiedad.PropertyType).Name : propiedad.PropertyType.Name,
                                 Nulo = propiedad.PropertyType.Name.Contains("Nullable")
                             };

            return estructura;
        }
        
        /// <summary>
        /// Builds a materialized list: the same scalar entries as Estructura, followed by one entry
        /// per reference name with Tipo "Reference" and one per collection name with Tipo
        /// "Collection". Both of these always have Nulo true.
        /// </summary>
        public object EstructuraEntidad(string Entidad)
        {
            Adaptador adp = new Adaptador();
            EntityObject objT = adp.CrearTipo(_contexto.GetType(), Entidad);
            PropertyInfo[] miembrosO = objT.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.DeclaredOnly);
            IList Referencias = null;
            IList Colecciones = null;
            List<object> estructura=new List<object>();


            // Propiedades directas
            miembrosO = (from propiedad in miembrosO
                         where (!propiedad.PropertyType.IsGenericType ||
                             propiedad.PropertyType.GetGenericTypeDefinition() != typeof(System.Data.Objects.DataClasses.EntityReference<>)) &&
                            (!propiedad.PropertyType.IsGenericType ||
                             propiedad.PropertyType.GetGenericTypeDefinition() != typeof(System.Data.Objects.DataClasses.EntityCollection<>))
                         && !propiedad.PropertyType.IsSubclassOf(typeof(EntityObject))
                         select propiedad).ToArray();

            foreach (PropertyInfo prop in miembrosO) {
                estructura.Add(new
                {
                    Nombre = prop.Name,
                    Tipo = prop.PropertyType.Name.Contains("Nullable") ? Nullable.GetUnderlyingType(prop.PropertyType).Name : prop.PropertyType.Name,
                    Nulo = prop.PropertyType.Name.Contains("Nullable")
                });
            }

            // Propiedades Referencias
            if (objT.TieneReferencias())
            {
                Referencias = objT.Referencias();

                foreach (string campo in Referencias)
                {
                    estructura.Add(new
                    {
                        Nombre = campo,
                        Tipo = "Reference",
                        Nulo = true
                    });
                }

            }


            // Propiedades Colecciones
            if (objT.TieneColecciones())
            {
                Colecciones = objT.Colecciones();

                foreach (string campo in Colecciones)
                {
                    estructura.Add(new
                    {
                        Nombre = campo,
                        Tipo = "Collection",
                        Nulo = true
                    });
                }

            }


            return estructura;
        }

        /// <summary>
        /// Unlike Estructura, no property is filtered out, so navigation properties appear with
        /// their CLR type names, such as "EntityCollection`1".
        /// </summary>
        public object ArbolEstructura(String Entidad)
        {
            Adaptador adp = new Adaptador();
            EntityObject objT = adp.CrearTipo(_contexto.GetType(), Entidad);
            PropertyInfo[] miembrosO = objT.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.DeclaredOnly);

            var estructura = from propiedad in miembrosO
                             select new
                             {
                                 Nombre = propiedad.Name,
                                 Tipo = propiedad.PropertyType.Name.Contains("Nullable") ? Nullable.GetUnderlyingType(propiedad.PropertyType).Name : propiedad.PropertyType.Name,
                                 Nulo = propiedad.PropertyType.Name.Contains("Nullable")
                             };

            return estructura;
        }
        #endregion
    }
}
