using System;
using System.IO;

namespace caldeRa
{
    /// <summary>
    /// File helpers of the device classes, and the program's log.
    /// </summary>
    public static class cArchivo
    {
        /// <summary>
        /// Appends one timestamped line to caldeRa.log in the working folder.
        /// </summary>
        public static void escribirLog(string mensaje)
        {
            File.AppendAllText("./caldeRa.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mensaje + Environment.NewLine);
        }

        public static void eliminarArchivo(string ruta)
        {
            if (File.Exists(ruta))
                File.Delete(ruta);
        }

        public static bool existeArchivo(string ruta)
        {
            return File.Exists(ruta);
        }

        /// <summary>
        /// Returns the file's bytes as Base64, the form in which images travel in cMensaje.
        /// </summary>
        public static string leerArchivo(string ruta)
        {
            return Convert.ToBase64String(File.ReadAllBytes(ruta));
        }
    }
}
