namespace LantaTec
{
    /// <summary>
    /// Device types as the address book stores them: the two controller families (0, 1), the alarm
    /// (2) and the IoT plant (3).
    /// </summary>
    public enum TypeDevices
    {
        TS01,
        BRARERIO,
        AF927,
        IOT
    }
}
