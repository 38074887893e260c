/*
 * Creates entity objects from a type name through reflection, for callers such as Repositorio that
 * know an entity only by its string name. Each method finds a Type in an assembly, builds it with
 * its parameterless constructor and casts it to EntityObject. Convertir also fills the new object
 * by passing the dictionary to Inicializar.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.Objects.DataClasses;


namespace AlroMex
{
    public class Adaptador
    {
        public Adaptador() { }

        public EntityObject CrearTipo(Type contexto,String Entidad)
        {
           // The full type name is the context assembly's simple name plus the entity name, so the
           // entity class must live in a namespace equal to that name. For example, assembly
           // "Modelo" and "Cliente" give "Modelo.Cliente". An unknown name leaves type null, and
           // CreateInstance then throws.
           String NamespaceContext = Assembly.GetAssembly(contexto).GetName().Name;
           Type type = Assembly.GetAssembly(contexto).GetType(NamespaceContext + "." + Entidad);
           return (EntityObject)Activator.CreateInstance(type);
        }
        public EntityObject CrearTipo(string Entidad)
        {
            // Entidad must be a namespace-qualified name, and only the assembly holding Adaptador
            // is searched.
            Type type = Assembly.GetExecutingAssembly().GetType(Entidad);
            return (EntityObject)Activator.CreateInstance(type);
        }
        public EntityObject Convertir(String Entidad, Dictionary<string, Object> Datos)
        {
            EntityObject obj=null;
            // The fixed namespace prefix is joined to Entidad, and the lookup is made in the
            // executing assembly rather than the context's assembly.
            Type type = Assembly.GetExecutingAssembly().GetType("VCL_Cotizacion_Logica.Modelo."+ Entidad);
            obj = (EntityObject)Activator.CreateInstance(type);
            obj.Inicializar(Datos);
            return obj;
        }
    }
}
