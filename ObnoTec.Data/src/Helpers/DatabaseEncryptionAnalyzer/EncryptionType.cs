/*
 * Enumerates database encryption kinds, including an unrecognized encrypted case.
 */
namespace ObnoTec.Helpers.DatabaseEncryptionAnalyzer;

public enum EncryptionType
{
   None,
   RC4Legacy,
   SQLCipher,
   EncryptedUnknown
}
