namespace caldeRa
{
    /// <summary>
    /// Kind of a cMensaje: a command from the page, the reply to one, or an event from a device.
    /// </summary>
    public enum ctipoMensaje
    {
        COMANDO,
        RESPUESTA,
        EVENTO
    }
}
