/*
 * Turns a command dictionary into a method name and a positional argument array for
 * ServiceManager.executeCommand. The "operation" entry gives the name, and the values of the
 * optional "params" dictionary become the arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroMex
{
    internal class Comando
    {
        public String operacion=String.Empty;
        public Object[] parametros = null;

        public Comando(Dictionary<string, Object> Operacion)
        {
            // A missing "operation" key throws KeyNotFoundException.
            this.operacion = Operacion["operation"].ToString();
            parametros=FormatearParametros(Operacion);
        }

        /// <summary>
        /// Arguments are taken by the params dictionary's enumeration order, not by key name, so
        /// callers must insert them in the target method's parameter order. Absent or null params
        /// give null, which MethodInfo.Invoke accepts for a parameterless method.
        /// </summary>
        public Object[] FormatearParametros(Dictionary<string, Object> Operacion) {
            Object[] resultado=null;
            if (Operacion.ContainsKey("params") && Operacion["params"] != null)
                resultado = ((Dictionary<string, Object>)(Operacion["params"])).Values.ToArray();

            return resultado;
        }
    }
}
