/*
 * Declares EncryptedSettings, an internal class with no members.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace RenviRio
{
    internal class EncryptedSettings
    {
    }
}
