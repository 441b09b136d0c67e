namespace reCart.Contracts;

// Flat CPU-visible memory surface, address range $0000-$FFFF.
public interface ICartMemoryBus
{
    /// <summary>
    /// Reflects the mapper's current banks as seen through the bus.
    /// </summary>
    uint ActivePrgBank { get; }
    uint ActiveChrBank { get; }

    byte Read(ushort address);
    void Write(ushort address, byte value);

    void SwitchPrgBank(uint bank);
    void SwitchChrBank(uint bank);
}
