/*
 * Nametable mirroring layouts; the header parser yields only Horizontal, Vertical or FourScreen.
 */
namespace reCart.Contracts;

public enum CartMirroringMode
{
    Horizontal = 0,
    Vertical = 1,
    SingleScreenLower = 2,
    SingleScreenUpper = 3,
    FourScreen = 4
}
