/*
 * Carries one entry's Name, Offset, Size, Flags and Sha256 string as a sealed positional record
 * with value equality.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Milerex.Launcher.Update;

internal sealed record HwaEntry(string Name, long Offset, long Size, uint Flags, string Sha256)
{
}
