using System.Collections.Generic;

namespace caldeRa
{
    /// <summary>
    /// Base of the device classes that cOrquestadorDispositivo creates by reflection and drives.
    /// </summary>
    public abstract class cDispositivo
    {
        public clasesDispositivos tipoDispositivo;

        /// <summary>
        /// The devices of this class that are connected now, id to name.
        /// </summary>
        public abstract Dictionary<string, string> getDispositivosConectados();

        public abstract void ejecutarComando(cMensaje objComando, string IDDispositivo);
    }
}
