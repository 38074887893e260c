// Stand-in: Mono's System.Data.Entity carries none of the EDM schema files (CSDL, SSDL, MSL and the
// provider manifest schemas). EntityFramework 6.4.4 carries them under the same resource names, so
// this handler of AppDomain.ResourceResolve hands that assembly on whenever a resource is missing.
using System;

namespace Ejemplo
{
    public static class RecursosEdm
    {
        private static bool _registrado = false;

        public static void Registrar()
        {
            if (_registrado) return;
            AppDomain.CurrentDomain.ResourceResolve += (origen, args) => typeof(System.Data.Entity.DbContext).Assembly;
            _registrado = true;
        }
    }
}
