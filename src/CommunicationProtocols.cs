namespace Dalsavan.RFID.HF
{
    public enum CommunicationProtocols : int
    {
        /// <summary>
        /// Binary is the only protocol defined, and its value 0 is the default.
        /// </summary>
        Binary = 0,

    }
}
