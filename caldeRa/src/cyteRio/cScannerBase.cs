/*
 * Abstract base for scanner drivers: it stores the host form cast to Form1, that form's window
 * handle and the orchestrator, and sets the device category to SCANNER.
 */
using System;
using System.Windows.Forms;
using caldeRa;

namespace cyteRio
{
    public abstract class cScannerBase:cDispositivo
    {
        public Form1 formularioPrincipal;
        public IntPtr handlerParent;
        public cOrquestadorDispositivo orquestador;

        public cScannerBase(Form formularioBase, cOrquestadorDispositivo cOrquestador)
        {
            formularioPrincipal = (Form1)formularioBase;
            handlerParent = formularioPrincipal.Handle;
            orquestador = cOrquestador;
            tipoDispositivo = clasesDispositivos.SCANNER;
        }
    }
}
