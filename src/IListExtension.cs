/*
 * Converts a list of query results into a list of dictionaries that JavaScriptSerializer can
 * handle, one per element, by calling ToDictionary on each. The two flags are passed through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Objects;
using System.Collections;
using System.Data.Objects.DataClasses;
using System.Web.Script.Serialization;

namespace AlroMex
{
    public static class IListExtension
    {
        public static List<Dictionary<string, Object>> ParaSerializar(this IList contexto, bool Referencias = false, bool Colecciones = false)
        {
            List<Dictionary<string, Object>> resultado = new List<Dictionary<string, object>>();

            // Each element is cast to EntityObject, so lists of projected values or ROW records,
            // as returned by Select with fields, throw InvalidCastException.
            foreach (Object entity in contexto)
            {
                resultado.Add(((EntityObject)entity).ToDictionary(Referencias,Colecciones));
            }
            return resultado;
        }
    }
}
