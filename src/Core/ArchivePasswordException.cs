/*
 * An IOException subtype that carries only a message and adds no members.
 */
using System.IO;

namespace PrivaVo.Core;

public sealed class ArchivePasswordException : IOException
{
    public ArchivePasswordException(string message) : base(message)
    {
    }
}
