namespace OdinsThread;

/// <summary>One recorded position, the time it was taken, and what happened there.</summary>
internal struct TrailPoint
{
    /// <summary>
    /// Bit flags; one point may carry several at once.
    /// </summary>
    public const byte Start = 1;
    public const byte Death = 2;
    public const byte Portal = 4;

    public float X;
    public float Z;
    public double Time;
    public byte Flags;

    public bool Has(byte flag)
    {
        return (Flags & flag) != 0;
    }
}
