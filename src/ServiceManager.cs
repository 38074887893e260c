/*
 * Resolves a class in the AlroMex assembly by name, constructs it with the ObjectContext as its
 * only constructor argument, and calls one of its methods by name with arguments taken from a
 * command dictionary through Comando. The two-step overload chains getService and executeCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Objects;
using System.Reflection;
using System.Web.Script.Serialization;

namespace AlroMex
{
    public static class ServiceManager
    {
        public static Object getService(string nombre, ObjectContext contexto)
        {
            Object tmp = null;

            List<Object> parametros = new List<Object>() { contexto };
            
            // Loading by name makes sure the assembly is in the AppDomain before the list of
            // loaded assemblies is searched.
            Assembly assembly = Assembly.Load("AlroMex");

            Assembly[] assemblyes = AppDomain.CurrentDomain.GetAssemblies();
            
            Assembly asmCore = assemblyes.Where(tmpCore => tmpCore.GetName().Name == "AlroMex").FirstOrDefault();
            
            if (asmCore != null)
            {
                // The type must be in the AlroMex namespace and have a public constructor that
                // takes an ObjectContext. An unknown name leaves tipo null, and CreateInstance
                // throws.
                Type tipo = asmCore.GetType("AlroMex." + nombre);
            
                tmp = Activator.CreateInstance(tipo, parametros.ToArray());
            }
            return tmp;
        }
        public static string executeCommand(object Service, Dictionary<string, object> Comando)
        {
            Comando comando = new Comando(Comando);
            // GetMethod finds only public methods by name and throws AmbiguousMatchException when
            // the name is overloaded, as Select is on Repositorio.
            MethodInfo method = Service.GetType().GetMethod(comando.operacion);
            // The result is cast to string, so the invoked method must return a string or null.
            // Any other type throws InvalidCastException.
            string resultado = (string)method.Invoke(Service, comando.parametros);
            return resultado;
        }

        public static string executeCommand(string nombre, ObjectContext contexto, Dictionary<string, object> Comando)
        {
            object Service = getService(nombre, contexto);
            string resultado = executeCommand(Service, Comando);
            return resultado;
        }
    }
}
