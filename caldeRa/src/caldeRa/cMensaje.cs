/*
 * A message that the orchestrator serializes to JSON and broadcasts: device identity, command
 * name, result flag, error text, message kind and eight free string payload slots.
 */
namespace caldeRa
{
    public class cMensaje
    {
        public string IDDispositivo;
        public string cDispositivo;
        public string resultado;
        public string msgError;
        public ctipoMensaje tipoMensaje = ctipoMensaje.COMANDO;
        public string comando;
        public string data1;
        public string data2;
        public string data3;        
        public string data4;
        public string data5;        
        public string data6;
        public string data7;
        public string data8;
    }
}
