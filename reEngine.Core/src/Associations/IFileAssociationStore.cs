/*
 * Register, read and unregister operations for two association kinds, recomp and decomp;
 * registering takes an executable and optional icon path.
 */
namespace reEngine.Core.Associations;

/// <summary>Registers and reads recomp/decomp file associations.</summary>
public interface IFileAssociationStore
{
	FileAssociationRecord RegisterRecompAssociation(string executablePath, string? iconPath = null);
	FileAssociationRecord ReadRecompAssociation();
	bool UnregisterRecompAssociation();
	FileAssociationRecord RegisterDecompAssociation(string executablePath, string? iconPath = null);
	FileAssociationRecord ReadDecompAssociation();
	bool UnregisterDecompAssociation();
}
