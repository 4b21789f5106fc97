namespace CajadoDeOdin
{
    /// <summary>
    /// Explicit values; Cajado is the default zero.
    /// </summary>
    internal enum Kind
    {
        Cajado = 0,
        MeiaBomba = 1,
        Escudo = 2,
    }

    public enum SoundTrigger
    {
        /// <summary>
        /// Golpe sounds when the attack fires, Acerto when it hits.
        /// </summary>
        Golpe = 0,
        Acerto = 1,
    }
}
