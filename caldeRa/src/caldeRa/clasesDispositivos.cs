namespace caldeRa
{
    /// <summary>
    /// Device types. cMensaje.cDispositivo carries the name, and each cOrquestadorDispositivo
    /// drives the device classes of one type.
    /// </summary>
    public enum clasesDispositivos
    {
        BIOMETRICO,
        LECTORTARJETAIDENTIDAD,
        SCANNER
    }
}
