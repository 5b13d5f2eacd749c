namespace DalnoZo.Radical {
    /// <summary>
    /// Stored as a 32-bit value, so the order of the members must not change.
    /// </summary>
    public enum AudioFormatEncodings : uint {
        PCM,
        VAG,
        PCMB,
        XADP,
        GADP,
        RADP,
    }
}
