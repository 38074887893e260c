using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.Common;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Data.Metadata.Edm;
using System.Web.Script.Serialization;
using System.Reflection;
namespace AlroMex {
	/// <summary>
	/// Clase lanzadora de las peticiones.<br/>
	/// Nomeclatura MAYJUS para métodos de API
	/// </summary>
	/// <code>
	/// 	Respuesta de funciones.
	/// 	Interfaz: Codigo Javascript
	/// 	{
	/// 		Estado:		(String) 	"OK":Correcto/"Error":Récord erroneo
	/// 		Mensaje:	(String)	Descripción del estado
	/// 		Datos:		(String) 	JSON.serializar(DataSet)
	/// 	}
	/// </code>
	public class Servicio {
		private ObjectContext _contexto = null;
		public Servicio (ObjectContext Contexto) {
			this._contexto = Contexto;
		}
		/// <summary>
		/// Función de inserción de nuevo elemento en la estructura de datos.
		/// </summary>
		/// <param name="Entidad">Nombre de la tabla donde se inserta.</param>
		/// <param name="Datos">(Dictionary<string, object>) Con las claves/valores a insertar.</param>
		/// <returns>(String) Respuesta con el registro insertado o con el error.</returns>
		public string Insert (string Entidad, object Datos) {
			Response	Respuesta = new Response();
			try {
				Repositorio	Repo	= new Repositorio(this._contexto);
				EntityObject	Item	= (EntityObject) Repo.Insertar(Entidad, (Dictionary<string, object>) Datos);
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Insercion de registro correcta";
				JavaScriptSerializer	Serializador = new JavaScriptSerializer();
				string					Json = Serializador.Serialize(Item.ToDictionary(true, false));
				Respuesta.Datos		= Json;
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Insertar()" : oEx.Message;
			}
			return Respuesta.ToString();
		}
		/// <summary>
		/// Función de inserción de nuevo elemento hijo en la estructura de datos.
		/// </summary>
		/// <param name="Entidad">Nombre de la tabla donde se inserta.</param>
		/// <param name="Datos">(Dictionary<string, object>) Con las claves/valores a insertar.</param>
		/// <returns>(String) Respuesta con el registro insertado o con el error.</returns>
		public string InsertHijo (string Entidad, object Datos, object DatosPadre) {
			Response	Respuesta = new Response();
			try {
				Repositorio					Repo		= new Repositorio(this._contexto);
				Dictionary<string, object>	Hijo		= (Dictionary<string, object>) Datos;
				Dictionary<string, object>	Padre		= (Dictionary<string, object>) DatosPadre;
				object						Objeto		= Repo.InsertarHijo(Padre, Entidad, Hijo);
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Insercion de registro correcta";
				Respuesta.Datos		= this.Serializar(Objeto);
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en InsertarHijo()" : oEx.Message;
			}
			return Respuesta.ToString();
		}
		/// <summary>
		/// Función para objetener el contenido de un elemento persistente en la estructura de datos..
		/// </summary>
		/// <param name="Entidad">Nombre de la tabla donde realizar la Consulta.</param>
		/// <returns>(String) Contenido del elemento en la tabla.</returns>
		public string Select (string Entidad, string Clave, object Valor) {
			Response	Respuesta = new Response();
			try {
				Repositorio			Repo		= new Repositorio(this._contexto);
				List<string>		campos		= new List<string>();
				Dictionary<string, object> clave		= new Dictionary<string, object>();
				clave.Add(Clave, Valor);
				IList				Lista	= Repo.Select(Entidad, campos, clave);
				EntityObject		Item	= (EntityObject) Lista[0];
				JavaScriptSerializer	Serializador = new JavaScriptSerializer();
				string					Json = Serializador.Serialize(Item.ToDictionary(true, false));
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Selección de registro correcta";
				Respuesta.Datos		= Json;
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Select()" : oEx.Message;
				Respuesta.Datos		= string.Empty;
			}
			return Respuesta.ToString();
		}
		public string Listado (string Entidad) {
			Response	Respuesta = new Response();
			try {
				Repositorio			Repo		= new Repositorio(this._contexto);
				IList				Lista			= Repo.Select(Entidad);
				JavaScriptSerializer	Serializador	= new JavaScriptSerializer();
				string					Json			= Serializador.Serialize(Lista.ParaSerializar(false, false));
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Listado correcto";
				Respuesta.Datos		= Json;
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Listado()" : oEx.Message;
				Respuesta.Datos		= string.Empty;
			}
			return Respuesta.ToString();
		}
		/// <summary>
		/// Función para objetener la lista de elementos persistentes en la estructura de datos.
		/// </summary>
		public string Buscar (string Entidad, object Where, bool Referencias, bool Colecciones) {
			Response	Respuesta = new Response();
			try {
				Repositorio			Repo			= new Repositorio(this._contexto);
				IList				Lista			= Repo.Select(Entidad, (Dictionary<string, object>) Where);
				JavaScriptSerializer	Serializador	= new JavaScriptSerializer();
				string					Json			= Serializador.Serialize(Lista.ParaSerializar(Referencias, Colecciones));
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Listado correcto";
				Respuesta.Datos		= Json;
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Listado()" : oEx.Message;
				Respuesta.Datos		= string.Empty;
			}
			return Respuesta.ToString();
		}
		/// <summary>
		/// Función para objetener la lista de elementos persistentes en la estructura de datos.
		/// </summary>
		public string Filtrar (string Entidad, string Where) {
			Response	Respuesta = new Response();
			try {
				Repositorio			Repo		= new Repositorio(this._contexto);
				IList				Lista			= Repo.Select(Entidad, Where);
				JavaScriptSerializer	Serializador	= new JavaScriptSerializer();
				string					Json			= Serializador.Serialize(Lista.ParaSerializar(false, false));
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Listado correcto";
				Respuesta.Datos		= Json;
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Listado()" : oEx.Message;
				Respuesta.Datos		= string.Empty;
			}
			return Respuesta.ToString();
		}
        public string Update (string Entidad, object Clave, object Datos, string Grupo) {
			Response	Respuesta = new Response();
			try {
				Repositorio					Repo	= new Repositorio(this._contexto);
				Dictionary<string, object>	clave	= (Dictionary<string, object>) Clave;
				Dictionary<string, object>	datosUpdate	= (Dictionary<string, object>) Datos;
				object						Item	= Repo.Update(Entidad, clave, datosUpdate);
				JavaScriptSerializer		Serializador = new JavaScriptSerializer();
				string						Json		= Serializador.Serialize(((EntityObject) Item).ToDictionary(false, false));
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Actualización de registro correcta";
				Respuesta.Datos		= Json;
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Update()" : oEx.Message;
			}
			return Respuesta.ToString();
		}
        /// <summary>
        /// Función para borrar un elemento de la estructura de datos.
        /// </summary>
        /// <param name="Entidad">Nombre de la tabla donde se borra el elemento.</param>
        /// <param name="Clave">Nombre del campo de búsqueda del elemento a borrar.</param>
        /// <param name="Valor">Valor del campo del elemento a borrar.</param>
        /// <returns>(String) Codigo "OK" de realización de la acción.</returns>
        public string Delete (string Entidad, string Clave, object Valor) {
			Response	Respuesta = new Response();
			try {
				Repositorio	Repo	= new Repositorio(this._contexto);
				Repo.Delete(Entidad, Clave, Valor);
				Respuesta.Estado	= "OK";
				Respuesta.Mensaje	= "Se borro el registro correctamente";
				Respuesta.Datos		= "{}";
			} catch (Exception oEx) {
				Respuesta.Estado	= "Error";
				Respuesta.Mensaje	= (oEx.Message == null) ? "Error en Delete()" : oEx.Message;
			}
			return Respuesta.ToString();
		}
		/// <summary>
		/// Función para Copiar los datos de un registro en un nuevo registro.
		/// </summary>
		/// <param name="Entidad">Nombre de la tabla donde realizar la copia.</param>
		/// <param name="Datos">Actualización de campos.</param>
		public string Copiar(string Entidad, string Clave, object Valor, object Datos) {
			Response															oResultado	= new Response();
			try {
				Repositorio			oBread		= new Repositorio(this._contexto);
				object				Retorno		= oBread.Copiar(Entidad, Clave, Valor, (Dictionary<string, object>)Datos);
				oResultado.Estado	= "OK";
				oResultado.Mensaje	= "Copia de registro completada";
				oResultado.Datos	= Serializar(Retorno);
			} catch (Exception oEx) {
				oResultado.Estado	= "Error";
				oResultado.Mensaje	= (oEx.Message == null) ? "Error en Copia()" : oEx.Message;
			}
			return oResultado.ToString();
		}
		public string CrearRelacion(object Datos1, object Datos2) {
			Response															oResultado	= new Response();
			try {
				Repositorio			oBread		= new Repositorio(this._contexto);
				oBread.CrearRelacion((Dictionary<string, object>) Datos1, (Dictionary<string, object>) Datos2);
				oResultado.Estado	= "OK";
				oResultado.Mensaje	= "Relación creada correctamente";
				oResultado.Datos	= "[]";
			} catch (Exception oEx) {
				oResultado.Estado	= "Error";
				oResultado.Mensaje	= (oEx.Message == null) ? "Error en CrearRelacion()" : oEx.Message;
			}
			return oResultado.ToString();
		}
		public string BorrarRelacion(object Datos1, object Datos2) {
			Response															oResultado = new Response();
			try {
				Repositorio			oBread		= new Repositorio(this._contexto);
				oBread.BorrarRelacion((Dictionary<string, object>) Datos1, (Dictionary<string, object>) Datos2);
				oResultado.Estado	= "OK";
				oResultado.Mensaje	= "Relación borrada correctamente";
				oResultado.Datos	= "[]";
			} catch (Exception oEx) {
				oResultado.Estado	= "Error";
				oResultado.Mensaje	= (oEx.Message == null) ? "Error en BorrarRelacion()" : oEx.Message;
			}
			return oResultado.ToString();
		}
		public string Estructura(string Entidad) {
			Response															oResultado = new Response();
			try {
				Repositorio			oBread		= new Repositorio(this._contexto);
				object				Retorno		= oBread.Estructura(this._contexto.GetType(), Entidad);
				oResultado.Estado	= "OK";
				oResultado.Mensaje	= "Estructura de la clase";
				JavaScriptSerializer serializer	= new JavaScriptSerializer();
                oResultado.Datos = serializer.Serialize(Retorno);
			} catch (Exception oEx) {
				oResultado.Estado = "Error";
				oResultado.Mensaje = (oEx.Message == null) ? "Error en Estructura()" : oEx.Message;
			}
			return oResultado.ToString();
		}
		public string Entidades() {
			Response																						oResultado = new Response();
			try {
				var entidades	= (from meta in this._contexto.MetadataWorkspace.GetItems(DataSpace.CSpace).Where(m => m.BuiltInTypeKind == BuiltInTypeKind.EntityType)
									 select new { meta, m = meta as EntityType })
									 .Select(m => new { m, properties = m.m.Properties })
									.Select(m => new {
													name = m.m.m.Name,
													fields = m.m.m.Members.Count,
													keyFields = m.m.m.KeyMembers.Count,
													keyFirstField = m.m.m.KeyMembers.Count > 0 ? m.m.m.KeyMembers[0].Name : string.Empty,
													property = m.properties.Select(p=> new { 
														name=						p.Name
														,nullable=				p.Nullable
														,defaultValue=			p.DefaultValue
														,documentation=			p.Documentation
														,type=						p.TypeUsage.EdmType.Name
													})
												});
				oResultado.Estado	= "OK";
				oResultado.Mensaje	= "Entidades dentro del contexto.";
				JavaScriptSerializer	Serializador = new JavaScriptSerializer();
				oResultado.Datos		= Serializador.Serialize(entidades);
			} catch (Exception oEx) {
				oResultado.Estado	= "Error";
				oResultado.Mensaje	= (oEx.Message == null) ? "Error en Entidades()" : oEx.Message;
			}
			return oResultado.ToString();
		}
		/// <summary>
		/// Solo lectura.
		/// </summary>
		/// <param name="Target">Obtejo de entidad.</param>
		/// <returns>string con la traducción del Objeto a String JSON</returns>
		private string Serializar(object Target) {
			Dictionary<string, object>	claves	= new Dictionary<string, object>();
			PropertyInfo[]				props	= Target.GetType().GetProperties();
			List<string>				descartados		= new List<string>();
			descartados.Add("EntityState");
			descartados.Add("EntityKey");
			string															nombre		= string.Empty;
			string															tipo		= string.Empty;
			object															valor		= null;
			foreach (PropertyInfo Col in props) {
				if (!Col.Name.Contains("Reference") && !descartados.Contains(Col.Name) && !typeof(IRelatedEnd).IsAssignableFrom(Col.PropertyType) && !Col.PropertyType.IsSubclassOf(typeof(EntityObject))) {
					nombre	= Col.Name;
					tipo	= (Col.PropertyType.Name.Contains("Nullable")) ? Nullable.GetUnderlyingType(Col.PropertyType).Name : Col.PropertyType.Name;
					if (tipo=="DateTime") {
						DateTime?														datetime	= (DateTime?) Col.GetValue(Target, null);
						valor	= (datetime.HasValue)?datetime.Value.ToShortDateString():string.Empty;
					} else {
						valor	= Col.GetValue(Target, null);
					}
					claves.Add(nombre, valor);
				}
				#if DEBUG
				System.Diagnostics.Debug.WriteLine(string.Format("Propiedad {0}", nombre));
				#endif
			}
			JavaScriptSerializer															Serializador	= new JavaScriptSerializer();
			string																			Salida		= Serializador.Serialize(claves);
			return Salida;
		}
	}
}
