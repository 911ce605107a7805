/*
 * Byte source of known Length that can be read whole or as an offset and length range.
 */
using System;

namespace ZalviRen.Utils.XModem
{
    public interface IFile
    {
        int Length { get; }

        Byte[] GetBytes();
        Byte[] GetBytes(int offset, int length);
    }
}
