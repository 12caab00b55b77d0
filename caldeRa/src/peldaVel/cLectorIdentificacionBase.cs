using System;
using System.Windows.Forms;
using caldeRa;
using cyteRio;

namespace peldaVel
{
    /// <summary>
    /// Base for identity-document readers. The constructor signature matches the arguments the
    /// orchestrator passes through reflection.
    /// </summary>
    public abstract class cLectorIdentificacionBase : cDispositivo
    {
        public Form1 formularioPrincipal;
        public IntPtr handlerParent;
        public cOrquestadorDispositivo orquestador;

        public cLectorIdentificacionBase(Form formularioBase, cOrquestadorDispositivo cOrquestador)
        {
            formularioPrincipal = (Form1)formularioBase;
            handlerParent = formularioPrincipal.Handle;
            orquestador = cOrquestador;
            tipoDispositivo = clasesDispositivos.LECTORTARJETAIDENTIDAD;
        }

        public abstract void escanearIdentificacion();
    }
}
