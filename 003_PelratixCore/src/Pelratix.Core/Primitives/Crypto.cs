/*
 * Holds the process-wide cryptography implementation, which is SystemCryptography until Use
 * replaces it.
 */
using Pelratix.Core.Ports;

namespace Pelratix.Core.Primitives;

public static class Crypto
{
    public static ICryptography Current { get; private set; } = new SystemCryptography();

    public static void Use(ICryptography cryptography) => Current = cryptography;
}
