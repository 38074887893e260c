/*
 * A string dictionary that always starts with the keys Estado, Datos and Mensaje set to empty
 * strings, with typed properties that read and write those entries. ToString serializes the whole
 * dictionary to JSON, for example {"Estado":"","Datos":"","Mensaje":""}, so Datos must already be
 * a string and appears as a JSON string.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace AlroMex
{
    public class Response:Dictionary<string, string>
    {
        public Response()
        {
            this.Add("Estado", string.Empty);
            this.Add("Datos", string.Empty);
            this.Add("Mensaje", string.Empty);
        }

        public string Estado
        {
            get { return this["Estado"].ToString(); }
            set { this["Estado"] = value; }
        }

        public string Datos
        {
            get { return this["Datos"].ToString(); }
            set { this["Datos"] = value; }
        }

        public string Mensaje
        {
            get { return this["Mensaje"].ToString(); }
            set { this["Mensaje"] = value; }
        }

        public override string ToString()
        {
            JavaScriptSerializer serializacion = new JavaScriptSerializer();
            string resultado;

            resultado = serializacion.Serialize(this);

            return resultado;
        }
    }
}
