/*
 * Declares the staff item kinds and when a staff sound may play.
 */
namespace CajadoDeOdin
{
    internal enum Kind
    {
        Cajado = 0,
        MeiaBomba = 1,
        Escudo = 2,
    }

    public enum SoundTrigger
    {
        Golpe = 0,
        Acerto = 1,
    }
}
