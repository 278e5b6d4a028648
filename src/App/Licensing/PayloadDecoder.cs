using System;
using System.IO;

namespace App.Licensing
{
    internal static class PayloadDecoder
    {
        /// <summary>
        /// The string table and its decoder are not part of this source, so nothing is decoded:
        /// every call throws, and so does every first read of StringTable.
        /// </summary>
        internal static byte[] DecodeWithFallback(long key, Stream stream)
        {
            throw new InvalidOperationException("The string table is not part of this build.");
        }
    }
}
